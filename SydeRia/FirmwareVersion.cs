using System;
using System.Text.RegularExpressions;

namespace SydeRia
{
    /// <summary>
    /// A firmware version such as 2.3.1+45 (major.minor.bugfix+build); missing parts are zero.
    /// </summary>
    public class FirmwareVersion
    {
        public int fMajor;
        public int fMinor;
        public int fBugfix;
        public int fBuild;

        static readonly Regex kPattern = new Regex(@"^(\d+)\.(\d+)(?:\.(\d+))?(?:[.+](\d+))?$");

        /// <summary>
        /// Returns null when the text is no version.
        /// </summary>
        public static FirmwareVersion CreateFirmwareVersion(string version)
        {
            Match match = kPattern.Match(version == null ? "" : version.Trim());
            if (!match.Success)
            {
                return null;
            }

            FirmwareVersion v = new FirmwareVersion();
            v.fMajor = Part(match, 1);
            v.fMinor = Part(match, 2);
            v.fBugfix = Part(match, 3);
            v.fBuild = Part(match, 4);
            return v;
        }

        static int Part(Match match, int group)
        {
            return match.Groups[group].Success ? int.Parse(match.Groups[group].Value) : 0;
        }

        /// <summary>
        /// Below zero when this version is older than the other, zero when equal, above when newer.
        /// </summary>
        public int ComapreTo(FirmwareVersion other)
        {
            return new Version(fMajor, fMinor, fBugfix, fBuild).CompareTo(new Version(other.fMajor, other.fMinor, other.fBugfix, other.fBuild));
        }
    }
}
