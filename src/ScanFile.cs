/*
 * Scans text files for keyword patterns and reports every hit through events. A ScanFile is built
 * from ScanParameters, and a caller then runs ScanFileByFilePath or ScanFileByFiles on worker
 * threads. Each worker registers itself in the static alThreads list and blocks on the static
 * MREScan gate until it is set, then waits on it again inside each file scan, so resetting the
 * gate pauses all workers. For each file, sfb is raised, ScanFileForVicious matches each checked
 * keyword row against the file text and raises fvc for each match, and sfe then reports whether
 * anything matched; spe carries the totals when a worker finishes. Every event is invoked without
 * a null check, so all four need handlers before a scan starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Data;
using System.Threading;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Specialized;

namespace Scan
{
    /// <summary>
    /// Scan settings copied by value into each ScanFile; SetDsKeyWord and SetScanConfigParameters
    /// edit only that instance's own copy.
    /// </summary>
    public struct ScanParameters
    {
        /// <summary>
        /// Extensions without the leading dot, such as "asp"; they are appended to "*." when
        /// listing a directory and compared case-sensitively with a dot-stripped extension.
        /// </summary>
        public StringCollection FileExt;
        /// <summary>
        /// Size bounds in kilobytes; both are inclusive, because ScanFileForVicious multiplies them
        /// by 1024 and skips only files strictly outside them.
        /// </summary>
        public int FileSpaceMax;
        public int FileSpaceMin;
        /// <summary>
        /// Used only by GetDelayTime; nothing here starts or limits threads by it.
        /// </summary>
        public int ThreadCount;
                
        /// <summary>
        /// Table 0 must hold Checked, Name and Remark columns: Name is a regex pattern, Checked
        /// enables the row, and Remark is passed along with each match.
        /// </summary>
        public DataSet dsKeyWord;

        public ScanParameters(StringCollection fExt,int fsmax, int fsmin, int tc,DataSet dkw)
        {
            this.FileExt = fExt;
            this.FileSpaceMax = fsmax;
            this.FileSpaceMin = fsmin;
            this.ThreadCount = tc;
            this.dsKeyWord = dkw;
        }
    }

    public class ScanFile
    {
        public delegate void FindViciousCode(object sender, ScanInfoEventArgs e);

        public delegate void ScanFileBegin(object sender, ScanFileBeginEventArgs e);

        public delegate void ScanFileEnd(object sender, ScanFileEndEventArgs e);

        public delegate void ScanProcessEnd(object sender, ScanProcessEndArgs e);

        /// <summary>
        /// Raised once per regex match, on the worker thread that found it.
        /// </summary>
        public event FindViciousCode fvc;

        public event ScanFileBegin sfb;

        public event ScanFileEnd sfe;

        public event ScanProcessEnd spe;


        private ScanParameters ScanPara;

        /// <summary>
        /// Shared by every instance; the parameterized constructor replaces it with an unset event,
        /// so workers block until the caller sets it.
        /// </summary>
        public static ManualResetEvent MREScan;
        
        /// <summary>
        /// Threads currently scanning, across all instances, accessed under its SyncRoot; its size
        /// sets the delay that is recomputed as each worker leaves.
        /// </summary>
        public static ArrayList alThreads;

        /// <summary>
        /// Milliseconds slept after each match, after each keyword row and after each file with
        /// hits.
        /// </summary>
        private Int32 delayTime;

        /// <summary>
        /// Must be set before IsFileInScanScope runs; it is compared as a plain substring of the
        /// resolved path.
        /// </summary>
        public static String ScanPath;

        /// <summary>
        /// Leaves MREScan and alThreads as they are, so they stay null if no parameterized instance
        /// has been created.
        /// </summary>
        public ScanFile()
        {
            
        }

        public ScanFile(ScanParameters sp)
        {
            this.ScanPara = sp;
            MREScan = new ManualResetEvent(false);
            alThreads = new ArrayList();
            this.delayTime = GetDelayTime(sp.ThreadCount);
        }

        public void SetDsKeyWord(DataSet dsKW)
        {
            this.ScanPara.dsKeyWord = dsKW;
        }

        /// <summary>
        /// Maps a thread count to a pause in ms: up to 10 threads gives count × 1.5 truncated (5 →
        /// 7), 11 to 20 gives the count itself, and more gives half (30 → 15); zero gives no pause.
        /// </summary>
        private Int32 GetDelayTime(Int32 TdCount)
        {
            if(TdCount <= 10 )
                return (Int32)(TdCount * 1.5);

            if (TdCount > 10 && TdCount <= 20)
                return TdCount;

            return (Int32)(TdCount * 0.5);
        }

        /// <summary>
        /// A worker that is already listing files keeps the extensions it has read, while the new
        /// size bounds and delay apply from its next file.
        /// </summary>
        public void SetScanConfigParameters(Int32 FSMax, Int32 FSMin, Int32 TC,StringCollection FE)
        {
            this.ScanPara.FileSpaceMax = FSMax;
            this.ScanPara.FileSpaceMin = FSMin;
            this.ScanPara.ThreadCount = TC;
            this.ScanPara.FileExt = FE;
            this.delayTime = GetDelayTime(TC);
        }

        /// <summary>
        /// True when the file's extension is in FileExt and its directory, resolved against cPath,
        /// contains ScanPath; for example, "sub\a.asp" with cPath "C:\site" resolves to
        /// "C:\site\sub".
        /// </summary>
        private Boolean IsFileInScanScope(string rFile, string cPath)
        {
            string ext = Path.GetExtension(rFile);
            // Drops the leading dot so the extension compares with the dot-less entries of
            // FileExt.
            ext = ext.Substring(1, ext.Length - 1);

            if (!this.ScanPara.FileExt.Contains(ext))
                return false;

            string preStr = Path.GetDirectoryName(rFile);
            string fFullName = Path.GetFullPath(Path.Combine(cPath, preStr));
            

            if (!fFullName.Contains(ScanFile.ScanPath))
                return false;
            return true;
        }

        /// <summary>
        /// Returns the total match count over all checked keyword rows; files outside the size
        /// bounds return 0 without being read.
        /// </summary>
        private Int32 ScanFileForVicious(FileInfo fi)
        {
            Int32 fScanCount = 0;

            // With FileSpaceMin 1 and FileSpaceMax 500, a 512-byte file is skipped, and files of
            // 1024 to 512000 bytes are scanned.
            if (fi.Length < (this.ScanPara.FileSpaceMin * 1024) ||
                fi.Length > (this.ScanPara.FileSpaceMax  * 1024))
                return fScanCount;
            

            // The whole file is loaded as one string in the system default encoding, and each
            // pattern runs over that entire text at once.
            string fileText = File.ReadAllText(fi.FullName, Encoding.Default);

            // Pause point: a reset MREScan holds the worker here after the read and before any
            // matching.
            MREScan.WaitOne();

            // Rows are read from the instance's current DataSet, so a SetDsKeyWord call takes
            // effect from the next file.
            foreach (DataRow drf in this.ScanPara.dsKeyWord.Tables[0].Rows)
            {
                
                Boolean IsScan = Convert.ToBoolean(drf["Checked"]);
                if(!IsScan)
                    continue;

                // The Name column is used as a regex pattern; a row whose pattern is not valid is
                // skipped, as an unchecked row is.
                MatchCollection matches;
                try
                {
                    matches = Regex.Matches(fileText, drf["Name"].ToString(), RegexOptions.IgnoreCase | RegexOptions.Compiled);
                }
                catch (ArgumentException)
                {
                    continue;
                }
                
                MREScan.WaitOne();
                fScanCount += matches.Count;
                foreach (Match m in matches)
                {
                    MREScan.WaitOne();
                    // Handlers run synchronously on this worker, and the sleep after each one
                    // throttles the event rate by delayTime.
                    fvc(this, new ScanInfoEventArgs(m, fi.FullName,drf["Remark"].ToString()));
                    Thread.Sleep(this.delayTime);
                }

                Thread.Sleep(this.delayTime);
            }
            return fScanCount;
        }

        /// <summary>
        /// Thread entry point that takes a directory path; it scans only the files directly in that
        /// directory whose extensions appear in FileExt.
        /// </summary>
        public void ScanFileByFilePath(Object fPath)
        {
            try
            {

                // Registration comes before the gate wait, so a waiting worker is already counted
                // in alThreads.
                Monitor.Enter(alThreads.SyncRoot);
                alThreads.Add(Thread.CurrentThread);
                Monitor.Exit(alThreads.SyncRoot);

                MREScan.WaitOne();
                
                System.IO.DirectoryInfo di = new DirectoryInfo(fPath.ToString());

                ArrayList alFiles = new ArrayList();

                // An extension listed twice yields the same files twice, and each of them is
                // scanned and reported again.
                foreach (string s in ScanPara.FileExt)
                {
                    alFiles.AddRange(di.GetFiles("*."+ s, SearchOption.TopDirectoryOnly));
                }

                FileInfo[] files = (FileInfo[])alFiles.ToArray(typeof(FileInfo));

                Int32 vItemCount = 0, vFileCount = 0;

                foreach (FileInfo fi in files)
                {
                    // Info line holding the name, creation time, last write time and length in
                    // bytes, with its labels in Chinese.
                    String fileInfo = String.Format("{0} 创建时间：{1} 修改时间：{2} 文件大小：{3}", fi.Name, fi.CreationTime.ToString(), fi.LastWriteTime.ToString(), fi.Length.ToString());
                    sfb(this, new ScanFileBeginEventArgs(fileInfo, fi.FullName));

                    int cCount = 0;
                    
                    try
                    {
                        try
                        {
                            cCount = ScanFileForVicious(fi);
                        }
                        catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
                        {
                            // The finally still runs, so an unreadable or locked file still raises
                            // sfe as clean.
                            continue;
                        }
                    }
                    finally
                    {
                        // ThreadState is a flags value, so this holds only for a background thread
                        // with no other flag set; a foreground worker raises no sfe and reports
                        // zero totals.
                        if (Thread.CurrentThread.ThreadState == System.Threading.ThreadState.Background)
                        {

                            if (cCount == 0)
                                sfe(this, new ScanFileEndEventArgs(fi.FullName, false));
                            else
                            {
                                sfe(this, new ScanFileEndEventArgs(fi.FullName, true));
                                
                                vItemCount += cCount;
                                vFileCount += 1;
                                Thread.Sleep(this.delayTime);
                            }
                        }
                    }
                }

                // Removing itself before recomputing makes the delay reflect the workers still
                // running; with 4 registered, 3 remain and delayTime becomes 4.
                Monitor.Enter(alThreads.SyncRoot);
                alThreads.Remove(Thread.CurrentThread);
                this.delayTime = GetDelayTime(alThreads.Count);
                Monitor.Exit(alThreads.SyncRoot);
                spe(this, new ScanProcessEndArgs(vFileCount, vItemCount));
            }
            catch (ThreadAbortException)
            { 
                // An aborted worker deregisters but raises no spe, and the runtime rethrows the
                // abort exception after this block.
                Monitor.Enter(alThreads.SyncRoot);
                alThreads.Remove(Thread.CurrentThread);
                this.delayTime = GetDelayTime(alThreads.Count);
                Monitor.Exit(alThreads.SyncRoot);
            }
        }

        /// <summary>
        /// Same flow as ScanFileByFilePath, but for an explicit StringCollection of file paths with
        /// no extension filter; paths that do not exist are skipped with no events.
        /// </summary>
        public void ScanFileByFiles(Object Files)
        {
            try
            {
                Monitor.Enter(alThreads.SyncRoot);
                alThreads.Add(Thread.CurrentThread);
                Monitor.Exit(alThreads.SyncRoot);
                MREScan.WaitOne();

                int vItemCount = 0, vFileCount = 0;

                foreach (string sFile in (StringCollection)Files)
                {
                    FileInfo fi = new FileInfo(sFile);
                    if (!fi.Exists)
                        continue;
                    // Unlike the directory scan, this info line omits the file name, which is
                    // passed separately as the full path.
                    String fileInfo = String.Format("创建时间：{0} 修改时间：{1} 文件大小：{2}", fi.CreationTime.ToString(), fi.LastWriteTime.ToString(), fi.Length.ToString());
                    sfb(this, new ScanFileBeginEventArgs(fileInfo, fi.FullName));

                    int cCount = 0;
                    
                    try
                    {
                        try
                        {
                            cCount = ScanFileForVicious(fi);
                        }
                        catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
                        {
                            continue;
                        }
                    }
                    finally
                    {
                        // Same background-only check as in ScanFileByFilePath.
                        if (Thread.CurrentThread.ThreadState == System.Threading.ThreadState.Background)
                        {

                            if (cCount == 0)
                                sfe(this, new ScanFileEndEventArgs(fi.FullName, false));
                            else
                            {
                                sfe(this, new ScanFileEndEventArgs(fi.FullName, true));
                                                            
                                vItemCount += cCount;
                                vFileCount += 1;
                            
                                Thread.Sleep(this.delayTime);
                            }
                        }
                    }
                }

                Monitor.Enter(alThreads.SyncRoot);
                alThreads.Remove(Thread.CurrentThread);
                this.delayTime = GetDelayTime(alThreads.Count);
                Monitor.Exit(alThreads.SyncRoot);
                spe(this, new ScanProcessEndArgs(vFileCount, vItemCount));
            }
            catch (ThreadAbortException)
            { 
                Monitor.Enter(alThreads.SyncRoot);
                alThreads.Remove(Thread.CurrentThread);
                this.delayTime = GetDelayTime(alThreads.Count);
                Monitor.Exit(alThreads.SyncRoot);
            }
        }
    }
}
