/*
 * Carries one keyword hit for the fvc event: the regex Match, whose Index and Value locate it in
 * the file text, along with the file's full path and the Remark of the matching keyword row.
 */
using System;
using System.Text.RegularExpressions;

namespace Scan
{
    public class ScanInfoEventArgs : EventArgs
    {
        public Match viciousMatch;
        private string FileName;
        private string ViciousCodeRemark;

        public ScanInfoEventArgs(Match fMatch, string fName,string VCR)
        {
            this.viciousMatch = fMatch;
            this.FileName = fName;
            this.ViciousCodeRemark = VCR;
        }

        public string ScanFileName
        {
            get { return FileName; }
        }

        public string ViciousCodeRemarkInfo
        {
            get { return ViciousCodeRemark; }
        }
    }
}
