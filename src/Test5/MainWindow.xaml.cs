/*
 * Runs a countdown timer that shuts down, hibernates or restarts the computer when it reaches
 * zero. Each action button reads the hour, minute and second boxes, turns them into a total in
 * seconds and starts a one-second DispatcherTimer that counts down to zero and then runs its
 * action. A total of zero skips the countdown and opens a MsgWindowe confirmation dialog instead.
 * All three buttons share the `timer` and `time` fields, and the cancel label stops whichever
 * countdown is running. The preview-input and text-changed handlers keep the boxes holding digits
 * so that the parsing can read them.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Runtime.InteropServices;

namespace Test5
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The hibernate paths pass true for all three arguments, so Windows hibernates rather than
        /// sleeps.
        /// </summary>
        [DllImport("Powrprof.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        public static extern bool SetSuspendState(bool hiberate, bool forceCritical, bool disableWakeEvent);

        

        /// <summary>
        /// Each start button replaces this timer, and only one countdown can run because all three
        /// buttons are disabled while it ticks; the cancel label stops whichever timer is current.
        /// </summary>
        DispatcherTimer timer;
        /// <summary>
        /// Time left in the countdown; each tick shows it and then takes off one second.
        /// </summary>
        TimeSpan time;


        /// <summary>
        /// Hour, Min, Sec and Totalsec hold the values from the last button press; minutes and
        /// seconds are not capped at 59, so 0:90:0 gives 5400 seconds.
        /// </summary>
        public int Hour;
        public int Min;
        public int Sec;
        public int Totalsec;

        /// <summary>
        /// DragMove must be called while the left button is down, which is why it runs from this
        /// handler and lets the custom title bar move the window.
        /// </summary>
        private void PART_TITLEBAR_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

            this.DragMove();
        }

        private void PART_CLOSE_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Any state other than Normal, including Maximized, goes back to Normal.
        /// </summary>
        private void PART_MAXIMIZE_RESTORE_Click(object sender, RoutedEventArgs e)
        {
            if (this.WindowState == System.Windows.WindowState.Normal)
            {
                this.WindowState = System.Windows.WindowState.Maximized;
            }
            else
            {
                this.WindowState = System.Windows.WindowState.Normal;
            };

        }

        private void PART_MINIMIZE_Click(object sender, RoutedEventArgs e)
        {

            this.WindowState = System.Windows.WindowState.Minimized;
        }

        // SHUTDOWN BUTTON
        private void btnShutdown_Click(object sender, RoutedEventArgs e)
        {
            // The TextChanged handlers refill an empty box with "00", so these conversions get a
            // number rather than an empty string.
            Hour = Convert.ToInt32(txtHour.Text);
            Min = Convert.ToInt32(txtMin.Text);
            Sec = Convert.ToInt32(txtSec.Text);
            // Example: 1 hour, 2 minutes and 5 seconds give 3600 + 120 + 5 = 3725 seconds.
            Totalsec = Hour*3600 + Min * 60 + Sec;

            // A total of zero means "now", so the user confirms in a dialog instead of starting a
            // countdown.
            if(Totalsec > 0)
            {
                time = TimeSpan.FromSeconds(Totalsec);

                // The timer runs on the application dispatcher, so the tick can update controls
                // directly. The first tick comes one second after Start and shows the full time,
                // so a 3-second countdown shows 00:00:03, 00:00:02, 00:00:01 and 00:00:00, and the
                // action runs on that fourth tick.
                timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, delegate
                {

                    // The "c" format shows whole seconds as hh:mm:ss, for example 00:01:05.
                    tbCountDown.Text = time.ToString("c");
                    // The check comes after the display update, so the last value shown is
                    // 00:00:00 when the action runs.
                    if (time == TimeSpan.Zero)
                    {
                        timer.Stop();
                      // Starts Windows shutdown.exe; /s shuts down and /t 0 sets no delay.
                      Process.Start("shutdown", "/s /t 0");

                    }
                    time = time.Add(TimeSpan.FromSeconds(-1));

                }, App.Current.Dispatcher);
                

                // Disabling all three buttons and hiding the inputs stops a second countdown from
                // starting while this one runs; the cancel label and countdown text take their
                // place.
                timer.Start();
                btnShutdown.IsEnabled = false;
                btnHibernate.IsEnabled = false;
                btnRestart.IsEnabled = false;
                txtHour.Visibility = Visibility.Hidden;
                txtMin.Visibility = Visibility.Hidden;
                txtSec.Visibility = Visibility.Hidden;
                tbColon1.Visibility = Visibility.Hidden;
                tbColon2.Visibility = Visibility.Hidden;
                lblCancel.Visibility = Visibility.Visible;
                tbCountDown.Visibility = Visibility.Visible;
                // Each action colours the countdown with its own brush from the window resources,
                // and cancel sets it back to white.
                tbCountDown.Foreground = this.Resources["ShutdownBrush"] as SolidColorBrush;
                lblAction.Content = "Shutdown";

            }

            else
            {
                // The dialog chooses what to do by comparing currentAction with exact strings, so
                // these values must match the checks in btnYes_Click.
                MsgWindowe messageWin = new MsgWindowe();
                messageWin.currentAction = "Shutdown";
                messageWin.tbMessage.Text = "Shutdown this computer?";
                messageWin.Show();
            }

            
           
        }


        //HIBERNATE BUTTON
        private void btnHibernate_Click(object sender, RoutedEventArgs e)
        {

            Hour = Convert.ToInt32(txtHour.Text);
            Min = Convert.ToInt32(txtMin.Text);
            Sec = Convert.ToInt32(txtSec.Text);
            Totalsec = Hour * 3600 + Min * 60 + Sec;
            
            if(Totalsec > 0)
            {
                time = TimeSpan.FromSeconds(Totalsec);

                timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, delegate
                {

                    tbCountDown.Text = time.ToString("c");
                    if (time == TimeSpan.Zero)
                    {
                        timer.Stop();
                        // When the call returns, the tick handler puts the window back to its idle
                        // layout, because the machine is running again after hibernation.
                        SetSuspendState(true, true, true);
                        txtHour.Visibility = Visibility.Visible;
                        txtMin.Visibility = Visibility.Visible;
                        txtSec.Visibility = Visibility.Visible;
                        tbColon1.Visibility = Visibility.Visible;
                        tbColon2.Visibility = Visibility.Visible;
                        lblCancel.Visibility = Visibility.Hidden;
                        tbCountDown.Visibility = Visibility.Hidden;
                        btnHibernate.IsEnabled = true;
                        btnShutdown.IsEnabled = true;
                        btnRestart.IsEnabled = true;
                        lblAction.Content = "";
                        tbCountDown.Text = "";
                        // The boxes go back to "00" so the next press starts from zero.
                        txtHour.Text = "00";
                        txtMin.Text = "00";
                        txtSec.Text = "00";
                        
                    }
                    time = time.Add(TimeSpan.FromSeconds(-1));

                }, App.Current.Dispatcher);


                timer.Start();
                btnHibernate.IsEnabled = false;
                btnShutdown.IsEnabled = false;
                btnRestart.IsEnabled = false;
                txtHour.Visibility = Visibility.Hidden;
                txtMin.Visibility = Visibility.Hidden;
                txtSec.Visibility = Visibility.Hidden;
                tbColon1.Visibility = Visibility.Hidden;
                tbColon2.Visibility = Visibility.Hidden;
                lblCancel.Visibility = Visibility.Visible;
                tbCountDown.Visibility = Visibility.Visible;
                tbCountDown.Foreground = this.Resources["HibernateBrush"] as SolidColorBrush;

                lblAction.Content = "Hibernate";
            }
            else
            {
                MsgWindowe messageWin = new MsgWindowe();
                messageWin.currentAction = "Hibernate";
                messageWin.tbMessage.Text = "Hibernate this computer?";
                messageWin.Show();
            }
        }
        
        //RESTART BUTTON
        private void btnRestart_Click(object sender, RoutedEventArgs e)
        {
            Hour = Convert.ToInt32(txtHour.Text);
            Min = Convert.ToInt32(txtMin.Text);
            Sec = Convert.ToInt32(txtSec.Text);
            Totalsec = Hour * 3600 + Min * 60 + Sec;

            if (Totalsec > 0)
            {
                time = TimeSpan.FromSeconds(Totalsec);

                timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, delegate
                {

                    tbCountDown.Text = time.ToString("c");
                    if (time == TimeSpan.Zero)
                    {
                        timer.Stop();
                        // /r restarts instead of shutting down; /t 0 again means no delay.
                        Process.Start("shutdown", "/r /t 0");

                    }
                    time = time.Add(TimeSpan.FromSeconds(-1));

                }, App.Current.Dispatcher);

                
                timer.Start();
                btnRestart.IsEnabled = false;
                btnShutdown.IsEnabled = false;
                btnHibernate.IsEnabled = false;
                txtHour.Visibility = Visibility.Hidden;
                txtMin.Visibility = Visibility.Hidden;
                txtSec.Visibility = Visibility.Hidden;
                tbColon1.Visibility = Visibility.Hidden;
                tbColon2.Visibility = Visibility.Hidden;
                lblCancel.Visibility = Visibility.Visible;
                tbCountDown.Visibility = Visibility.Visible;
                tbCountDown.Foreground = this.Resources["RestartBrush"] as SolidColorBrush;

                lblAction.Content = "Restart";
            }
            else
            {
                MsgWindowe messageWin = new MsgWindowe();
                messageWin.currentAction = "Restart";
                messageWin.tbMessage.Text = "Restart this computer?";
                messageWin.Show();
            }
        }

        private void txtHour_PTI(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Blocks any typed text that holds a non-digit: setting Handled stops the input from
            // reaching the box.
            System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex("[^0-9]+");
            e.Handled = re.IsMatch(e.Text);

        }

        private void txtHour_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Writing "00" here raises TextChanged again, but the box is no longer empty, so the
            // handler stops there.
            if(txtHour.Text == "")
            {
                txtHour.Text += "00";
            }
        }

        private void txtMin_PTI(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex("[^0-9]+");
            e.Handled = re.IsMatch(e.Text);
        }

        private void txtMin_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtMin.Text == "")
            {
                txtMin.Text += "00";
            }
        }

        private void txtSec_PTI(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex("[^0-9]+");
            e.Handled = re.IsMatch(e.Text);
        }

        private void txtSec_TextChanged(object sender, TextChangedEventArgs e)
        {

            if (txtSec.Text == "")
            {
                txtSec.Text += "00";
            }

        }

        private void lblCancel_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The cancel label is shown only while a countdown runs, so this stops the timer set
            // by the last button press and restores the idle layout.
            timer.Stop();
            btnRestart.IsEnabled = true;
            btnShutdown.IsEnabled = true;
            btnHibernate.IsEnabled = true;
            txtHour.Text = "00";
            txtMin.Text = "00";
            txtSec.Text = "00";
            txtHour.Visibility = Visibility.Visible;
            txtMin.Visibility = Visibility.Visible;
            txtSec.Visibility = Visibility.Visible;
            tbColon1.Visibility = Visibility.Visible;
            tbColon2.Visibility = Visibility.Visible;
            lblCancel.Visibility = Visibility.Hidden;
            // Restores the default white countdown colour in place of the action brush.
            tbCountDown.Foreground = System.Windows.Media.Brushes.White;
            lblAction.Content = "";
            tbCountDown.Text = "";
        }
    }
}
