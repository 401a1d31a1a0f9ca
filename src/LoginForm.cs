/*
 * Runs staff sign-in, manager approval and the first administrator account. LoginForm lists active
 * accounts, or only managers in approval mode, and accepts either a password for the chosen
 * account or a card swipe that identifies the account by itself. Keystrokes from the card reader
 * are collected in _swipe and taken when Enter arrives, before the focused field handles it.
 * Failed tries for both paths go into the shared static Throttle, which can lock an account or all
 * card use for some minutes. FirstRunForm validates a name and password pair and creates an
 * "admin" user that also becomes the signed-in session.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SimplePOS
{
    public class LoginForm : Form
    {
        private readonly ComboBox _user;
        private readonly TextBox _pass;
        private readonly bool _adminOnly;
        /// <summary>
        /// Set only on a successful password or card sign-in, just before DialogResult becomes OK.
        /// </summary>
        public User Result;

        // Lets the manager approval run without a screen.
        internal static ElevateFn ElevateHook;
        /// <summary>
        /// Takes the same owner as Elevate and returns whether approval was given.
        /// </summary>
        internal delegate bool ElevateFn(IWin32Window owner);

        public static User SignIn(IWin32Window owner)
        {
            // Cancel or closing the dialog gives null. A User comes back only when the dialog ends
            // with OK.
            using (var f = new LoginForm(false, null)) return f.ShowDialog(owner) == DialogResult.OK ? f.Result : null;
        }

        public static bool Elevate(IWin32Window owner) { return Elevate(owner, null); }

        public static bool Elevate(IWin32Window owner, string what)
        {
            // A signed-in manager approves without any prompt, and this check runs before the
            // hook.
            if (Session.IsAdmin) return true;
            if (ElevateHook != null) return ElevateHook(owner);
            using (var f = new LoginForm(true, Fmt.IsBlank(what) ? L.T("admin_login") : L.T("approve_for", what)))
            {
                // In approval mode the list holds only managers and card sign-in rejects
                // non-managers, yet IsAdmin is checked again here before approval is granted.
                bool ok = f.ShowDialog(owner) == DialogResult.OK && f.Result != null && f.Result.IsAdmin;
                if (ok && Store.CloudMode)
                {
                    // In cloud mode the approving manager becomes the signed-in account.
                    Session.Current = f.Result;
                    CloudLink.RaiseSessionChanged();
                }
                return ok;
            }
        }

        // Counts wrong passwords per account and locks it out for a while.
        internal static readonly LoginThrottle Throttle = new LoginThrottle();
        /// <summary>
        /// Kept index-aligned with _user.Items because both are filled in the same loop. TryLogin
        /// maps the selected index back through this list.
        /// </summary>
        private readonly List<User> _users = new List<User>();
        /// <summary>
        /// Receives every key press through OnKeyPress. ProcessCmdKey takes a finished code from it
        /// when Enter is pressed.
        /// </summary>
        private readonly CardSwipe _swipe = new CardSwipe();

        private LoginForm(bool adminOnly, string subtitle)
        {
            _adminOnly = adminOnly;
            Ui.Setup(this);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            ClientSize = new Size(440, 500);
            StartPosition = FormStartPosition.CenterScreen;

            var t = Ui.Table(1, 10);
            Ui.Rows(t, new float[] { 76F, 38F, 26F, 50F, 24F, 50F, 58F, 46F, -100F, 32F });
            t.Padding = new Padding(32, 18, 32, 14);

            var logo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Fill, Image = Ui.LogoOn(Ui.Panel) };
            t.Controls.Add(logo, 0, 0);
            t.Controls.Add(Ui.Lbl(Store.Settings.Get("shop_name", ""), 16, true, ContentAlignment.MiddleCenter), 0, 1);
            var sub = Ui.Lbl(Fmt.IsBlank(subtitle) ? L.T("login") : subtitle, 11, false, ContentAlignment.MiddleCenter);
            sub.ForeColor = Ui.Gray;
            t.Controls.Add(sub, 0, 2);

            _user = new ComboBox();
            _user.DropDownStyle = ComboBoxStyle.DropDownList;
            _user.Font = Ui.F(13);
            _user.Dock = DockStyle.Fill;
            _user.Margin = new Padding(0, 6, 0, 6);
            foreach (var u in Store.ActiveUsers())
                if (!adminOnly || u.IsAdmin) { _users.Add(u); _user.Items.Add(u.Name); }
            var role = Ui.Lbl("", 10, false, ContentAlignment.MiddleCenter);
            role.ForeColor = Ui.Gray;
            EventHandler showRole = delegate {
                int i = _user.SelectedIndex;
                role.Text = i < 0 || i >= _users.Count ? "" : L.T(_users[i].IsAdmin ? "role_admin" : "role_cashier");
            };
            if (_user.Items.Count > 0) _user.SelectedIndex = 0;
            // Called once by hand because the handler is attached after the first account is
            // selected, so that selection never raises it.
            showRole(null, EventArgs.Empty);
            _user.SelectedIndexChanged += showRole;
            // Picking a name moves on to the password.
            _user.SelectedIndexChanged += delegate { _pass.Focus(); };
            t.Controls.Add(_user, 0, 3);
            t.Controls.Add(role, 0, 4);

            _pass = new TextBox();
            _pass.Font = Ui.F(13);
            _pass.Dock = DockStyle.Fill;
            _pass.UseSystemPasswordChar = true;
            // The password is always typed left to right, even when the interface language is
            // right-to-left.
            _pass.RightToLeft = RightToLeft.No;
            _pass.Margin = new Padding(0, 6, 0, 6);
            MainForm.SetCue(_pass, L.T("password"));
            // SuppressKeyPress keeps this Enter from also producing a key press after TryLogin has
            // run.
            _pass.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; TryLogin(); } };
            var kbHost = Ui.WithKeyboard(_pass);
            kbHost.Margin = new Padding(0, 6, 0, 6);
            t.Controls.Add(kbHost, 0, 5);

            var ok = Ui.Btn(L.T("login"), 17, Ui.Green, Color.White, delegate { TryLogin(); });
            ok.Dock = DockStyle.Fill;
            ok.Margin = new Padding(0, 6, 0, 6);
            t.Controls.Add(ok, 0, 6);
            var cancel = Ui.Btn(L.T("cancel"), 13, Ui.Gray, Color.White, delegate { DialogResult = DialogResult.Cancel; });
            cancel.Dock = DockStyle.Fill;
            cancel.Height = 44;
            t.Controls.Add(cancel, 0, 7);
            // The hint shows only when cards are registered for the accounts this mode accepts.
            if (Cards.AnyRegistered(adminOnly))
            {
                var hint = Ui.Lbl(L.T("card_login_hint"), 11, false, ContentAlignment.MiddleCenter);
                hint.ForeColor = Ui.Gray;
                t.Controls.Add(hint, 0, 8);
            }
            t.Controls.Add(Ui.PoweredBy(), 0, 9);
            Controls.Add(t);
            CancelButton = cancel;
            AcceptButton = ok;
        }

        /// <summary>
        /// An account is already preselected, so the cursor starts in the password box.
        /// </summary>
        protected override void OnShown(EventArgs e) { base.OnShown(e); _pass.Focus(); }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            _swipe.Feed(e.KeyChar);
            base.OnKeyPress(e);
        }

        // A card is its own identification, so it does not pick an account from the list - it is the
        // account. The reader types its number back as keystrokes, and the Enter that ends the code
        // arrives as a keystroke too, so it is taken BEFORE the focused control because that Enter
        // lands in whichever field has focus - usually the password box.
        private void CardLogin(string code)
        {
            // Same limit as typed passwords: a card must not be a way around the attempts limit.
            if (Throttled("card")) return;
            User u;
            // A cloud failure clears the box and ends the attempt without counting it as a wrong
            // try.
            try { u = Store.FindUserByCard(code); }
            catch (CloudException ex) { _pass.Clear(); BigMsg.Cloud(this, ex); _pass.Focus(); return; }
            // Clears whatever the reader's keystrokes put into the password box.
            _pass.Clear();
            if (u == null)
            {
                // Every unknown card counts against the single "card" key, whichever card was
                // used. When this failure starts a lockout, the message gets the whole lockout in
                // the slot that Throttled fills with minutes left.
                bool now = Throttle.Failed("card", DateTime.Now);
                System.Threading.Thread.Sleep(800);
                BigMsg.Info(this, now ? L.T("login_too_many", LoginThrottle.LockMinutes) : L.T("card_unknown"));
                _pass.Focus();
                return;
            }
            if (_adminOnly && !u.IsAdmin)
            {
                // A real card for a non-manager is refused here but is not counted as a failed
                // try.
                BigMsg.Info(this, L.T("card_not_admin"));
                _pass.Focus();
                return;
            }
            Result = u;
            DialogResult = DialogResult.OK;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // F1 lists the shortcuts, and adds the card entry only when matching cards are
            // registered.
            if (keyData == Keys.F1)
            {
                var k = new KeyMap();
                k.Note(Keys.Up, "↑ ↓", L.T("sc_login_user"));
                k.Note(Keys.Return, "Enter", L.T("sc_login_enter"));
                k.Note(Keys.Escape, "Esc", L.T("cancel"));
                if (Cards.AnyRegistered(_adminOnly)) k.Note(Keys.Return, L.T("card_login"), L.T("sc_login_card"));
                Shortcuts.Show(this, L.T("login"), k.Help);
                return true;
            }
            if (keyData == Keys.Return)
            {
                // Checked first, so the Enter that ends a card code signs in with the card instead
                // of submitting the password or moving focus.
                string card = _swipe.Take();
                if (card != null) { CardLogin(card); return true; }
            }
            // Up/Down step through the accounts while focus is elsewhere, so a cashier can pick one
            // from the password box without reaching for the mouse. The list itself handles them alone.
            if ((keyData == Keys.Up || keyData == Keys.Down) && !_user.Focused && _user.Items.Count > 0)
            {
                int next = _user.SelectedIndex + (keyData == Keys.Up ? -1 : 1);
                if (next >= 0 && next < _user.Items.Count) _user.SelectedIndex = next;
                // The key is used up even at either end of the list. At index 0, Up gives -1 and
                // the selection stays put.
                return true;
            }
            // Enter on the account list moves to the password instead of triggering the accept
            // button.
            if (keyData == Keys.Return && _user.Focused) { _pass.Focus(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // Refuses while the named account is locked out after too many wrong tries.
        private bool Throttled(string key)
        {
            int mins = Throttle.MinutesLeft(key, DateTime.Now);
            // Zero or fewer minutes left means the key is not locked, and the sign-in continues.
            if (mins <= 0) return false;
            BigMsg.Info(this, L.T("login_too_many", mins));
            _pass.Clear();
            _pass.Focus();
            return true;
        }

        private void TryLogin()
        {
            int i = _user.SelectedIndex;
            // Nothing is selected when the list is empty, so there is nothing to check.
            if (i < 0 || i >= _users.Count) return;
            var u = _users[i];
            // The account's own Id is the throttle key, so a lockout on one account leaves the
            // others usable.
            if (Throttled(u.Id)) return;
            bool ok;
            try { ok = Store.VerifyPassword(u, _pass.Text); }
            catch (CloudException ex) { BigMsg.Cloud(this, ex); _pass.Focus(); return; }
            if (!ok)
            {
                // A failed sign-in is a security event, so it is kept.
                Store.Log("sign-in: wrong password for " + u.Name);
                bool now = Throttle.Failed(u.Id, DateTime.Now);
                // Slow the guessing further; a human re-typing notices nothing.
                System.Threading.Thread.Sleep(800);
                BigMsg.Info(this, now ? L.T("login_too_many", LoginThrottle.LockMinutes) : L.T("wrong_password"));
                _pass.SelectAll();
                _pass.Focus();
                return;
            }
            // A correct password clears that account's failure count. The blank-password offer
            // runs before Result is set, so the dialog stays open while the offer is shown.
            Throttle.Clear(u.Id);
            OfferPasswordForBlankManager(u);
            Result = u;
            DialogResult = DialogResult.OK;
        }

        // A manager signing in with a blank password is offered, once per run, the chance to set one.
        // Offering rather than forcing: the owner decides what to do about it.
        private static bool _blankAsked;
        private void OfferPasswordForBlankManager(User u)
        {
            try
            {
                // Skipped in approval mode, in cloud mode, for non-managers, and after the first
                // offer in this process.
                if (_adminOnly || _blankAsked || Store.CloudMode || u == null || !u.IsAdmin || !Passwords.IsBlank(u)) return;
                // Marked before asking, so declining also counts as the one offer.
                _blankAsked = true;
                if (!BigMsg.Confirm(this, L.T("admin_blank_prompt"))) return;
                if (UserEditForm.Edit(this, u, false)) Store.SaveUsers();
            }
            catch (Exception ex) { Store.Log(ex); }
        }
    }

    /// <summary>
    /// The first screen on a fresh install: creates the administrator account, with a password.
    /// </summary>
    public class FirstRunForm : Form
    {
        private readonly TextBox _name, _pass, _confirm;

        public static User Run(IWin32Window owner)
        {
            // Create sets Session.Current before returning OK, so the new account is what comes
            // back. Cancel gives null.
            using (var f = new FirstRunForm()) return f.ShowDialog(owner) == DialogResult.OK ? Session.Current : null;
        }

        private FirstRunForm()
        {
            Ui.Setup(this);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            ClientSize = new Size(500, 620);
            StartPosition = FormStartPosition.CenterScreen;

            var t = Ui.Table(1, 9);
            Ui.Rows(t, new float[] { 170F, 40F, 60F, 56F, 56F, 56F, 72F, 48F, -100F });
            t.Padding = new Padding(28, 18, 28, 18);

            var logo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Fill, Image = Ui.LogoOn(Ui.Panel) };
            t.Controls.Add(logo, 0, 0);
            t.Controls.Add(Ui.Lbl(L.T("welcome_admin"), 18, true, ContentAlignment.MiddleCenter), 0, 1);
            var note = Ui.Lbl(L.T("first_run_note"), 11, false, ContentAlignment.MiddleCenter);
            note.ForeColor = Ui.Gray;
            t.Controls.Add(note, 0, 2);

            _name = Field(t, 3, L.T("name"), false);
            _pass = Field(t, 4, L.T("password"), true);
            _confirm = Field(t, 5, L.T("confirm_password"), true);

            var ok = Ui.Btn(L.T("ok"), 17, Ui.Green, Color.White, delegate { Create(); });
            ok.Dock = DockStyle.Fill;
            ok.Margin = new Padding(0, 8, 0, 6);
            t.Controls.Add(ok, 0, 6);

            Controls.Add(t);
            AcceptButton = ok;
        }

        /// <summary>
        /// Password fields get the keyboard host added to the table in their place. The text box
        /// itself is returned either way so it can be read later.
        /// </summary>
        private TextBox Field(TableLayoutPanel t, int row, string cue, bool pass)
        {
            var x = new TextBox();
            x.Font = Ui.F(15);
            x.Dock = DockStyle.Fill;
            x.Margin = new Padding(0, 6, 0, 6);
            if (pass) { x.UseSystemPasswordChar = true; x.RightToLeft = RightToLeft.No; }
            MainForm.SetCue(x, cue);
            if (pass)
            {
                // Password boxes get the on-screen keyboard beside them.
                var host = Ui.WithKeyboard(x);
                host.Margin = new Padding(0, 6, 0, 6);
                t.Controls.Add(host, 0, row);
            }
            else t.Controls.Add(x, 0, row);
            return x;
        }

        private void Create()
        {
            // Checks run in order: name, then matching confirmation, then the password rule. Each
            // failure shows a message and leaves the form open.
            if (Fmt.IsBlank(_name.Text)) { BigMsg.Info(this, L.T("name_needed")); return; }
            if (_pass.Text != _confirm.Text) { BigMsg.Info(this, L.T("passwords_differ")); return; }
            // The one account that can do everything should not be the blank one.
            if (Passwords.NewBlankManager(true, true, null, _pass.Text))
            {
                BigMsg.Info(this, L.T("admin_password_needed"));
                _pass.Focus();
                return;
            }
            try
            {
                // The name is stored trimmed. If creation throws, Session.Current is not assigned
                // and the form stays open after the error is logged and shown.
                Session.Current = Store.CreateUser(_name.Text.Trim(), "admin", _pass.Text);
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, ex.Message, ex);
            }
        }

        protected override void OnShown(EventArgs e) { base.OnShown(e); _name.Focus(); }
    }
}
