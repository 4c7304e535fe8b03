/*
 * Login window that keeps the company and known users in an ini file, authenticates through a GET
 * to the App.UriApi Login endpoint, and on success opens MainWindow with the returned token. Known
 * names fill lstbUseri, with the "<User Nou>" entry last standing for the name typed in txtUser;
 * CurrentUser decides which applies. The response must begin with a token in braces, followed by
 * one line per company that is parsed into UserInfo and published through the static UserInfoList,
 * which GetUserInfo searches by company id. Any input change clears LoginError, which is set
 * whenever lbError shows a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Net;
using System.IO;
using System.Timers;
using System.Security.Cryptography;
using System.Globalization;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Threading;
using ECRData;

namespace ECRNetManager
{
    /// <summary>
    /// Interaction logic for LoginWin.xaml
    /// </summary>
    public partial class LoginWin : Window
    {
        /// <summary>
        /// Sentinel entry appended last to the user list; selecting it means the name comes from
        /// txtUser, login refuses it as a name, and the rewritten Users list skips it.
        /// </summary>
        internal static string usernou = "<User Nou>";
        public static readonly DependencyProperty LoginErrorProperty =
            DependencyProperty.Register("LoginError", typeof(bool), typeof(LoginWin),
                new FrameworkPropertyMetadata(false));
        /// <summary>
        /// Only the first selection of the sentinel copies it into txtUser, so later selections
        /// keep whatever has been typed there.
        /// </summary>
        bool firstunou = true;

        /// <summary>
        /// Replaced as a whole after each successful login; the constructor only creates an empty
        /// list when none exists, so GetUserInfo can run before any login.
        /// </summary>
        public static List<UserInfo> UserInfoList { get; set; }
        public static UserInfo GetUserInfo(int idFirma)
        {
            // Returns null when no entry has the given company id.
            UserInfo ui = UserInfoList.FirstOrDefault(x => x.IdFirma == idFirma);
            return ui;
        }

        public LoginWin()
        {
            InitializeComponent();
            GetSettings();
            if (UserInfoList == null)
                UserInfoList = new List<UserInfo>();
            Loaded += new RoutedEventHandler(LoginWin_Loaded);
            Closed += new EventHandler(LoginWin_Closed);
            SizeChanged += new SizeChangedEventHandler(LoginWin_SizeChanged);

            txtPwd.GotKeyboardFocus += new KeyboardFocusChangedEventHandler(TxtPwd_GotKeyboardFocus);
            txtPwd.GotMouseCapture += new MouseEventHandler(TxtPwd_GotMouseCapture);
            txtPwd.PasswordChanged += new RoutedEventHandler(TxtPwd_PasswordChanged);
            txtUser.GotKeyboardFocus += new KeyboardFocusChangedEventHandler(TxtUser_GotKeyboardFocus);
            txtUser.GotMouseCapture += new MouseEventHandler(TxtUser_GotMouseCapture);
            txtUser.GotFocus += new RoutedEventHandler(TxtUser_GotFocus);
            txtUser.TextChanged += new TextChangedEventHandler(TxtUser_TextChanged);

            lstbUseri.SelectionChanged += new SelectionChangedEventHandler(LstbUseri_SelectionChanged);
        }

        void TxtPwd_PasswordChanged(object sender, RoutedEventArgs e)
        {
            LoginError = false;
        }

        void TxtUser_TextChanged(object sender, TextChangedEventArgs e)
        {
            LoginError = false;
        }

        void LstbUseri_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LoginError = false;
            if (lstbUseri.SelectedItem != null)
            {
                string user = (string)lstbUseri.SelectedItem;
                if (string.Compare(user, usernou, true) == 0 && firstunou)
                {
                    txtUser.Text = usernou;
                    firstunou = false;
                }
            }
        }

        void TxtUser_GotFocus(object sender, RoutedEventArgs e)
        {
            txtUser.SelectAll();
        }

        void TxtUser_GotMouseCapture(object sender, MouseEventArgs e)
        {
            txtUser.SelectAll();
        }

        void TxtUser_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            txtUser.SelectAll();
        }

        void TxtPwd_GotMouseCapture(object sender, MouseEventArgs e)
        {
            txtPwd.SelectAll();
        }

        void TxtPwd_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            txtPwd.SelectAll();
        }

        void LoginWin_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Text scales with the password box height: half of it, at least 12, for inputs and
            // the button, and 90% of that for labels. Example: a 30-unit box gives 15 and 13.5; a
            // 20-unit box is raised to 12 and 10.8.
            double pwdsize = txtPwd.ActualHeight * 0.5;
            if (pwdsize < 12)
                pwdsize = 12;
            tbUser.FontSize = pwdsize;
            txtUser.FontSize = pwdsize;
            txtPwd.FontSize = pwdsize;
            txtFirma.FontSize = pwdsize;
            btLogin.FontSize = pwdsize;
            pwdsize *= 0.9;
            lbUser.FontSize = pwdsize;
            lbPwd.FontSize = pwdsize;
            lbFirma.FontSize = pwdsize;
        }

        void LoginWin_Closed(object sender, EventArgs e)
        {
            General.SaveWindowPos(this);
        }

        void GetSettings()
        {
            General.GetWindowPos(this);

            // Values live in the LoginWin section of the file from General.AppsIniFile; LastUser
            // defaults to the sentinel so a first run starts on the new-user entry.
            txtFirma.Text = General.GetSetting("LoginWin", "Firma", General.AppsIniFile(), "");

            string lastuser = General.GetSetting("LoginWin", "LastUser", General.AppsIniFile(), usernou);
            txtUser.Text = lastuser;

            List<string> users = AppsIniUsers();
            users.Add(usernou);

            // Selects the entry matching the last user case-insensitively, the last match winning;
            // with no match the sentinel, always last, is selected. The SelectionChanged handler
            // is attached only after this runs, so these selections leave txtUser and firstunou
            // untouched.
            lstbUseri.SelectedIndex = -1;
            foreach (string s in users)
            {
                lstbUseri.Items.Add(s);
                if (string.Compare(s, lastuser, true) == 0)
                    lstbUseri.SelectedIndex = lstbUseri.Items.Count - 1;
            }
            if (lstbUseri.SelectedIndex < 0)
                lstbUseri.SelectedIndex = lstbUseri.Items.Count - 1;
        }

        List<string> AppsIniUsers()
        {
            List<string> users = new List<string>();
            string username = General.GetSetting("LoginWin", "Users", General.AppsIniFile(), "");
            if (username != "")
            {
                // Entries are split on ';' as stored, without trimming or dropping blanks.
                string[] ss = username.Split(new char[] { ';' });
                foreach (string s in ss)
                    users.Add(s);
            }
            return users;
        }

        void SaveSettings()
        {
            // Called only after a successful login, so user is the name the server accepted.
            string user = CurrentUser();
            if (!string.IsNullOrWhiteSpace(user))
                General.SaveSetting("LoginWin", "LastUser", user, General.AppsIniFile());
            if (!string.IsNullOrWhiteSpace(txtFirma.Text))
                General.SaveSetting("LoginWin", "Firma", txtFirma.Text, General.AppsIniFile());

            List<string> usersnou = new List<string>();
            string username = General.GetSetting("LoginWin", "Users", General.AppsIniFile(), "");
            if (!string.IsNullOrWhiteSpace(user))
            {
                bool adduser = true;
                user = user.Trim();
                // Rebuilds the stored list from trimmed, non-empty entries and appends the current
                // user only if no entry matches it ignoring case and spaces; e.g. stored "ab c;xy"
                // with user "ABC" leaves the list unchanged.
                string[] ss = username.Split(new char[] { ';' });
                foreach (string s in ss)
                {
                    if (s == null)
                        continue;
                    if (s.Trim().Length == 0)
                        continue;
                    usersnou.Add(s.Trim());
                    if (adduser && string.Compare(s.Replace(" ", ""), user.Replace(" ", ""), true) == 0)
                        adduser = false;
                }
                if (adduser)
                    usersnou.Add(user);
                username = "";
                foreach (string s in usersnou)
                {
                    if (username.Length > 0)
                        username += ";";
                    username += s;
                }
                General.SaveSetting("LoginWin", "Users", username, General.AppsIniFile());
            }
        }

        void LoginWin_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Dependency property set whenever an error message is shown and cleared on any input
        /// change, so the window's appearance can be bound to it.
        /// </summary>
        public bool LoginError
        {
            get { return (bool)GetValue(LoginErrorProperty); }
            set
            {
                SetValue(LoginErrorProperty, value);
            }
        }


        private string CurrentUser()
        {
            string user;
            // With no selection, or with the sentinel selected, the typed text is the user;
            // otherwise the chosen list entry wins and txtUser is ignored.
            if (lstbUseri.SelectedItem == null)
                user = txtUser.Text;
            else
            {
                user = (string)lstbUseri.SelectedItem;
                if (string.Compare(user, usernou, true) == 0)
                    user = txtUser.Text;
            }
            return user;
        }

        private void btLogin_Click(object sender, RoutedEventArgs e)
        {
            lbError.Text = "";
            LoginError = false;
            string resp;
            string user = CurrentUser();
            string errmsg = null;
            // Both missing-field messages are gathered and shown together on separate lines before
            // any request is made.
            if (string.IsNullOrWhiteSpace(user) || string.Compare(user, usernou, true) == 0)
            { errmsg = "Lipseste user-ul"; }
            if (string.IsNullOrWhiteSpace(txtFirma.Text))
            {
                if (errmsg != null)
                    errmsg += "\n";
                errmsg += "Lipseste firma";
            }
            if (errmsg != null)
            {
                lbError.Text = errmsg;
                LoginError = true;
            }
            else
            {
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                resp = App.UriApi + "/Login/?";
                // An empty password is sent as a fixed marker string, and one random letter from A
                // to Y is prefixed before encryption, so the encrypted plaintext varies between
                // attempts.
                if (string.IsNullOrEmpty(txtPwd.Password))
                    errmsg = "<!--EMPTY-->";
                else
                    errmsg = txtPwd.Password;

                Random rnd = new Random();
                int ii = rnd.Next(65, 90); // creates a number between 65 and 89
                errmsg = ((char)ii).ToString() + errmsg;

                byte[] buf = Protect.EncryptStringToBytes_Aes(errmsg, typeof(CultureInfo).ToString(), typeof(File).ToString());
                // '+', '/' and '=' in the Base64 text are percent-encoded by hand so the query
                // string keeps them literally; user and company go through Uri.EscapeDataString
                // instead.
                errmsg = Convert.ToBase64String(buf, Base64FormattingOptions.None);
                errmsg = errmsg.Replace("+", "%2B");
                errmsg = errmsg.Replace("/", "%2F");
                errmsg = errmsg.Replace("=", "%3D");
                resp = resp + "user=" + Uri.EscapeDataString(user) + "&pwd=" + errmsg + "&firma=" + Uri.EscapeDataString(txtFirma.Text);
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(resp);
                    request.Method = "GET";
                    request.ContentType = "text/xml";
                    request.UserAgent = @"Mozilla/4.0"; // use MSIE 4.0 as user agent

                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        resp = reader.ReadToEnd();
                        // A body starting with "eroare" in any case is a server error and is shown
                        // unchanged.
                        if (resp.Length >= 6 && string.Compare(resp.Substring(0, 6), "eroare",true)==0)
                        {
                            lbError.Text = resp;
                            LoginError = true;
                            Mouse.OverrideCursor = null;
                            return;
                        }
                        string slogin = "token";
                        string sToken=null;
                        // The body must start with "token"; the text between the first '{' and the
                        // next '}' is the token and what follows is kept for line parsing.
                        // Example: "token{abc}\nL1\nL2" yields token "abc" and remaining
                        // "\nL1\nL2"; an empty {} yields no token.
                        if (resp.Length > slogin.Length && string.Compare(resp.Substring(0, slogin.Length), slogin, true) == 0)
                        {
                            int i = resp.IndexOf("{");
                            if (i > 0)
                            {
                                resp = resp.Substring(i + 1);
                                i = resp.IndexOf("}");
                                if (i > 0)
                                {
                                    sToken = resp.Substring(0, i);
                                    resp = resp.Substring(i+1);
                                }
                            }
                        }
                        if (sToken == null)
                        {
                            lbError.Text = "Eroare token";
                            LoginError = true;
                            Mouse.OverrideCursor = null;
                            return;
                        }
                        // Each non-empty line not starting with "Eroare" becomes a UserInfo tagged
                        // with the current user name and is blanked; the remaining error lines are
                        // rejoined and shown in lbError.
                        string[] lines = resp.Split(new string[] { "\n", "\r\n", "\r" }, StringSplitOptions.None);
                        List<UserInfo> userInfoList = new List<UserInfo>();
                        for (int i = 0; i < lines.Length; i++)
                        {
                            UserInfo ui = null;
                            lines[i] = lines[i].Trim();
                            if (lines[i].Length == 0)
                            {
                                lines[i] = null;
                                continue;
                            }
                            // Lines shorter than six characters cannot begin with the error word,
                            // so they are parsed as data too.
                            if (lines[i].Length < 6 || string.Compare(lines[i].Substring(0, 6), "Eroare", true) != 0)
                            {
                                ui = new UserInfo();
                                ui.GetData(lines[i]);
                                ui.UserName = CurrentUser();
                                userInfoList.Add(ui);
                                lines[i] = null;
                            }
                        }
                        resp = "";
                        for (int i = 0; i < lines.Length; i++)
                            if (lines[i] != null)
                            {
                                if (resp.Length > 0)
                                    resp += "\n";
                                resp += lines[i];
                            }

                        if (resp.Length > 0)
                        {
                            lbError.Text = resp;
                            LoginError = true;
                        }

                        // Error lines do not block login: if at least one line parsed, the list is
                        // published, settings saved, the button disabled, and the main window
                        // opened from a background task carrying the error text and token.
                        if (userInfoList.Count > 0)
                        {
                            LoginWin.UserInfoList = userInfoList;
                            SaveSettings();
                            btLogin.IsEnabled = false;

                            Task.Factory.StartNew(stateObj => {
                                object[] parms = (object[])stateObj;
                                ShowMainWindow(parms[0], parms[1]);
                            }, new object[] { resp, sToken });
                            // Returning here skips the cursor reset below; ShowMainWindow clears
                            // the wait cursor after opening the main window.
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Network failures and HTTP error statuses, which GetResponse raises as
                    // exceptions, end up here and show their message.
                    Mouse.OverrideCursor = null;
                    resp = "Eroare: " + ex.Message;
                    lbError.Text = resp;
                    LoginError = true;
                }
                Mouse.OverrideCursor = null;
            }
        }

        delegate void ShowMainWindowDel(object p, object tk);
        private void ShowMainWindow(object p, object tk)
        {
            // Runs twice: first on the task's thread, where it waits 1.5 s when there are error
            // lines so they stay readable, then re-invokes itself on the UI thread with empty text
            // to create MainWindow, pass the token and close this window.
            if (!this.Dispatcher.CheckAccess())
            {
                string resp = (string)p;
                if (resp.Length > 0)
                    System.Threading.Thread.Sleep(1500);
                this.Dispatcher.Invoke(new ShowMainWindowDel(ShowMainWindow), "", tk);
                return;            
            }

            MainWindow mainWindow = new MainWindow();
            mainWindow.dbtoken = (string)tk;
            mainWindow.Show();
            this.Close();
            Mouse.OverrideCursor = null;
        }

        void StergeUser()
        {
            if (lstbUseri.SelectedItem == null)
                return;
            string user = (string)lstbUseri.SelectedItem;
            if (string.Compare(user, usernou, true) == 0)
                return;
            // Only Yes removes the entry; the Users setting is then rewritten from every remaining
            // list entry except the sentinel, while LastUser stays as it was.
            if (MessageBox.Show("Stergeti din lista user-ul " + user + " ?", "ECRNetManager", MessageBoxButton.YesNoCancel) == MessageBoxResult.Yes)
            {
                lstbUseri.Items.Remove(lstbUseri.SelectedItem);
                user = "";
                foreach (string s in lstbUseri.Items)
                    if (string.Compare(s, usernou, true) != 0)
                    {
                        if (user.Length > 0)
                            user += ";";
                        user += s;
                    }
                General.SaveSetting("LoginWin", "Users", user, General.AppsIniFile());
            }
        }

        private void btDelUser_Click(object sender, RoutedEventArgs e)
        {
            StergeUser();
        }

        private void loginWindow_StateChanged(object sender, EventArgs e)
        {
            // Minimizing is undone at once, returning the window to its normal state.
            if (WindowState == System.Windows.WindowState.Minimized)
                WindowState = System.Windows.WindowState.Normal;
        }

    }
}
