/*
 * A user control that shows one device as a labelled icon, picked by the device's service type,
 * and hands the device's address to Process.Start when clicked. The device-info constructor builds
 * that address. Host entries get a port-1280 path under their UID, and "localhost" is used when
 * the host's IP equals this machine's first IPv4 address, which is held in a static field. The
 * control without device info ignores clicks. Static registry helpers report the current user's
 * http ProgId and whether a display name appears in the uninstall lists.
 */
using System;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Microsoft.Win32;
using SydeRia;
using System.Diagnostics;
using System.Windows.Ink;
using System.Net;
using System.Net.Sockets;

namespace SolveDor.VisualCompoenents
{
    public partial class FensaniaDeviceRectangle : UserControl
    {
        /// <summary>
        /// Resolved once for the class by a DNS lookup of this machine. Each host entry's IP is
        /// compared against it to choose localhost.
        /// </summary>
        static String kLocalIP = GetLocalIPAddress();
        bool  fIsDevice;
        String fUrl;
        String fUID;
        String fIP;
        String fServiceType;

        public FensaniaDeviceRectangle()
        {
            InitializeComponent();
            fIsDevice = false;
        }

        public FensaniaDeviceRectangle(FENSANIADeviceInfo m)
        {
            InitializeComponent();
            fIsDevice = true;
            fUrl = m.fURL;
            fUID = m.fUID;
            // This is the address for switches, devices and unrecognised types. Only the host
            // branch below replaces it.
            fIP = "http://" + m.fIP;
            fServiceType = m.fServiceType;
            fDeviceLabel.Content = m.fName;
            // These are exact, case-sensitive matches. An unrecognised type makes none of the
            // three images visible here.
            if(fServiceType. Equals("netioswitch"))
                fSwitchImage.Visibility = Visibility.Visible;
            else if (fServiceType.Equals("netiodevice"))
                fDeviceImage.Visibility = Visibility.Visible;
            else if (fServiceType.Equals("netiohost"))
            {
                fComputerImage.Visibility = Visibility.Visible;
                if (m.fIP.Equals(kLocalIP))
                {
                    fIP = "http://localhost:1280/" + m.fUID + "/";
                }
                else
                    fIP = "http://" + m.fIP + ":1280/" + m.fUID + "/";
            }

            if (m.fUpdateAvailable == true)
            {
                fDownloaded.Visibility = Visibility.Visible;
            }
        }

        private void RectangleClick(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("Rectangle Clicked");
            // Only the device-info constructor sets this flag, so a control built without device
            // info does nothing on click.
            if (fIsDevice == true)
            {
                System.Diagnostics.Process.Start(fIP);
            }
        }
        enum BrowserApplication
        {
            InternetExplorer,
            Firefox,
            Chrome,
            Unknown
        }
        /// <summary>
        /// Reads the ProgId under the current user's http UserChoice key. A missing key, a missing
        /// value or an unlisted ProgId gives Unknown.
        /// </summary>
        private BrowserApplication GetDefaultBrowser()
        {
            
            String progId;
            using (RegistryKey userChoiceKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice"))
            {
                if (userChoiceKey == null)
                {
                    return BrowserApplication.Unknown;
                }

                object progIdValue = userChoiceKey.GetValue("Progid");
                if (progIdValue == null)
                {
                    return BrowserApplication.Unknown;
                }

                progId = progIdValue.ToString();

                switch (progId)
                {
                    case "IE.HTTP":
                        return BrowserApplication.InternetExplorer;
                    case "FirefoxURL":
                        return BrowserApplication.Firefox;
                    case "ChromeHTML":
                        return BrowserApplication.Chrome;
                    default:
                        return BrowserApplication.Unknown;
                }

            }
        }

        // Returns true if already installed.
        public static bool IsApplictionInstalled(string p_name)
        {   
            // On 64-bit Windows this checks the user uninstall key, then the machine's 64-bit key,
            // then the Wow6432Node key. Otherwise it checks only the user key and the machine key
            // in the default views. The first match returns true.
            if (Environment.Is64BitOperatingSystem)
            {
                string subkey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

                // App may install at machine level or user level. Search both
                if (ExistsInSubKey(RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64), subkey, "DisplayName", p_name))
                    return true;

                // App may install at machine level or user level. Search both
                subkey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                if (ExistsInSubKey(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), subkey, "DisplayName", p_name))
                    return true;

                // On 64-bit Windows, uninstall entries of 32-bit programs are kept under this
                // Wow6432Node path.
                subkey = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
                if (ExistsInSubKey(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), subkey, "DisplayName", p_name))
                    return true;
            }
            else
            {
                string subkey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                if (ExistsInSubKey(Registry.CurrentUser, subkey, "DisplayName", p_name))
                    return true;

                subkey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                if (ExistsInSubKey(Registry.LocalMachine, subkey, "DisplayName", p_name))
                    return true;
            }
            
            return false;
        }
        
        // Blocking call
        private static bool ExistsInSubKey(RegistryKey p_root, string p_subKeyName, string p_attributeName, string p_name)
        {

            // If the subkey does not exist, no entries are scanned and the method returns false.
            using (RegistryKey subkey = p_root.OpenSubKey(p_subKeyName))
            {
                if ((subkey != null))
                {
                    subkey.GetSubKeyNames();
                    foreach (string key in subkey.GetSubKeyNames())
                    {
                        using (RegistryKey app = subkey.OpenSubKey(key))
                        {
                            // The "as string" cast gives null for a missing or non-string value.
                            // Equals with null is false, so such entries are skipped.
                            string displayName = app.GetValue(p_attributeName) as string;
                            // The whole display name must match, ignoring case only.
                            if (p_name.Equals(displayName, StringComparison.OrdinalIgnoreCase) == true)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        public static string GetLocalIPAddress()
        {
            // Returns the first IPv4 address in the resolver's list order. If the host has none,
            // the result is an empty string.
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            return "";
        }

    }
}
