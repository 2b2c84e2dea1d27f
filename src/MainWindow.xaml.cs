/*
 * Hosts the application's main window: a frame that starts on the login page, a toolbar that drags
 * the window and slides open or closed through two storyboards, a loading overlay, modal and
 * snackbar messages, and tray-icon controls. A static instance field and a static frame field let
 * other code reach the window and its frame. Both are set in the constructor, so static calls such
 * as ToggleLoader need a constructed window first. Closing disposes the tray icon and stops a
 * shown dashboard's connection.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Navigation;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows.Media.Animation;
using MaterialDesignThemes.Wpf;

namespace TelleRen
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {


        private static MainWindow instance;
        /// <summary>
        /// Replaced by the window's own frame in the constructor; until then it holds a separate,
        /// empty Frame.
        /// </summary>
        public static Frame windowFrame = new Frame();

        private Storyboard tbgridhide;
        private Storyboard tbgridshow;


        public MainWindow()
        {
            InitializeComponent();

            // Must follow InitializeComponent, which creates MainWindowFrame.
            windowFrame = MainWindowFrame;
            windowFrame.NavigationService.Content = new Login_Page();
            Application.Current.MainWindow = this; // Set MainWindow to this window
            instance = this;
            // Looked up once so the toolbar mouse handlers can replay them.
            tbgridhide = FindResource("ToolbarLeave") as Storyboard;
            tbgridshow = FindResource("ToolbarOpen") as Storyboard;
        }

        public static MainWindow GetInstance()
        {
            // Constructing a window also assigns instance inside the constructor.
            if (instance == null)
            {
                instance = new MainWindow();
            }
            return instance;
        }

        private void ToolbarGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void MainWindowFrame_Navigating(object sender, NavigatingCancelEventArgs e)
        {
        }

        public static void ToggleLoader(bool action = false)
        {
            // True shows the overlay; false, the default, collapses it.
            instance.LoaderOverlay.Visibility = action ? Visibility.Visible : Visibility.Collapsed;

        }

        private void XBtn_MouseDown(object sender, MouseButtonEventArgs e)
        {
            CloseDialog.ShowDialog(CloseDialog.DialogContent);

        }

        private void CloseDialog_OnDialogClosing(object sender, DialogClosingEventArgs eventArgs)
        {
            // Only a dialog closed with parameter true shuts down; any other parameter, including
            // null, keeps the app running.
            if (!Equals(eventArgs.Parameter, true)) return;
            Application.Current.Shutdown();
        }



        private void MBtn_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Hiding keeps the process and tray icon alive; the open-menu handler restores the
            // window with Show.
            Hide();
            nicon.ShowBalloonTip(Program.APP_NAME, "Minimized to taskbar", Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
        }

        public void showmsg(string t, string m)
        {
            // A message raised while the window is hidden to the tray makes it visible again
            // before showing the owned box.
            if (Visibility == Visibility.Hidden)
                Visibility = Visibility.Visible;
            MsgBox msg = new MsgBox(t, m);
            msg.Owner = this;
            var blurEffect = new BlurEffect();
            blurEffect.Radius = 2;
            // The blur stays while ShowDialog blocks and is cleared once it returns.
            ingrid.Effect = blurEffect;
            msg.ShowDialog();
            ingrid.Effect = null;
        }

        public void ShowAlert(string text)
        {
            // Each call installs a fresh queue with a 4-second duration, replacing the previous
            // one.
            var queue = new MaterialDesignThemes.Wpf.SnackbarMessageQueue(new TimeSpan(0, 0, 4));
            Snacky.MessageQueue = queue;
            queue.Enqueue(text);
        }


        private void OpenMenu_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Show();
        }

        private void Conbtn_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (windowFrame.Content is Dashboard_Page dashboard)
            {
                dashboard.ToggleConnection();
            }
        }

        private void ExitMenu_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {

            Application.Current.Shutdown();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            nicon.Dispose();

            if (windowFrame.Content is Dashboard_Page dashboard)
            {
                dashboard.stopConnect();
            }
        }


        private void MainWindowFrame_Navigated(object sender, NavigationEventArgs e)
        {
            // Re-raises Loaded on each newly shown page, so its Loaded handlers run on every
            // navigation.
            Page p = (sender as Frame).Content as Page;
            p.RaiseEvent(new RoutedEventArgs(FrameworkElement.LoadedEvent));
        }
        private void ToolbarGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            var task = new Action(async () =>
            {
                await Task.Delay(300);
                // Hides only if, after 300 ms, the pointer is still outside and the toolbar is at
                // its open height of 30, so brief exits don't collapse it.
                if (!this.ToolbarGrid.IsMouseOver && this.ToolbarGrid.Height == 30)
                {
                    tbgridhide.Begin();
                }

            });
            Application.Current.Dispatcher.BeginInvoke(task);
        }
        private void ToolbarGrid_MouseEnter(object sender, MouseEventArgs e)
        {
            var task = new Action(async () =>
            {
                await Task.Delay(100);
                // Opens only if the pointer stays 100 ms and the toolbar is at its collapsed
                // height of 6.
                if (this.ToolbarGrid.IsMouseOver && this.ToolbarGrid.Height == 6)
                {
                    tbgridshow.Begin();
                }

            });
            Application.Current.Dispatcher.BeginInvoke(task);
        }
    }
}
