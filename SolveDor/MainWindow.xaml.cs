/*
 * Runs a small WPF popup that lives beside the system tray: it starts hidden, fades in above the
 * taskbar when the tray icon is clicked, and fades out and hides again when it loses focus.
 * fIsActive is set in MainWindow_Activated and cleared only once the fade-out finishes, and the
 * tray handler reads it to decide whether to show the window. The gear menu toggles three saved
 * user settings. Each handler stores and saves its setting, then applies it: a Windows Run
 * registry entry, the update notification timer in DeviceListHandler, or a refresh of the device
 * panel.
 */
namespace SolveDor
{
    using SydeRia;
    using System;
    using System.Diagnostics;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;

    using Microsoft.Win32;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private NotifyIconHandler  fNotifyIcon;
        private DeviceListHandler fDeviceList;
        /// <summary>
        /// True from activation until AnimatedHideComplete runs, so during the 0.3 s fade-out the
        /// window still counts as active and a tray click does nothing.
        /// </summary>
        private bool fIsActive;

        public MainWindow()
        {
            // The tray icon is created before InitializeComponent, so it is visible even while the
            // XAML is still loading.
            fNotifyIcon = new NotifyIconHandler( this );

            InitializeComponent();

            // Must follow InitializeComponent, because the named panel and menu items exist only
            // after it runs. The IsChecked passed here is the menu item's state before
            // InitializeGearContext applies the saved setting.
            fDeviceList = new DeviceListHandler( fDeviceStackPanel, fShowSwitchesMenuItem, fNotifyIcon, fAutomaticallyLaunchUpdatesMenuItem.IsChecked );
        }

        public bool IsActive()
        {
            return fIsActive;
        }

        /// <summary>
        /// Positions the window, applies the saved settings, then hides it, so at startup only the
        /// tray icon shows.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            RepositionWindow();

            InitializeGearContext();

            ShowInTaskbar=false;

