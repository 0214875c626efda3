/*
 * Owns the tray icon for the app and connects it to MainWindow. A left click shows the window
 * unless it is already active, and the Quit menu item shuts the application down through
 * MainWindow. The two notification methods show a balloon tip and attach a click handler that
 * opens a download page. They then block the calling thread for the balloon's timeout and detach
 * the handler, so each handler can be clicked only during its own balloon's lifetime. The class
 * derives from a WinForms Form, which OnLoad keeps invisible and off the taskbar.
 */
namespace SolveDor
{
    using SydeRia;
    using SolveDor.Properties;

    using System;
    using System.Drawing;
    using System.Diagnostics;
    using System.Threading;
    using System.Windows.Forms;

    public class NotifyIconHandler : System.Windows.Forms.Form
    {
        private NotifyIcon      fTrayIcon;
        private ContextMenu     fTrayMenu;
        private MainWindow      fMainWindow;

        public class FENSANIADeviceInfoEvent : EventArgs
        {
            public FENSANIADeviceInfo m { get; set; }
        }

        public NotifyIconHandler(MainWindow window)
        {
            fMainWindow = window;

            fTrayMenu = new ContextMenu();
            fTrayMenu.MenuItems.Add( "Quit", QuitTray );

            // Visible is set in the initializer, so the icon appears as soon as this constructor
            // runs.
            fTrayIcon = new NotifyIcon
            {
                Text        = "FENSANIA Discovery App",
                Icon        = System.Drawing.Icon.FromHandle( Resources.menubaricon1_2.GetHicon() ),
                ContextMenu = fTrayMenu,
                Visible     = true,
            };

            // MouseUp is used so the button can be checked. Only a left click is handled here, and
            // the right click is left to the ContextMenu.
            fTrayIcon.MouseUp += new System.Windows.Forms.MouseEventHandler(trayIcon_Click);

            fTrayIcon.BalloonTipTitle   = "FENSANIA Update";
            fTrayIcon.BalloonTipIcon    = ToolTipIcon.Info;
        }

        private void QuitTray(Object sender, EventArgs e)
        {
            Console.WriteLine( "QuitTray" );
            fMainWindow.QuitApplication();
        }

        private void trayIcon_Click(object Sender, System.Windows.Forms.MouseEventArgs e)
        {
            // A click while the window is active or still fading out is ignored, so the show
            // animation does not restart.
            if(e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                if( fMainWindow.IsActive() == false )
                {
                    fMainWindow.AnimatedShow();
                }
            }
        }

        public void SendUpdateNotification( FENSANIADeviceInfo m )
        {
            Console.WriteLine( "Sending update notificaton for " + m.fName );

            fTrayIcon.BalloonTipText = "Update Available for " + m.fName;

            EventHandler balloonClicked = new EventHandler( (object sender, EventArgs eventArgs ) =>
            {
                Console.WriteLine( "BalloonClicked" );
                Uri lUri;
                // The device URL is opened only if it parses as an absolute http or https URI.
                // Anything else makes the click do nothing.
                if( Uri.TryCreate( m.fURL, UriKind.Absolute, out lUri ) &&
                    ( lUri.Scheme == Uri.UriSchemeHttp || lUri.Scheme == Uri.UriSchemeHttps ) )
                {
                    Process.Start( lUri.AbsoluteUri );
                }
            } );

            fTrayIcon.BalloonTipClicked += balloonClicked;

            // Sleeping for the same 3000 ms as the timeout keeps the handler attached while the
            // balloon can be clicked. Removing it afterwards stops handlers from piling up across
            // repeated notifications.
            fTrayIcon.ShowBalloonTip( 3000 );

            Thread.Sleep( 3000 );

            fTrayIcon.BalloonTipClicked -= balloonClicked;
        }

        public void SendDriverUpdateNotification()
        {
            Console.WriteLine( "Sending driver update notificaton" );

            fTrayIcon.BalloonTipText = "Driver update available";

            EventHandler balloonClicked = new EventHandler( (object sender, EventArgs eventArgs ) =>
            {
                Console.WriteLine( "BalloonClicked" );
                Process.Start( "http://www.vendor.example/download" );
            } );

            fTrayIcon.BalloonTipClicked += balloonClicked;

            // The driver balloon uses a 30000 ms timeout, and the calling thread blocks for the
            // same time.
            fTrayIcon.ShowBalloonTip( 30000 );

            Thread.Sleep( 30000 );

            fTrayIcon.BalloonTipClicked -= balloonClicked;
        }

        public void Cleanup()
        {
            Console.WriteLine( "Notifyicon Cleanup" );
            fTrayIcon.Visible = false;
        }

        protected override void OnLoad(EventArgs e)
        {
            Visible         = false;
            ShowInTaskbar   = false;

            base.OnLoad(e);
        }   
    }
}
