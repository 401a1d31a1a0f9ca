/*
 * Sign-in, manager approval and the first administrator account through LoginForm and FirstRunForm
 * as the program opens them, keys going through the form's own key handling; then the lockout and
 * card-reader rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static SimplePOS.Tests.UiDriver;

namespace SimplePOS.Tests
{
    /// <summary>
    /// Run opens a form and applies each step in order to the next window shown, whether that is
    /// the form itself, a message box or a help window. It returns what the open call returned.
    /// </summary>
    public class LoginTests
    {
        // Fresh Ids each time: the lockout count is kept for the whole run.
        static User Add(string name, string role, string pw, string card = "")
        {
            // Card is set after CreateUser, and it may stay empty.
            var u = Store.CreateUser(name, role, pw);
            u.Id = Guid.NewGuid().ToString("N");
            u.Card = card;
            return u;
        }

        static object Call(Form f, string name, params object[] a)
        {
            // GetMethod finds the non-public method declared on Control. Invoke still calls the
            // form's override, so keys take the form's own handling path without a real keyboard.
            return typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, a);
        }

        /// <summary>
        /// Returns ProcessCmdKey's result, which is true when the form handled the key. The Message
        /// is empty, so only the key value matters.
        /// </summary>
        static bool Key(Form f, Keys k) { return (bool)Call(f, "ProcessCmdKey", new Message(), k); }

        // Fast keys, then Enter, whose '\r' may reach OnKeyPress too.
        static Action<Form> Swipe(string code)
        {
            // Characters go through OnKeyPress with no pause, fast enough for CardSwipe to see a
            // reader burst. Return then goes through ProcessCmdKey as Enter would.
            return f => { foreach (char c in code + "\r") Call(f, "OnKeyPress", new KeyPressEventArgs(c)); Key(f, Keys.Return); };
        }

        static TextBox[] Boxes(Control c)
        {
            // Depth-first over nested containers in Controls order. Fill and Login depend on that
            // order for their box indexes.
            return c.Controls.Cast<Control>().SelectMany(x => x is TextBox ? new[] { (TextBox)x } : Boxes(x)).ToArray();
        }

        // Name, password, confirmation: both forms' order.
        static Action<Form> Fill(string name, string pw, string confirm)
        {
            return f => { var b = Boxes(f); b[0].Text = name; b[1].Text = pw; b[2].Text = confirm; Click(f, L.T("ok")); };
        }

        /// <summary>
        /// Only the password box is filled. The account is the one selected in the form, which the
        /// tests move with the arrow keys.
        /// </summary>
        static Action<Form> Login(string pw) { return f => { Boxes(f)[0].Text = pw; Click(f, L.T("login")); }; }

        /// <summary>
        /// The expected text is the localized message formatted with the same arguments. The
        /// message window is then closed so the next step reaches the form.
        /// </summary>
        static Action<Form> Says(string key, params object[] a) { return f => { Assert.Contains(L.T(key, a), AllText(f)); f.Close(); }; }

        [Fact]
        public void FirstRunRefusesThenCreatesTheAdministrator()
        {
            using (new TempData())
            {
                // Blank name, mismatched passwords and an empty admin password are each refused
                // with a message. The last try's name with spaces is stored as "Mona".
                Assert.NotNull(Run(() => FirstRunForm.Run(null),
                    Fill(" ", "a", "a"), Says("name_needed"),
                    Fill("Mona", "a", "b"), Says("passwords_differ"),
                    Fill("Mona", "", ""), Says("admin_password_needed"),
                    Fill(" Mona ", "s3cret", "s3cret")));
                // Setting DataDir to its own value makes Store read the data again, so the check
                // below sees what was saved.
                Store.DataDir = Store.DataDir;
                var u = Store.Users.Single();
                Assert.True(u.Name == "Mona" && u.IsAdmin && Store.VerifyPassword(u, "s3cret"));
            }
        }

        [Fact]
        public void SignInShowsTheRoleStepsThroughAccountsAndTakesThePassword()
        {
            using (new TempData())
            {
                Add("Mona", "admin", "m1");
                var sam = Add("Sam", "cashier", "s1");
                // The first account added is selected first. Both Down presses must be handled.
                // Down, Up, Down leaves the cashier selected, and the returned user is that
                // cashier.
                Assert.Same(sam, Run(() => LoginForm.SignIn(null), f =>
                {
                    Assert.Contains(L.T("role_admin"), AllText(f));
                    Assert.True(Key(f, Keys.Down) && Key(f, Keys.Down));
                    Assert.Contains(L.T("role_cashier"), AllText(f));
                    Key(f, Keys.Up);
                    Assert.Contains(L.T("role_admin"), AllText(f));
                    Key(f, Keys.Down);
                    Login("s1")(f);
                }));
            }
        }

        [Fact]
        public void FiveWrongPasswordsLockThatAccountOnly()
        {
            using (new TempData())
            {
                Add("Mona", "admin", "m1");
                var sam = Add("Sam", "cashier", "s1");
                var steps = new List<Action<Form>>();
                // Four wrong tries each say wrong_password. The fifth locks the account for 5
                // minutes, and even the right password is then refused. Moving to the other
                // account still signs in.
                for (int i = 0; i < 4; i++) steps.AddRange(new[] { Login("x"), Says("wrong_password") });
                steps.AddRange(new[] { Login("x"), Says("login_too_many", 5), Login("m1"), Says("login_too_many", 5) });
                steps.Add(f => { Key(f, Keys.Down); Login("s1")(f); });
                Assert.Same(sam, Run(() => LoginForm.SignIn(null), steps.ToArray()));
            }
        }

        [Fact]
        public void CardsSignInAndApprovalTakesOnlyManagers()
        {
            using (new TempData())
            {
                // Card tries share the throttle key "card", and the count outlives a test, so it
                // is reset before this test swipes an unknown card.
                LoginForm.Throttle.Clear("card");
                Add("Mona", "admin", "m1", "7700112233");
                var sam = Add("Sam", "cashier", "s1", "5500112233");
                Assert.Same(sam, Run(() => LoginForm.SignIn(null), Swipe("9999999999"), Says("card_unknown"), Swipe("5500112233")));
                Session.Current = sam;
                Assert.True(Run(() => LoginForm.Elevate(null), f =>
                {
                    // Only the admin is offered for approval. The cashier's own card is refused
                    // with card_not_admin, and the admin's card approves, so Elevate returns true.
                    Assert.Equal(new object[] { "Mona" }, Find<ComboBox>(f).Items.Cast<object>());
                    Swipe("5500112233")(f);
                }, Says("card_not_admin"), Swipe("7700112233")));
                // Outside cloud mode the cashier stays signed in.
                Assert.Same(sam, Session.Current);
            }
        }

        [Fact]
        public void F1ListsTheKeysAndTheCardOnlyWhenOneIsRegistered()
        {
            using (new TempData())
            {
                var mona = Add("Mona", "admin", "m1");
                var help = new List<string>();
                Action<Form> read = h => { help.Add(AllText(h)); h.Close(); };
                // The card is registered on the live user object between the two F1 presses. Only
                // the second help text lists the card key.
                Run(() => LoginForm.SignIn(null), f => Key(f, Keys.F1), read,
                    f => { mona.Card = "7700112233"; Key(f, Keys.F1); }, read, f => f.Close());
                Assert.Contains(L.T("sc_login_user"), help[0]);
                Assert.DoesNotContain(L.T("sc_login_card"), help[0]);
                Assert.Contains(L.T("sc_login_card"), help[1]);
            }
        }

        [Fact]
        public void ManagerWithBlankPasswordIsOfferedOneAndItIsSaved()
        {
            using (new TempData())
            {
                Add("Ali", "admin", "");
                // An empty password is accepted for a manager without one. Yes opens the
                // set-password form, which refuses a mismatch and then saves.
                Run(() => LoginForm.SignIn(null), Login(""), c => Click(c, L.T("yes")),
                    Fill("Ali", "n1", "n2"), Says("passwords_differ"),
                    Fill("Ali", "n1", "n1"));
                Store.DataDir = Store.DataDir;
                Assert.True(Store.VerifyPassword(Store.Users.Single(), "n1"));
            }
        }

        [Fact]
        public void CloudModeAsksTheServiceAndAnOutageIsNoWrongTry()
        {
            using (new TempData())
            {
                var mona = Add("Mona", "admin", "local");
                var sam = Add("Sam", "cashier", "s1");
                // Nothing listens at the URL yet, so sign-in says cloud_unreachable, and the log
                // must not count this as a wrong password.
                string url = LoopbackUrl();
                Store.Settings.Set("cloud_url", url);
                Run(() => LoginForm.SignIn(null), Login("local"), Says("cloud_unreachable"), f => f.Close());
                Assert.DoesNotContain("wrong password", File.ReadAllText(Path.Combine(Store.DataDir, "log.txt")));

                // The request body is read as if it were a query. A card lookup returns the
                // cashier's Id, the right cloud password returns "ok", other "/c" paths return an
                // empty body, and the rest return "wrong". Changing status later turns every
                // answer into a server error.
                int status = 200, changed = 0;
                var server = new HttpListener();
                server.Prefixes.Add(url);
                server.Start();
                new Thread(() =>
                {
                    try
                    {
                        for (;;)
                        {
                            var c = server.GetContext();
                            string q = c.Request.Url.AbsolutePath + "?" + new StreamReader(c.Request.InputStream).ReadToEnd();
                            c.Response.StatusCode = status;
                            c.Response.Close(Encoding.UTF8.GetBytes(q == "/card?card=4400112233" ? sam.Id
                                : q == "/password?user=" + mona.Id + "&password=cloud%20pw" ? "ok" : q.StartsWith("/c") ? "" : "wrong"), false);
                        }
                    }
                    catch { }
                }) { IsBackground = true }.Start();
                // Counts SessionChanged events, and approval must raise exactly one.
                EventHandler count = delegate { changed++; };
                CloudLink.SessionChanged += count;
                try
                {
                    Assert.Same(sam, Run(() => LoginForm.SignIn(null), Swipe("4400112233")));
                    Session.Current = sam;
                    // "local" is the admin's local password, but in cloud mode only the service
                    // decides, so that try is wrong and "cloud pw" succeeds.
                    Assert.True(Run(() => LoginForm.Elevate(null), Login("local"), Says("wrong_password"), Login("cloud pw")));
                    // The approving manager becomes the signed-in account.
                    Assert.True(Session.Current == mona && changed == 1);
                    status = 500;
                    // A server error throws CloudException instead of returning false, which is
                    // how an outage is kept from counting as a wrong try.
                    Assert.Throws<CloudException>(() => Store.VerifyPassword(mona, "cloud pw"));
                }
                finally { CloudLink.SessionChanged -= count; server.Close(); }
            }
        }

        [Fact]
        public void ThrottleLocksOnTheFifthWrongTryInARowForFiveMinutes()
        {
            var t = new LoginThrottle();
            var now = new DateTime(2024, 1, 1, 9, 0, 0);
            // Counts how many of four failed tries report a lock. The asserts expect 0, because a
            // lock comes only on the fifth.
            Func<DateTime, int> fails = at => Enumerable.Range(0, 4).Count(i => t.Failed("a", at));
            Assert.Equal(0, fails(now));
            // A right password ends the row.
            t.Clear("a");
            Assert.Equal(0, fails(now));
            Assert.True(t.Failed("a", now));
            // During a lockout a further failure reports no new lock. MinutesLeft rounds up: 4 min
            // 59 s left gives 5, and 30 s gives 1.
            Assert.False(t.Failed("a", now.AddSeconds(1)));
            Assert.Equal(5, t.MinutesLeft("a", now.AddSeconds(1)));
            Assert.Equal(1, t.MinutesLeft("a", now.AddMinutes(4.5)));
            // At exactly five minutes the lock is over, and a key never seen also has 0 minutes
            // left.
            Assert.Equal(0, t.MinutesLeft("a", now.AddMinutes(5)) + t.MinutesLeft("b", now));
            // After the lockout the count starts over.
            Assert.Equal(0, fails(now.AddMinutes(6)));
            Assert.True(t.Failed("a", now.AddMinutes(6)));
        }

        [Fact]
        public void CardSwipeTakesOnlyALongFastBurst()
        {
            var s = new CardSwipe();
            Func<string, int, string> type = (keys, ms) => { foreach (char c in keys) { s.Feed(c); Thread.Sleep(ms); } return s.Take(); };
            // A ten-digit burst ended by Enter is taken without the '\r'. Take then empties the
            // buffer, so the next Take is null.
            Assert.Equal("1234567890", type("1234567890\r", 0));
            Assert.Null(s.Take());
            Assert.Null(type("12345", 0));
            // Brisk typing is still far slower than a reader.
            Assert.Null(type("secret12", 60));
            // A slow key starts the burst over.
            s.Feed('x');
            Thread.Sleep(150);
            Assert.Equal("4455667788", type("4455667788", 0));
        }
    }
}
