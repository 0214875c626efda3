using System;

namespace SydeRia
{
    /// <summary>
    /// A driver version: the version of this build, or one that the update server names.
    /// </summary>
    public class DriverVersionInfo
    {
        Version fVersion;

        public DriverVersionInfo()
        {
            fVersion = typeof(DriverVersionInfo).Assembly.GetName().Version;
        }

        // Throws FormatException when the text is no version.
        public DriverVersionInfo(string version)
        {
            fVersion = new Version(version);
        }

        public string GetString()
        {
            return fVersion.ToString();
        }

        public int ComapreTo(DriverVersionInfo other)
        {
            return fVersion.CompareTo(other.fVersion);
        }
    }
}
