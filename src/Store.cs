/*
 * The till's own data: the data folder, its settings file, the log and the staff accounts. Everything
 * lives in plain text files in DataDir so that a till can be inspected and set up by hand. Passwords
 * are kept as a salted PBKDF2 hash; in cloud mode (setting cloud_url) the password and card checks
 * go to the shop's cloud service through CloudLink instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SimplePOS
{
    /// <summary>The data folder, settings, log and staff accounts of this till.</summary>
    public static class Store
    {
        static string _dataDir;
        static Settings _settings;
        static List<User> _users;
        static readonly object _logLock = new object();
        const int HashRounds = 10000;

        /// <summary>ApplicationData/BrandPack.Name, made on first use. Tests point it at a folder of their own.</summary>
        public static string DataDir
        {
            get
            {
                if (_dataDir == null)
                {
                    _dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), BrandPack.Name);
                    Directory.CreateDirectory(_dataDir);
                }
                return _dataDir;
            }
            // What was read from the old folder is dropped, so the next read comes from the new one.
            internal set { _dataDir = value; _settings = null; _users = null; }
        }

        public static Settings Settings
        {
            get { return _settings ?? (_settings = new Settings(Path.Combine(DataDir, "settings.txt"))); }
        }

        /// <summary>Sign-in is checked by the shop's cloud service when its address is set.</summary>
        public static bool CloudMode { get { return !Fmt.IsBlank(Settings.Get("cloud_url", "")); } }

        /// <summary>A dated line in DataDir/log.txt. Never throws: logging must not break the job that logs.</summary>
        public static void Log(string text)
        {
            try
            {
                lock (_logLock)
                    File.AppendAllText(Path.Combine(DataDir, "log.txt"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Fmt.Inv) + "  " + text + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        public static void Log(Exception ex) { Log(ex == null ? "" : ex.ToString()); }

        /// <summary>All accounts, active or not, read from users.txt on first use.</summary>
        public static List<User> Users { get { return _users ?? (_users = LoadUsers()); } }

        public static List<User> ActiveUsers() { return Users.Where(u => u.Active).ToList(); }

        static string UsersFile { get { return Path.Combine(DataDir, "users.txt"); } }

        // One tab-separated line an account: id, name, role, active, salt, hash, card.
        static List<User> LoadUsers()
        {
            var list = new List<User>();
            if (!File.Exists(UsersFile)) return list;
            foreach (var line in File.ReadAllLines(UsersFile, Encoding.UTF8))
            {
                var f = line.Split('\t');
                if (f.Length < 6 || Fmt.IsBlank(f[0])) continue;
                list.Add(new User
                {
                    Id = f[0], Name = f[1], Role = f[2], Active = f[3] != "0",
                    Salt = f[4], Hash = f[5], Card = f.Length > 6 ? f[6].Trim() : ""
                });
            }
            return list;
        }

        public static void SaveUsers()
        {
            var lines = Users.Select(u => string.Join("\t", Clean(u.Id), Clean(u.Name), Clean(u.Role), u.Active ? "1" : "0",
                u.Salt, u.Hash, Clean(u.Card)));
            // Written beside the file and moved over it, so a failed write never leaves half a list.
            File.WriteAllLines(UsersFile + ".new", lines, new UTF8Encoding(false));
            if (File.Exists(UsersFile)) File.Delete(UsersFile);
            File.Move(UsersFile + ".new", UsersFile);
        }

        // A tab or line break in a name would split the record.
        static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '); }

        /// <summary>Adds an active account with a new unique Id and saves the list.</summary>
        public static User CreateUser(string name, string role, string password)
        {
            int max = 0;
            foreach (var x in Users)
            {
                int n;
                if (int.TryParse(x.Id, NumberStyles.None, Fmt.Inv, out n) && n > max) max = n;
            }
            var u = new User { Id = (max + 1).ToString(Fmt.Inv), Name = name, Role = role, Active = true };
            SetPassword(u, password);
            Users.Add(u);
            SaveUsers();
            return u;
        }

        /// <summary>Stores a new salted hash; a blank password is kept as an empty hash.</summary>
        public static void SetPassword(User u, string password)
        {
            if (string.IsNullOrEmpty(password)) { u.Salt = ""; u.Hash = ""; return; }
            var salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            u.Salt = Convert.ToBase64String(salt);
            u.Hash = Hash(password, salt);
        }

        static string Hash(string password, byte[] salt)
        {
            using (var kdf = new Rfc2898DeriveBytes(password, salt, HashRounds))
                return Convert.ToBase64String(kdf.GetBytes(32));
        }

        /// <summary>Checks a password; in cloud mode the shop's service decides and may throw CloudException.</summary>
        public static bool VerifyPassword(User u, string password)
        {
            if (u == null) return false;
            if (CloudMode) return CloudLink.CheckPassword(u, password ?? "");
            // An empty hash is a blank password: only empty input matches it.
            if (Fmt.IsBlank(u.Hash)) return string.IsNullOrEmpty(password);
            if (string.IsNullOrEmpty(password)) return false;
            byte[] salt;
            try { salt = Convert.FromBase64String(u.Salt); } catch (FormatException) { return false; }
            var a = Hash(password, salt);
            // Compared in full, so the time taken does not tell how much of it matched.
            int diff = a.Length ^ u.Hash.Length;
            for (int i = 0; i < a.Length && i < u.Hash.Length; i++) diff |= a[i] ^ u.Hash[i];
            return diff == 0;
        }

        /// <summary>The active account a card belongs to, or null; in cloud mode the shop's service decides.</summary>
        public static User FindUserByCard(string code)
        {
            code = (code ?? "").Trim();
            if (code.Length == 0) return null;
            if (CloudMode)
            {
                string id = CloudLink.CardOwner(code);
                return Fmt.IsBlank(id) ? null : ActiveUsers().FirstOrDefault(u => u.Id == id);
            }
            return ActiveUsers().FirstOrDefault(u => u.Card.Length > 0 && u.Card == code);
        }
    }

    /// <summary>DataDir/settings.txt, one key=value a line.</summary>
    public class Settings
    {
        readonly string _path;
        readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        internal Settings(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) _values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public string Get(string key, string def)
        {
            lock (_values) { string v; return _values.TryGetValue(key, out v) ? v : def; }
        }

        /// <summary>1/true/yes and 0/false/no; anything else gives the default.</summary>
        public bool GetBool(string key, bool def)
        {
            switch (Get(key, "").ToLowerInvariant())
            {
                case "1": case "true": case "yes": return true;
                case "0": case "false": case "no": return false;
                default: return def;
            }
        }

        public void Set(string key, string value)
        {
            lock (_values) _values[key] = (value ?? "").Replace('\r', ' ').Replace('\n', ' ');
        }

        public void Save()
        {
            lock (_values)
                File.WriteAllLines(_path, _values.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value), new UTF8Encoding(false));
        }
    }

    /// <summary>A staff account. Id is the throttle key; Role is "admin" for a manager, else "cashier".</summary>
    public class User
    {
        public string Id = "";
        public string Name = "";
        public string Role = "cashier";
        public bool Active = true;
        public string Salt = "";
        public string Hash = "";
        public string Card = "";
        public bool IsAdmin { get { return Role == "admin"; } }
    }

    /// <summary>The signed-in account.</summary>
    public static class Session
    {
        public static User Current;
        public static bool IsAdmin { get { return Current != null && Current.IsAdmin; } }
    }
}
