/*
 * The start and the shared base: an empty till opens the first-run screen and then the main window
 * for the new administrator; the stored accounts and passwords; every interface text in both
 * languages.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace SimplePOS.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Each test gets a new empty data folder and no signed-in user, and Dispose deletes that
        /// folder again.
        /// </summary>
        readonly TempData _data = new TempData();
        public void Dispose() { _data.Dispose(); }

        /// <summary>
        /// Reads a private TextBox field of the form by name through reflection, so a renamed field
        /// fails with an exception here rather than with a clear assert.
        /// </summary>
        static TextBox Box(Form f, string field)
        {
            return (TextBox)f.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
        }

        [Fact]
        public void EmptyTillStartsWithFirstRunThenMainWindow()
        {
            // No update check or phone-home from the main window in a test.
            Store.Settings.Set("update_check", "0");
            // Marking today as the last phone-home keeps the daily send from firing when the main
            // window opens.
            Store.Settings.Set("phone_home_last", Fmt.Date(DateTime.Today));
            Store.Settings.Set("shop_name", "Corner Shop");
            string shown = null;
            // Starts the program through its real entry point with no arguments, and each step
            // acts on the next window that comes up, first the first-run screen and then the main
            // window.
            UiDriver.Run<object>(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }),
                f =>
                {
                    Assert.IsType<FirstRunForm>(f);
                    // The name is padded with spaces, and the asserts below expect plain "Ann", so
                    // the first-run screen has to trim it.
                    Box(f, "_name").Text = " Ann ";
                    Box(f, "_pass").Text = Box(f, "_confirm").Text = "s3cret";
                    UiDriver.Click(f, "OK");
                },
                f => { Assert.IsType<MainForm>(f); shown = UiDriver.AllText(f); f.Close(); });
            Assert.Contains("Corner Shop", shown);
            Assert.Contains("Ann (Manager)", shown);
            Assert.Equal("Ann", Session.Current.Name);
            Assert.True(File.Exists(Path.Combine(_data.Dir, "users.txt")));
        }

        [Fact]
        public void AccountsAndPasswordsSurviveARestart()
        {
            var admin = Store.CreateUser("Ann", "admin", "s3cret");
            var blank = Store.CreateUser("Bob", "cashier", "");
            // Each user gets its own id.
            Assert.NotEqual(admin.Id, blank.Id);
            blank.Card = "998877";
            Store.SaveUsers();
            // From here on, every lookup sees what was written to users.txt, not the objects
            // created above.
            Store.DataDir = _data.Dir;   // read again from the file
            var a = Store.Users.Single(u => u.Name == "Ann");
            Assert.True(a.IsAdmin);
            Assert.True(Store.VerifyPassword(a, "s3cret"));
            // The check is case-sensitive, and an empty password never opens an account that has
            // one.
            Assert.False(Store.VerifyPassword(a, "S3cret"));
            Assert.False(Store.VerifyPassword(a, ""));
            var b = Store.Users.Single(u => u.Name == "Bob");
            // An account created with an empty password accepts only the empty password.
            Assert.True(Store.VerifyPassword(b, ""));
            Assert.False(Store.VerifyPassword(b, "x"));
            // The card lookup returns the same User object that Users holds.
            Assert.Same(b, Store.FindUserByCard("998877"));
            b.Active = false;
            // An inactive user is no longer found by card.
            Assert.Null(Store.FindUserByCard("998877"));
        }

        /// <summary>
        /// The compiler fills in the path of this source file, so the scan below finds ../src
        /// wherever the tests run from.
        /// </summary>
        static string SourceFile([CallerFilePath] string path = "") { return path; }

        [Fact]
        public void EveryTextUsedHasEnglishAndArabic()
        {
            string src = Path.Combine(Path.GetDirectoryName(SourceFile()), "../src");
            // Collects every literal key passed as L.T("key") or L.T("key", ...); keys that are
            // built at run time don't match the pattern, so the five listed by hand cover them.
            var keys = Directory.GetFiles(src, "*.cs").SelectMany(f => Regex.Matches(File.ReadAllText(f), "L\\.T\\(\"([a-z_0-9]+)\"[,)]").Cast<Match>())
                .Select(m => m.Groups[1].Value).Concat(new[] { "role_admin", "role_cashier", "lr_res_sent", "lr_res_there", "lr_res_refused" }).Distinct().ToList();
            // Guards against a scan that found no sources and so passed trivially.
            Assert.True(keys.Count > 70);
            // A text that comes back equal to its key counts as missing in English.
            foreach (var k in keys) Assert.NotEqual(k, L.T(k));
            Store.Settings.Set("lang", "ar");
            Assert.True(L.IsRtl);
            // With four arguments filled in, each Arabic text must contain an Arabic letter, have
            // no Latin letters at all, mention Shift, or start with a brace.
            foreach (var k in keys) Assert.True(Regex.IsMatch(L.T(k, 1, 2, 3, 4), "[\u0600-\u06FF]|^[^a-zA-Z]*$|Shift|^\\{"), k + ": " + L.T(k));
        }
    }
}
