/*
 * The look shared by every window of the till: fonts, colours, right-to-left layout for Arabic,
 * table layouts, large buttons and lists for a touch screen, the brand's logo, an on-screen
 * keyboard beside text boxes, and large-type modal messages (BigMsg). Fmt and Money format
 * numbers and dates the same way everywhere.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace SimplePOS
{
    /// <summary>Formats shared by every screen and file.</summary>
    public static class Fmt
    {
        public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public static string Date(DateTime d) { return d.ToString("yyyy-MM-dd", Inv); }
        public static bool IsBlank(string s) { return string.IsNullOrWhiteSpace(s); }
        public static string Money(decimal m) { return m.ToString("#,##0.00", Inv); }
    }

    public static class Money
    {
        /// <summary>Minor units (cents) to money.</summary>
        public static decimal FromMinor(long minor) { return minor / 100m; }
    }

    /// <summary>Builders for the till's controls.</summary>
    public static class Ui
    {
        public static readonly Color Panel = Color.FromArgb(244, 246, 248);
        public static readonly Color Green = Color.FromArgb(34, 139, 84);
        public static readonly Color Gray = Color.FromArgb(112, 118, 126);
        public static readonly Color Red = Color.FromArgb(200, 48, 48);
        public static readonly Color Orange = Color.FromArgb(214, 120, 20);

        /// <summary>Font, colours and, for Arabic, right-to-left. keys: the form sees keys before its controls (the card reader).</summary>
        public static void Setup(Form f, bool keys = true)
        {
            f.Font = F(11);
            f.BackColor = Color.White;
            f.ForeColor = Color.FromArgb(33, 37, 41);
            f.KeyPreview = keys;
            f.ShowIcon = false;
            f.AutoScaleMode = AutoScaleMode.None;
            if (Fmt.IsBlank(f.Text)) f.Text = BrandPack.Name;
            if (L.IsRtl) { f.RightToLeft = RightToLeft.Yes; f.RightToLeftLayout = true; }
        }

        public static Font F(float size, FontStyle style = FontStyle.Regular)
        {
            return new Font(FontFamily.GenericSansSerif, size, style);
        }

        /// <summary>A docked table with equal columns and rows until Cols or Rows set them.</summary>
        public static TableLayoutPanel Table(int cols, int rows)
        {
            var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = cols, RowCount = rows, Margin = new Padding(0) };
            Cols(t, Equal(cols));
            Rows(t, Equal(rows));
            return t;
        }

        static float[] Equal(int n)
        {
            var a = new float[n];
            for (int i = 0; i < n; i++) a[i] = -100F / n;
            return a;
        }

        /// <summary>A negative size is a percent, a positive one pixels: {76F, -100F} is 76 px, then the rest.</summary>
        public static void Cols(TableLayoutPanel t, float[] sizes)
        {
            t.ColumnStyles.Clear();
            foreach (var s in sizes) t.ColumnStyles.Add(s < 0 ? new ColumnStyle(SizeType.Percent, -s) : new ColumnStyle(SizeType.Absolute, s));
        }

        public static void Rows(TableLayoutPanel t, float[] sizes)
        {
            t.RowStyles.Clear();
            foreach (var s in sizes) t.RowStyles.Add(s < 0 ? new RowStyle(SizeType.Percent, -s) : new RowStyle(SizeType.Absolute, s));
        }

        /// <summary>A one-line label; too long a text ends in an ellipsis.</summary>
        public static Label Lbl(string text, float size, bool bold, ContentAlignment align)
        {
            var l = WrapLbl(text, size, bold, align);
            l.AutoEllipsis = true;
            return l;
        }

        /// <summary>A label whose text wraps over as many lines as its cell holds.</summary>
        public static Label WrapLbl(string text, float size, bool bold, ContentAlignment align)
        {
            return new Label
            {
                Text = text, Font = F(size, bold ? FontStyle.Bold : FontStyle.Regular), TextAlign = align,
                Dock = DockStyle.Fill, AutoSize = false, UseMnemonic = false
            };
        }

        public static Button Btn(string text, float size, Color back, Color fore, EventHandler click)
        {
            var b = new Button { Text = text, Font = F(size, FontStyle.Bold), BackColor = back, ForeColor = fore, FlatStyle = FlatStyle.Flat, UseMnemonic = false };
            b.FlatAppearance.BorderSize = 0;
            if (click != null) b.Click += click;
            return b;
        }

        /// <summary>A details list with rows tall enough for a finger.</summary>
        public static ListView BigList(float fontSize, int rowHeight)
        {
            var l = new ListView { View = View.Details, FullRowSelect = true, GridLines = true, Dock = DockStyle.Fill, Font = F(fontSize), HeaderStyle = ColumnHeaderStyle.Nonclickable };
            // A list's rows are as tall as its small images: a blank one sets the height.
            l.SmallImageList = new ImageList { ImageSize = new Size(1, rowHeight) };
            return l;
        }

        /// <summary>No logo art ships: the brand's name drawn on the given background.</summary>
        public static Image LogoOn(Color back)
        {
            var bmp = new Bitmap(480, 150);
            using (var g = Graphics.FromImage(bmp))
            using (var font = F(40, FontStyle.Bold))
            using (var brush = new SolidBrush(Green))
            {
                g.Clear(back);
                var size = g.MeasureString(BrandPack.Name, font);
                g.DrawString(BrandPack.Name, font, brush, (bmp.Width - size.Width) / 2, (bmp.Height - size.Height) / 2);
            }
            return bmp;
        }

        public static Label PoweredBy()
        {
            var l = Lbl(L.T("powered_by", BrandPack.Name, RunningBuild.Version), 9, false, ContentAlignment.MiddleCenter);
            l.ForeColor = Gray;
            return l;
        }

        /// <summary>The box with a button beside it that opens an on-screen keyboard typing into it (a touch till).</summary>
        public static Control WithKeyboard(TextBox box)
        {
            var host = Table(2, 1);
            Cols(host, new float[] { -100F, 52F });
            box.Margin = new Padding(0);
            host.Controls.Add(box, 0, 0);
            var kb = Btn("⌨", 14, Gray, Color.White, delegate
            {
                using (var k = new KeyboardForm(box))
                {
                    // Opened under the box, so what it types stays in sight.
                    var at = box.PointToScreen(new Point(0, box.Height + 4));
                    var screen = Screen.FromControl(box).WorkingArea;
                    k.Location = new Point(Math.Max(screen.Left, Math.Min(at.X, screen.Right - k.Width)), Math.Min(at.Y, screen.Bottom - k.Height));
                    k.ShowDialog(box.FindForm());
                }
                box.Focus();
                box.Select(box.TextLength, 0);
            });
            kb.Dock = DockStyle.Fill;
            kb.Margin = new Padding(4, 0, 0, 0);
            kb.TabStop = false;
            host.Controls.Add(kb, 1, 0);
            return host;
        }
    }

    /// <summary>A small on-screen keyboard: each key types into the box it was opened for.</summary>
    class KeyboardForm : Form
    {
        static readonly string[] Lower = { "1234567890", "qwertyuiop", "asdfghjkl-", "zxcvbnm.@_" };
        static readonly string[] Upper = { "!#$%&*()+=", "QWERTYUIOP", "ASDFGHJKL:", "ZXCVBNM,?/" };
        readonly TextBox _box;
        readonly TableLayoutPanel _keys;
        bool _shift;

        public KeyboardForm(TextBox box)
        {
            _box = box;
            Ui.Setup(this, false);
            Text = L.T("keyboard");
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(620, 300);
            // Keys keep the usual left-to-right order, as a password is typed.
            RightToLeft = RightToLeft.No;
            RightToLeftLayout = false;
            _keys = Ui.Table(10, 5);
            _keys.Padding = new Padding(6);
            Controls.Add(_keys);
            Draw();
        }

        void Draw()
        {
            _keys.SuspendLayout();
            _keys.Controls.Clear();
            var rows = _shift ? Upper : Lower;
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                {
                    string ch = rows[r][c].ToString();
                    _keys.Controls.Add(Key(ch, Color.White, Color.Black, delegate { _box.SelectedText = ch; }), c, r);
                }
            AddWide(Key(L.T("kb_shift"), _shift ? Ui.Orange : Ui.Gray, Color.White, delegate { _shift = !_shift; Draw(); }), 0, 2);
            AddWide(Key(L.T("kb_space"), Color.White, Color.Black, delegate { _box.SelectedText = " "; }), 2, 4);
            AddWide(Key(L.T("kb_back"), Ui.Gray, Color.White, delegate { Backspace(); }), 6, 2);
            AddWide(Key(L.T("ok"), Ui.Green, Color.White, delegate { DialogResult = DialogResult.OK; }), 8, 2);
            _keys.ResumeLayout();
        }

        void AddWide(Control c, int col, int span)
        {
            _keys.Controls.Add(c, col, 4);
            _keys.SetColumnSpan(c, span);
        }

        static Button Key(string text, Color back, Color fore, EventHandler click)
        {
            var b = Ui.Btn(text, 13, back, fore, click);
            b.Dock = DockStyle.Fill;
            b.Margin = new Padding(2);
            b.FlatAppearance.BorderSize = 1;
            b.TabStop = false;
            return b;
        }

        // Removes the selection, or else the character before the caret.
        void Backspace()
        {
            if (_box.SelectionLength == 0 && _box.SelectionStart > 0) _box.Select(_box.SelectionStart - 1, 1);
            _box.SelectedText = "";
        }
    }

    /// <summary>Large-type modal messages for a touch screen.</summary>
    public static class BigMsg
    {
        public static void Info(IWin32Window owner, string text) { Show(owner, text, Color.Black, L.T("ok"), null); }

        /// <summary>Shows the message in red; the caller logs the exception.</summary>
        public static void Error(IWin32Window owner, string text, Exception ex)
        {
            Show(owner, L.T("error") + "\n\n" + text, Ui.Red, L.T("ok"), null);
        }

        /// <summary>Yes gives true; No, Escape or closing gives false.</summary>
        public static bool Confirm(IWin32Window owner, string text)
        {
            return Show(owner, text, Color.Black, L.T("yes"), L.T("no")) == DialogResult.Yes;
        }

        /// <summary>The shop's cloud service failed: said plainly, with the service's own reason.</summary>
        public static void Cloud(IWin32Window owner, CloudException ex)
        {
            Store.Log("cloud: " + ex.Message);
            Show(owner, L.T("cloud_unreachable") + "\n\n" + ex.Message, Ui.Red, L.T("ok"), null);
        }

        static DialogResult Show(IWin32Window owner, string text, Color color, string yes, string no)
        {
            using (var f = new Form())
            {
                Ui.Setup(f, false);
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                f.MinimizeBox = f.MaximizeBox = false;
                f.ClientSize = new Size(560, 300);
                var t = Ui.Table(2, 2);
                Ui.Rows(t, new float[] { -100F, 72F });
                t.Padding = new Padding(16);
                var msg = Ui.WrapLbl(text, 14, false, ContentAlignment.MiddleCenter);
                msg.ForeColor = color;
                t.Controls.Add(msg, 0, 0);
                t.SetColumnSpan(msg, 2);
                var ok = Ui.Btn(yes, 14, Ui.Green, Color.White, delegate { f.DialogResult = no == null ? DialogResult.OK : DialogResult.Yes; });
                ok.Dock = DockStyle.Fill;
                f.AcceptButton = ok;
                if (no == null) { t.Controls.Add(ok, 0, 1); t.SetColumnSpan(ok, 2); f.CancelButton = ok; }
                else
                {
                    var cancel = Ui.Btn(no, 14, Ui.Gray, Color.White, delegate { f.DialogResult = DialogResult.No; });
                    cancel.Dock = DockStyle.Fill;
                    t.Controls.Add(ok, 0, 1);
                    t.Controls.Add(cancel, 1, 1);
                    f.CancelButton = cancel;
                }
                f.Controls.Add(t);
                return f.ShowDialog(owner);
            }
        }
    }
}
