namespace SydeRia
{
    /// <summary>
    /// One service found on the network: a device, a host or a switch. Discovery fills fName,
    /// fURL, fUID, fIP and fServiceType; the program fills the rest from the device's datastore.
    /// </summary>
    public class FENSANIADeviceInfo
    {
        public string fName;
        public string fURL;
        public string fUID;
        public string fIP;
        public string fServiceType;
        public string fModel;
        public string fFirmwareUpdateVersion = "";
        public FirmwareVersion fFirmware;
        public bool fUpdateAvailable;

        public FENSANIADeviceInfo()
        {
        }

        public FENSANIADeviceInfo(FENSANIADeviceInfo m)
        {
            fName = m.fName;
            fURL = m.fURL;
            fUID = m.fUID;
            fIP = m.fIP;
            fServiceType = m.fServiceType;
            fModel = m.fModel;
            fFirmwareUpdateVersion = m.fFirmwareUpdateVersion;
            fFirmware = m.fFirmware;
            fUpdateAvailable = m.fUpdateAvailable;
        }

        // Two entries are equal when discovery reports the same service the same way.
        public override bool Equals(object obj)
        {
            FENSANIADeviceInfo m = obj as FENSANIADeviceInfo;
            return m != null && fName == m.fName && fURL == m.fURL && fUID == m.fUID &&
                   fIP == m.fIP && fServiceType == m.fServiceType;
        }

        public override int GetHashCode()
        {
            return (fUID + fServiceType + fName).GetHashCode();
        }
    }
}
