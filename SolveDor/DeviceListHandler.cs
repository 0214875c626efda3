/*
 * Tracks devices reported by a discovery interface, queries each one over HTTP for its model,
 * installed firmware, update capability and, for hosts, its name, and lists them in a WPF stack
 * panel. A 500 ms timer polls the discovery list and starts async lookups for new or changed
 * entries. Each lookup stores its result in a fresh copy of the named entry. Once both model and
 * firmware are known, the newest version for that model is fetched to flag an available update.
 * Lookups also signal a work item that rebuilds a JSON device array, posts it to a local web
 * service and may offer to open the local updater page. Timer callbacks run on thread-pool
 * threads, so UI changes go through the panel's Dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Web;

using SolveDor.VisualCompoenents;
using SydeRia;

using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Threading;

namespace SolveDor
{
    /// <summary>
    /// Owns the device lists, the timers and the shared HttpClient for the lifetime of the tray UI
    /// that creates it.
    /// </summary>
    class DeviceListHandler
    {
        /// <summary>
        /// Its handler is WriteDevicesJsonHandler, hooked up in the constructor; every lookup that
        /// changes an entry signals it.
        /// </summary>
        private WorkItem fWriteDevicesJsonWorkItem;
        /// <summary>
        /// Last JSON posted to the local service, kept so a rebuild that produces identical text is
        /// not posted again.
        /// </summary>
        private string fDevicesJson = "[]";

        /// <summary>
        /// Browser process opened for the updater page; while it is still running, no second one is
        /// started.
        /// </summary>
        private Process fUpdateProcess;
        /// <summary>
        /// Cleared when the user cancels the update prompt, which stops further automatic prompts
        /// until EnableNotifyTimer(true) sets it again.
        /// </summary>
        private bool fRunUpdater;

        private System.Windows.Controls.MenuItem fShowSwitches;

        /// <summary>
        /// Entries exactly as the discovery interface returned them, used to detect when a device's
        /// reported data changes between polls.
        /// </summary>
        private ConcurrentDictionary<string, FENSANIADeviceInfo> fUnalteredDeviceList;
        /// <summary>
        /// Copies of the discovery entries that the Set* methods replace with versions carrying
        /// model, firmware, update capability and name; the panel and the JSON are built from
        /// these.
        /// </summary>
        private ConcurrentDictionary<string, FENSANIADeviceInfo> fDeviceListWithNames;
        /// <summary>
        /// Replaced every 30 seconds by RestartDLI; fDLIMutex keeps that swap from overlapping a
        /// GetDeviceList call.
        /// </summary>
        private DeviceListInterfaceWrapper fDeviceListInterface;

        private System.Timers.Timer fTimer;
        private System.Timers.Timer fFirmwareTimer;
        private System.Timers.Timer fNotifyTimer;
        private System.Timers.Timer fDLITimer;
        private System.Timers.Timer fDriverTimer;

        private System.Windows.Controls.StackPanel fStackPanel;
        private HttpClient fHttp;
        private NotifyIconHandler fNotify;

        /// <summary>
        /// Held only around GetDeviceList and around the dispose-and-replace in RestartDLI.
        /// </summary>
        Mutex fDLIMutex;

        private DriverVersionInfo fBuildVersion;

        /// <summary>
        /// All timers start at construction. The daily notification and driver timers run only when
        /// notifyonupdatechecked is true, and EnableNotifyTimer can switch them later.
        /// </summary>
        public DeviceListHandler(StackPanel s, System.Windows.Controls.MenuItem showswitch, NotifyIconHandler n, bool notifyonupdatechecked)
        {
            fStackPanel = s;
            fShowSwitches = showswitch;
            fNotify = n;

            fUpdateProcess = null;
            fRunUpdater = true;

            fDLIMutex = new Mutex();

            fDeviceListInterface = new DeviceListInterfaceWrapper();

            fUnalteredDeviceList = new ConcurrentDictionary<string, FENSANIADeviceInfo>();
            fDeviceListWithNames = new ConcurrentDictionary<string, FENSANIADeviceInfo>();

            fHttp = new HttpClient();

            // Polls discovery twice a second.
            fTimer = new System.Timers.Timer(500);
            fTimer.Elapsed += PollFordevices;
            fTimer.Enabled = true;

            // 600000 ms is a firmware recheck every 10 minutes for every known device.
            fFirmwareTimer = new System.Timers.Timer(600000);
            fFirmwareTimer.Elapsed += CheckAllFirmware;
            fFirmwareTimer.Enabled = true;

            // 24 * 60 * 60 * 1000 = 86,400,000 ms, so update notifications go out once a day.
            fNotifyTimer = new System.Timers.Timer(24 * 60 * 60 * 1000);
            fNotifyTimer.Elapsed += NotifyUpdates;
            fNotifyTimer.Enabled = notifyonupdatechecked;

            // Replaces the discovery interface every 30 seconds.
            fDLITimer = new System.Timers.Timer(30000);
            fDLITimer.Elapsed += RestartDLI;
            fDLITimer.Enabled = true;

            fBuildVersion = new DriverVersionInfo();

            // Checks for a newer driver once a day.
            fDriverTimer = new System.Timers.Timer(24 * 60 * 60 * 1000);
            fDriverTimer.Elapsed += CheckDriver;
            fDriverTimer.Enabled = notifyonupdatechecked;

            fWriteDevicesJsonWorkItem = new WorkItem();
            fWriteDevicesJsonWorkItem.fWorkItemHandler += WriteDevicesJsonHandler;
        }

        /// <summary>
        /// Turns both daily timers on or off together.
        /// </summary>
        public void EnableNotifyTimer(bool enable)
        {
            fNotifyTimer.Enabled = enable;
            fDriverTimer.Enabled = enable;
            if (enable)
            {
                // Resetting the cached JSON means the next rebuild differs from it, unless there
                // are no qualifying devices and the rebuild is also "[]". The list is then posted
                // again and the updater prompt can fire.
                fDevicesJson = "[]";
                // Undoes a previous Cancel on the updater prompt.
                fRunUpdater = true;
                fWriteDevicesJsonWorkItem.Signal();
            }
                
        }

        /// <summary>
        /// Opens the updater page even if the user cancelled the automatic prompt; it still won't
        /// start a second browser while the first is running.
        /// </summary>
        public void OpenUpdater()
        {
            LaunchFirmwareUpdater(true);
        }

        /// <summary>
        /// Elapsed handler that disposes the discovery interface and creates a new one while
        /// holding the mutex.
        /// </summary>
        private void RestartDLI(Object sender, object e)
        {
            // If a poll holds the mutex for more than a second, this restart is skipped until the
            // next 30-second tick.
            if (fDLIMutex.WaitOne(1000))
            {
                fDeviceListInterface.Dispose();
                fDeviceListInterface = new DeviceListInterfaceWrapper();
                // The mutex stays held for 3 seconds after the new interface is created, so polls
                // during that window wait 1 second, give up and skip their tick.
                System.Threading.Thread.Sleep(3000);
                fDLIMutex.ReleaseMutex();
                System.Console.WriteLine("RESTARTING DLI");
            }
            else
            {
                System.Console.WriteLine("FAILED TO RESTART DLI");
            }
        }

        /// <summary>
        /// Sends one notification per device whose stored entry has fUpdateAvailable set by
        /// CheckCurrentFirmware.
        /// </summary>
        private void NotifyUpdates(Object sender, Object e)
        {
            System.Console.WriteLine("NotifyUpdates");

            foreach (var element in fDeviceListWithNames)
            {
                if (element.Value.fUpdateAvailable)
                {
                    fNotify.SendUpdateNotification(element.Value);
                }
            }
        }

        /// <summary>
        /// Fetches the latest driver version and notifies when the running build's version compares
        /// lower; the HTTP work runs on a pool task so the timer thread is not blocked.
        /// </summary>
        private void CheckDriver(Object sender, Object e)
        {
            System.Console.WriteLine("CheckDriver");

            Task.Run(async () =>
            {
                try
                {
                    string url = HttpUtility.UrlPathEncode("http://firmware.example/api/device/driver-win/firmware");
                    string json = await fHttp.GetStringAsync(url);
                    string jsonversion = ParseJson("version", json);
                    DriverVersionInfo updateVersion = new DriverVersionInfo(jsonversion);
                    System.Console.WriteLine("CurrentDriver " + fBuildVersion.GetString() + " UpdateDriver: " + jsonversion);

                    // A negative comparison means the build is older than the server version;
                    // equal or newer sends nothing.
                    if (updateVersion != null && fBuildVersion != null && fBuildVersion.ComapreTo(updateVersion) < 0)
                    {
                        fNotify.SendDriverUpdateNotification();
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("\nException Caught CheckDriver!");
                    System.Console.WriteLine("Message :{0} ", ex.Message);
                }
            });
        }

        /// <summary>
        /// Hosts also re-fetch their name, because only hosts take their displayed name from the
        /// datastore. The discovery entries are passed, as the Set* methods key results by the
        /// discovery name.
        /// </summary>
        private void CheckAllFirmware(Object sender, Object e)
        {
            foreach (var element in fUnalteredDeviceList)
            {
                FindModel(element.Value);
                FindFirmware(element.Value);
                FindFirmwareUpdateVersion(element.Value);

                if (element.Value.fServiceType.Equals("netiohost"))
                {
                    FindName(element.Value);
                }
            }
        }

        /// <summary>
        /// Asks the firmware service for the newest version for m.fModel and marks m as updatable
        /// when its installed firmware is older. m is the copy just stored in fDeviceListWithNames,
        /// so setting the flag changes the stored entry unless another Set* call has replaced it
        /// since.
        /// </summary>
        private void CheckCurrentFirmware(FENSANIADeviceInfo m)
        {
            Task.Run(async () =>
            {
                try
                {
                    string url = HttpUtility.UrlPathEncode("http://firmware.example/api/device/" + m.fModel + "/firmware");
                    string json = await fHttp.GetStringAsync(url);
                    string jsonversion = ParseJson("version", json);
                    FirmwareVersion updateVersion = FirmwareVersion.CreateFirmwareVersion(jsonversion);
                    System.Console.WriteLine("Current " + m.fModel + " Firmware: " + jsonversion);

                    // Both sides must parse. A device whose firmware string did not produce a
                    // version is never flagged.
                    if (updateVersion != null && m.fFirmware != null && m.fFirmware.ComapreTo(updateVersion) < 0)
                    {
                        m.fUpdateAvailable = true;
                        // Dispatcher.Invoke moves the refresh onto the UI thread, since this runs
                        // on a pool task.
                        fStackPanel.Dispatcher.Invoke(RefreshStackPanel);
                    }

                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("\nException Caught CheckCurrentFirmware!");
                    System.Console.WriteLine("Message :{0} ", ex.Message);
                }
            });
        }

        /// <summary>
        /// Reads the default http handler's command line from the registry and reduces it to an
        /// executable path. Any exception, or a missing key, returns the name set in the first line
        /// instead.
        /// </summary>
        private String GetSystemDefaultBrowser()
        {
            string name = "IExplore.exe";
            Microsoft.Win32.RegistryKey registryKey = null;
            try
            {
                OperatingSystem os = Environment.OSVersion;

                // Major version 6 or higher reads the per-user choice first; older systems read
                // the class association directly.
                if (os.Platform == PlatformID.Win32NT && os.Version.Major >= 6) //Vista or higher
                {
                    Microsoft.Win32.RegistryKey userChoiceKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\shell\\Associations\\UrlAssociations\\http\\UserChoice", false);

                    if (userChoiceKey != null)
                    {
                        // The user's ProgId names a class whose shell open command holds the
                        // launch command line.
                        string progId = userChoiceKey.GetValue("Progid").ToString() + "\\\\shell\\\\open\\\\command";
                        registryKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(progId, false);
                        userChoiceKey.Close();
                    }
                }
                else
                {
                    registryKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"http\shell\open\command", false);
                }

                if (registryKey != null)
                {
                    // The command's default value is lower-cased and its quotes removed. For
                    // example, "c:\apps\browser.exe" "%1" becomes c:\apps\browser.exe %1.
                    name = registryKey.GetValue(null).ToString().ToLower().Replace(@"""", "");
                    // When arguments follow the executable, everything after the last ".exe" is
                    // cut off. In the example above that leaves c:\apps\browser.exe.
                    if (!name.EndsWith("exe"))
                        name = name.Substring(0, name.LastIndexOf(".exe") + 4);
                }
            }
            catch (Exception)
            {
                name = "IExplore.exe";
            }
            finally
            {
                if (registryKey != null)
                    registryKey.Close();
            }
            return name;
        }

        /// <summary>
        /// forceOpen skips both the fRunUpdater check and the confirmation dialog; without it the
        /// user is asked first.
        /// </summary>
        private void LaunchFirmwareUpdater(bool forceOpen)
        {
            if(fUpdateProcess != null)
            {
                // An exited process is closed and forgotten so a new one may be started; a running
                // one blocks any new launch.
                if (fUpdateProcess.HasExited)
                {
                    fUpdateProcess.Close();
                    fUpdateProcess = null;
                }
            }

            if (fUpdateProcess == null)
            {
                if (fRunUpdater || forceOpen)
                {
                    bool doOpen = forceOpen;
                    if (!doOpen)
                    {
                        // Blocks the calling thread until the user answers. Any answer other than
                        // OK or Cancel leaves doOpen false without changing fRunUpdater.
                        var result = System.Windows.Forms.MessageBox.Show("New firmware is available. Press OK to open the firmware update utility.", "FENSANIA Pro Audio Firmware", System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Information);
                        if (result == System.Windows.Forms.DialogResult.OK)
                        {
                            System.Console.WriteLine("LAUNCH WEB BROWSER");
                            doOpen = true;
                        }
                        else if (result == System.Windows.Forms.DialogResult.Cancel)
                        {
                            // Cancel suppresses automatic prompts until EnableNotifyTimer(true)
                            // resets the flag.
                            fRunUpdater = false;
                            doOpen = false;
                        }
                    }

                    if (doOpen)
                    {
                        String browserPath = GetSystemDefaultBrowser();
                        // Opens the updater page served by the local service on port 1280, the
                        // same service that receives the device JSON.
                        fUpdateProcess = Process.Start(browserPath, "http://localhost:1280/fw_updater.html");
                    }
                }
            }
        }

        /// <summary>
        /// Builds a JSON array of the displayable devices sorted by name, posts it only when it
        /// differs from the last one, and may prompt to open the updater.
        /// </summary>
        private void WriteDevicesJsonHandler()
        {
            System.Console.WriteLine("WriteDevicesJsonHandler Callback!");

            // Despite its name, this becomes true after the first entry is written, so a comma
            // precedes every entry except the first.
            Boolean first = false;
            Boolean updateAvailable = false;
            String newJson = "[";
            var sortedKeyPair = fDeviceListWithNames.OrderBy(m => m.Value.fName);
            foreach (var element in sortedKeyPair)
            {
                FENSANIADeviceInfo m = new FENSANIADeviceInfo(element.Value);
                // Entries whose model, firmware or name lookups have not finished yet are left out
                // until a later rebuild.
                if (m.fFirmware != null && m.fName != null && m.fModel != null)
                {
                    if (m.fServiceType.Equals("netioswitch") ||
                        m.fServiceType.Equals("netiodevice") ||
                        m.fServiceType.Equals("netiohost"))
                    {
                        if (m.fUpdateAvailable)
                        {
                            updateAvailable = true;
                        }

                        // A device reporting update capability "1.0.0" gets a per-device update
                        // path on the local service (IP:1280/UID/update). Otherwise switches and
                        // plain devices use their bare IP, and hosts without that capability get
                        // an empty string.
                        String webIP = "";
                        if (m.fFirmwareUpdateVersion.Equals("1.0.0"))
                        {
                            webIP = m.fIP + ":1280/" + m.fUID + "/update";
                        }
                        else if (!m.fServiceType.Equals("netiohost"))
                        {
                            webIP = m.fIP;
                        }
                        

                        // The version is written as Major.Minor.Bugfix+Build, e.g. 2.1.0+15.
                        if (first)
                        {
                            newJson += ",";
                        }

                        newJson += "{\"uid\" : \"";
                        newJson += HttpUtility.JavaScriptStringEncode(m.fUID);
                        newJson += "\", \"ip\" : \"";
                        newJson += HttpUtility.JavaScriptStringEncode(webIP);

                        newJson += "\", \"current_version\" : \"";
                        newJson += HttpUtility.JavaScriptStringEncode(m.fFirmware.fMajor + "." + m.fFirmware.fMinor + "." + m.fFirmware.fBugfix + "+" + m.fFirmware.fBuild);

                        newJson += "\", \"model_name\" : \"";
                        newJson += HttpUtility.JavaScriptStringEncode(m.fModel);

                        newJson += "\", \"name\" : \"";
                        newJson += HttpUtility.JavaScriptStringEncode(m.fName);

                        newJson += "\", \"servicetype\" : \"";
                        newJson += HttpUtility.JavaScriptStringEncode(m.fServiceType);

                        newJson += "\"}";

                        first = true;
                    }
                }
            }
            newJson += "]";

            Boolean hasChangedJson = false;
            // Plain string comparison, so reordering or any changed field counts as a change. An
            // unchanged list posts nothing and never prompts.
            if (fDevicesJson != newJson)
            {
                hasChangedJson = true;
                fDevicesJson = newJson;
                PostJson("http://localhost:1280/set_devices_json", fDevicesJson);
            }

            //Relaunch The Updater
            if (updateAvailable)
            {
                // The prompt appears only when the list has just changed, some device has an
                // update, and daily notifications are enabled.
                if(hasChangedJson && fNotifyTimer.Enabled)
                {
                    LaunchFirmwareUpdater(false);
                }
            }
        }

        /// <summary>
        /// Sends the JSON form-encoded as a single field named json. The try only covers exceptions
        /// raised while the request is being started.
        /// </summary>
        private void PostJson(string url, string json)
        {
            try
            {
                // UrlEncode escapes quotes, braces and commas so the JSON survives as one form
                // value.
                var content = new StringContent("json=" + HttpUtility.UrlEncode(json, Encoding.UTF8), Encoding.UTF8, "application/x-www-form-urlencoded");
                var response = fHttp.PostAsync(url, content);
            }
            catch (Exception e)
            {
                System.Console.WriteLine("\nException Caught in PostJson");
                System.Console.WriteLine("Message :{0} ", e.Message);
            }
        }

        /// <summary>
        /// Minimal extractor that returns the first quoted text after the quoted key. It expects
        /// the value to be a JSON string, so numeric or nested values are not handled.
        /// </summary>
        private String ParseJson(String key, String json)
        {
            key = "\"" + key + "\"";
            // Skips past the key. For {"version" : "1.2.3"} this leaves  : "1.2.3"}.
            String first = json.Substring(json.IndexOf(key) + key.Length);
            // Drops everything up to and including the opening quote of the value, leaving
            // 1.2.3"}.
            String second = first.Substring(first.IndexOf("\"") + 1);
            // Keeps text up to the next quote, giving 1.2.3. An escaped quote inside the value
            // would end it early.
            String third = second.Substring(0, second.IndexOf("\""));
            return third;
        }

        /// <summary>
        /// Reads the host's entity name from its datastore and stores it through SetDeviceName,
        /// then signals a JSON rebuild.
        /// </summary>
        private void FindName(FENSANIADeviceInfo m)
        {
            Task.Run(async () =>
            {
                try
                {
                    String url = HttpUtility.UrlPathEncode(m.fURL + "datastore/avb/" + m.fUID + "/entity_name");
                    var response = await fHttp.GetAsync(url);
                    String json = await fHttp.GetStringAsync(url);
                    System.Console.WriteLine(m.fName + " DeviceName: " + json);
                    // SetDeviceName builds its key from m.fName, so m must still carry the name
                    // the entry was stored under.
                    SetDeviceName(m, ParseJson("value", json));

                    fWriteDevicesJsonWorkItem.Signal();
                    
                }
                catch (Exception e)
                {
                    System.Console.WriteLine("\nException Caught FindName!");
                    System.Console.WriteLine("Message :{0} ", e.Message);
                }
            });
        }

        /// <summary>
        /// Switches expose their version as plain text at a different path. Other devices return it
        /// as a JSON value in their datastore.
        /// </summary>
        private void FindFirmware(FENSANIADeviceInfo m)
        {
            Task.Run(async () =>
            {
                try
                {
                    String url = HttpUtility.UrlPathEncode(m.fURL + "datastore/avb/" + m.fUID + "/firmware_version");
                    // Switches serve a bare version string at the root, not a datastore value.
                    if (m.fServiceType.Equals("netioswitch"))
                    {
                        url = HttpUtility.UrlPathEncode(m.fURL + "firmware_version");
                    }

                    String json = await fHttp.GetStringAsync(url);
                    String firmware = json;
                    if (!m.fServiceType.Equals("netioswitch"))
                    {
                        firmware = ParseJson("value", json);
                        // The raw JSON still holds escape sequences, so cutting at the first
                        // backslash keeps only the first line. For example, 2.1.0+15\nextra
                        // becomes 2.1.0+15.
                        firmware = firmware.Substring(0, firmware.IndexOf("\\"));
                    }
                    
                    // Switch responses are raw text, so a real newline ends the version there.
                    if (firmware.IndexOf("\n") != -1)
                    {
                        firmware = firmware.Substring(0, firmware.IndexOf("\n"));
                    }

                    System.Console.WriteLine(m.fName + " Firmware: " + firmware);
                    SetFirmware(m, firmware);

                    fWriteDevicesJsonWorkItem.Signal();
                    
                }
                catch (Exception e)
                {
                    System.Console.WriteLine("\nException Caught FindFirmware!");
                    System.Console.WriteLine("Message :{0} ", e.Message);
                }
            });
        }

        /// <summary>
        /// Stores the device's firmware-update capability string, which WriteDevicesJsonHandler
        /// tests against "1.0.0" to choose the address it publishes. Switches are not queried and
        /// keep whatever value they had.
        /// </summary>
        private void FindFirmwareUpdateVersion(FENSANIADeviceInfo m)
        {
            Task.Run(async () =>
            {
                try
                {
                    if(!m.fServiceType.Equals("netioswitch"))
                    { 
                        String url = HttpUtility.UrlPathEncode(m.fURL + "datastore/ext/caps/firmware_update");
                        String json = await fHttp.GetStringAsync(url);
                        String firmwareUpdateCapable = ParseJson("value", json);

                        System.Console.WriteLine(m.fName + " FirmwareUpdateVersion: " + firmwareUpdateCapable);
                        SetFirmwareUpdateVersion(m, firmwareUpdateCapable);

                        fWriteDevicesJsonWorkItem.Signal();
                    }   
                }
                catch (Exception e)
                {
                    System.Console.WriteLine("\nException Caught FindFirmware!");
                    System.Console.WriteLine("Message :{0} ", e.Message);
                }
            });
        }

        /// <summary>
        /// Non-switch devices report their model name. Switches all get the fixed model
        /// "avbswitch", which CheckCurrentFirmware then uses in the firmware service path.
        /// </summary>
        private void FindModel(FENSANIADeviceInfo m)
        {
            Task.Run(async () =>
            {
                try
                {
                    if (!m.fServiceType.Equals("netioswitch"))
                    {
                        String url = HttpUtility.UrlPathEncode(m.fURL + "datastore/avb/" + m.fUID + "/model_name");
                        String json = await fHttp.GetStringAsync(url);
                        String modelname = ParseJson("value", json);

                        System.Console.WriteLine(m.fName + " Model: " + modelname);
                        SetModel(m, modelname);
                    }
                    else
                    {
                        SetModel(m, "avbswitch");
                    }

                    fWriteDevicesJsonWorkItem.Signal();
                }
                catch (Exception e)
                {
                    System.Console.WriteLine("\nException Caught FindModel!");
                    System.Console.WriteLine("Message :{0} ", e.Message);
                }
            });
        }

        /// <summary>
        /// Each Set* method works the same way: it finds the stored entry by UID plus service type
        /// plus name, and silently drops the result if no entry has that key (for example when the
        /// device was removed meanwhile). It then swaps in an updated copy under the lock.
        /// </summary>
        private void SetDeviceName(FENSANIADeviceInfo m, String name)
        {
            try
            {
                String key = m.fUID + m.fServiceType + m.fName;
                if (fDeviceListWithNames.ContainsKey(key))
                {
                    // A new FENSANIADeviceInfo is built from the stored entry and swapped in,
                    // rather than changing the stored object in place. The lock keeps lookups
                    // that finish together from overwriting each other's field.
                    lock (fDeviceListWithNames)
                    {
                        FENSANIADeviceInfo newm = new FENSANIADeviceInfo(fDeviceListWithNames[key]);
                        newm.fName = name;
                        fDeviceListWithNames[key] = newm;
                    }

                    // Names take effect on the panel right away. Entries with an empty name are
                    // not drawn.
                    fStackPanel.Dispatcher.Invoke(RefreshStackPanel);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// After storing the model, the version check runs only if firmware is already known.
        /// SetFirmware makes the mirror check, so whichever of the two lookups finishes last starts
        /// CheckCurrentFirmware.
        /// </summary>
        private void SetModel(FENSANIADeviceInfo m, String model)
        {
            try
            {
                String key = m.fUID + m.fServiceType + m.fName;
                if (fDeviceListWithNames.ContainsKey(key))
                {
                    FENSANIADeviceInfo newm;
                    lock (fDeviceListWithNames)
                    {
                        newm = new FENSANIADeviceInfo(fDeviceListWithNames[key]);
                        newm.fModel = model;
                        fDeviceListWithNames[key] = newm;
                    }

                    // Without a firmware version there is nothing to compare against, so the check
                    // waits for SetFirmware.
                    if (newm.fFirmware != null)
                    {
                        CheckCurrentFirmware(newm);
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// CreateFirmwareVersion's result may be null for an unparseable string;
        /// CheckCurrentFirmware then finds nothing to compare.
        /// </summary>
        private void SetFirmware(FENSANIADeviceInfo m, String firmware)
        {
            try
            {
                String key = m.fUID + m.fServiceType + m.fName;
                if (fDeviceListWithNames.ContainsKey(key))
                {
                    FENSANIADeviceInfo newm;
                    lock (fDeviceListWithNames)
                    {
                        newm = new FENSANIADeviceInfo(fDeviceListWithNames[key]);
                        newm.fFirmware = FirmwareVersion.CreateFirmwareVersion(firmware);
                        fDeviceListWithNames[key] = newm;
                    }

                    // An empty model means FindModel hasn't finished, and SetModel will start the
                    // check when it does.
                    if (!newm.fModel.Equals(""))
                    {
                        CheckCurrentFirmware(newm);
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Refreshes the panel after storing the capability string, though the panel rows are built
        /// from the whole entry.
        /// </summary>
        private void SetFirmwareUpdateVersion(FENSANIADeviceInfo m, String firmwareUpdateVersion)
        {
            try
            {
                String key = m.fUID + m.fServiceType + m.fName;
                if (fDeviceListWithNames.ContainsKey(key))
                {
                    lock (fDeviceListWithNames)
                    {
                        var newm = new FENSANIADeviceInfo(fDeviceListWithNames[key]);
                        newm.fFirmwareUpdateVersion = firmwareUpdateVersion;
                        fDeviceListWithNames[key] = newm;
                    }

                    fStackPanel.Dispatcher.Invoke(RefreshStackPanel);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Removes host entries whose UID also appears on a device entry, so a unit announced both
        /// ways is kept once, as the device.
        /// </summary>
        private void FilterDeviceDuplicates(ConcurrentDictionary<string, FENSANIADeviceInfo> devices)
        {

            List<String> toRemove = new List<String>();

            foreach (var element in devices)
            {
                if (element.Value.fServiceType.Equals("netiohost"))
                {
                    foreach (var subelement in devices)
                    {
                        if (subelement.Value.fServiceType.Equals("netiodevice"))
                        {
                            if (subelement.Value.fUID.Equals(element.Value.fUID))
                            {
                                // A host matching several device entries is queued once per match.
                                // The later TryRemove calls just return false.
                                toRemove.Add(element.Key);
                            }
                        }
                    }
                }
            }

            FENSANIADeviceInfo unused;
            foreach (var r in toRemove)
            {
                devices.TryRemove(r, out unused);
            }
        }

        /// <summary>
        /// Each tick takes a snapshot from discovery, drops duplicates, starts lookups for new or
        /// changed entries, removes vanished ones, and refreshes the UI and JSON if anything other
        /// than a host was added or changed, or anything was removed.
        /// </summary>
        private void PollFordevices(Object sender, Object e)
        {
            // If RestartDLI holds the mutex for more than a second, this tick does nothing.
            if (fDLIMutex.WaitOne(1000))
            {
                var devices = fDeviceListInterface.GetDeviceList();
                // Released right away, so the lookups and list updates below don't hold up a
                // restart.
                fDLIMutex.ReleaseMutex();

                // Filtering must happen before the comparison below, or hosts hidden by a device
                // would be added and removed again on every poll.
                FilterDeviceDuplicates(devices);

                Boolean changes = false;

                // ADD NEW DEVICES
                foreach (var device in devices)
                {
                    // A key not yet in the named list is a new device.
                    if (!fDeviceListWithNames.ContainsKey(device.Key))
                    {
                        FindModel(device.Value);
                        FindFirmware(device.Value);
                        FindFirmwareUpdateVersion(device.Value);

                        fUnalteredDeviceList[device.Key] = device.Value;
                        FENSANIADeviceInfo newm = new FENSANIADeviceInfo(device.Value);
                        fDeviceListWithNames[device.Key] = newm;

                        // Hosts don't set changes here. Their UI refresh and JSON signal come
                        // later from FindName once the real name arrives.
                        if (device.Value.fServiceType.Equals("netiohost"))
                        {
                            FindName(device.Value);
                        }
                        else
                        {
                            changes = true;
                        }


                    }
                    else if (!fUnalteredDeviceList[device.Key].Equals(device.Value))
                    {
                        // The stored raw entry differs from the new one, so every lookup is redone
                        // and the named copy is reset to the fresh discovery data.
                        FindModel(device.Value);
                        FindFirmware(device.Value);
                        FindFirmwareUpdateVersion(device.Value);

                        fUnalteredDeviceList[device.Key] = device.Value;
                        FENSANIADeviceInfo newm = new FENSANIADeviceInfo(device.Value);
                        fDeviceListWithNames[device.Key] = newm;

                        if (device.Value.fServiceType.Equals("netiohost"))
                        {
                            FindName(device.Value);
                        }
                        else
                        {
                            changes = true;
                        }
                    }
                }

                // REMOVE OLD DEVICES
                foreach (var device in fUnalteredDeviceList)
                {
                    // ConcurrentDictionary allows removing entries while it is being enumerated,
                    // so no separate removal list is needed here.
                    if (!devices.ContainsKey(device.Key))
                    {
                        FENSANIADeviceInfo unused;
                        fUnalteredDeviceList.TryRemove(device.Key, out unused);
                        fDeviceListWithNames.TryRemove(device.Key, out unused);

                        changes = true;
                    }
                }

                if (changes)
                {
                    System.Console.WriteLine("Device List Update! Refreshing...");
                    fStackPanel.Dispatcher.Invoke(RefreshStackPanel);

                    fWriteDevicesJsonWorkItem.Signal();
                    
                }
            }
        }

        /// <summary>
        /// Must run on the UI thread; the background callers reach it through Dispatcher.Invoke.
        /// </summary>
        public void RefreshStackPanel()
        {
            fStackPanel.Children.Clear();

            // If no devices found display no updatable devices
            if (fDeviceListWithNames.Count == 0)
            {
                // The parameterless rectangle is the placeholder used when nothing is known. It
                // appears only when the dictionary is empty, so if every entry is filtered out
                // below, the panel stays blank.
                fStackPanel.Children.Add(new FensaniaDeviceRectangle());
                return;
            }

            var sortedKeyPair = fDeviceListWithNames.OrderBy(m => m.Value.fName);
            foreach (var element in sortedKeyPair)
            {
                // Entries with an empty name are not drawn.
                if (!element.Value.fName.Equals(""))
                {
                    // Switches are listed only while the show-switches menu item is checked.
                    if (!element.Value.fServiceType.Equals("netioswitch") || fShowSwitches.IsChecked)
                    {
                        fStackPanel.Children.Add(new FensaniaDeviceRectangle(element.Value));
                    }
                }
            }

            
        }
    }
}
