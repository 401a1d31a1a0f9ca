/*
 * Finds the records a secondary till holds that the central backup lacks, shows them for review,
 * and after a send shows what happened to each one. Open checks the till role and manager rights,
 * then runs TillLink.CheckRestore and opens the form with the preview and no report. Fill draws
 * the preview while _report is null. Send stores the report from TillLink.SendAgain in _report and calls
 * Fill again, so the same list and header switch to the results and the send button disappears.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SimplePOS
{
    /// <summary>
    /// Check for missed data on a secondary till.
    ///
    /// This reads the central backup, lists what it does not have, and sends that back. What is already
    /// there is reported as such rather than sent twice. Credit payments, customer records and reward
    /// points are listed too.
    /// </summary>
    public class LinkRestoreForm : Form
    {
        /// <summary>
        /// Preview from CheckRestore. It is fixed for the form's lifetime and is the input to
        /// SendAgain.
        /// </summary>
        private readonly TillLink.RestorePreview _preview;
        /// <summary>
        /// Null until a send succeeds. Fill picks its layout from this field.
        /// </summary>
        private TillLink.RestoreReport _report;
        private readonly Label _head;
        private readonly ListView _list;
        private readonly Button _send, _close;

        /// <summary>
        /// Checks run in order: not secondary, then manager rights, then the backup check. Each
        /// failure shows a message and returns without opening the form.
        /// </summary>
        public static void Open(IWin32Window owner)
        {
            try
            {
                if (!TillLink.IsSecondary)
                {
                    BigMsg.Info(owner, L.T("lr_not_secondary"));
                    return;
                }
                // Sending data back takes a manager.
                if (!Session.IsAdmin && Store.Users.Count > 0 && !LoginForm.Elevate(owner))
                {
                    BigMsg.Info(owner, L.T("lr_managers_only"));
                    return;
                }
                // The preview comes back as a value. A failure is reported through its Error text,
                // not by an exception.
                var p = WaitCursor.Run(delegate { return TillLink.CheckRestore(); });
                if (p.Error.Length > 0)
                {
                    BigMsg.Info(owner, L.T("lr_failed", p.Error));
                    return;
                }
                // Passing a null report makes the form open on the preview.
                using (var f = new LinkRestoreForm(p, null)) f.ShowDialog(owner);
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(owner, ex.Message, ex);
            }
        }

        /// <summary>
        /// Column widths add up to 890 for the preview and 900 for the report. Both fit in the
        /// 940-wide client area less 2 × 16 padding, which leaves 908.
        /// </summary>
        public LinkRestoreForm(TillLink.RestorePreview p, TillLink.RestoreReport report)
        {
            _preview = p;
            _report = report;
            Ui.Setup(this);
            Text = L.T("lr_title");
            ClientSize = new Size(940, 620);
            StartPosition = FormStartPosition.CenterParent;

            var t = Ui.Table(1, 3);
            Ui.Rows(t, new float[] { 150F, -100F, 72F });
            t.Padding = new Padding(16);

            _head = Ui.WrapLbl("", 13, true, L.IsRtl ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft);
            _head.Dock = DockStyle.Fill;
            t.Controls.Add(_head, 0, 0);

            _list = Ui.BigList(12, 34);
            t.Controls.Add(_list, 0, 1);

            var buttons = Ui.Table(2, 1);
            Ui.Cols(buttons, new float[] { -50F, -50F });
            _send = Ui.Btn(L.T("lr_send"), 14, Ui.Green, Color.White, delegate { Send(); });
            _send.Dock = DockStyle.Fill;
            _close = Ui.Btn(L.T("lr_close"), 14, Ui.Gray, Color.White, delegate { Close(); });
            _close.Dock = DockStyle.Fill;
            buttons.Controls.Add(_send, 0, 0);
            buttons.Controls.Add(_close, 1, 0);
            t.Controls.Add(buttons, 0, 2);

            Controls.Add(t);
            CancelButton = _close;
            Fill();
        }

        /// <summary>
        /// DateTime.MinValue marks an unknown time and shows as an empty cell. Any other value uses
        /// the invariant format, such as 2024-03-05 14:07.
        /// </summary>
        private static string When(DateTime t)
        {
            return t == DateTime.MinValue ? "" : t.ToString("yyyy-MM-dd HH:mm", Fmt.Inv);
        }

        private string BackupText
        {
            get
            {
                var t = _preview.BackupTime;
                // The header shows wording for an unknown date rather than the blank that When
                // would give.
                return t > DateTime.MinValue ? When(t) : L.T("lr_unknown_date");
            }
        }

        // Also called after sending, to show the report.
        private void Fill()
        {
            // BeginUpdate and EndUpdate bracket the rebuild. Columns are cleared as well as items
            // because the two layouts have different columns.
            _list.BeginUpdate();
            _list.Items.Clear();
            _list.Columns.Clear();
            if (_report == null)
            {
                _list.Columns.Add(L.T("lr_col_no"), 200);
                _list.Columns.Add(L.T("lr_col_time"), 220);
                _list.Columns.Add(L.T("lr_col_total"), 180);
                _list.Columns.Add(L.T("lr_col_what"), 290);
                foreach (var s in _preview.Receipts)
                    _list.Items.Add(Row(s.DisplayNo, When(s.Time), Fmt.Money(s.Total), L.T("lr_kind_receipt")));
                // For credit and points rows, a receipt number of 0 means none and leaves the cell
                // blank. Credit amounts are minor units turned into money, while points amounts
                // are shown as a plain count.
                foreach (var it in _preview.Credit)
                    _list.Items.Add(Row(it.Receipt > 0 ? it.Receipt.ToString(Fmt.Inv) : "", When(it.Queued),
                        Fmt.Money(Money.FromMinor(it.Amount)), L.T("lr_kind_credit") + " · " + it.Get("name")));
                foreach (var it in _preview.Points)
                    _list.Items.Add(Row(it.Receipt > 0 ? it.Receipt.ToString(Fmt.Inv) : "", When(it.Queued),
                        it.Amount.ToString(Fmt.Inv), L.T("lr_kind_points") + " · " + it.Get("name")));
                foreach (var it in _preview.Customers)
                    _list.Items.Add(Row("", When(it.Queued), "", L.T("lr_kind_customer") + " · " + it.Get("name")));
                // Damaged records are shown rather than hidden: the list has to say what it has NOT
                // put back as well as what it has.
                foreach (var x in _preview.Exceptions)
                {
                    var it = Row(x.No > 0 ? x.No.ToString(Fmt.Inv) : "",
                        When(x.Time),
                        x.Total != 0 ? Fmt.Money(x.Total) : "",
                        (x.Kind == "legacy" ? L.T("lr_kind_legacy") : L.T("lr_res_check"))
                            + " · " + (x.Reason.Length > 0 ? x.Reason : x.What));
                    it.ForeColor = Ui.Orange;
                    _list.Items.Add(it);
                }

                // Lead with what is wrong, not a wall of numbers.
                _head.Text = _preview.Missing == 0 && _preview.Exceptions.Count == 0
                    ? L.T("lr_none", _preview.Id.Length > 0 ? BackupText : When(_preview.From))
                    : (_preview.Id.Length > 0
                        ? L.T("lr_head", BackupText, _preview.Receipts.Count)
                        : L.T("lr_head_manual", When(_preview.From), _preview.Receipts.Count))
                        + (_preview.Credit.Count + _preview.Points.Count + _preview.Customers.Count > 0
                            ? "\n" + L.T("lr_lines", _preview.Credit.Count, _preview.Points.Count, _preview.Customers.Count)
                            : "")
                        + (_preview.LinesError.Length > 0 ? "\n" + _preview.LinesError : "")
                        + (_preview.Exceptions.Count > 0 ? "\n" + L.T("lr_exceptions", _preview.Exceptions.Count) : "");
                // When nothing is missing but exceptions are listed, the button becomes an acknowledgement.
                _send.Text = _preview.Missing == 0 && _preview.Exceptions.Count > 0 ? L.T("lr_ack") : L.T("lr_send");
                // Stays disabled only when there is nothing to send and nothing to acknowledge.
                _send.Enabled = _preview.Missing > 0 || _preview.Exceptions.Count > 0;
                _send.Visible = true;
            }
            else
            {
                _list.Columns.Add(L.T("lr_col_no"), 110);
                _list.Columns.Add(L.T("lr_col_time"), 190);
                _list.Columns.Add(L.T("lr_col_total"), 120);
                _list.Columns.Add(L.T("lr_col_result"), 150);
                _list.Columns.Add(L.T("lr_col_reason"), 330);
                foreach (var e in _report.Rows)
                {
                    // Receipt rows show What as their number. Checked rows and other kinds show
                    // the numeric No, with 0 giving a blank cell.
                    var no = e.Kind == "receipt" ? e.What : (e.No > 0 ? e.No.ToString(Fmt.Inv) : "");
                    if (e.Result == "check") no = e.No > 0 ? e.No.ToString(Fmt.Inv) : "";
                    var it = Row(no, When(e.Time),
                        e.Kind == "points" ? e.Total.ToString("0", Fmt.Inv) : (e.Total != 0 ? Fmt.Money(e.Total) : ""),
                        L.T(e.Result == "sent" ? "lr_res_sent" : e.Result == "there" ? "lr_res_there"
                            : e.Result == "check" ? "lr_res_check" : "lr_res_refused"));
                    // Receipt rows that were not checked get no description. Otherwise the kind
                    // label comes first and What is added, except for "stop" rows. The separator
                    // appears only when a label exists, so a "credit" row with What "X" gives
                    // "credit label · X", while a kind with no label gives just "X".
                    var what = e.Kind == "receipt" && e.Result != "check" ? "" : KindText(e.Kind)
                        + (e.Kind != "stop" && e.What.Length > 0 ? (KindText(e.Kind).Length > 0 ? " · " : "") + e.What : "");
                    if (!string.IsNullOrEmpty(e.Reason)) what += (what.Length > 0 ? " · " : "") + e.Reason;
                    it.SubItems.Add(what);
                    if (e.Result == "refused") it.ForeColor = Ui.Red;
                    else if (e.Result == "check") it.ForeColor = Ui.Orange;
                    _list.Items.Add(it);
                }
                _head.Text = L.T("lr_report_head", _report.SentCount, _report.ThereCount, _report.RefusedCount,
                        _report.File.Length > 0 ? _report.File : "-")
                    + (_report.Stopped ? "\n" + L.T("lr_stopped") : "")
                    + (_report.Verify != null ? "\n" + (_report.Verify.Missing == 0 ? L.T("lr_verified")
                        : L.T("lr_verify_missing", _report.Verify.Missing)) : "")
                    + (_report.Exceptions > 0 ? "\n" + L.T("lr_exceptions", _report.Exceptions) : "");
                // Hidden after a report, so the same preview cannot be sent a second time from
                // this form.
                _send.Visible = false;
            }
            _list.EndUpdate();
        }

        /// <summary>
        /// Kinds without a label, such as "receipt" and "stop", return an empty string. Fill checks
        /// for that before adding a separator.
        /// </summary>
        private static string KindText(string kind)
        {
            switch (kind)
            {
                case "credit": return L.T("lr_kind_credit");
                case "points": return L.T("lr_kind_points");
                case "customer": return L.T("lr_kind_customer");
                case "legacy": return L.T("lr_kind_legacy");
                default: return "";
            }
        }

        /// <summary>
        /// The first value becomes the item text and the rest become sub-items in order. At least
        /// one value is required.
        /// </summary>
        private static ListViewItem Row(params string[] cols)
        {
            var it = new ListViewItem(cols[0]);
            for (int i = 1; i < cols.Length; i++) it.SubItems.Add(cols[i]);
            return it;
        }

        /// <summary>Sends the listed records again and shows the report.</summary>
        private void Send()
        {
            try
            {
                // Disabled before the call so a second click cannot start a second send. It is
                // re-enabled only when the send throws.
                _send.Enabled = false;
                _report = WaitCursor.Run(delegate { return TillLink.SendAgain(_preview); });
                Fill();
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, ex.Message, ex);
                _send.Enabled = true;
            }
        }

        /// <summary>
        /// Shows the form without a dialog at a spot far left of any normal screen position.
        /// DoEvents then processes the pending messages so layout and Fill output take effect.
        /// </summary>
        internal void ShowOffScreen()
        {
            StartPosition = FormStartPosition.Manual;
            Location = new Point(-5000, 0);
            Show();
            Application.DoEvents();
        }
    }
}
