/*
 * Fetches a version feed, decides whether its version is newer than the running build, and gets
 * the setup onto disk either silently on a worker thread or through a progress window. CheckAsync
 * fetches on the thread pool and hands the result back to the owner form's UI thread before
 * offering or downloading. A background download leaves a one-line marker that the ApplicationExit
 * handler registered by HookExit passes to InstallPending. Every start of a setup goes through
 * Launch, which checks the TEMP location, the SHA-256 and the signer again while holding the file
 * open.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace SimplePOS
{
    /// <summary>
    /// In-app updates: fetch the published version manifest and, when it is newer than the
    /// running build, offer it or download it in the background and install it at exit.
    /// </summary>
    public static class UpdateCheck
    {
        /// <summary>Silent setup switches used every time the setup is launched.</summary>
        public const string SilentArgs = "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS";

        /// <summary>Feed address override; normally null and VersionUrl is used.</summary>
        internal static string FeedOverride;
        public static string VersionUrl { get { return BrandPack.UpdateFeedUrl; } }

        /// <summary>This machine's update mode.</summary>
        public static string Mode()
        {
            // CheckAsync compares the result only against "never" and "auto"; any other value
            // leads to an offer.
            return UpdateModes.Resolve(Store.Settings.Get("update_auto", ""), Store.Settings.GetBool("update_auto_chosen", false));
        }

        /// <summary>The marker of the saved new setup waiting to be run at the next exit (one line: ver TAB path TAB sha256).</summary>
        public static string PendingMarker { get { return Path.Combine(Store.DataDir, "update-pending.txt"); } }

        /// <summary>Where the setup of a version is saved: in TEMP with a fixed name.</summary>
        public static string SetupPath(string ver)
        {
            // Only letters, digits and dots of the version are kept, so it cannot add separators
            // to the file name; e.g. "2.1.0-beta/x" gives prefix + "2.1.0betax.exe". One version
            // always maps to one path, which lets a download be reused and lets the marker, the
            // dialog and Launch agree on the file.
            return Path.Combine(Path.GetTempPath(), BrandPack.SetupPrefix + Regex.Replace(ver, "[^0-9A-Za-z.]", "") + ".exe");
        }

        /// <summary>Background check at most once per day, for admins only: in auto mode a newer setup is downloaded silently, in the other modes it is offered. A failed fetch is only logged.</summary>
        public static void CheckAsync(Form owner)
        {
            // The owner is needed to hand the result back to its UI thread with BeginInvoke, so
            // without one nothing is checked.
            if (owner == null) { return; }
            try
            {
                PhoneHome.Daily();
                // PhoneHome.Daily runs before this test, so it is called even when checks are off
                // or the user is not an admin.
                if (!Store.Settings.GetBool("update_check", true) || !Session.IsAdmin) { return; }
                string mode = Mode();
                if (mode == "never") { return; }
                string today = Fmt.Date(DateTime.Today);
                // update_last is written only inside the UI callback after a successful fetch, so
                // a failed fetch leaves it unchanged and the next call tries again the same day.
                if (Store.Settings.Get("update_last", "") == today) { return; }
                // Registered before any fetch, so a marker left by an earlier run's download is
                // still installed at this run's exit even if the feed cannot be reached.
                HookExit();
                ThreadPool.QueueUserWorkItem(delegate
                {
                    Info info;
                    // Any network or parse error ends the work item after logging, before any UI
                    // is touched.
                    try { info = Fetch(); } catch (Exception e) { Store.Log("update check: " + e.Message); return; }
                    try
                    {
                        // BeginInvoke moves the settings write, the download start and any dialog
                        // onto the owner's thread; if the form's handle is gone it throws, and the
                        // empty catch below absorbs that.
                        owner.BeginInvoke((MethodInvoker)delegate
                        {
                            try
                            {
                                Store.Settings.Set("update_last", today);
                                Store.Settings.Save();
                                // The date is saved even when up to date, so an unchanged feed is
                                // not fetched again today.
                                if (!info.Newer) { return; }
                                Store.Log("update check: " + info.Version + " available (running " + RunningBuild.Version + "), mode " + mode);
                                if (mode == "auto") { DownloadInBackground(info); }
                                else { Offer(owner, info); }
                            }
                            catch (Exception e) { Store.Log(e); }
                        });
                    }
                    catch { }
                });
            }
            catch (Exception e) { Store.Log(e); }
        }

        /// <summary>The check button: fetches the manifest and returns the report.</summary>
        public static string CheckNow(Form owner) { return CheckNowReport(owner, Fetch()); }

        /// <summary>Report and install offer from an already fetched manifest.</summary>
        public static string CheckNowReport(Form owner, Info info)
        {
            // Size is bytes shown in whole megabytes by integer division, e.g. 5767168 bytes gives
            // 5 MB and anything under 1 MB shows 0 MB. The check mark appears whenever the feed
            // gave any sha256 text.
            string report = L.T("update_probe", info.Version, RunningBuild.Version)
                + (info.Sha256.Length > 0 ? "  sha256 \u2713" : "")
                + (info.Size > 0 ? "  " + (info.Size / 1024 / 1024).ToString(Fmt.Inv) + " MB" : "");
            if (!info.Newer) { return report + "\r\n" + L.T("update_uptodate"); }
            // An empty Url means the feed had none or Fetch cleared it because SafeDownload
            // refused it.
            if (info.Url.Length == 0) { return report + "\r\n" + L.T("update_no_url"); }
            Offer(owner, info);
            return report;
        }

        /// <summary>Asks whether to install now ("Yes" / "Later"); a version without a download url is only announced.</summary>
        public static void Offer(Form owner, Info info)
        {
            if (info.Url.Length == 0)
            {
                BigMsg.Info(owner, L.T("update_available_nourl", info.Version, RunningBuild.Version, info.Notes));
                return;
            }
            // Ask returns true only for the Yes button.
            if (UpdateOfferForm.Ask(owner, L.T("update_offer", info.Version, RunningBuild.Version, info.Notes)))
            {
                Install(owner, info);
            }
            else
            {
                Store.Log("update " + info.Version + ": later");
            }
        }

        /// <summary>Download inside a progress window, then start the verified silent setup and exit.</summary>
        public static void Install(Form owner, Info info)
        {
            // The dialog returns OK only after its own download and SHA-256 check; cancel or
            // failure returns here without launching.
            using (UpdateInstallForm dlg = new UpdateInstallForm(info))
            {
                if (dlg.ShowDialog(owner) != DialogResult.OK) { return; }
            }
            // Launch reads the same SetupPath the dialog wrote and checks it again under a held
            // handle.
            if (Launch(SetupPath(info.Version), info.Version, info.Sha256))
            {
                Application.Exit();
            }
            else
            {
                BigMsg.Info(owner, L.T("update_not_started"));
            }
        }

        /// <summary>Silent download once per version per run; the setup runs at the next exit.</summary>
        internal static void AutoDownload(Info info)
        {
            // Registered even when there is nothing to download, so an earlier marker still
            // installs at exit.
            HookExit();
            if (info == null || !info.Newer || info.Url.Length == 0) { return; }
            lock (_autoLock)
            {
                // _autoVersion holds the last version started, under the lock, so repeated calls
                // for one version from any thread start a single download per run; a different
                // version replaces it.
                if (_autoVersion == info.Version) { return; }
                _autoVersion = info.Version;
            }
            DownloadInBackground(info);
        }

        /// <summary>Hooks the install at exit without starting a download.</summary>
        internal static void HookExitOnce() { HookExit(); }

        /// <summary>Install from a notice; a version without a download url is only announced.</summary>
        internal static void InstallFromNotice(Form owner, Info info)
        {
            if (info.Url.Length == 0)
            {
                BigMsg.Info(owner, L.T("update_available_nourl", info.Version, RunningBuild.Version, info.Notes));
                return;
            }
            Install(owner, info);
        }

        /// <summary>
        /// Writes to a .part file first so an interrupted download never sits at the final path,
        /// and writes the pending marker only for a file whose hash matches.
        /// </summary>
        static void DownloadInBackground(Info info)
        {
            if (info.Url.Length == 0) { return; }
            string path = SetupPath(info.Version);
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // An existing file is reused only when the feed has a hash and the file
                    // matches it; otherwise it is fetched again.
                    if (!File.Exists(path) || info.Sha256.Length == 0 || !Verify(path, info.Sha256))
                    {
                        WebProtocols.EnableTls12();
                        using (WebClient wc = new WebClient())
                        {
                            wc.Headers[HttpRequestHeader.UserAgent] = BrandPack.UserAgent(RunningBuild.Version);
                            wc.DownloadFile(info.Url, path + ".part");
                        }
                        // File.Move does not overwrite, so an older file at the path is deleted
                        // first.
                        if (File.Exists(path)) { File.Delete(path); }
                        File.Move(path + ".part", path);
                    }
                    // Verify returns false on an empty hash, so a download made without a sha256
                    // is deleted here.
                    if (!Verify(path, info.Sha256))
                    {
                        File.Delete(path);
                        Store.Log("update " + info.Version + ": sha256 mismatch, download deleted");
                        return;
                    }
                    // One tab-separated line without a BOM that InstallPending splits; it replaces
                    // any earlier marker, so only the latest download is pending.
                    File.WriteAllText(PendingMarker, info.Version + "\t" + path + "\t" + info.Sha256 + "\r\n", new UTF8Encoding(false));
                    Store.Log("update " + info.Version + ": downloaded to " + path + ", installs at the next exit");
                }
                catch (Exception e)
                {
                    Store.Log("update " + info.Version + " download: " + e.Message);
                    try { File.Delete(path + ".part"); } catch { }
                }
            });
        }

        static void HookExit()
        {
            // The flag keeps ApplicationExit from getting a second handler, which would run
            // InstallPending twice.
            if (_exitHooked) { return; }
            _exitHooked = true;
            // atExit only changes the wording of the mismatch log line.
            Application.ApplicationExit += delegate { UpdateCheck.InstallPending(true); };
        }

        /// <summary>A saved new setup whose version is newer than the running one: start it now. Everything is re-checked: never an older version, and never on a sha256 mismatch (the file is deleted). Returns whether a setup was started.</summary>
        public static bool InstallPending(bool atExit)
        {
            try
            {
                if (!File.Exists(PendingMarker)) { return false; }
                // Trim drops the trailing CRLF before the line is split on tabs.
                string[] p = File.ReadAllText(PendingMarker, Encoding.UTF8).Trim().Split('\t');
                // Deleted before any check, so each marker is tried at most once whatever the
                // outcome.
                File.Delete(PendingMarker);
                if (p.Length < 2) { return false; }
                // A marker without a third field gets an empty hash, which Verify and Launch both
                // refuse.
                string ver = p[0].Trim(), path = p[1].Trim(), sha = p.Length > 2 ? p[2].Trim() : "";
                if (!File.Exists(path)) { return false; }
                // A pending setup whose version equals or is older than the running one is deleted
                // instead of run.
                if (!Newer(ver, RunningBuild.Version))
                {
                    try { File.Delete(path); } catch { }
                    return false;
                }
                // Only a setup this program downloaded itself into TEMP is accepted from the marker.
                if (!UpdateTrust.PathOk(path, DownloadDir, BrandPack.SetupPrefix))
                {
                    Store.Log("update " + ver + ": pending setup refused (not the program's own download): " + path);
                    return false;
                }
                if (!Verify(path, sha))
                {
                    try { File.Delete(path); } catch { }
                    Store.Log("update " + ver + ": sha256 mismatch at " + (atExit ? "exit" : "start") + ", deleted");
                    return false;
                }
                // Launch repeats the location and hash checks on a held handle and adds the
                // signature check.
                return Launch(path, ver, sha);
            }
            catch (Exception e) { Store.Log(e); return false; }
        }

        /// <summary>The folder a setup download may live in: TEMP.</summary>
        public static string DownloadDir { get { return Path.GetTempPath(); } }

        /// <summary>Start a verified setup file silently. The file is held open while its hash and signature are checked and the setup is started. A true result means the caller must exit.</summary>
        static bool Launch(string path, string ver, string sha)
        {
            try
            {
                // Launch is reached from both Install and InstallPending, so the location rule is
                // applied here as well.
                if (!UpdateTrust.PathOk(path, DownloadDir, BrandPack.SetupPrefix))
                {
                    Store.Log("update " + ver + ": refused, not the program's own download: " + path);
                    return false;
                }
                // The check and the start happen while the file is held open without write or delete sharing, so it cannot be swapped in between.
                using (FileStream hold = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Hashed from the held stream rather than by reopening the path, so it covers
                    // the exact bytes that stay locked until the process has started.
                    string hash = Sha256Hex(hold);
                    // A 64-character hash never equals blank text, and the IsBlank test refuses a
                    // blank expected hash outright.
                    if (!string.Equals(hash, (sha ?? "").Trim(), StringComparison.OrdinalIgnoreCase) || Fmt.IsBlank(sha))
                    {
                        Store.Log("update " + ver + ": refused, sha256 mismatch at launch");
                        return false;
                    }
                    // The setup must also carry a valid signature of the expected publisher.
                    string why;
                    // The held stream goes along with the path so the signature check works on the
                    // same open handle.
                    if (!SignedSetup.Check(path, hold, out why))
                    {
                        Store.Log("update " + ver + ": refused, " + why);
                        return false;
                    }
                    // Starting through the shell lets Windows show an elevation prompt if the
                    // setup asks for one; the held stream is closed only after the start.
                    Process.Start(new ProcessStartInfo(path, SilentArgs) { UseShellExecute = true });
                }
                Store.Log("update " + ver + ": setup started " + path + " " + SilentArgs);
                return true;
            }
            catch (Exception e)
            {
                Store.Log("update " + ver + ": could not start the setup: " + e.Message);
                return false;
            }
        }

        /// <summary>Manifest check before any download: a url needs a 64-hex sha256, and only https — or plain http toward loopback — is downloaded.</summary>
        public static bool SafeDownload(string url, string sha256)
        {
            // The hash is tested first: blank text, 63 characters or any non-hex character fail
            // before the url is looked at. Then an https url passes, and plain http passes only
            // when its host is loopback.
            if (Fmt.IsBlank(url) || Fmt.IsBlank(sha256) || !Regex.IsMatch(sha256.Trim(), "^[0-9a-fA-F]{64}$")) { return false; }
            Uri u;
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out u)) { return false; }
            if (u.Scheme == Uri.UriSchemeHttps) { return true; }
            return u.Scheme == Uri.UriSchemeHttp && u.IsLoopback;
        }

        /// <summary>
        /// Trimmed and compared ignoring case, so an uppercase hash from the feed matches the
        /// lowercase hex of Sha256Hex; blank expected text always fails.
        /// </summary>
        public static bool Verify(string path, string expectedHex)
        {
            if (Fmt.IsBlank(expectedHex)) { return false; }
            return string.Equals(Sha256Hex(path), expectedHex.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public static string Sha256Hex(string path)
        {
            using (FileStream fs = File.OpenRead(path)) { return Sha256Hex(fs); }
        }

        /// <summary>SHA-256 of an open stream from its start.</summary>
        public static string Sha256Hex(Stream fs)
        {
            // Resetting the position makes an already-read stream, such as the held setup, hash
            // from byte 0; the stream must be seekable.
            fs.Position = 0;
            using (SHA256 sha = new SHA256Managed())
            {
                byte[] h = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(64);
                // 32 bytes as two lowercase hex digits each give the 64-character string Verify
                // compares.
                foreach (byte b in h) { sb.Append(b.ToString("x2")); }
                return sb.ToString();
            }
        }

        /// <summary>Self-test of the real manifest without changing anything: compares against the given version instead of the running one.</summary>
        public static string Probe(string pretendVersion)
        {
            Info info = Fetch();
            // An empty feed version reports up to date; nothing is written, downloaded or offered.
            bool newer = info.Version.Length > 0 && Newer(info.Version, pretendVersion);
            return "server version: " + info.Version + " | url: " + info.Url + " | sha256: " + (info.Sha256.Length > 0 ? info.Sha256 : "-") + " | size: " + info.Size.ToString(Fmt.Inv) + " | notes: " + info.Notes.Length + " chars | running " + pretendVersion + " -> " + (newer ? "UPDATE OFFERED" : "up to date");
        }

        /// <summary>
        /// Filled by Fetch; every string starts empty instead of null so callers test Length
        /// directly. Newer compares against the running version each time it is read.
        /// </summary>
        public class Info
        {
            public string Version = "";
            public string Url = "";
            public string Notes = "";
            public string Sha256 = "";
            public long Size;
            /// <summary>Notes by interface language; Notes holds the one for the current language.</summary>
            public string NotesAr = "";
            public string NotesEn = "";
            public bool Newer { get { return Version.Length > 0 && UpdateCheck.Newer(Version, RunningBuild.Version); } }
        }

        /// <summary>
        /// Guards only _autoVersion in AutoDownload.
        /// </summary>
        static readonly object _autoLock = new object();
        static string _autoVersion = "";
        static bool _exitHooked;

        /// <summary>Reads the feed; a download url without a valid sha256 or not on https is cleared.</summary>
        public static Info Fetch()
        {
            // FeedOverride wins whenever it is non-null.
            string j = Fetch(FeedOverride ?? VersionUrl);
            Info info = new Info();
            info.Version = Get(j, "version");
            info.Url = Get(j, "url");
            info.Sha256 = Get(j, "sha256");
            // Whatever SafeDownload refuses is cleared here rather than downloaded.
            if (!SafeDownload(info.Url, info.Sha256)) { if (info.Url.Length > 0) { Store.Log("update " + info.Version + ": no sha256 or not https, not downloaded"); } info.Url = ""; }
            info.NotesAr = Get(j, "notes_ar");
            info.NotesEn = Get(j, "notes_en");
            // Notes is picked once, at fetch time, from the current interface language.
            info.Notes = L.IsArabic ? info.NotesAr : info.NotesEn;
            // Matched apart from Get because the size may be a bare number or a quoted one;
            // "size": 5767168 and "size": "5767168" both give 5767168. A value too big for long
            // makes TryParse fail and leaves Size at 0.
            Match sm = Regex.Match(j ?? "", "\"size\"\\s*:\\s*\"?(\\d+)");
            if (sm.Success) { long.TryParse(sm.Groups[1].Value, out info.Size); }
            return info;
        }

        /// <summary>
        /// Compares dot-separated segments as integers, treating missing ones as 0; e.g. 1.10 vs
        /// 1.9 gives 10 &gt; 9, true, while 1.2 vs 1.2.0 is equal throughout, false. A segment that
        /// is not a plain integer, such as "3-beta", counts as 0.
        /// </summary>
        public static bool Newer(string a, string b)
        {
            string[] x = a.Split('.'), y = b.Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int p = 0, q = 0;
                if (i < x.Length) { int.TryParse(x[i].Trim(), out p); }
                if (i < y.Length) { int.TryParse(y[i].Trim(), out q); }
                if (p != q) { return p > q; }
            }
            return false;
        }

        static string Fetch(string url)
        {
            WebProtocols.EnableTls12();
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            // Timeout bounds GetResponse and ReadWriteTimeout each read, both 8000 ms.
            r.Timeout = 8000;
            r.ReadWriteTimeout = 8000;
            r.UserAgent = BrandPack.UserAgent(RunningBuild.Version);
            using (WebResponse resp = r.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Finds the first "key": "text" pair anywhere in the text with a regex rather than parsing
        /// JSON; a value that is not a quoted string yields empty.
        /// </summary>
        static string Get(string json, string key)
        {
            Match m = Regex.Match(json ?? "", "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            if (!m.Success) { return ""; }
            return Regex.Replace(m.Groups[1].Value, "\\\\([n\"/\\\\])", e => e.Groups[1].Value == "n" ? "\n" : e.Groups[1].Value);
        }
    }

    /// <summary>Digital signature of a downloaded setup: WinVerifyTrust (WINTRUST_ACTION_GENERIC_VERIFY_V2, no revocation checks) plus the signer certificate's subject against the expected publisher.</summary>
    public static class SignedSetup
    {
        /// <summary>
        /// The same action is passed to the verify call and the close call so they act on one
        /// state.
        /// </summary>
        static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        const uint UiNone = 2, RevokeNone = 0, ChoiceFile = 1, StateVerify = 1, StateClose = 2;
        const uint SaferFlag = 0x100;

        /// <summary>Checks the signature of the held file and its signer; on failure the reason is returned in why.</summary>
        public static bool Check(string path, FileStream hold, out string why)
        {
            why = "";
            int result;
            IntPtr pFileInfo = IntPtr.Zero;
            try
            {
                WinTrustFileInfo fi = new WinTrustFileInfo();
                fi.cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
                fi.pcwszFilePath = path;
                // The held handle is passed with the path so the check reads the open file;
                // without a stream the handle is zero and only the path is used.
                fi.hFile = hold != null ? hold.SafeFileHandle.DangerousGetHandle() : IntPtr.Zero;
                // The struct is copied to unmanaged memory for td.pFile; the finally block frees
                // it with DestroyStructure first so the marshalled path string is released too.
                pFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                Marshal.StructureToPtr(fi, pFileInfo, false);

                WinTrustData td = new WinTrustData();
                td.cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData));
                td.dwUIChoice = UiNone;
                td.fdwRevocationChecks = RevokeNone;
                td.dwUnionChoice = ChoiceFile;
                td.pFile = pFileInfo;
                td.dwStateAction = StateVerify;
                td.dwProvFlags = SaferFlag;

                // Zero means the file's signature is trusted under the given policy.
                result = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref td);

                // The verify call leaves state in hWVTStateData; the second call with the close
                // action releases it, and its result is ignored.
                td.dwStateAction = StateClose;
                WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref td);
            }
            catch (Exception e) { why = "signature check failed: " + e.Message; return false; }
            finally
            {
                if (pFileInfo != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(pFileInfo, typeof(WinTrustFileInfo));
                    Marshal.FreeHGlobal(pFileInfo);
                }
            }

            // The failure code is shown as eight hex digits.
            if (result != 0) { why = "no valid signature (0x" + result.ToString("x8", Fmt.Inv) + ")"; return false; }

            string subject;
            try
            {
                // Reads the signer certificate from the path; this runs while the caller still
                // holds the file open.
                X509Certificate signer = X509Certificate.CreateFromSignedFile(path);
                using (X509Certificate2 cert = new X509Certificate2(signer))
                {
                    subject = cert.Subject;
                }
            }
            catch (Exception e) { why = "no signer certificate: " + e.Message; return false; }

            // The decision on the subject belongs entirely to UpdateTrust.PublisherOk.
            if (!UpdateTrust.PublisherOk(subject)) { why = "signed by someone else: " + subject; return false; }
            return true;
        }

        /// <summary>
        /// Field order and Unicode strings must match the native WINTRUST_FILE_INFO for cbStruct
        /// and the pointer copy to be right.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WinTrustFileInfo
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Field order must match the native WINTRUST_DATA; cbStruct tells the native side its
        /// size.
        /// </summary>
        struct WinTrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// LPStruct passes the Guid by pointer as the native call expects.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);
    }
}
