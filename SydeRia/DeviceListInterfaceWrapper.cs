/*
 * Wraps a native device-list object: the constructor creates it, GetDeviceList copies its reported
 * services into a new dictionary, and Dispose destroys and frees it, leaving the pointer null.
 */
using System;
using System.Collections.Concurrent;

namespace SydeRia
{
    public class DeviceListInterfaceWrapper : IDisposable
    {
        private unsafe DeviceListInterface* fDeviceListInterface;

        public unsafe DeviceListInterfaceWrapper()
        {
            this.fDeviceListInterface = Module1.Create();
        }

        /// <summary>
        /// The services that the interface lists now, each keyed UID + service type + name.
        /// </summary>
        public unsafe ConcurrentDictionary<string, FENSANIADeviceInfo> GetDeviceList()
        {
            ConcurrentDictionary<string, FENSANIADeviceInfo> devices = new ConcurrentDictionary<string, FENSANIADeviceInfo>();
            // Each service arrives as a string array read by position: type, name, UID, IP, URL.
            foreach (string[] s in Module1.GetServices(this.fDeviceListInterface))
            {
                FENSANIADeviceInfo m = new FENSANIADeviceInfo();
                m.fServiceType = s[0];
                m.fName = s[1];
                m.fUID = s[2];
                m.fIP = s[3];
                m.fURL = s[4];
                // A repeated key overwrites the earlier entry, so the last service with that key
                // wins.
                devices[m.fUID + m.fServiceType + m.fName] = m;
            }
            return devices;
        }

        private unsafe void ReleaseDeviceList()
        {
            // The null check and the reset below make a second Dispose a no-op.
            if (this.fDeviceListInterface != null)
            {
                Module1.Destroy(this.fDeviceListInterface);
                Module1.delete(this.fDeviceListInterface, 4u);
                this.fDeviceListInterface = null;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // Dispose(false) releases nothing.
            if (disposing)
            {
                this.ReleaseDeviceList();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
