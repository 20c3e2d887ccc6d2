/*
 * Carries the data for the sfb event raised before each file is scanned: a readable info line
 * about the file and its full path.
 */
using System;

namespace Scan
{
    public class ScanFileBeginEventArgs : EventArgs
    {
        /// <summary>
        /// Display text with timestamps and size, built by the scanner.
        /// </summary>
        private string fileInfo;
        
        private string fileFullName;

        public ScanFileBeginEventArgs(string fInfo, string ffName)
        {
            this.fileInfo = fInfo;
            this.fileFullName = ffName;
        }

        public string ScanFileInfo
        {
            get { return this.fileInfo; }
        }

        public string ScanFileFullName
        {
            get { return this.fileFullName; }
        }
    }
}
