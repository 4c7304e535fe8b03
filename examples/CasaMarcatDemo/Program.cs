using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ECRData;

namespace CasaMarcatDemo
{
    /// <summary>
    /// Opens the register's window as the bus program does: the card reader first, then the
    /// background login once the window is loaded, and a small login dialog when that login fails or
    /// the driver asks for another user.
    /// Arguments: [web API address, default the stand-in on this machine] [the company's CIF, which
    /// keys the NFC cards].
    /// </summary>
    static class Program
    {
        static string uriApi = "http://localhost:50557/api/transportation/";

        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0) uriApi = args[0];
            Application app = new Application();
            CasaMarcatWin win = new CasaMarcatWin();
            win.ECRContext.UriApi = uriApi;
            win.CreateNfcCard();
            if (args.Length > 1) win.CardNfc.CIF = args[1];
            win.ShowLogin += Login;
            // CasaMarcatWin opens its master file in its own Loaded handler, which runs first.
            win.Loaded += (s, e) => win.BackgroundLogin();
            app.Run(win);
        }

        /// <summary>
        /// Logs a user in through User.BackgroundLogin; the dialog stays until a login succeeds or it
        /// is closed (then userok stays false).
        /// </summary>
        static void Login(LoginArgs e)
        {
            Window w = new Window { Title = "Login", SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen };
            TextBox user = new TextBox { MinWidth = 200, Margin = new Thickness(4) };
            PasswordBox pin = new PasswordBox { Margin = new Thickness(4) };
            TextBlock err = new TextBlock { Foreground = Brushes.Red, Margin = new Thickness(4) };
            Button ok = new Button { Content = "OK", IsDefault = true, Margin = new Thickness(4) };
            StackPanel sp = new StackPanel { Margin = new Thickness(8) };
            sp.Children.Add(new TextBlock { Text = "Utilizator" });
            sp.Children.Add(user);
            sp.Children.Add(new TextBlock { Text = "Cod PIN" });
            sp.Children.Add(pin);
            sp.Children.Add(err);
            sp.Children.Add(ok);
            w.Content = sp;
            ok.Click += (s, a) =>
            {
                User u = new User();
                u.UserName = user.Text.Trim();
                u.Pwd = pin.Password;
                u.BackgroundLogin(uriApi);
                if (u.token == null)
                {
                    err.Text = "Login esuat";
                    return;
                }
                e.user = u;
                e.userok = true;
                w.Close();
            };
            w.ShowDialog();
        }
    }
}
