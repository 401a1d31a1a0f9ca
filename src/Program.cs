/*
 * Starts the till: `--update-probe VERSION` prints what the update feed offers to that version and
 * ends. Otherwise a setup downloaded earlier is run first (the program then ends so that it can
 * replace it), then the first-run screen on a till with no accounts, else sign-in, then the main
 * window for the signed-in account.
 */
using System;
using System.Windows.Forms;

namespace SimplePOS
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // The probe is for a console: it needs no display.
            if (args.Length > 0 && args[0] == "--update-probe")
            {
                try { Console.WriteLine(UpdateCheck.Probe(args.Length > 1 ? args[1] : RunningBuild.Version)); }
                catch (Exception ex) { Console.WriteLine(ex.Message); }
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (UpdateCheck.InstallPending(false)) return;
            User u = Store.Users.Count == 0 ? FirstRunForm.Run(null) : LoginForm.SignIn(null);
            if (u == null) return;
            Session.Current = u;
            Application.Run(new MainForm());
        }
    }
}
