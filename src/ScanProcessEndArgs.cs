/*
 * Carries one worker's totals for the spe event: the number of files with at least one match and
 * the sum of matches across those files.
 */
using System;

namespace Scan
{
    public class ScanProcessEndArgs : EventArgs
    {
        private int vFileCount;
        private int vItemCount;
        
        public ScanProcessEndArgs(int vfc, int vic)
        {
            this.vFileCount = vfc;
            this.vItemCount = vic;
        }

        public int ViciousFileCount
        {
            get { return this.vFileCount; }
        }

        public int ViciousItemCount
        {
            get { return this.vItemCount; }
        }
    }
}
