/*
 * Allows only one running copy: the constructor counts processes that share this process's name
 * and shuts the application down if another copy exists.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace SolveDor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        public App()
        {
            String currentProcessName = Process.GetCurrentProcess().ProcessName;

            // The count includes this process, so any value above one means another copy is
            // already running.
            if (Process.GetProcessesByName(currentProcessName).Length > 1)
            {
                Console.Write("Application " + currentProcessName + " already running. Only one instance of this application is allowed");
                System.Windows.Application.Current.Shutdown();
            }
        }
    }
}
