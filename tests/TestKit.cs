/*
 * What the tests share: a data folder of their own for each test, and a driver that works the
 * program's modal windows the way a person would (fill a box, press a button) while the code under
 * test waits in ShowDialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The program keeps its data folder and session in static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SimplePOS.Tests
{
    /// <summary>Points Store at a new empty folder; removed again after the test.</summary>
    public class TempData : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "till-test-" + Guid.NewGuid().ToString("N"));

        public TempData()
        {
            Directory.CreateDirectory(Dir);
            Store.DataDir = Dir;
            Session.Current = null;
        }

        public void Dispose()
        {
            Session.Current = null;
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    /// <summary>
    /// Runs code that opens modal windows on a UI thread of its own. Each step gets the topmost open
    /// window in turn and acts on it; the body's result comes back once it returns.
    /// </summary>
    public static class UiDriver
    {
        public static T Run<T>(Func<T> body, params Action<Form>[] steps)
        {
            T result = default(T);
            Exception error = null;
            var steps_ = new Queue<Action<Form>>(steps);
            var th = new Thread(() =>
            {
                var timer = new System.Windows.Forms.Timer { Interval = 150 };
                Form last = null;
                timer.Tick += delegate
                {
                    var top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                    // A step acts on a window only once, and only when a new one has come up.
                    if (top == null || top == last || steps_.Count == 0) return;
                    last = top;
                    var step = steps_.Dequeue();
                    // Run after the tick returns: under Mono the timer does not fire again while a
                    // window that a step opens from inside the tick is up.
                    top.BeginInvoke((MethodInvoker)delegate
                    {
                        try { step(top); }
                        catch (Exception e) { error = e; foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close(); }
                    });
                };
                timer.Start();
                try { result = body(); } catch (Exception e) { error = error ?? e; }
                timer.Stop();
            });
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
            if (!th.Join(TimeSpan.FromSeconds(60))) throw new TimeoutException("the windows did not close");
            if (error != null) throw new Exception("UI run failed", error);
            Assert.True(steps_.Count == 0, steps_.Count + " step(s) never ran");
            return result;
        }

        /// <summary>An address on a free loopback port, for a server a test runs.</summary>
        public static string LoopbackUrl()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        /// <summary>The first control of a type under root that matches.</summary>
        public static T Find<T>(Control root, Func<T, bool> match = null) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                var t = c as T;
                if (t != null && (match == null || match(t))) return t;
                var inner = Find(c, match);
                if (inner != null) return inner;
            }
            return null;
        }

        /// <summary>Presses the button that shows this text.</summary>
        public static void Click(Form f, string text)
        {
            var b = Find<Button>(f, x => x.Text == text);
            Assert.True(b != null, "no button " + text + " on " + f.GetType().Name);
            b.PerformClick();
        }

        /// <summary>All the text a window shows, for asserting on messages.</summary>
        public static string AllText(Control root)
        {
            return root.Text + "\n" + string.Join("\n", root.Controls.Cast<Control>().Select(AllText));
        }
    }
}
