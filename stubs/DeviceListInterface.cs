// Stand-in for the native device list (DeviceListInterface and Module1), which found the FENSANIA
// devices, hosts and switches on the network and can't be had here. It lists the services named
// in the text file that the environment variable FENSANIA_DEVICES points at, read anew on each
// call: one service a line, tab-separated: service type (netiodevice, netiohost or netioswitch),
// name, uid, ip, url (the base URL, ending in "/"). No variable or no file gives an empty list.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

// Holds nothing: the list is read from the file on each call.
public struct DeviceListInterface
{
}

public static unsafe class Module1
{
    public static DeviceListInterface* Create()
    {
        return (DeviceListInterface*)Marshal.AllocHGlobal(sizeof(DeviceListInterface));
    }

    // The destructor: there is nothing to tear down.
    public static void Destroy(DeviceListInterface* t)
    {
    }

    public static void delete(void* t, uint size)
    {
        Marshal.FreeHGlobal((IntPtr)t);
    }

    public static List<string[]> GetServices(DeviceListInterface* t)
    {
        List<string[]> services = new List<string[]>();
        string path = Environment.GetEnvironmentVariable("FENSANIA_DEVICES");
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return services;
        }
        foreach (string line in File.ReadAllLines(path))
        {
            string[] fields = line.Split('\t');
            if (fields.Length >= 5)
            {
                services.Add(fields);
            }
        }
        return services;
    }
}
