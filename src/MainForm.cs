/*
 * The main window after sign-in: the shop's name, who is signed in, and the two jobs this part of
 * the till offers, the update check and the check for missed data. The signed-in name follows
 * CloudLink.SessionChanged, since a manager's approval in cloud mode changes the session. SetCue
 * draws the grey hint text of an empty box itself, so it shows under Mono as well as on Windows.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SimplePOS
{
    /// <summary>The till's main window.</summary>
    public class MainForm : Form
    {
        readonly Label _user;

        public MainForm()
        {
            Ui.Setup(this);
            Text = BrandPack.Name;
            ClientSize = new Size(760, 540);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Ui.Panel;

            var t = Ui.Table(1, 6);
            Ui.Rows(t, new float[] { 150F, 50F, 40F, 84F, 84F, -100F });
            t.Padding = new Padding(120, 16, 120, 16);
            t.Controls.Add(new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Fill, Image = Ui.LogoOn(Ui.Panel) }, 0, 0);
            t.Controls.Add(Ui.Lbl(Store.Settings.Get("shop_name", ""), 18, true, ContentAlignment.MiddleCenter), 0, 1);
            _user = Ui.Lbl("", 12, false, ContentAlignment.MiddleCenter);
            _user.ForeColor = Ui.Gray;
            t.Controls.Add(_user, 0, 2);

            var updates = Ui.Btn(L.T("check_updates"), 15, Ui.Green, Color.White, delegate { CheckUpdates(); });
            updates.Dock = DockStyle.Fill;
            updates.Margin = new Padding(0, 8, 0, 8);
            t.Controls.Add(updates, 0, 3);
            var missed = Ui.Btn(L.T("check_missed"), 15, Ui.Gray, Color.White, delegate { LinkRestoreForm.Open(this); });
            missed.Dock = DockStyle.Fill;
            missed.Margin = new Padding(0, 8, 0, 8);
            t.Controls.Add(missed, 0, 4);
            t.Controls.Add(Ui.PoweredBy(), 0, 5);
            Controls.Add(t);

            ShowUser(null, EventArgs.Empty);
            CloudLink.SessionChanged += ShowUser;
        }

        void ShowUser(object sender, EventArgs e)
        {
            var u = Session.Current;
            _user.Text = u == null ? "" : L.T("signed_in_as", u.Name, L.T(u.IsAdmin ? "role_admin" : "role_cashier"));
        }

        void CheckUpdates()
        {
            try { BigMsg.Info(this, UpdateCheck.CheckNow(this)); }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, L.T("update_failed", ex.Message), ex);
            }
        }

        /// <summary>The background update check runs once, when the window first shows.</summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            UpdateCheck.CheckAsync(this);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            CloudLink.SessionChanged -= ShowUser;
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Grey hint text shown while the box is empty, as Windows' cue banner does. Drawn by a label
        /// laid inside the box, which Mono shows too; a click on it goes to the box.
        /// </summary>
        public static void SetCue(TextBox box, string cue)
        {
            var hint = new Label
            {
                Text = cue, ForeColor = Color.DarkGray, BackColor = box.BackColor, Font = box.Font, AutoSize = false,
                UseMnemonic = false, Cursor = Cursors.IBeam, RightToLeft = box.RightToLeft,
                TextAlign = box.RightToLeft == RightToLeft.Yes ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft
            };
            // A few pixels are left free on the leading side so the caret stays visible.
            EventHandler place = delegate
            {
                hint.Bounds = new Rectangle(3, 0, Math.Max(0, box.ClientSize.Width - 6), box.ClientSize.Height);
                hint.Visible = box.TextLength == 0;
            };
            // MouseDown, not Click: a quick second click would be a double click and leave the focus where it was.
            hint.MouseDown += delegate { box.Focus(); };
            box.Controls.Add(hint);
            box.TextChanged += place;
            box.SizeChanged += place;
            box.FontChanged += delegate { hint.Font = box.Font; place(box, EventArgs.Empty); };
            place(box, EventArgs.Empty);
        }
    }
}