            Hide();
        }

        private void InitializeGearContext()
        {
            //
            // Launch on startup
            //
            bool lStartUp = (bool) Properties.Settings.Default["LaunchOnStartup"];
            // Runs on every launch with the stored value, so the Run entry is rewritten with the
            // current path or removed.
            RegisterInStartup( lStartUp );
            fLaunchOnStartupMenuItem.IsChecked              = lStartUp;

            //
            // Auto launch accessory updater
            //
            bool lNotifyOnUpdate = (bool) Properties.Settings.Default["NotifyOnUpdate"];
            fDeviceList.EnableNotifyTimer( lNotifyOnUpdate );
            fAutomaticallyLaunchUpdatesMenuItem.IsChecked   = lNotifyOnUpdate;

            //
            // Show Switches
            //
            bool lShowSwitches = (bool) Properties.Settings.Default["ShowSwitches"];
            fShowSwitchesMenuItem.IsChecked                 = lShowSwitches;
        }

        private void MainWindow_Deactivated(object sender, System.EventArgs e)
        {
            Console.WriteLine( "MainWindow_Deactivated" );

            // Clicking anywhere outside the window deactivates it, which starts the fade-out.
            AnimatedHide();
        }

        private void MainWindow_Activated(object sender, System.EventArgs e)
        {
            Console.WriteLine( "MainWindow_Activated" );

            RepositionWindow();

            fIsActive = true;
        }

        public void AnimatedHide()
        {
            Console.WriteLine( "AnimatedHide" );

            // now apply the animation
            DoubleAnimation anim = new DoubleAnimation( 0, (Duration)TimeSpan.FromSeconds( .3) );
            // Hide is deferred to the Completed callback so the fade can be seen before the window
            // disappears.
            anim.Completed += (s, _) => AnimatedHideComplete();
            this.BeginAnimation( Window.OpacityProperty, anim );
        }

        public void AnimatedHideComplete()
        {
            Console.WriteLine( "AnimatedHideComplete" );

            Hide();

            this.Opacity = 1;

            // Only after this does a tray click show the window again.
            fIsActive = false;
        }

        public void AnimatedShow()
        {
            Console.WriteLine( "AnimatedShow" );

            RepositionWindow();

            // Starting at zero opacity keeps the window from flashing at full strength before the
            // fade-in begins.
            this.Opacity = 0;

            Show();

            DoubleAnimation anim = new DoubleAnimation( 1, (Duration)TimeSpan.FromSeconds( .3 ) );
            anim.Completed += ( s, _ ) => AnimatedShowComplete();
            this.BeginAnimation( OpacityProperty, anim );
        }

        public void AnimatedShowComplete()
        {
            Console.WriteLine( "AnimatedShowComplete" );

            // Activating after the fade gives the window focus, which raises MainWindow_Activated,
            // which repositions it again and sets fIsActive.
            Activate();

            this.Opacity = 1;
        }

        private void Gear_Button_Click(object sender, RoutedEventArgs e)
        {
            // Places the context menu relative to the gear button instead of at the mouse
            // position.
            GearButton.ContextMenu.PlacementTarget = GearButton;
            GearButton.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;

            fButtonContextMenu.IsOpen = true;
        }

        private void RegisterInStartup(bool isChecked)
        {
            String lExeName = Process.GetCurrentProcess().ProcessName + ".exe";
            // The Run value is named after the process, for example "SolveDor.exe", and points at
            // that name in the assembly's folder.
            String lURIPath = System.IO.Path.GetDirectoryName( new Uri( Assembly.GetExecutingAssembly().GetName().CodeBase ).LocalPath ) + "\\" + lExeName;

            // Opened writable under the current user, so no elevation is needed to change the
            // entry.
            RegistryKey registryKey = Registry.CurrentUser.OpenSubKey( "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true );

            if( isChecked )
            {
                // SetValue overwrites any existing entry of the same name, so repeated calls leave
                // only one entry.
                registryKey.SetValue( lExeName, lURIPath );

                Console.WriteLine( "Added exe to startup" );
            }
            else
            {
                // DeleteValue throws if the value does not exist, so it runs only when an entry is
                // present.
                if( registryKey.GetValue( lExeName ) != null )
                {
                    registryKey.DeleteValue( lExeName );

                    Console.WriteLine( "Removed exe from startup" );
                }
            }
            registryKey.Close();
        }

        private void LaunchOnStartup(object sender, RoutedEventArgs e)
        {
            Console.WriteLine( "LaunchOnStartup " + fLaunchOnStartupMenuItem.IsChecked );
            // Each toggle handler follows the same order: write the setting, Save it to the user
            // config so it survives restarts, then apply it at once.
            Properties.Settings.Default[ "LaunchOnStartup" ] = fLaunchOnStartupMenuItem.IsChecked;
            Properties.Settings.Default.Save();
            RegisterInStartup( fLaunchOnStartupMenuItem.IsChecked );
        }

        private void OpenUpdater(object sender, RoutedEventArgs e)
        {
            Console.WriteLine( "OpenUpdater" );
            fDeviceList.OpenUpdater();
        }

        private void NotifyOnUpdates(object sender, RoutedEventArgs e)
        {
            Console.WriteLine( "NotifyOnUpdates " + fAutomaticallyLaunchUpdatesMenuItem.IsChecked );
            Properties.Settings.Default[ "NotifyOnUpdate" ] = fAutomaticallyLaunchUpdatesMenuItem.IsChecked;
            Properties.Settings.Default.Save();
            fDeviceList.EnableNotifyTimer( fAutomaticallyLaunchUpdatesMenuItem.IsChecked );
        }

        private void ShowSwitches(object sender, RoutedEventArgs e)
        {
            Console.WriteLine( "ShowSwitches " + fShowSwitchesMenuItem.IsChecked );
            Properties.Settings.Default[ "ShowSwitches" ] = fShowSwitchesMenuItem.IsChecked;
            Properties.Settings.Default.Save();
            fDeviceList.RefreshStackPanel();
        }

        private void QuitMenu(object sender, RoutedEventArgs e)
        {
            Console.WriteLine( "QuitMenu" );
            QuitApplication();
        }

        public void QuitApplication()
        {
            Application.Current.Shutdown();
        }

        public void Cleanup()
        {
            // Hiding the NotifyIcon removes it from the notification area.
            fNotifyIcon.Cleanup();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Console.WriteLine( "Window_Closing" );
            Cleanup();
        }

        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RepositionWindow();
        }

        /// <summary>
        /// A second overload with RoutedEventArgs, so both event signatures re-anchor the window
        /// the same way.
        /// </summary>
        private void MainWindow_SizeChanged(object sender, RoutedEventArgs e)
        {
            RepositionWindow();
        }

        /// <summary>
        /// Anchors the window to the bottom-right of the work area, the screen minus the taskbar.
        /// For example, with the work area's right edge at 1920, its bottom at 1040 and a 300×400
        /// window, Left = 1920 − 375 = 1545 and Top = 640. The window's bottom then sits on the
        /// taskbar edge with a gap a quarter of its width on the right.
        /// </summary>
        private void RepositionWindow()
        {
            Rect workArea = SystemParameters.WorkArea;

            Left = (workArea.Right - (ActualWidth * 1.25));
            Top = (workArea.Bottom - ActualHeight);
        }
    }
}
