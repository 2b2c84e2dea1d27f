using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TelleRen.Properties;

namespace TelleRen
{
    public partial class Login_Page : Page
    {
        public Login_Page()
        {
            InitializeComponent();
            emailBox.Text = Settings.Default.panel_user;
            // The saved password is kept protected and only unprotected here to prefill the box.
            passBox.Password = Configs.Unprotect(Settings.Default.panel_pass);
        }

        private async void LoginBtn_Click(object sender, RoutedEventArgs e)
        {
            // The controls are read on the UI thread before Task.Run, because WPF controls cannot
            // be touched from the pool thread.
            string user = emailBox.Text;
            string pass = passBox.Password;
            string result;
            MainWindow.ToggleLoader(true);
            try
            {
                result = await Task.Run(() => OVPNConnection.ValidateLogin(user, pass));
            }
            catch (Exception ex)
            {
                // The panel could not be reached or answered something unreadable.
                result = ex.Message;
            }
            MainWindow.ToggleLoader();
            // Any other text, including an exception's message, is shown as the login error. A new
            // dashboard is built so it lists the servers from this login.
            if (result == "success")
            {
                MainWindow.windowFrame.Navigate(Dashboard_Page.GetInstance(true));
            }
            else
            {
                MainWindow.GetInstance().showmsg("Login", result);
            }
        }
    }
}
