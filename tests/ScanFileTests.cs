/*
 * Runs ScanFile against real files in a fresh temporary folder for each test. NewScanFile
 * registers handlers that record every begin, match, end and totals event in the fields below.
 * Start runs a scan method on a background thread the way callers do, then opens the static gate,
 * and Finish waits for that thread with a timeout. Test parallelization is disabled because
 * MREScan and alThreads are static and shared across all ScanFile instances. The tests cover
 * locked files, extension filtering, pausing and resuming through the gate, aborting,
 * reconfiguration and size bounds.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Scan;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Scan.Tests
{
    public class ScanFileTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, which
        /// Dispose deletes recursively.
        /// </summary>
        private String dir = Path.Combine(Path.GetTempPath(), "scan-" + Guid.NewGuid().ToString("N"));

        // What the four events raised during a test.
        private List<String> begun = new List<String>();
        private List<ScanInfoEventArgs> found = new List<ScanInfoEventArgs>();
        /// <summary>
        /// Keyed by file name, so only the last end event for a file is kept.
        /// </summary>
        private Dictionary<String, Boolean> ended = new Dictionary<String, Boolean>();
        private List<ScanProcessEndArgs> totals = new List<ScanProcessEndArgs>();
        /// <summary>
        /// Lets the test thread wait until the scan thread has raised at least one match.
        /// </summary>
        private ManualResetEvent firstMatch = new ManualResetEvent(false);
        private Boolean pauseOnFirstMatch;

        public ScanFileTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private String MakeFile(String name, String text)
        {
            String path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Rows of Checked, Name, Remark given three values at a time.
        /// </summary>
        private static DataSet KeyWords(params Object[] cells)
        {
            DataSet ds = new DataSet();
            DataTable dt = ds.Tables.Add();
            dt.Columns.Add("Checked", typeof(Boolean));
            dt.Columns.Add("Name");
            dt.Columns.Add("Remark");
            // Steps through the cells three at a time, so the number of cells must be a multiple
            // of three or the indexing runs past the end.
            for (Int32 i = 0; i < cells.Length; i += 3)
                dt.Rows.Add(cells[i], cells[i + 1], cells[i + 2]);
            return ds;
        }

        private static StringCollection List(params String[] items)
        {
            StringCollection sc = new StringCollection();
            sc.AddRange(items);
            return sc;
        }

        private ScanFile NewScanFile(StringCollection ext, Int32 max, Int32 min, DataSet ds)
        {
            // Each test runs only one scan thread, so the thread count is 1.
            ScanFile sf = new ScanFile(new ScanParameters(ext, max, min, 1, ds));
            sf.sfb += (s, e) => begun.Add(e.ScanFileFullName);
            sf.fvc += (s, e) =>
            {
                found.Add(e);
                // This runs on the scan thread, inside the match handler, so the gate closes
                // before that thread can go on to the next match.
                if (pauseOnFirstMatch && found.Count == 1)
                    ScanFile.MREScan.Reset();
                firstMatch.Set();
            };
            sf.sfe += (s, e) => ended[e.ScanFileName] = e.IsHaveViciousCode;
            sf.spe += (s, e) => totals.Add(e);
            return sf;
        }

        /// <summary>
        /// Runs a job on a background thread, as a caller does, and opens the gate.
        /// </summary>
        private static Thread Start(ParameterizedThreadStart job, Object arg)
        {
            Thread t = new Thread(job);
            t.IsBackground = true;
            t.Start(arg);
            // The gate is set after the thread has started, which also undoes a Reset left over
            // from an earlier test.
            ScanFile.MREScan.Set();
            return t;
        }

        private static void Finish(Thread t)
        {
            // A hung scan fails the test after ten seconds instead of blocking the whole run.
            Assert.True(t.Join(10000), "the scan thread did not end");
        }

        [Fact]
        public void ScanFolderReportsListedFilesAndTotals()
        {
            String bad = MakeFile("bad.asp", "<% eval(Request(\"a\")) %> <% EVAL(x) %>");
            String clean = MakeFile("clean.asp", "<p>hello</p>");
            String locked = MakeFile("locked.asp", "eval(1)");
            MakeFile("other.txt", "eval(1)");
            // other.txt is not in the extension list, so the folder scan passes over it entirely
            // and raises no begin event for it.
            ScanFile sf = NewScanFile(List("asp"), 10, 0, KeyWords(true, @"eval\(", "eval call"));

            // A file held open with no sharing is passed over, and the thread goes on.
            using (new FileStream(locked, FileMode.Open, FileAccess.Read, FileShare.None))
                Finish(Start(sf.ScanFileByFilePath, dir));

            Assert.Equal(new[] { bad, clean, locked }, begun.OrderBy(n => n));
            // The pattern matches both "eval(" and "EVAL(" in bad.asp, so matching is expected to
            // ignore case.
            Assert.Equal(2, found.Count);
            Assert.All(found, f => Assert.Equal(bad, f.ScanFileName));
            Assert.All(found, f => Assert.Equal("eval call", f.ViciousCodeRemarkInfo));
            Assert.True(ended[bad]);
            Assert.False(ended[clean]);
            // The locked file still raises both begin and end events, with its end reporting
            // false.
            Assert.False(ended[locked]);
            Assert.Equal(3, ended.Count);
            ScanProcessEndArgs total = Assert.Single(totals);
            Assert.Equal(1, total.ViciousFileCount);
            Assert.Equal(2, total.ViciousItemCount);
        }

        [Fact]
        public void ScanFilesScansUnlistedExtensions()
        {
            String txt = MakeFile("note.txt", "system(\"rm\")");
            String locked = MakeFile("locked.txt", "system(1)");
            ScanFile sf = NewScanFile(List("asp"), 10, 0, KeyWords(true, @"system\(", "system call"));

            using (new FileStream(locked, FileMode.Open, FileAccess.Read, FileShare.None))
                Finish(Start(sf.ScanFileByFiles, List(locked, txt)));

            // ScanFileByFiles scans note.txt even though only "asp" is listed, and it keeps the
            // order of the given list.
            Assert.Equal(new[] { locked, txt }, begun);
            Assert.Equal("system(", Assert.Single(found).viciousMatch.Value);
            Assert.True(ended[txt]);
            Assert.False(ended[locked]);
            Assert.Equal(1, Assert.Single(totals).ViciousItemCount);
        }

        [Fact]
        public void ResetGatePausesAndSetResumes()
        {
            String bad = MakeFile("bad.php", "eval(1); eval(2); eval(3);");
            ScanFile sf = NewScanFile(List("php"), 10, 0, KeyWords(true, @"eval\(", "eval call"));
            pauseOnFirstMatch = true;

            Thread t = Start(sf.ScanFileByFilePath, dir);
            Assert.True(firstMatch.WaitOne(10000));
            // Gives a scan thread that ignored the closed gate time to raise more matches, which
            // would make the next asserts fail.
            Thread.Sleep(300);
            Assert.Single(found);
            Assert.Empty(totals);

            ScanFile.MREScan.Set();
            Finish(t);
            Assert.Equal(3, found.Count);
            Assert.True(ended[bad]);
            Assert.Equal(3, Assert.Single(totals).ViciousItemCount);
        }

        [Fact]
        public void AbortingListedThreadStopsScanWithoutEndEvents()
        {
            MakeFile("bad.php", "eval(1); eval(2);");
            ScanFile sf = NewScanFile(List("php"), 10, 0, KeyWords(true, @"eval\(", "eval call"));
            pauseOnFirstMatch = true;

            Thread t = Start(sf.ScanFileByFilePath, dir);
            Assert.True(firstMatch.WaitOne(10000));
            // Locks the shared list while reading it, because scan threads may change it; the list
            // is expected to hold exactly the running thread.
            lock (ScanFile.alThreads.SyncRoot)
            {
                Assert.Equal(new Object[] { t }, ScanFile.alThreads.ToArray());
                foreach (Thread listed in ScanFile.alThreads)
                    listed.Abort();
            }

            Finish(t);
            Assert.Single(found);
            Assert.Empty(ended);
            Assert.Empty(totals);
        }

        [Fact]
        public void NextScanFollowsNewSettings()
        {
            MakeFile("old.asp", "eval(1)");
            String small = MakeFile("small.php", "shell_exec(1)");
            // big.php is 21 + 1100 = 1121 bytes, which is above the new 1 KB lower bound;
            // small.php is 13 bytes, which is below it.
            String big = MakeFile("big.php", "shell_exec(2) eval(2)" + new String(' ', 1100));
            ScanFile sf = NewScanFile(List("asp"), 10, 0, KeyWords(true, @"eval\(", "eval call"));

            // The test expects the new extension list and size bounds to replace the
            // constructor's, so old.asp is skipped and small.php gets begin and end events but no
            // match.
            sf.SetScanConfigParameters(2, 1, 1, List("php"));
            sf.SetDsKeyWord(KeyWords(true, @"shell_exec\(", "shell call"));
            Finish(Start(sf.ScanFileByFilePath, dir));

            Assert.Equal(new[] { big, small }, begun.OrderBy(n => n));
            Assert.Equal("shell call", Assert.Single(found).ViciousCodeRemarkInfo);
            Assert.True(ended[big]);
            Assert.False(ended[small]);
        }

        [Fact]
        public void SizeBoundsInKilobytesCheckedRowsAndCaseAreApplied()
        {
            // The ASCII text is written one byte per character, giving 1023 bytes, one below the 1
            // KB lower bound; low.asp is exactly 1024 bytes.
            String under = MakeFile("under.asp", "EVAL(" + new String(' ', 1023 - 5));
            String low = MakeFile("low.asp", "EVAL(" + new String(' ', 1024 - 5));
            // high.asp is exactly 2048 bytes and over.asp is 2049 bytes, so both bounds are
            // expected to be inclusive.
            String high = MakeFile("high.asp", "eval( unchecked" + new String(' ', 2048 - 15));
            String over = MakeFile("over.asp", "eval(" + new String(' ', 2049 - 5));
            // The middle row is unchecked and should be ignored; the last row's "system(" is not a
            // valid regular expression, and the scan is still expected to finish.
            ScanFile sf = NewScanFile(List("asp"), 2, 1, KeyWords(true, @"eval\(", "eval call", false, "unchecked", "off", true, "system(", "not a pattern"));

            Finish(Start(sf.ScanFileByFiles, List(under, low, high, over)));

            Assert.Equal(new[] { high, low }, found.Select(f => f.ScanFileName).OrderBy(n => n));
            // The text "unchecked" in high.asp raises no match, so only checked rows are applied.
            Assert.All(found, f => Assert.Equal("eval call", f.ViciousCodeRemarkInfo));
            Assert.False(ended[under]);
            Assert.False(ended[over]);
            Assert.Equal(2, Assert.Single(totals).ViciousFileCount);
        }
    }
}
