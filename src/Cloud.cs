/*
 * The shop's cloud service, which checks passwords and staff cards when the setting cloud_url is
 * set. Plain HTTP: a form POST to cloud_url + "/password" (user, password) is answered "ok" or
 * "wrong"; one to cloud_url + "/card" (card) with the owning account's Id, empty for an unknown
 * card. No answer within seconds, a status other than 200 or another answer is a CloudException,
 * which sign-in shows without counting a wrong try.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace SimplePOS
{
    /// <summary>The two calls to the shop's cloud service, and the change of the signed-in account.</summary>
    public static class CloudLink
    {
        // Short: the cashier is waiting.
        const int TimeoutMs = 5000;

        /// <summary>A manager's approval in cloud mode made them the signed-in account.</summary>
        public static event EventHandler SessionChanged;

        public static void RaiseSessionChanged()
        {
            var h = SessionChanged;
            if (h != null) h(null, EventArgs.Empty);
        }

        /// <summary>True for the account's right password, false for a wrong one.</summary>
        public static bool CheckPassword(User u, string password)
        {
            string a = Post("password", "user=" + Esc(u.Id) + "&password=" + Esc(password));
            if (a == "ok" || a == "wrong") return a == "ok";
            throw new CloudException("unexpected answer: " + Cut(a));
        }

        /// <summary>The Id of the account the card belongs to; empty for an unknown card.</summary>
        public static string CardOwner(string code) { return Post("card", "card=" + Esc(code)); }

        static string Esc(string s) { return Uri.EscapeDataString(s ?? ""); }

        static string Cut(string s) { return s.Length > 200 ? s.Substring(0, 200) : s; }

        // One form POST; gives the body of a 200 answer, trimmed.
        static string Post(string call, string form)
        {
            string url = Store.Settings.Get("cloud_url", "").Trim().TrimEnd('/') + "/" + call;
            try
            {
                WebProtocols.EnableTls12();
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.Timeout = req.ReadWriteTimeout = TimeoutMs;
                req.ContentType = "application/x-www-form-urlencoded";
                req.UserAgent = BrandPack.UserAgent(RunningBuild.Version);
                var body = Encoding.UTF8.GetBytes(form);
                using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                using (var r = (HttpWebResponse)req.GetResponse())
                {
                    string text = Read(r);
                    if (r.StatusCode != HttpStatusCode.OK) throw new CloudException("HTTP " + (int)r.StatusCode + " " + Cut(text));
                    return text;
                }
            }
            catch (WebException ex)
            {
                // An error status comes as an exception that holds the answer.
                var r = ex.Response as HttpWebResponse;
                if (r == null) throw new CloudException(ex.Message, ex);
                using (r) throw new CloudException("HTTP " + (int)r.StatusCode + " " + Cut(Read(r)), ex);
            }
            catch (Exception ex) when (!(ex is CloudException))
            {
                // Such as a cloud_url that is no http address.
                throw new CloudException(ex.Message, ex);
            }
        }

        static string Read(WebResponse r)
        {
            try { using (var rd = new StreamReader(r.GetResponseStream())) return rd.ReadToEnd().Trim(); }
            catch { return ""; }
        }
    }

    /// <summary>The cloud service could not be reached or answered an error.</summary>
    public class CloudException : Exception
    {
        public CloudException(string message, Exception inner = null) : base(message, inner) { }
    }
}
