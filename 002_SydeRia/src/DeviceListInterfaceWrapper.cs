using System;

namespace SydeRia
{
    public class DeviceListInterfaceWrapper : IDisposable
    {
        private unsafe DeviceListInterface* fDeviceListInterface;

        private unsafe void ReleaseDeviceList()
        {
            DeviceListInterface* t = this.fDeviceListInterface;
            if (t != null)
            {
                Module1.il(t);
                Module1.delete((void*)t, 4u);
                // Clearing the pointer makes any later call skip the release, so disposing twice
                // never frees the list twice.
                this.fDeviceListInterface = null;
            }
        }

        protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            // The native list is released only when disposing is true.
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
