/*
 * The brand this build ships under and the running version: the product name (also the data
 * folder's name), the setup file prefix and publisher the updater trusts, and the addresses of the
 * brand's update feed. The setting update_feed points the feed elsewhere, such as a test server.
 */
using System.Net;

namespace SimplePOS
{
    /// <summary>Names and addresses of the brand this build ships under.</summary>
    public static class BrandPack
    {
        public const string Name = "CounterTill";
        /// <summary>Every setup this program downloads is named SetupPrefix + version + ".exe".</summary>
        public const string SetupPrefix = "CounterTill-setup-";
        /// <summary>The certificate subject CN a setup must be signed with.</summary>
        public const string Publisher = "CounterTill Software";
        /// <summary>The brand's own server; the .example name never reaches a real host.</summary>
        public const string Home = "https://updates.countertill.example/";

        public static string UpdateFeedUrl
        {
            get
            {
                string s = Store.Settings.Get("update_feed", "");
                return Fmt.IsBlank(s) ? Home + "version.json" : s.Trim();
            }
        }

        public static string UserAgent(string version) { return Name + "/" + version; }
    }

    /// <summary>The running build.</summary>
    public static class RunningBuild
    {
        /// <summary>Major.minor.build of the assembly, which the build file's Version sets.</summary>
        public static string Version { get { return typeof(RunningBuild).Assembly.GetName().Version.ToString(3); } }
    }

    public static class WebProtocols
    {
        /// <summary>Older .NET Framework defaults leave TLS 1.2 off, which most https servers require.</summary>
        public static void EnableTls12()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }
    }
}
