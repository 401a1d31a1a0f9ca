/*
 * In-app updates against a feed the test serves on 127.0.0.1: each job as the program calls it, then
 * the rules they rest on. No setup ever starts: off Windows the signature check refuses it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static SimplePOS.Tests.UiDriver;
using static SimplePOS.UpdateCheck;

namespace SimplePOS.Tests
{
    /// <summary>Mono's forms context posts to the process's first UI thread; this one posts to a UiDriver thread.</summary>
    sealed class HereContext : SynchronizationContext
    {
        /// <summary>
        /// A control created on whichever thread builds this context; forcing its handle binds it
        /// to that thread's message loop.
        /// </summary>
        readonly Control _c = new Control();
        public HereContext() { GC.KeepAlive(_c.Handle); }
        /// <summary>
        /// Posting through BeginInvoke makes awaited work resume on the UiDriver thread that made
        /// this context.
        /// </summary>
        public override void Post(SendOrPostCallback d, object s) { _c.BeginInvoke(d, s); }
    }

    public class UpdateTests : IDisposable
    {
        readonly TempData _data = new TempData();
        readonly HttpListener _web = new HttpListener();
        readonly string _root;
        /// <summary>
        /// Response bodies keyed by request path without its leading slash; a name not in the map
        /// gets a 404.
        /// </summary>
        readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Path and query of each request, in order of arrival; it is locked because Answer runs on
        /// pool threads.
        /// </summary>
        readonly List<string> _hits = new List<string>();
        /// <summary>
        /// Milliseconds each .exe response waits first, so a download is still running when a step
        /// looks at its window.
        /// </summary>
        int _delay;
        static readonly byte[] Setup = Encoding.ASCII.GetBytes("stand-in setup");
        static readonly string Sha = Sha256Hex(new MemoryStream(Setup));

        /// <summary>Serves _files (by name; a .exe after _delay ms) on a free loopback port, the note home too.</summary>
        public UpdateTests()
        {
            // LoopbackUrl releases the port before the listener takes it.
            _root = LoopbackUrl();
            _web.Prefixes.Add(_root);
            _web.Start();
            // Requests are accepted on a background thread and each is answered on the thread
            // pool; GetContext throws once _web is closed, and the catch ends the loop.
            new Thread(() => { try { while (true) { var c = _web.GetContext(); ThreadPool.QueueUserWorkItem(_ => Answer(c)); } } catch { } }) { IsBackground = true }.Start();
            _files["ping"] = new byte[0];
            _files["s.exe"] = Setup;
            // Points the daily note at the local "ping" file, so each send shows up in _hits.
            Store.Settings.Set("phone_home_url", _root + "ping");
        }

        void Answer(HttpListenerContext c)
        {
            string name = c.Request.Url.AbsolutePath.Substring(1);
            byte[] b;
            lock (_hits) { _hits.Add(c.Request.Url.PathAndQuery); _files.TryGetValue(name, out b); }
            if (name.EndsWith(".exe")) { Thread.Sleep(_delay); }
            // Write errors, such as a client that has gone after a cancel, are ignored.
            try { if (b == null) { c.Response.StatusCode = 404; } else { c.Response.OutputStream.Write(b, 0, b.Length); } c.Response.Close(); } catch { }
        }

        /// <summary>
        /// FeedOverride is static, so it is cleared here so that it does not reach the next test.
        /// </summary>
        public void Dispose() { FeedOverride = null; try { _web.Close(); } catch { } _data.Dispose(); }

        /// <summary>Serves a feed of ver and fetches it.</summary>
        Info Serve(string ver, string sha = null, string url = null)
        {
            // The size of 14 is far below a megabyte, which is why the report in
            // CheckButtonReportsOrOffers reads "0 MB".
            _files["v.json"] = Encoding.UTF8.GetBytes("{\"version\":\"" + ver + "\",\"url\":\"" + (url ?? _root + "s.exe")
                + "\",\"sha256\":\"" + (sha ?? Sha) + "\",\"size\":14,\"notes_en\":\"Fixes\"}");
            FeedOverride = _root + "v.json";
            // Each Serve is one request for /v.json.
            return Fetch();
        }

        static string Log()
        {
            // Reads as empty while nothing has been logged yet, since a missing file throws an
            // IOException.
            try { return File.ReadAllText(Path.Combine(Store.DataDir, "log.txt")); } catch (IOException) { return ""; }
        }

        static bool Wait(params string[] logged)
        {
            // Polls the log every 30 ms for up to 20 s until all the texts appear; DoEvents keeps
            // this thread's messages moving so that work posted back to it can run.
            for (var end = DateTime.Now.AddSeconds(20); DateTime.Now < end; Thread.Sleep(30)) { if (logged.All(Log().Contains)) { return true; } Application.DoEvents(); }
            return false;
        }

        [Fact]
        public void BackgroundCheckInAutoModeLeavesTheMarkerOnceADay()
        {
            Session.Current = new User { Role = "admin" };
            Store.Settings.Set("update_auto", "auto");
            Store.Settings.Set("update_auto_chosen", "1");
            Serve("9.3.0");
            string path = SetupPath("9.3.0");
            // Removes any setup left by an earlier run, so the check has to download it.
            File.Delete(path);
            // The form needs a handle before CheckAsync can post results back to it; the run ends
            // once both lines are in the log.
            Assert.True(UiDriver.Run(() => { using (var f = new Form()) { GC.KeepAlive(f.Handle); CheckAsync(f); return Wait("installs at the next exit", "phone home: sent"); } }));
            // The marker holds version, path and hash, separated by tabs.
            Assert.Equal("9.3.0\t" + path + "\t" + Sha, File.ReadAllText(PendingMarker).TrimEnd());
            // The note carries the running version in v, and it is sent only once.
            Assert.Equal(1, _hits.Count(x => x == "/ping?v=" + RunningBuild.Version));
            // Asked by Serve and by the check; not again the same day.
            CheckAsync(new Form());
            // Gives a second check time to fetch, if it were going to.
            Thread.Sleep(500);
            Assert.Equal(2, _hits.Count(x => x == "/v.json"));
            File.Delete(path);
        }

        [Fact]
        public void CheckButtonReportsOrOffers()
        {
            Serve("9.1.0");
            // A newer version opens an offer window; the step checks that the notes are shown,
            // chooses later, and CheckNow returns the report text.
            string report = UiDriver.Run(() => CheckNow(null), f => { Assert.Contains("Fixes", AllText(f)); Click(f, L.T("update_later")); });
            Assert.Equal(L.T("update_probe", "9.1.0", RunningBuild.Version) + "  sha256 \u2713  0 MB", report);
            Serve("1.0.0");
            // When the feed's version is older than the running one, the report ends with the
            // up-to-date text.
            Assert.EndsWith(L.T("update_uptodate"), CheckNow(null));
            // Fetch clears a plain http url off this machine.
            Serve("9.1.0", null, "http://192.0.2.1/s.exe");
            Assert.EndsWith(L.T("update_no_url"), CheckNow(null));
        }

        [Fact]
        public void DownloadWindowVerifiesRefusesAWrongHashAndCancels()
        {
            string path = SetupPath("9.2.0");
            File.Delete(path);
            // 800 ms keeps the first two downloads in their window long enough for the steps to
            // see them.
            _delay = 800;
            UiDriver.Run(() =>
            {
                // Keeps WinForms from replacing HereContext when the install window is created;
                // the setting is static, so the finally turns it back on.
                WindowsFormsSynchronizationContext.AutoInstall = false;
                SynchronizationContext.SetSynchronizationContext(new HereContext());
                try
                {
                    // A matching hash downloads the file to SetupPath; the first two steps see the
                    // window and then its not-started message.
                    Install(null, Serve("9.2.0"));
                    Assert.True(Verify(path, Sha));
                    // After a hash that doesn't match, the downloaded file is gone.
                    Install(null, Serve("9.2.0", new string('0', 64)));
                    Assert.False(File.Exists(path));
                    // A 4-second delay puts the cancel click in the middle of the download.
                    _delay = 4000;
                    Install(null, Serve("9.2.0"));
                }
                finally { WindowsFormsSynchronizationContext.AutoInstall = true; }
                return 0;
            },
            f => Assert.IsType<UpdateInstallForm>(f),
            // Verified; the Windows-only signature check refuses it.
            f => { Assert.Contains(L.T("update_not_started"), AllText(f)); f.Close(); },
            // A wrong hash is shown until closed.
            f =>
            {
                // The mismatch message only appears once the download ends, so a timer polls every
                // 100 ms and clicks close then; the step itself returns at once.
                var t = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
                t.Tick += delegate { if (AllText(f).Contains(L.T("update_sha_bad"))) { t.Stop(); Click(f, L.T("close")); } };
            },
            f => Click(f, L.T("cancel")));
            Assert.Contains("9.2.0: refused, signature check failed", Log());
            // A cancelled download leaves neither the setup nor its .part file.
            Assert.False(File.Exists(path) || File.Exists(path + ".part"));
        }

        [Fact]
        public void PendingSetupIsRefusedWhenOlderMisplacedOrChanged()
        {
            // Writes the setup and a marker, runs the pending install, and checks that the marker
            // is removed whatever the outcome.
            bool pending(string ver, string file, string sha)
            {
                File.WriteAllBytes(file, Setup);
                File.WriteAllText(PendingMarker, ver + "\t" + file + "\t" + sha);
                bool started = InstallPending(false);
                Assert.False(File.Exists(PendingMarker));
                return started;
            }
            string older = SetupPath("1.0.0"), newer = SetupPath("9.4.0");
            // A version older than the running one is refused, and its file is deleted.
            Assert.False(pending("1.0.0", older, Sha) || File.Exists(older));
            // The right file name inside the data folder rather than the download folder is
            // refused and logged.
            Assert.False(pending("9.4.0", Path.Combine(Store.DataDir, Path.GetFileName(newer)), Sha));
            Assert.Contains("not the program's own download", Log());
            // A hash that doesn't match is refused, and the file is deleted.
            Assert.False(pending("9.4.0", newer, new string('a', 64)) || File.Exists(newer));
            // All right: only the Windows-only signature check stops it.
            Assert.False(pending("9.4.0", newer, Sha));
            Assert.Contains("9.4.0: refused, signature check failed", Log());
            File.Delete(newer);
        }

        [Fact]
        public void ProbePrintsWhatFetchParsed()
        {
            // Arabic makes Fetch take notes_ar instead of notes_en.
            Store.Settings.Set("lang", "ar");
            _files["v.json"] = Encoding.UTF8.GetBytes("{\"version\":\"2.0\",\"url\":\"https:\\/\\/x.example\\/s.exe\",\"sha256\":\"" + Sha.ToUpperInvariant()
                + "\",\"size\":\"5767168\",\"notes_en\":\"a\",\"notes_ar\":\"\u0628 \\\"1\\\"\\n2\"}");
            FeedOverride = _root + "v.json";
            Assert.Equal("server version: 2.0 | url: https://x.example/s.exe | sha256: " + Sha.ToUpperInvariant()
                + " | size: 5767168 | notes: 7 chars | running 1.9.9 -> UPDATE OFFERED", Probe("1.9.9"));
            // 2.0 and 2.0.0 compare equal, so nothing is offered.
            Assert.EndsWith("running 2.0.0 -> up to date", Probe("2.0.0"));
            Assert.Equal("\u0628 \"1\"\n2", Fetch().Notes);
            // An empty hash clears the url, as the plain http url does in
            // CheckButtonReportsOrOffers.
            Assert.Equal("", Serve("2.0", "").Url);
        }

        [Fact]
        public void PhoneHomeSendsOnceADayAndOnlyLogsAFailure()
        {
            // The url already has a query, so v is appended with &.
            Store.Settings.Set("phone_home_url", _root + "ping?till=2");
            // The first call sends; the second, on the same day, does not.
            Assert.True(PhoneHome.Daily() && !PhoneHome.Daily());
            Assert.True(Wait("phone home: sent"));
            Assert.Equal(1, _hits.Count(x => x == "/ping?till=2&v=" + RunningBuild.Version));
            // Closing the listener makes the next send fail, and the old date lets Daily send
            // again; Daily still returns true, and the failure only reaches the log with the url.
            _web.Close();
            Store.Settings.Set("phone_home_last", "2000-01-01");
            Assert.True(PhoneHome.Daily());
            Assert.True(Wait("phone home " + _root));
        }

        [Fact]
        public void RulesTheJobsRestOn()
        {
            // Parts compare as numbers, so 1.10 is newer than 1.9, and missing parts count as
            // zero, so 1.2 equals 1.2.0.
            Assert.True(Newer("1.10", "1.9") && !Newer("1.2", "1.2.0"));
            Assert.True(SafeDownload("https://x.example/s", Sha));
            // Plain http is refused, and so is a hash with a non-hex character.
            Assert.False(SafeDownload("http://x.example/s", Sha) || SafeDownload("https://x.example/s", "g" + Sha.Substring(1)));
            string dir = DownloadDir, pre = BrandPack.SetupPrefix, path = SetupPath("2.1.0-beta/x");
            // Only letters, digits and dots are kept in the name: "2.1.0-beta/x" becomes
            // "2.1.0betax".
            Assert.Equal(Path.Combine(dir, pre + "2.1.0betax.exe"), path);
            File.WriteAllBytes(path, Setup);
            // Verify trims the expected hash and ignores its case; an empty or mismatched hash
            // fails.
            Assert.True(Verify(path, " " + Sha.ToUpperInvariant()) && !Verify(path, new string('0', 64)) && !Verify(path, ""));
            File.Delete(path);
            // PathOk judges the path alone, since the file has just been deleted.
            Assert.True(UpdateTrust.PathOk(path, dir, pre));
            // Refused: a subfolder, another prefix, an extra extension, and a copy-style "(1)"
            // name.
            foreach (string p in new[] { Path.Combine(dir, "sub", pre + "2.exe"), Path.Combine(dir, "x-2.exe"), path + ".txt", Path.Combine(dir, pre + "2 (1).exe") })
            { Assert.False(UpdateTrust.PathOk(p, dir, pre), p); }
            string pub = BrandPack.Publisher;
            // Quoted values with commas are parsed, and the CN must equal the publisher exactly.
            Assert.True(UpdateTrust.PublisherOk("O=\"A, B\", CN=\"" + pub + "\", C=US"));
            // Refused: the publisher in O, inside an OU value, as a second CN, or inside a longer
            // quoted CN.
            foreach (string s in new[] { "CN=X, O=" + pub, "OU=CN=" + pub, "CN=X, CN=" + pub, "CN=\"" + pub + ", Ltd\"" })
            { Assert.False(UpdateTrust.PublisherOk(s), s); }
            // Resolve trims and lowercases the mode, gives "ask" for "auto" when its flag is
            // false, and gives "ask" for an unknown value.
            Assert.Equal("never", UpdateModes.Resolve(" Never", true));
            Assert.Equal("ask", UpdateModes.Resolve("auto", false));
            Assert.Equal("ask", UpdateModes.Resolve("yes", true));
        }
    }
}
