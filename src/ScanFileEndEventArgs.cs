/*
 * Carries the data for the sfe event after each file: its full path and whether at least one
 * keyword match was found; files that could not be read report false.
 */
using System;

namespace Scan
{
    public class ScanFileEndEventArgs : EventArgs
    {
        private bool IsHaveVC;

        private string fileName;

        public ScanFileEndEventArgs(string fn, bool isHVC)
        {
            IsHaveVC = isHVC;
            fileName = fn;
        }

        public bool IsHaveViciousCode
        {
            get { return IsHaveVC;}
        }

        public string ScanFileName
        {
            get { return fileName; }
        }
    }
}
