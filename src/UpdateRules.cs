/*
 * The rules the updater rests on: which update mode this till is in, which downloaded setup file and
 * which signer are trusted, and the once-a-day note of the running version to the brand's server
 * (the setting phone_home_url points it elsewhere; phone_home_last keeps the date of the last send).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SimplePOS
{
    /// <summary>The update modes: never, auto (download silently, install at exit) or ask (offer).</summary>
    public static class UpdateModes
    {
        /// <summary>"auto" or "never" only when an admin chose it (update_auto_chosen); any other case gives "ask".</summary>
        public static string Resolve(string value, bool chosen)
        {
            // A value left in the file by hand or by an old build, without the choice mark, must
            // not silence the offer or install unasked.
            string v = (value ?? "").Trim().ToLowerInvariant();
            return chosen && (v == "auto" || v == "never") ? v : "ask";
        }
    }

    /// <summary>What the updater trusts: the place and name of a setup, and the signer of its certificate.</summary>
    public static class UpdateTrust
    {
        /// <summary>The file lies directly in dir and is named prefix + version + ".exe", as SetupPath makes it.</summary>
        public static bool PathOk(string path, string dir, string prefix)
        {
            if (Fmt.IsBlank(path) || Fmt.IsBlank(dir) || Fmt.IsBlank(prefix)) { return false; }
            try
            {
                // Full paths resolve "..", so a name that climbs out of dir is seen for what it is.
                string full = Path.GetFullPath(path);
                string parent = Path.GetDirectoryName(full) ?? "";
                string want = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Windows file names ignore case, other systems do not.
                StringComparison cmp = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                if (!string.Equals(parent.TrimEnd(Path.DirectorySeparatorChar), want, cmp)) { return false; }
                string name = Path.GetFileName(full);
                if (!name.StartsWith(prefix, cmp) || !name.EndsWith(".exe", cmp)) { return false; }
                // SetupPath keeps only letters, digits and dots of the version.
                return Regex.IsMatch(name.Substring(prefix.Length, name.Length - prefix.Length - 4), "^[0-9A-Za-z.]+$");
            }
            catch (Exception) { return false; }
        }

        /// <summary>Every CN of the certificate subject is the brand's publisher, and there is one.</summary>
        public static bool PublisherOk(string subject)
        {
            bool any = false;
            foreach (string rdn in SplitDn(subject ?? ""))
            {
                int eq = rdn.IndexOf('=');
                if (eq < 0 || !string.Equals(rdn.Substring(0, eq).Trim(), "CN", StringComparison.OrdinalIgnoreCase)) { continue; }
                string v = rdn.Substring(eq + 1).Trim();
                // A quoted value may hold commas; a doubled quote inside stands for one.
                if (v.Length >= 2 && v[0] == '"' && v[v.Length - 1] == '"') { v = v.Substring(1, v.Length - 2).Replace("\"\"", "\""); }
                v = Regex.Replace(v, @"\\(.)", "$1");
                // A second CN of someone else must not hide behind the right one.
                if (v != BrandPack.Publisher) { return false; }
                any = true;
            }
            return any;
        }

        /// <summary>The parts of a distinguished name between commas, semicolons or plus signs that are not quoted or escaped.</summary>
        static List<string> SplitDn(string dn)
        {
            var parts = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < dn.Length; i++)
            {
                char c = dn[i];
                if (c == '\\' && i + 1 < dn.Length) { sb.Append(c).Append(dn[++i]); continue; }
                if (c == '"') { quoted = !quoted; }
                if (!quoted && (c == ',' || c == ';' || c == '+')) { parts.Add(sb.ToString()); sb.Clear(); continue; }
                sb.Append(c);
            }
            parts.Add(sb.ToString());
            return parts;
        }
    }

    /// <summary>Tells the brand once a day which version this till runs.</summary>
    public static class PhoneHome
    {
        /// <summary>BrandPack.Home + "ping", or the setting phone_home_url.</summary>
        public static string Url
        {
            get
            {
                string s = Store.Settings.Get("phone_home_url", "");
                return Fmt.IsBlank(s) ? BrandPack.Home + "ping" : s.Trim();
            }
        }

        /// <summary>Sends the running version in the background unless it was sent today; returns whether a send started. A failure is only logged.</summary>
        public static bool Daily()
        {
            string today = Fmt.Date(DateTime.Today);
            // The date is kept before sending, so a server that is down is tried again tomorrow,
            // not at every start today.
            if (Store.Settings.Get("phone_home_last", "") == today) { return false; }
            Store.Settings.Set("phone_home_last", today);
            Store.Settings.Save();
            string ver = RunningBuild.Version, url = Url;
            url += (url.Contains("?") ? "&" : "?") + "v=" + Uri.EscapeDataString(ver);
            // A pool thread is a background thread: a slow server never holds the window or the exit.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    WebProtocols.EnableTls12();
                    HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
                    r.Timeout = 8000;
                    r.ReadWriteTimeout = 8000;
                    r.UserAgent = BrandPack.UserAgent(ver);
                    using (WebResponse resp = r.GetResponse()) { }
                    Store.Log("phone home: sent " + ver);
                }
                catch (Exception e) { Store.Log("phone home " + url + ": " + e.Message); }
            });
            return true;
        }
    }
}
