/*
 * The link of a secondary till to the main till: finds the records of this till that the main till's
 * central backup lacks (CheckRestore) and writes them back to it (SendAgain). WaitCursor shows
 * a wait cursor while such a job runs.
 *
 * Files, UTF-8, one record a line, fields split by TAB, times yyyy-MM-dd HH:mm:ss, numbers invariant:
 *   DataDir/receipts.txt      no, display no, time, total (e.g. 12.50); an old line lacks the display no
 *   DataDir/link-queue.txt    kind (credit|points|customer), receipt no or 0, queued time, amount
 *                             (credit: minor units, points: points, customer: 0), then name=value fields
 *   link_dir/backup.txt       the main till's central backup; first line "#backup, id, time" (the time
 *                             may be left out: unknown date); without it the file is a copy made by
 *                             hand and its file time is shown. Receipt lines get "receipt" in front
 *                             as a field of its own; queue lines are as above. Other "#" lines are skipped.
 *   link_dir/restore-N.txt    written by SendAgain (N one more than the highest there), as backup.txt
 *                             but without the first line; read as part of the central files.
 * A record is there when the central files hold it with the same content (numbers and times compared
 * as values, so 12.5 is 12.50). It clashes when they hold its key with other content: a receipt's key
 * is its number, a queue line's key its kind, receipt no and queued time.
 * A damaged line has the wrong number of fields (receipts 3 or 4, queue lines 4 or more), an
 * unreadable or non-positive receipt number, time or amount, an unknown kind, or a trailing field
 * without name=value; it is listed for checking and never sent, like an old receipt line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SimplePOS
{
    /// <summary>Checks the central backup for records of this till it lacks and sends them back.</summary>
    public static class TillLink
    {
        const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>Setting till_role is "secondary": this till's data is kept by a main till.</summary>
        public static bool IsSecondary
        {
            get { return string.Equals(Store.Settings.Get("till_role", "").Trim(), "secondary", StringComparison.OrdinalIgnoreCase); }
        }

        static string LinkDir { get { return Store.Settings.Get("link_dir", "").Trim(); } }

        /// <summary>What every record keeps for the comparison: its line as written, its key and its content in one standard form.</summary>
        public abstract class Rec
        {
            internal string Line = "", Key = "", Canon = "";
        }

        /// <summary>A receipt line of receipts.txt.</summary>
        public class Sale : Rec
        {
            public string DisplayNo = "";
            public DateTime Time;
            public decimal Total;
            internal long No;
        }

        /// <summary>A line of link-queue.txt: a credit payment, reward points or a customer record.</summary>
        public class LinkLine : Rec
        {
            internal string Kind = "";
            internal string[] Fields = new string[0];
            /// <summary>The receipt it belongs to; 0 for none.</summary>
            public long Receipt;
            public DateTime Queued;
            /// <summary>Credit in minor units, or points.</summary>
            public long Amount;

            /// <summary>The value of a name=value field; empty when the line has none.</summary>
            public string Get(string name)
            {
                foreach (var f in Fields)
                    if (f.StartsWith(name + "=", StringComparison.Ordinal)) return f.Substring(name.Length + 1);
                return "";
            }
        }

        /// <summary>A line of this till that cannot be sent: Kind "legacy" (old receipt line) or "damaged".</summary>
        public class Flaw
        {
            public long No;
            public DateTime Time;
            public decimal Total;
            public string Kind = "", Reason = "";
            /// <summary>Where the line is: file:line.</summary>
            public string What = "";
        }

        /// <summary>What CheckRestore found. Error is set (and the rest empty) when the central backup cannot be read.</summary>
        public class RestorePreview
        {
            public readonly List<Sale> Receipts = new List<Sale>();
            public readonly List<LinkLine> Credit = new List<LinkLine>(), Points = new List<LinkLine>(), Customers = new List<LinkLine>();
            public readonly List<Flaw> Exceptions = new List<Flaw>();
            /// <summary>The backup's id; empty for a copy made by hand.</summary>
            public string Id = "";
            /// <summary>From the backup's first line; MinValue when unknown.</summary>
            public DateTime BackupTime = DateTime.MinValue;
            /// <summary>The time backup.txt was written.</summary>
            public DateTime From = DateTime.MinValue;
            public string LinesError = "", Error = "";

            /// <summary>Records the central files lack.</summary>
            public int Missing { get { return Receipts.Count + Credit.Count + Points.Count + Customers.Count; } }
        }

        /// <summary>One line of the report. Result: sent, there, refused, check (a flaw) or stop (a write failure).</summary>
        public class Row
        {
            /// <summary>receipt, credit, points, customer, legacy, damaged or stop.</summary>
            public string Kind = "";
            /// <summary>A receipt's display no, the name of a queue line, or where a flaw is (file:line).</summary>
            public string What = "";
            public long No;
            public DateTime Time;
            /// <summary>Money, or points for a points line.</summary>
            public decimal Total;
            public string Result = "", Reason = "";
        }

        /// <summary>What SendAgain did.</summary>
        public class RestoreReport
        {
            public readonly List<Row> Rows = new List<Row>();
            /// <summary>The restore file's name; empty when nothing was written.</summary>
            public string File = "";
            public bool Stopped;
            /// <summary>CheckRestore run again after the send.</summary>
            public RestorePreview Verify;
            /// <summary>Flaws listed for checking.</summary>
            public int Exceptions;
            public int SentCount { get { return Count("sent"); } }
            public int ThereCount { get { return Count("there"); } }
            public int RefusedCount { get { return Count("refused"); } }
            int Count(string result) { return Rows.Count(r => r.Result == result); }
        }

        /// <summary>The content of the central files: every record's standard form, and each key's first one.</summary>
        sealed class Central
        {
            public readonly HashSet<string> Canons = new HashSet<string>(StringComparer.Ordinal);
            public readonly Dictionary<string, string> ByKey = new Dictionary<string, string>(StringComparer.Ordinal);

            public void Add(Rec r)
            {
                Canons.Add(r.Canon);
                if (!ByKey.ContainsKey(r.Key)) ByKey[r.Key] = r.Canon;
            }
        }

        /// <summary>Lists what this till holds and the central backup lacks. Never throws: a failure is in Error.</summary>
        public static RestorePreview CheckRestore()
        {
            var p = new RestorePreview();
            Central c;
            string[] sales;
            try
            {
                c = ReadCentral(p);
                sales = ReadOwn("receipts.txt");
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                p.Error = ex.Message;
                return p;
            }
            var seen = new HashSet<string>(StringComparer.Ordinal);
            Check(p, c, "receipts.txt", sales, true, seen);
            string[] queue;
            try { queue = ReadOwn("link-queue.txt"); }
            catch (Exception ex)
            {
                // The receipts are still worth checking without the queue.
                Store.Log(ex);
                p.LinesError = L.T("lr_lines_error") + ": " + ex.Message;
                return p;
            }
            Check(p, c, "link-queue.txt", queue, false, seen);
            return p;
        }

        // A file this till has not written yet holds nothing.
        static string[] ReadOwn(string name)
        {
            try { return File.ReadAllLines(Path.Combine(Store.DataDir, name), Encoding.UTF8); }
            catch (FileNotFoundException) { return new string[0]; }
        }

        static void Check(RestorePreview p, Central c, string file, string[] lines, bool sales, HashSet<string> seen)
        {
            for (int i = 0; i < lines.Length; i++)
            {
                if (Fmt.IsBlank(lines[i])) continue;
                string why;
                var f = lines[i].Split('\t');
                Rec r = sales ? (Rec)ParseSale(f, 0, out why) : ParseLink(f, out why);
                var s = r as Sale;
                var q = r as LinkLine;
                if (why == null && s != null && s.DisplayNo.Length == 0) why = "legacy";
                if (why != null)
                {
                    var x = new Flaw { Kind = why == "legacy" ? "legacy" : "damaged", What = file + ":" + (i + 1) };
                    x.Reason = L.T("lr_why_" + why);
                    if (s != null) { x.No = s.No; x.Time = s.Time; x.Total = s.Total; }
                    else { x.No = q.Receipt; x.Time = q.Queued; x.Total = q.Kind == "credit" ? Money.FromMinor(q.Amount) : 0; }
                    p.Exceptions.Add(x);
                    continue;
                }
                r.Line = lines[i];
                // A line written twice by this till is listed once.
                if (c.Canons.Contains(r.Canon) || !seen.Add(r.Canon)) continue;
                if (s != null) p.Receipts.Add(s);
                else (q.Kind == "credit" ? p.Credit : q.Kind == "points" ? p.Points : p.Customers).Add(q);
            }
        }

        /// <summary>Reads backup.txt and the restore files; p (when given) gets the backup's id and times.</summary>
        static Central ReadCentral(RestorePreview p)
        {
            var dir = LinkDir;
            if (dir.Length == 0) throw new IOException(L.T("lr_no_link"));
            var backup = Path.Combine(dir, "backup.txt");
            var lines = File.ReadAllLines(backup, Encoding.UTF8);
            if (p != null)
            {
                p.From = File.GetLastWriteTime(backup);
                var h = lines.Length > 0 ? lines[0].Split('\t') : new string[0];
                if (h.Length > 1 && h[0] == "#backup")
                {
                    p.Id = h[1].Trim();
                    DateTime t;
                    if (h.Length > 2 && TryTime(h[2], out t)) p.BackupTime = t;
                }
            }
            var c = new Central();
            Take(c, lines);
            foreach (var r in Directory.GetFiles(dir, "restore-*.txt")) Take(c, File.ReadAllLines(r, Encoding.UTF8));
            return c;
        }

        // Damaged central lines match nothing; they are the main till's to mend.
        static void Take(Central c, string[] lines)
        {
            foreach (var line in lines)
            {
                if (line.StartsWith("#", StringComparison.Ordinal)) continue;
                string why;
                var f = line.Split('\t');
                var r = f[0] == "receipt" ? (Rec)ParseSale(f, 1, out why) : ParseLink(f, out why);
                if (why == null) c.Add(r);
            }
        }

        /// <summary>Reads a receipt from f[at..]; why names the first fault (null when none).</summary>
        static Sale ParseSale(string[] f, int at, out string why)
        {
            var s = new Sale();
            int n = f.Length - at;
            if (n != 3 && n != 4) { why = "fields"; return s; }
            bool no = long.TryParse(f[at].Trim(), NumberStyles.None, Fmt.Inv, out s.No) && s.No > 0;
            bool time = TryTime(f[at + n - 2], out s.Time);
            bool total = decimal.TryParse(f[at + n - 1].Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Fmt.Inv, out s.Total);
            why = !no ? "no" : !time ? "time" : !total ? "amount" : null;
            if (n == 4) s.DisplayNo = f[at + 1].Trim();
            s.Key = "receipt\t" + s.No.ToString(Fmt.Inv);
            s.Canon = s.Key + "\t" + s.DisplayNo + "\t" + Canon(s.Time, s.Total);
            return s;
        }

        /// <summary>Reads a queue line; why names the first fault (null when none).</summary>
        static LinkLine ParseLink(string[] f, out string why)
        {
            var q = new LinkLine();
            if (f.Length < 4) { why = "fields"; return q; }
            q.Kind = f[0].Trim();
            bool no = long.TryParse(f[1].Trim(), NumberStyles.None, Fmt.Inv, out q.Receipt);
            bool time = TryTime(f[2], out q.Queued);
            bool amount = long.TryParse(f[3].Trim(), NumberStyles.AllowLeadingSign, Fmt.Inv, out q.Amount);
            q.Fields = f.Skip(4).ToArray();
            why = q.Kind != "credit" && q.Kind != "points" && q.Kind != "customer" ? "kind" : !no ? "no" : !time ? "time"
                : !amount ? "amount" : q.Fields.Any(x => x.IndexOf('=') < 1) ? "fields" : null;
            q.Key = q.Kind + "\t" + q.Receipt.ToString(Fmt.Inv) + "\t" + q.Queued.ToString(TimeFormat, Fmt.Inv);
            q.Canon = q.Key + "\t" + q.Amount.ToString(Fmt.Inv) + "\t" + string.Join("\t", q.Fields);
            return q;
        }

        static string Canon(DateTime t, decimal total)
        {
            return t.ToString(TimeFormat, Fmt.Inv) + "\t" + total.ToString("0.############", Fmt.Inv);
        }

        static bool TryTime(string s, out DateTime t)
        {
            return DateTime.TryParseExact(s.Trim(), TimeFormat, Fmt.Inv, DateTimeStyles.None, out t);
        }

        /// <summary>
        /// Writes the preview's missing records to a new restore file in link_dir, reading the central
        /// files again first so that nothing is sent twice. A write failure ends the send with a "stop"
        /// row. Throws when the central files cannot be read: then nothing was sent.
        /// </summary>
        public static RestoreReport SendAgain(RestorePreview p)
        {
            var rep = new RestoreReport();
            var c = ReadCentral(null);
            string path = null;
            StreamWriter w = null;
            try
            {
                foreach (var r in p.Receipts.Cast<Rec>().Concat(p.Credit).Concat(p.Points).Concat(p.Customers))
                {
                    var row = RowOf(r);
                    string held;
                    if (c.Canons.Contains(r.Canon)) row.Result = "there";
                    else if (c.ByKey.TryGetValue(r.Key, out held))
                    {
                        // The main till holds this number for something else: sending would make two of it.
                        // The reason shows the central values that differ from this till's.
                        var mine = r.Canon.Split('\t');
                        row.Result = "refused";
                        row.Reason = L.T("lr_clash") + ": " + string.Join(" ", held.Split('\t').Where((v, i) => i >= mine.Length || v != mine[i]));
                    }
                    else
                    {
                        try
                        {
                            if (w == null)
                            {
                                path = NextFile(LinkDir);
                                w = new StreamWriter(new FileStream(path, FileMode.CreateNew), new UTF8Encoding(false));
                            }
                            w.WriteLine(r is Sale ? "receipt\t" + r.Line : r.Line);
                            // Flushed line by line, so that what the report calls sent is in the file.
                            w.Flush();
                        }
                        catch (Exception ex)
                        {
                            Store.Log(ex);
                            rep.Stopped = true;
                            row.Kind = row.Result = "stop";
                            row.Reason = ex.Message;
                            rep.Rows.Add(row);
                            break;
                        }
                        rep.File = Path.GetFileName(path);
                        c.Add(r);
                        row.Result = "sent";
                    }
                    rep.Rows.Add(row);
                }
            }
            finally
            {
                if (w != null) try { w.Dispose(); } catch (IOException) { }
                // A file left empty by a failed first write is not a restore file.
                if (rep.File.Length == 0 && path != null) try { System.IO.File.Delete(path); } catch (Exception) { }
            }
            foreach (var x in p.Exceptions)
                rep.Rows.Add(new Row { Kind = x.Kind, What = x.What, No = x.No, Time = x.Time, Total = x.Total, Result = "check", Reason = x.Reason });
            rep.Exceptions = p.Exceptions.Count;
            rep.Verify = CheckRestore();
            return rep;
        }

        static Row RowOf(Rec r)
        {
            var s = r as Sale;
            if (s != null) return new Row { Kind = "receipt", What = s.DisplayNo, No = s.No, Time = s.Time, Total = s.Total };
            var q = (LinkLine)r;
            return new Row
            {
                Kind = q.Kind, What = q.Get("name"), No = q.Receipt, Time = q.Queued,
                Total = q.Kind == "credit" ? Money.FromMinor(q.Amount) : q.Kind == "points" ? q.Amount : 0
            };
        }

        // restore-N.txt, N one more than the highest number there.
        static string NextFile(string dir)
        {
            int n = 0;
            foreach (var f in Directory.GetFiles(dir, "restore-*.txt"))
            {
                int k;
                if (int.TryParse(Path.GetFileNameWithoutExtension(f).Substring(8), NumberStyles.None, Fmt.Inv, out k)) n = Math.Max(n, k);
            }
            return Path.Combine(dir, "restore-" + (n + 1).ToString(Fmt.Inv) + ".txt");
        }
    }

    /// <summary>Shows a wait cursor while a job runs and puts the old cursor back afterwards.</summary>
    public static class WaitCursor
    {
        public static T Run<T>(Func<T> job)
        {
            var old = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            try { return job(); }
            finally { Cursor.Current = old; }
        }
    }
}
