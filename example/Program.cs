/*
 * Reads a keyword table from XML and a comma-separated extension list, then sorts the remaining
 * arguments into existing folders and existing files. It starts one background scan thread per
 * folder, plus one thread for all the loose files together. Event handlers print each begin, match
 * and end, and add up the totals each thread reports. The shared static gate ScanFile.MREScan is
 * set only after every thread has started, and Main then joins them all before printing the
 * totals.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Threading;
using Scan;

namespace Example
{
    /// <summary>
    /// Scans folders and files given on the command line with a keyword table read from XML.
    /// </summary>
    class Program
    {
        private static Int32 vFileCount, vItemCount;

        static Int32 Main(String[] args)
        {
            // Needs the keyword file, the extension list and at least one path, and returns exit
            // code 1 otherwise.
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: Example <keywords.xml> <ext[,ext...]> <path>...");
                return 1;
            }

            DataSet dsKeyWord = new DataSet();
            dsKeyWord.ReadXml(args[0]);

            StringCollection fileExt = new StringCollection();
            fileExt.AddRange(args[1].Split(','));

            ArrayList alFolders = new ArrayList();
            StringCollection files = new StringCollection();
            for (Int32 i = 2; i < args.Length; i++)
            {
                if (Directory.Exists(args[i]))
                    alFolders.Add(args[i]);
                else if (File.Exists(args[i]))
                    files.Add(args[i]);
                else
                    Console.WriteLine("Not found: {0}", args[i]);
            }

            // One thread per folder plus a single thread for the file list if it has any entries,
            // so two folders and three files give 3.
            Int32 threadCount = alFolders.Count + (files.Count > 0 ? 1 : 0);
            // The size bounds are 10240 and 0; the tests expect these bounds to be read as
            // kilobytes.
            ScanFile sf = new ScanFile(new ScanParameters(fileExt, 10240, 0, threadCount, dsKeyWord));

            sf.sfb += (sender, e) => Console.WriteLine("Begin: {0}", e.ScanFileInfo);
            sf.fvc += (sender, e) => Console.WriteLine("Match: {0} {1}: {2}", e.ScanFileName, e.ViciousCodeRemarkInfo, e.viciousMatch.Value);
            sf.sfe += (sender, e) => Console.WriteLine("End: {0} malicious: {1}", e.ScanFileName, e.IsHaveViciousCode);
            // Each scan thread reports its own totals, so this handler may run on several threads
            // at once; Interlocked keeps the sums from losing updates.
            sf.spe += (sender, e) =>
            {
                Interlocked.Add(ref vFileCount, e.ViciousFileCount);
                Interlocked.Add(ref vItemCount, e.ViciousItemCount);
            };

            ArrayList alStarted = new ArrayList();
            foreach (String folder in alFolders)
            {
                Thread t = new Thread(sf.ScanFileByFilePath);
                t.IsBackground = true;
                t.Start(folder);
                alStarted.Add(t);
            }
            if (files.Count > 0)
            {
                Thread t = new Thread(sf.ScanFileByFiles);
                t.IsBackground = true;
                t.Start(files);
                alStarted.Add(t);
            }

            // The gate is opened only after every thread has been created and started.
            ScanFile.MREScan.Set();
            // The threads are background threads, so returning without these joins would end them
            // mid-scan.
            foreach (Thread t in alStarted)
                t.Join();

            Console.WriteLine("Total: {0} files with malicious code, {1} matches", vFileCount, vItemCount);
            return 0;
        }
    }
}
