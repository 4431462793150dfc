/*
 * Confirmation dialog for running shutdown, hibernate or restart at once when the main window's
 * countdown is zero. The caller sets currentAction and the message text before showing it. Yes
 * runs the matching action, and No or the close button just closes the dialog. It has its own copy
 * of the SetSuspendState import.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Runtime.InteropServices;

namespace Test5
{
    /// <summary>
    /// Interaction logic for MsgWindow.xaml
    /// </summary>
    public partial class MsgWindowe : Window
    {
        [DllImport("Powrprof.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        public static extern bool SetSuspendState(bool hiberate, bool forceCritical, bool disableWakeEvent);

        public String currentAction;

        public MsgWindowe()
        {
            InitializeComponent();
            // Owned by the main window, so it stays above that window and is minimized with it.
            this.Owner = Application.Current.MainWindow;
        }

        private void PART_TITLEBAR_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void PART_CLOSE_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            // Any value other than the three matched strings makes Yes do nothing, and the dialog
            // stays open.
            if(currentAction == "Shutdown")
            {
                // Shutdown and restart leave the dialog open, as the system is going down.
                Process.Start("shutdown", "/s /t 0");
            }

            else if (currentAction == "Hibernate")
            {

                SetSuspendState(true, true, true);
                // After hibernation returns, this creates a separate MainWindow object, sets its
                // inputs to the idle layout and then closes the dialog.
                MainWindow MW = new MainWindow();
                MW.txtHour.Visibility = Visibility.Visible;
                MW.txtMin.Visibility = Visibility.Visible;
                MW.txtSec.Visibility = Visibility.Visible;
                MW.tbColon1.Visibility = Visibility.Visible;
                MW.tbColon2.Visibility = Visibility.Visible;
                MW.lblCancel.Visibility = Visibility.Hidden;
                MW.tbCountDown.Visibility = Visibility.Hidden;
                MW.btnHibernate.IsEnabled = true;
                MW.btnShutdown.IsEnabled = true;
                MW.btnRestart.IsEnabled = true;
                MW.lblAction.Content = "";
                MW.txtHour.Text = "00";
                MW.txtMin.Text = "00";
                MW.txtSec.Text = "00";
                this.Close();

            }
            
            else if (currentAction == "Restart")
            {
                Process.Start("shutdown", "/r /t 0");
            }
            
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
