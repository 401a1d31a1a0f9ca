/*
 * The check for missed data on a secondary till: once through LinkRestoreForm as the main window
 * opens it, then the rules of TillLink.CheckRestore and SendAgain on folders made up for each case.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SimplePOS.Tests
{
    /// <summary>
    /// Each test builds its own data folder in a TempData, and Till sets the secondary role and
    /// link_dir in Store.Settings, so TillLink.CheckRestore and the form read only what that test
    /// wrote.
    /// </summary>
    public class LinkRestoreTests
    {
        /// <summary>
        /// Header line of backup.txt. CheckRestore takes the backup's Id and time from it. The
        /// third test leaves it out, and then Id stays empty and From falls back to the file's
        /// write time.
        /// </summary>
        const string Head = "#backup\tB7\t2024-03-05 18:00:00\n";

        /// <summary>A secondary till whose main till's folder holds backup (null: no backup.txt).</summary>
        static string Till(TempData d, string backup, string receipts, string queue)
        {
            // The main till's folder is a "main" subfolder of the data folder. receipts.txt and
            // link-queue.txt go into the data folder itself, as this secondary till's own records.
            var link = Path.Combine(d.Dir, "main");
            Directory.CreateDirectory(link);
            if (backup != null) File.WriteAllText(Path.Combine(link, "backup.txt"), backup);
            File.WriteAllText(Path.Combine(d.Dir, "receipts.txt"), receipts);
            // A null queue writes no link-queue.txt at all. The third test instead puts a
            // directory at that path so that reading it fails.
            if (queue != null) File.WriteAllText(Path.Combine(d.Dir, "link-queue.txt"), queue);
            Store.Settings.Set("till_role", "secondary");
            Store.Settings.Set("link_dir", link);
            return link;
        }

        /// <summary>
        /// Flattens the report to "kind:result" pairs in row order, so one assert checks both the
        /// order and the outcome of every row.
        /// </summary>
        static string Rows(TillLink.RestoreReport r)
        {
            return string.Join(",", r.Rows.Select(x => x.Kind + ":" + x.Result));
        }

        [Fact]
        public void MainWindowButtonListsMissingAndSends()
        {
            using (var d = new TempData())
            {
                // The backup holds receipt 1 only, so receipt A-2 and the queued credit entry
                // numbered 2 are the two missing rows the list must show.
                var link = Till(d, Head + "receipt\t1\tA-1\t2024-03-05 10:00:00\t5.00\n",
                    "1\tA-1\t2024-03-05 10:00:00\t5.00\n2\tA-2\t2024-03-05 11:00:00\t7.25\n",
                    "credit\t2\t2024-03-05 11:00:00\t725\tname=Ann\n");
                UiDriver.Run(() => { LinkRestoreForm.Open(null); return 0; }, f =>
                {
                    var list = UiDriver.Find<ListView>(f);
                    Assert.Equal(new[] { "A-2", "2" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
                    // Before sending, the fourth column holds the entry's details. After Send, the
                    // same column shows each row's result, which the next assert counts.
                    Assert.Contains("Ann", list.Items[1].SubItems[3].Text);
                    UiDriver.Click(f, L.T("lr_send"));
                    Assert.Equal(2, list.Items.Cast<ListViewItem>().Count(i => i.SubItems[3].Text == L.T("lr_res_sent")));
                    Assert.Contains(L.T("lr_verified"), UiDriver.AllText(f));
                    f.Close();
                });
                // The restore file gets one line per sent entry. A receipt gains the "receipt"
                // kind in front of its fields, as in backup.txt, and a queue entry is copied
                // unchanged.
                Assert.Equal(new[] { "receipt\t2\tA-2\t2024-03-05 11:00:00\t7.25", "credit\t2\t2024-03-05 11:00:00\t725\tname=Ann" },
                    File.ReadAllLines(Path.Combine(link, "restore-1.txt")));

                // On the main till it only says so.
                Store.Settings.Set("till_role", "main");
                // With till_role set to main, the form opens but only shows the not-secondary
                // text.
                UiDriver.Run(() => { LinkRestoreForm.Open(null); return 0; }, f =>
                {
                    Assert.Contains(L.T("lr_not_secondary"), UiDriver.AllText(f));
                    f.Close();
                });
            }
        }

        [Fact]
        public void SendWritesWhatIsMissingRefusesClashesAndNeverSendsTwice()
        {
            using (var d = new TempData())
            {
                var link = Till(d, Head
                    + "receipt\t1\tA-1\t2024-03-05 10:00:00\t5.5\n"
                    + "receipt\t3\tA-3\t2024-03-05 12:00:00\t9.00\n"
                    + "credit\t1\t2024-03-05 10:00:00\t550\tname=Ann\n"
                    + "receipt\tbroken\n",
                    // 1 is there (5.50 is 5.5), 2 missing, 3 clashes, 4 is an old line, 5 damaged.
                    "1\tA-1\t2024-03-05 10:00:00\t5.50\n2\tA-2\t2024-03-05 11:00:00\t7.25\n\n"
                    + "3\tA-3\t2024-03-05 12:00:00\t8.00\n4\t2024-03-01 09:00:00\t3.00\n5\tA-5\tyesterday\t1.00\n"
                    + "2\tA-2\t2024-03-05 11:00:00\t7.25\n",
                    "credit\t1\t2024-03-05 10:00:00\t550\tname=Ann\npoints\t2\t2024-03-05 11:00:00\t7\tname=Bo\n"
                    + "customer\t0\t2024-03-05 11:05:00\t0\tname=Cy\tphone=555\nbonus\t2\t2024-03-05 11:00:00\t1\n");
                var p = TillLink.CheckRestore();
                Assert.Equal("", p.Error + p.LinesError);
                Assert.Equal("B7", p.Id);
                Assert.Equal(new System.DateTime(2024, 3, 5, 18, 0, 0), p.BackupTime);
                Assert.Equal(new[] { "A-2", "A-3" }, p.Receipts.Select(s => s.DisplayNo));
                // The credit entry is already in the backup, so it is not missing. Missing is 4:
                // receipts A-2 and A-3, the points entry and the customer entry.
                Assert.Equal(new[] { 0, 1, 1, 4 }, new[] { p.Credit.Count, p.Points.Count, p.Customers.Count, p.Missing });
                Assert.Equal("555", p.Customers[0].Get("phone"));
                Assert.Equal(new[] { "legacy 4 3.00", "damaged 5 1.00", "damaged 2 0" },
                    p.Exceptions.Select(x => x.Kind + " " + x.No + " " + x.Total));
                // Receipt 5 is the sixth line of receipts.txt, because the blank third line is
                // counted.
                Assert.Equal("receipts.txt:6", p.Exceptions[1].What);

                var r = TillLink.SendAgain(p);
                // Receipts come first, then queue entries, then exceptions. The clash is refused
                // rather than overwritten, and its reason ends with the backup's total. Legacy and
                // damaged rows are only marked for checking and never sent.
                Assert.Equal("receipt:sent,receipt:refused,points:sent,customer:sent,legacy:check,damaged:check,damaged:check", Rows(r));
                Assert.EndsWith(": 9", r.Rows[1].Reason);
                Assert.Equal("restore-1.txt", r.File);
                // Three lines, for A-2, the points entry and the customer entry.
                Assert.Equal(3, File.ReadAllLines(Path.Combine(link, r.File)).Length);
                Assert.Equal(new[] { 3, 0, 1, 3 }, new[] { r.SentCount, r.ThereCount, r.RefusedCount, r.Exceptions });
                // Only the clash stays missing.
                Assert.Equal(new[] { "A-3" }, r.Verify.Receipts.Select(s => s.DisplayNo));
                Assert.Equal(1, r.Verify.Missing);
                Assert.Equal(3, r.Verify.Exceptions.Count);

                // The same preview again: what went is there now, and no new file.
                r = TillLink.SendAgain(p);
                Assert.Equal(new[] { 0, 3, 1 }, new[] { r.SentCount, r.ThereCount, r.RefusedCount });
                Assert.Equal("", r.File);
                Assert.Single(Directory.GetFiles(link, "restore-*.txt"));
            }
        }

        [Fact]
        public void UnreadableFilesAndWriteFailureAreReported()
        {
            using (var d = new TempData())
            {
                // A copy made by hand, and a queue file that cannot be read: the receipts are still checked.
                var link = Till(d, "receipt\t1\tA-1\t2024-03-05 10:00:00\t5.00\n",
                    "2\tA-2\t2024-03-05 11:00:00\t7.25\n", null);
                // A directory at the queue file's path makes that read fail. The failure goes to
                // LinesError while the receipt check still finds A-2 missing.
                Directory.CreateDirectory(Path.Combine(d.Dir, "link-queue.txt"));
                var p = TillLink.CheckRestore();
                Assert.Equal("", p.Id + p.Error);
                Assert.Equal(File.GetLastWriteTime(Path.Combine(link, "backup.txt")), p.From);
                Assert.NotEqual("", p.LinesError);
                Assert.Equal(1, p.Missing);

                // The restore file cannot be made: the send stops and sends nothing.
                Directory.CreateDirectory(Path.Combine(link, "restore-1.txt"));
                var r = TillLink.SendAgain(p);
                Assert.True(r.Stopped);
                Assert.Equal("stop:stop", Rows(r));
                Assert.NotEqual("", r.Rows[0].Reason);
                Assert.Equal("", r.File);
                Assert.Equal(1, r.Verify.Missing);

                // No backup where link_dir points, and no link_dir at all.
                File.Delete(Path.Combine(link, "backup.txt"));
                // Without backup.txt, and then without link_dir, CheckRestore gives an Error. With
                // no link_dir it also counts nothing as missing.
                Assert.NotEqual("", TillLink.CheckRestore().Error);
                Store.Settings.Set("link_dir", "");
                p = TillLink.CheckRestore();
                Assert.NotEqual("", p.Error);
                Assert.Equal(0, p.Missing);
            }
        }
    }
}
