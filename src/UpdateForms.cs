/*
 * Two borderless dialogs for the update flow: a Yes/No offer whose Ask returns true only for Yes,
 * and a download window that fetches the setup asynchronously into a .part file, renames it to
 * UpdateCheck.SetupPath and checks its SHA-256 before closing with OK. WebClient raises its events
 * on the UI thread it was started from, so the handlers update controls directly. The caller
 * launches the setup only on OK; cancel or close removes any .part file.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace SimplePOS
{
    /// <summary>Update offer: the whole message in one big label, a Yes (install now) / No (later) button pair below it.</summary>
    public class UpdateOfferForm : Form
    {
        public static bool Ask(IWin32Window owner, string text)
        {
            using (UpdateOfferForm dlg = new UpdateOfferForm(text))
            {
                // Escape maps to No through CancelButton; any result other than Yes counts as
                // later.
                return dlg.ShowDialog(owner) == DialogResult.Yes;
            }
        }

        UpdateOfferForm(string text)
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            SetClientSizeCore(620, 360);
            Padding = new Padding(14);

            TableLayoutPanel t = Ui.Table(2, 2);
            Ui.Cols(t, new float[] { -50, -50 });
            Ui.Rows(t, new float[] { -100, 80 });
            Label msg = Ui.Lbl(text, 13.5f, false, ContentAlignment.MiddleCenter);
            t.Controls.Add(msg, 0, 0);
            t.SetColumnSpan(msg, 2);

            Button yes = Ui.Btn(L.T("update_install_now"), 15, Ui.Green, Color.White, delegate { DialogResult = DialogResult.Yes; });
            yes.Dock = DockStyle.Fill;
            Button no = Ui.Btn(L.T("update_later"), 15, Ui.Gray, Color.White, delegate { DialogResult = DialogResult.No; });
            no.Dock = DockStyle.Fill;
            t.Controls.Add(yes, 0, 1);
            t.Controls.Add(no, 1, 1);
            Controls.Add(t);

            // Enter presses Yes.
            AcceptButton = yes;
            CancelButton = no;
        }
    }

    /// <summary>The download window of "Update now": a progress bar, and the setup only counts as ready after the sha256 check passes — a corrupted or interrupted download never runs.</summary>
    public class UpdateInstallForm : Form
    {
        readonly UpdateCheck.Info _info;
        readonly Label _status;
        readonly ProgressBar _bar;
        readonly Button _cancel;
        readonly string _path;
        WebClient _wc;
        /// <summary>
        /// Set only after the hash check passes; OnFormClosed deletes the .part file unless it is
        /// set.
        /// </summary>
        bool _done;

        public UpdateInstallForm(UpdateCheck.Info info)
        {
            _info = info;
            _path = UpdateCheck.SetupPath(info.Version);
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            SetClientSizeCore(560, 230);
            Padding = new Padding(16);

            TableLayoutPanel t = Ui.Table(1, 3);
            Ui.Rows(t, new float[] { -100, 40, 70 });
            _status = Ui.Lbl(L.T("update_downloading", info.Version), 13, true, ContentAlignment.MiddleCenter);
            t.Controls.Add(_status, 0, 0);
            _bar = new ProgressBar();
            _bar.Dock = DockStyle.Fill;
            _bar.Margin = new Padding(8);
            _bar.Maximum = 100;
            t.Controls.Add(_bar, 0, 1);
            _cancel = Ui.Btn(L.T("cancel"), 13, Ui.Gray, Color.White, delegate { Cancel(); });
            _cancel.Dock = DockStyle.Fill;
            _cancel.Margin = new Padding(120, 10, 120, 0);
            t.Controls.Add(_cancel, 0, 2);
            Controls.Add(t);

            CancelButton = _cancel;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                // A previous run already downloaded and verified this version — reuse it without touching the network.
                if (File.Exists(_path) && _info.Sha256.Length > 0 && UpdateCheck.Verify(_path, _info.Sha256))
                {
                    // Finish hashes the file again before setting OK.
                    Finish();
                    return;
                }
                WebProtocols.EnableTls12();
                _wc = new WebClient();
                _wc.Headers[HttpRequestHeader.UserAgent] = BrandPack.UserAgent(RunningBuild.Version);
                _wc.DownloadProgressChanged += delegate (object s, DownloadProgressChangedEventArgs a)
                {
                    // TotalBytesToReceive is -1 when the server sends no length, so the feed's
                    // Size is used; e.g. 3 MB of 12 MB gives 25%.
                    long total = a.TotalBytesToReceive > 0 ? a.TotalBytesToReceive : _info.Size;
                    // Math.Min caps the bar at 100 when more bytes arrive than the feed's Size
                    // said.
                    int pct = total > 0 ? (int)Math.Min(100, a.BytesReceived * 100 / total) : 0;
                    _bar.Value = pct;
                    _status.Text = L.T("update_downloading", _info.Version) + "  " + (a.BytesReceived / 1024 / 1024).ToString(Fmt.Inv) + " MB" + (total > 0 ? " / " + (total / 1024 / 1024).ToString(Fmt.Inv) + " MB (" + pct.ToString(Fmt.Inv) + "%)" : "");
                };
                _wc.DownloadFileCompleted += delegate (object s, AsyncCompletedEventArgs a)
                {
                    // A cancel deletes the .part file and closes with Cancel.
                    if (a.Cancelled) { Cleanup(); return; }
                    // Fail keeps the window open and turns the button into Close.
                    if (a.Error != null) { Fail(L.T("update_failed", a.Error.Message)); return; }
                    try
                    {
                        // File.Move does not overwrite, so an older setup at the path is removed
                        // first.
                        if (File.Exists(_path)) { File.Delete(_path); }
                        File.Move(_path + ".part", _path);
                        Finish();
                    }
                    catch (Exception ex) { Fail(L.T("update_failed", ex.Message)); }
                };
                // A malformed Url makes the Uri constructor throw, which the catch below turns
                // into a failure message.
                _wc.DownloadFileAsync(new Uri(_info.Url), _path + ".part");
            }
            catch (Exception ex)
            {
                Fail(L.T("update_failed", ex.Message));
            }
        }

        void Finish()
        {
            _status.Text = L.T("update_verifying");
            _bar.Value = 100;
            // DoEvents repaints the status before hashing a large file blocks the UI thread.
            Application.DoEvents();
            if (!UpdateCheck.Verify(_path, _info.Sha256))
            {
                // A mismatching file is removed so it can never be reused or launched.
                try { File.Delete(_path); } catch { }
                Store.Log("update " + _info.Version + ": sha256 mismatch, download deleted");
                Fail(L.T("update_sha_bad"));
                return;
            }
            _done = true;
            Store.Log("update " + _info.Version + ": downloaded to " + _path + " (" + new FileInfo(_path).Length.ToString(Fmt.Inv) + " bytes)");
            _status.Text = L.T("update_installing");
            Application.DoEvents();
            // Setting DialogResult closes the modal window with OK.
            DialogResult = DialogResult.OK;
        }

        void Fail(string text)
        {
            Store.Log("update " + _info.Version + ": " + text);
            _status.ForeColor = Ui.Red;
            _status.Text = text;
            _cancel.Text = L.T("close");
        }

        void Cancel()
        {
            // While downloading, the first click only asks to cancel; DownloadFileCompleted then
            // sees Cancelled and Cleanup closes the window. Otherwise, as after Fail, it closes at
            // once.
            if (_wc != null && _wc.IsBusy) { _wc.CancelAsync(); return; }
            DialogResult = DialogResult.Cancel;
        }

        void Cleanup()
        {
            try { File.Delete(_path + ".part"); } catch { }
            DialogResult = DialogResult.Cancel;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // A download still running is cancelled; its completion then deletes the .part file.
            if (_wc != null) { try { _wc.CancelAsync(); _wc.Dispose(); } catch { } }
            // After a successful Finish the .part file has already been renamed, so nothing is
            // left to delete.
            if (!_done) { try { File.Delete(_path + ".part"); } catch { } }
        }
    }
}
