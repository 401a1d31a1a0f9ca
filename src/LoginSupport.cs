/*
 * What sign-in rests on besides the accounts themselves: the count of wrong tries that locks an
 * account (or card use) for a while, telling a card reader's fast burst of keys from a person
 * typing, whether any staff cards are registered, the F1 list of shortcuts, the rule against a
 * manager without a password, and the small window that sets an account's name and password.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SimplePOS
{
    /// <summary>
    /// Counts wrong tries per key (an account Id, or "card"): the 5th in a row locks the key for
    /// 5 minutes. A lockout starts the count over, so after it ends there are 5 tries again.
    /// </summary>
    public class LoginThrottle
    {
        const int Tries = 5;
        /// <summary>How long a lockout lasts.</summary>
        public const int LockMinutes = 5;
        static readonly TimeSpan LockFor = TimeSpan.FromMinutes(LockMinutes);
        readonly Dictionary<string, int> _count = new Dictionary<string, int>();
        readonly Dictionary<string, DateTime> _until = new Dictionary<string, DateTime>();

        /// <summary>Counts a wrong try; true exactly when it starts a lockout.</summary>
        public bool Failed(string key, DateTime now)
        {
            lock (_count)
            {
                // A try while locked out is not counted: it cannot start a second lockout.
                if (MinutesLeft(key, now) > 0) return false;
                int n;
                _count.TryGetValue(key, out n);
                if (++n < Tries) { _count[key] = n; return false; }
                _count.Remove(key);
                _until[key] = now + LockFor;
                return true;
            }
        }

        /// <summary>Whole minutes until the key is free, rounded up; 0 when it is free.</summary>
        public int MinutesLeft(string key, DateTime now)
        {
            lock (_count)
            {
                DateTime t;
                if (!_until.TryGetValue(key, out t) || t <= now) return 0;
                return (int)Math.Ceiling((t - now).TotalMinutes);
            }
        }

        /// <summary>A right password ends the row of wrong tries.</summary>
        public void Clear(string key)
        {
            lock (_count) { _count.Remove(key); _until.Remove(key); }
        }
    }

    /// <summary>
    /// Tells a card reader from a person: the reader types the whole number within a few
    /// milliseconds a key, a person takes a hundred or more. Keys are fed as they come; the
    /// Enter that ends a card is not fed, Take is called on it instead.
    /// </summary>
    public class CardSwipe
    {
        // A card number is at least this long; shorter bursts are stray keys.
        const int MinLength = 6;
        // A key later than this after the one before starts a new burst.
        const long MaxGapMs = 80;
        // The whole burst must average at most this a key: no person types that fast for long.
        const long MaxAverageMs = 40;
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        readonly StringBuilder _code = new StringBuilder();
        long _first, _last;

        public void Feed(char c)
        {
            // Enter, backspace and the like are not part of a card number.
            if (char.IsControl(c)) return;
            long now = Clock.ElapsedMilliseconds;
            if (_code.Length == 0 || now - _last > MaxGapMs) { _code.Clear(); _first = now; }
            _code.Append(c);
            _last = now;
        }

        /// <summary>The burst when it is long and fast enough to be a card, else null; empties it either way.</summary>
        public string Take()
        {
            string s = _code.ToString();
            bool card = s.Length >= MinLength && _last - _first <= MaxAverageMs * (s.Length - 1);
            _code.Clear();
            return card ? s : null;
        }
    }

    public static class Cards
    {
        /// <summary>Whether an active account (a manager, when adminOnly) has a card on this till.</summary>
        public static bool AnyRegistered(bool adminOnly)
        {
            return Store.ActiveUsers().Any(u => !Fmt.IsBlank(u.Card) && (!adminOnly || u.IsAdmin));
        }
    }

    /// <summary>A window's shortcuts, gathered for Shortcuts.Show.</summary>
    public class KeyMap
    {
        readonly StringBuilder _help = new StringBuilder();

        /// <summary>keyText is how the key is shown; blank shows the key's own name.</summary>
        public void Note(Keys key, string keyText, string what)
        {
            _help.Append(Fmt.IsBlank(keyText) ? key.ToString() : keyText).Append('\t').Append(what).Append('\n');
        }

        /// <summary>One "key TAB what it does" a line.</summary>
        public string Help { get { return _help.ToString(); } }
    }

    public static class Shortcuts
    {
        /// <summary>A dialog that lists a window's keys (KeyMap.Help) in two columns.</summary>
        public static void Show(IWin32Window owner, string title, string help)
        {
            var lines = (help ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            using (var f = new Form())
            {
                Ui.Setup(f, false);
                f.Text = L.T("shortcuts");
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MinimizeBox = f.MaximizeBox = false;
                f.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                f.ClientSize = new Size(520, 130 + 40 * lines.Length);
                var t = Ui.Table(2, lines.Length + 2);
                var rows = Enumerable.Repeat(40F, lines.Length + 2).ToArray();
                rows[0] = 48F;
                rows[rows.Length - 1] = -100F;
                Ui.Rows(t, rows);
                Ui.Cols(t, new float[] { 190F, -100F });
                t.Padding = new Padding(20, 12, 20, 12);
                var head = Ui.Lbl(L.T("shortcuts") + ": " + title, 14, true, ContentAlignment.MiddleCenter);
                t.Controls.Add(head, 0, 0);
                t.SetColumnSpan(head, 2);
                for (int i = 0; i < lines.Length; i++)
                {
                    var p = lines[i].Split('\t');
                    t.Controls.Add(Ui.Lbl(p[0], 12, true, ContentAlignment.MiddleLeft), 0, i + 1);
                    t.Controls.Add(Ui.Lbl(p.Length > 1 ? p[1] : "", 12, false, ContentAlignment.MiddleLeft), 1, i + 1);
                }
                var close = Ui.Btn(L.T("close"), 13, Ui.Green, Color.White, null);
                close.DialogResult = DialogResult.OK;
                close.Dock = DockStyle.Bottom;
                close.Height = 48;
                t.Controls.Add(close, 0, lines.Length + 1);
                t.SetColumnSpan(close, 2);
                f.AcceptButton = f.CancelButton = close;
                f.Controls.Add(t);
                f.ShowDialog(owner);
            }
        }
    }

    public static class Passwords
    {
        /// <summary>The account signs in with an empty password.</summary>
        public static bool IsBlank(User u) { return u != null && Fmt.IsBlank(u.Hash); }

        /// <summary>
        /// True when saving would leave a manager with a blank password who was not one before.
        /// A blank password for an existing account (old) keeps the one it has.
        /// </summary>
        public static bool NewBlankManager(bool isNew, bool isAdmin, User old, string password)
        {
            if (!isAdmin || !Fmt.IsBlank(password)) return false;
            if (isNew || old == null) return true;
            // Kept blank: new only when the account was not a manager before.
            return IsBlank(old) && !old.IsAdmin;
        }
    }

    /// <summary>Sets an account's name and password; the caller saves the accounts.</summary>
    public class UserEditForm : Form
    {
        readonly User _u;
        readonly bool _isNew;
        readonly TextBox _name, _pass, _confirm;

        /// <summary>True when OK set the name and password on u.</summary>
        public static bool Edit(IWin32Window owner, User u, bool isNew)
        {
            using (var f = new UserEditForm(u, isNew)) return f.ShowDialog(owner) == DialogResult.OK;
        }

        UserEditForm(User u, bool isNew)
        {
            _u = u;
            _isNew = isNew;
            Ui.Setup(this, false);
            Text = L.T("user_edit");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Ui.Panel;
            ClientSize = new Size(460, 330);
            var t = Ui.Table(2, 5);
            Ui.Rows(t, new float[] { 46F, 56F, 56F, 56F, -100F });
            t.Padding = new Padding(24, 12, 24, 16);
            var head = Ui.Lbl(L.T("user_edit") + ": " + L.T(u.IsAdmin ? "role_admin" : "role_cashier"), 14, true, ContentAlignment.MiddleCenter);
            t.Controls.Add(head, 0, 0);
            t.SetColumnSpan(head, 2);
            _name = Box(t, 1, L.T("name"), false);
            _name.Text = u.Name;
            // An existing account keeps its password when the boxes are left empty.
            _pass = Box(t, 2, L.T(isNew ? "password" : "new_password"), true);
            _confirm = Box(t, 3, L.T("confirm_password"), true);
            var ok = Ui.Btn(L.T("ok"), 15, Ui.Green, Color.White, delegate { Save(); });
            var cancel = Ui.Btn(L.T("cancel"), 13, Ui.Gray, Color.White, null);
            cancel.DialogResult = DialogResult.Cancel;
            ok.Dock = cancel.Dock = DockStyle.Bottom;
            ok.Height = cancel.Height = 56;
            t.Controls.Add(ok, 0, 4);
            t.Controls.Add(cancel, 1, 4);
            Controls.Add(t);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        TextBox Box(TableLayoutPanel t, int row, string cue, bool pass)
        {
            var x = new TextBox { Font = Ui.F(14), Dock = DockStyle.Fill };
            if (pass) { x.UseSystemPasswordChar = true; x.RightToLeft = RightToLeft.No; }
            MainForm.SetCue(x, cue);
            var c = pass ? Ui.WithKeyboard(x) : x;
            c.Margin = new Padding(0, 6, 0, 6);
            t.Controls.Add(c, 0, row);
            t.SetColumnSpan(c, 2);
            return x;
        }

        void Save()
        {
            if (Fmt.IsBlank(_name.Text)) { BigMsg.Info(this, L.T("name_needed")); _name.Focus(); return; }
            if (_pass.Text != _confirm.Text) { BigMsg.Info(this, L.T("passwords_differ")); _pass.Focus(); return; }
            if (Passwords.NewBlankManager(_isNew, _u.IsAdmin, _isNew ? null : _u, _pass.Text))
            {
                BigMsg.Info(this, L.T("admin_password_needed"));
                _pass.Focus();
                return;
            }
            _u.Name = _name.Text.Trim();
            // Spaces alone count as blank, as the rule above takes them.
            if (_isNew || !Fmt.IsBlank(_pass.Text)) Store.SetPassword(_u, Fmt.IsBlank(_pass.Text) ? "" : _pass.Text);
            DialogResult = DialogResult.OK;
        }
    }
}
