/*
 * Hosts the cash register control casa in a window and surrounds it with login, NFC reader, power,
 * brightness and GPS handling. On load, the window removes its system menu, opens the context's
 * master file, starts GPS on a task and starts a one-second power timer. Login runs on a worker
 * task, and if it fails it falls back to the ShowLogin event. Events from the reader and the timer
 * arrive on other threads and are re-posted to the Dispatcher before any control is touched. When
 * the window is off mains power, a countdown popup appears after a wait that depends on battery
 * level, and it powers the machine off unless cancelled.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Interop;
using DaisyLib;

namespace ECRData
{
    public partial class CasaMarcatWin : Window
    {
        private const int GWL_STYLE = -16; //Win32 index of the window style
        private const int WS_SYSMENU = 0x80000; //Window Style for system menu ( Close, Maximize, Minimize buttons etc. )

        /// <summary>
        /// Used as a read-modify-write pair in Loaded: the current style is read, only WS_SYSMENU
        /// is masked off, and the result is written back, so all other style bits are kept.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        ECRContext ecrcontext;
        public ECRContext ECRContext { get { return ecrcontext; } }

        /// <summary>
        /// Stays null until CreateNfcCard runs, which is why Closed checks it before calling Stop.
        /// </summary>
        private NfcCard cardNfc = null;
        public NfcCard CardNfc { get { return cardNfc; } }

        private delegate void NfcDevicesChangedDel();

        /// <summary>
        /// These delegate fields let a handler that is called on a foreign thread re-post itself to
        /// the Dispatcher without allocating a new delegate each time.
        /// </summary>
        private NfcDevicesChangedDel NfcDevicesChangedDelegate;

        private delegate void CardStateChangedDel();

        private CardStateChangedDel CardStateChangedDelegate;

        /// <summary>
        /// Fires on a thread-pool thread, not the UI thread, so Powertimer_Elapsed has to marshal
        /// its work through the Dispatcher.
        /// </summary>
        System.Timers.Timer powertimer = null;

        /// <summary>
        /// The off-mains wait is measured from this moment. It is reset whenever mains power is
        /// seen and when the user cancels the popup.
        /// </summary>
        System.DateTime powertime;

        /// <summary>
        /// Percent value read from the device at construction and shown in tbkbright. A negative
        /// value makes both brightness buttons do nothing.
        /// </summary>
        int brightness;

        public CasaMarcatWin()
        {
            InitializeComponent();
            this.Closed += CasaMarcatWin_Closed;
            this.Closing += CasaMarcatWin_Closing;
            this.Loaded += CasaMarcatWin_Loaded;
            ecrcontext = new ECRContext();
            this.Title = this.Title + ": " + General.AppVersion; 
            casa.GPSStateChanged += Casa_GPSStateChanged;
            powertime = DateTime.Now;
            // Field initializers run before this body, so the label starts at 300.
            txbSecunde.Text=popcounter.ToString();
            General.IniBrightness();
            brightness = General.GetDeviceCurrentBrightness();
            tbkbright.Text = brightness.ToString();
            casa.PrelAbonamentClick += Casa_PrelAbonamentClick;
        }

        private delegate void LoginReadyDelagate(bool userok);
        private LoginReadyDelagate LoginReadyFunc;

        public delegate void ShowLoginHandler(LoginArgs e);
        public event ShowLoginHandler ShowLogin;

        /// <summary>
        /// Acts only when the user has no token yet. The login runs on a worker task, and its
        /// outcome arrives in User_LoginReady through the LoginReady event.
        /// </summary>
        public void BackgroundLogin()//pentru a putea culege privilegii
        {
            if (ecrcontext.User.token == null)
            {
                ecrcontext.User.LoginReady += User_LoginReady;
                LoginReadyFunc = User_LoginReady;
                Task.Factory.StartNew(() => ecrcontext.User.BackgroundLogin(ecrcontext.UriApi));
            }
        }

        /// <summary>
        /// The token is copied before the thread check, so it is set even on the worker thread. The
        /// call is then repeated synchronously on the UI thread. On failure the ShowLogin
        /// subscriber gets userok false and has to set userok and user. If it leaves userok false,
        /// the window closes. If nobody subscribes, the code carries on with the failed user. Last,
        /// the master file is given the user, Config is enabled only for admins, and casa is told
        /// the token is ready.
        /// </summary>
        void User_LoginReady(bool userok)
        {
            ecrcontext.token = ecrcontext.User.token;
            if(!this.Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(LoginReadyFunc, userok);
                return;
            }
            if(!userok)
            {
                if (ShowLogin != null)
                {
                    LoginArgs le = new LoginArgs();
                    le.userok = false;
                    ShowLogin(le);
                    if(!le.userok)
                    {
                        Close();
                        return;
                    }
                    ECRContext.User = le.user;
                    ecrcontext.token = ECRContext.User.token;
                }
            }
            ecrcontext.MasterFile.SetUserCasa();
            btConfig.IsEnabled = ECRContext.User.Admin;
            casa.ContextGotToken();
        }

        /// <summary>
        /// Only the second click acts. ShowLogin is asked for a new user and receives this window.
        /// If it succeeds, the user is swapped, Config is disabled and casa's user label is
        /// refreshed.
        /// </summary>
        private void btLogin_DoubleClick(object sender, DoubleClickButton.DoubleClickEvent eb)
        {
            if (ShowLogin == null) return;
            if (eb.ClickNumber == 2)
            {
                LoginArgs le = new LoginArgs();
                le.NewUser = true;
                le.CasaMarcatWin = this;
                ShowLogin(le);
                if (!le.userok)
                {
                    return;
                }
                btConfig.IsEnabled = false;
                ECRContext.User = le.user;
                casa.lblUser.Text = "User: " + ecrcontext.User.UserName;
            }
        }

        /// <summary>
        /// Handlers and delegate fields are wired before Start, so events raised once the reader
        /// runs reach this window. casa gets the same reader instance.
        /// </summary>
        public void CreateNfcCard()
        {
            cardNfc = new NfcCard();
            cardNfc.DeviceListChanged += CardNfc_DeviceListChanged;
            cardNfc.CardStateChanged += CardNfc_CardStateChanged;
            cardNfc.WriteFinished += CardNfc_WriteFinished;
            cardNfc.ProgressChange += CardNfc_ProgressChange;
            WriteCardFinished = CardNfc_WriteFinished;
            ProgressChange = CardNfc_ProgressChange;
            NfcDevicesChangedDelegate = NfcDevicesChanged;
            CardStateChangedDelegate = CardNfc_CardStateChanged;
            cardNfc.Start();

            casa.NfcCard = cardNfc;
        }
        private delegate void WriteCardFinishedDel(string er);
        private WriteCardFinishedDel WriteCardFinished;

        private ProgressWin pgwin = null;
        private delegate void ProgressChangeDel(float ratio);
        private ProgressChangeDel ProgressChange;

        private delegate void basicHandler(int idc);
        basicHandler repetareValidareOK;

        /// <summary>
        /// Invoke is synchronous, so the reader's thread waits until the UI thread has handled
        /// completion.
        /// </summary>
        private void CardNfc_WriteFinished(string err)
        {
            if(!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(WriteCardFinished,err);
                return;
            }
            if(pgwin!=null)
            {
                pgwin.Close();
                pgwin = null;
            }
        }

        /// <summary>
        /// BeginInvoke does not block the reader's thread, so progress updates queue up on the UI
        /// thread. Each update only sets Percent when a progress window exists.
        /// </summary>
        private void CardNfc_ProgressChange(float ratio)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(ProgressChange, ratio);
                return;
            }
            if (pgwin != null)
                pgwin.Percent = ratio;
        }

        /// <summary>
        /// A window handle exists at Loaded, so the style change can be made here. A failure to
        /// open the master file is only reported, and loading continues. Config is enabled for
        /// admins, and also whenever SerieCasa is blank so a device with no series can be set up.
        /// The power timer is created once and restarted on any later Loaded.
        /// </summary>
        void CasaMarcatWin_Loaded(object sender, RoutedEventArgs e)
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);

            if (this.ECRContext == null)
            {
                MessageBox.Show("Lipseste contextul de date.", "Eroare");
                return;
            }
            General.HideMinimizeAndMaximizeButtons(this, true, false);

            if (!ECRContext.MasterFile.Opened)
            {
                try
                {
                    ECRContext.MasterFile.Open("System.IO.Directory", ECRContext);
                }
                catch (Exception exp)
                {
                    MessageBox.Show(exp.Message, "EROARE", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            casa.lblVerApp.Text = "App ver: " + General.AppVersion;
            casa.dbmaster = ECRContext.MasterFile;

            btConfig.IsEnabled = ECRContext.User.Admin;
            Task.Factory.StartNew(() => casa.StartGPS());
            if (string.IsNullOrWhiteSpace(ECRContext.MasterFile.SerieCasa))
            {
                btConfig.IsEnabled = true;
            }
            if (powertimer == null)
            {
                powertimer = new System.Timers.Timer(1000.0);
                powertimer.Elapsed += Powertimer_Elapsed;
            }
            powertimer.Start();
        }

        /// <summary>
        /// Lets casa stop its work before the window is torn down.
        /// </summary>
        void CasaMarcatWin_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            casa.StopAll();
        }

        /// <summary>
        /// Shuts things down in this order: stop the reader, close the master file, force the popup
        /// shut, stop and dispose the power timer, stop and unhook the popup timer, detach
        /// handlers, and save the window position.
        /// </summary>
        void CasaMarcatWin_Closed(object sender, EventArgs e)
        {
            if (cardNfc != null)
                cardNfc.Stop();
            if (ECRContext != null && ECRContext.MasterFile != null)
                ECRContext.MasterFile.Close();
            popClose.IsOpen = false;
            if (powertimer != null)
            {
                powertimer.Stop();
                powertimer.Dispose();
                powertimer = null;
            }

            if (poptimer != null)
            {
                if (poptimer.IsEnabled)
                    poptimer.Stop();
                poptimer.Tick -= Poptimer_Tick;
            }

            Closed -= CasaMarcatWin_Closed;
            this.Loaded -= CasaMarcatWin_Loaded;
            General.SaveWindowPos(this);
        }

        /// <summary>
        /// On a double click, an admin or a missing context only closes the window. Any other user
        /// goes through ShutDown, which can also power the machine off.
        /// </summary>
        private void btCose_DoubleClick(object sender, DoubleClickButton.DoubleClickEvent e)
        {
            if (e.ClickNumber == 2)
            {
                if (ecrcontext == null || ecrcontext.User.Admin)
                    this.Close();
                else ShutDown();
            }
        }

        /// <summary>
        /// The modal dialog edits the master file directly and shares the reader. casa.UpdateCasa
        /// runs after the dialog closes so the control shows the new settings.
        /// </summary>
        private void btConfig_Click(object sender, RoutedEventArgs e)
        {
            ConfigWin cow = new ConfigWin();
            cow.DataContext = ECRContext.MasterFile;
            cow.Config.CardNfc = cardNfc;
            cow.ShowDialog();
            casa.UpdateCasa();
        }

        /// <summary>
        /// Shows the reader count followed by each name, cut to 10 characters plus "...". For
        /// example, readers "ReaderNumberOne" and "R2" give "2:ReaderNumb...; R2". The flag add
        /// puts a separator before every name except the first.
        /// </summary>
        void NfcDevicesChanged()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(NfcDevicesChangedDelegate);
                return;
            }
            if (CardNfc.NfcDevices.Count == 0)
            {
                nfcDevices.Text = "No Card Reader";
                nfcDevices.Foreground = Brushes.Red;
            }
            else
            {
                string txt = CardNfc.NfcDevices.Count.ToString() + ":";
                bool add = false;
                foreach (string did in CardNfc.NfcDevices)
                {
                    if (add)
                        txt += "; ";
                    string shtxt = did;
                    if (shtxt.Length > 10)
                        shtxt = shtxt.Substring(0, 10) + "...";
                    txt += shtxt;
                    add = true;
                }
                nfcDevices.Text = txt;
                nfcDevices.Foreground = Brushes.Indigo;
            }
        }

        void CardNfc_DeviceListChanged()
        {
            NfcDevicesChanged();
        }

        /// <summary>
        /// With no card present, the indicator is hidden. A card counts as valid only when
        /// CardError is blank and CardNou is false; a valid card gets the OK bullet, and anything
        /// else gets the red one.
        /// </summary>
        void CardNfc_CardStateChanged()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(CardStateChangedDelegate);
                return;
            }
            if (!cardNfc.CardPrezent)
            {
                imgCardPrezent.Visibility = Visibility.Hidden;
                return;
            }
            bool valid = false;
            if (string.IsNullOrWhiteSpace(cardNfc.CardError) && !CardNfc.CardNou)
            {
                valid = true;
            }

            BitmapImage bmp = new BitmapImage();
            try
            {
                bmp.BeginInit();
                string imgname;
                if (valid)
                    imgname = "bulletOk.png";
                else imgname = "bulletRed.png";
                // The relative URI is resolved against the window's XAML
                // (ECRData;component/src/casamarcatwin.xaml), so the images are ECRData's own
                // resources at src/image/. A failed load is swallowed, and the indicator is still made visible.
                bmp.UriSource = new Uri("image/" + imgname, UriKind.Relative);
                bmp.EndInit();
                imgCardPrezent.Source = bmp;
            }
            catch (System.Exception) { }
            imgCardPrezent.Visibility = Visibility.Visible;
        }



        /// <summary>
        /// Can be called from any thread. Off the UI thread it lazily caches a delegate to itself,
        /// posts asynchronously, and swallows any error from posting. On the UI thread it forwards
        /// idc to casa.
        /// </summary>
        public void RepetareValidareOK(int idc)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                try
                {
                    if (repetareValidareOK == null)
                        repetareValidareOK = RepetareValidareOK;
                    this.Dispatcher.BeginInvoke(repetareValidareOK, idc);
                }
                catch (System.Exception) { }
                return;
            }
            casa.RepetareValidareOK(idc);
        }

        /// <summary>
        /// The window closes in every case. If the current Windows account name contains a fixed
        /// substring, nothing more happens. Otherwise "shutdown -s -f -t 3" starts with no window,
        /// which forces a power-off after three seconds.
        /// </summary>
        private void ShutDown()
        {
            string user = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            if (user.IndexOf("Selvotor", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                Close();
                return;
            }
            Close();
            System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo("shutdown", "-s -f -t 3");
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            System.Diagnostics.Process.Start(psi);
        }

        /// <summary>
        /// Restarting powertime makes the off-mains wait begin again from now. Closing the popup
        /// triggers popClose_Closed, which resets the counter.
        /// </summary>
        void btCancelClose_Click(object sender, RoutedEventArgs e)
        {
            powertime = System.DateTime.Now;
            popClose.IsOpen = false;
        }

        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so Poptimer_Tick can update controls directly.
        /// It is created on the first popup open and reused after that.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer poptimer;
        private const int popcounterlimit = 300;
        /// <summary>
        /// Seconds left before shutdown. The default limit of 300 is five minutes, and
        /// powertimer_Tick lowers the start to 60 at low battery.
        /// </summary>
        private int popcounter = 300;
        private void popClose_Opened(object sender, EventArgs e)
        {
            if (poptimer == null)
            {
                poptimer = new System.Windows.Threading.DispatcherTimer();
                poptimer.Interval = TimeSpan.FromSeconds(1);
                poptimer.Tick += Poptimer_Tick;
            }
            poptimer.Start();
        }

        private void popClose_Closed(object sender, EventArgs e)
        {
            popcounter = popcounterlimit;
            txbSecunde.Text = popcounter.ToString();
            if (poptimer != null)
                poptimer.Stop();
        }

        /// <summary>
        /// The counter is decremented before the test. Starting from 300, the label reaches 0 on
        /// tick 300, and tick 301 stops the timer, closes the popup and calls ShutDown.
        /// </summary>
        private void Poptimer_Tick(object sender, EventArgs e)
        {
            popcounter--;
            if (popcounter < 0)
            {
                poptimer.Stop();
                popClose.IsOpen = false;
                ShutDown();
            }
            else
                txbSecunde.Text = popcounter.ToString();

        }
        private delegate void powertimer_TickHandler();
        private powertimer_TickHandler powertimer_TickEvent;
        /// <summary>
        /// Invoke blocks the timer thread until the tick has run on the UI thread, and the delegate
        /// is cached on first use.
        /// </summary>
        private void Powertimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (powertimer_TickEvent == null)
                powertimer_TickEvent = new powertimer_TickHandler(powertimer_Tick);
            this.Dispatcher.Invoke(powertimer_TickEvent);
        }

        /// <summary>
        /// vs selects one plug icon: 0 unplugged, 1 charging or high, 2 low, 3 critical, 4 anything
        /// else. All the others stay collapsed. Any exception during the update is swallowed, so
        /// the timer keeps running.
        /// </summary>
        void powertimer_Tick()
        {
            try
            {
                System.Windows.Forms.PowerStatus ps = System.Windows.Forms.SystemInformation.PowerStatus;
                Visibility[] vs = new Visibility[5];
                for (int i = 0; i < vs.Length; i++)
                    vs[i] = Visibility.Collapsed;

                System.Windows.Forms.BatteryChargeStatus v = ps.BatteryChargeStatus;
                // Mains power resets the wait and closes any open shutdown popup. Charging takes
                // priority over the charge flags.
                if (ps.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Online)
                {
                    powertime = System.DateTime.Now;
                    popClose.IsOpen = false;
                    if ((v & System.Windows.Forms.BatteryChargeStatus.Charging) == System.Windows.Forms.BatteryChargeStatus.Charging)
                        vs[1] = Visibility.Visible;
                    else if ((v & System.Windows.Forms.BatteryChargeStatus.High) == System.Windows.Forms.BatteryChargeStatus.High)
                        vs[1] = Visibility.Visible;
                    else if ((v & System.Windows.Forms.BatteryChargeStatus.Low) == System.Windows.Forms.BatteryChargeStatus.Low)
                        vs[2] = Visibility.Visible;
                    else if ((v & System.Windows.Forms.BatteryChargeStatus.Critical) == System.Windows.Forms.BatteryChargeStatus.Critical)
                        vs[3] = Visibility.Visible;
                    else
                        vs[4] = Visibility.Visible;
                }
                else
                {
                    // Off mains power, the popup is considered only while it is closed, so an open
                    // countdown is never restarted.
                    vs[0] = Visibility.Visible;
                    if (!popClose.IsOpen)
                    {
                        double waitmin;
                        // The wait grows with the charge. At 35%, for example, the popup opens
                        // once 3 minutes have passed since powertime. Below 12% it opens after 30
                        // seconds and counts from 60 instead of 300.
                        if (ps.BatteryLifePercent >= 0.5)
                            waitmin = 5.0;
                        else if (ps.BatteryLifePercent >= 0.2)
                            waitmin = 3.0;
                        else if (ps.BatteryLifePercent >= 0.12)
                            waitmin = 1.0;
                        else waitmin = 0.5;

                        if ((System.DateTime.Now - powertime).TotalMinutes >= waitmin)
                        {
                            if (ps.BatteryLifePercent >= 0.12)
                                popcounter = popcounterlimit;
                            else popcounter = 60;
                            txbSecunde.Text = popcounter.ToString();
                            popClose.IsOpen = true;
                        }
                    }
                }

                imgplugNo.Visibility = vs[0];
                imgplug.Visibility = vs[1];
                imgplugLow.Visibility = vs[2];
                imgplugCritical.Visibility = vs[3];
                imgplugUnknown.Visibility = vs[4];
                batterylevel(ps.BatteryLifePercent);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// v arrives as a fraction and is scaled to percent. For example, 0.7 becomes 70: the label
        /// reads "70", select is 1 and only the 75 icon shows. The cut-offs are 90, 65, 40 and 10.
        /// </summary>
        void batterylevel(float v)
        {
            try
            {

                v = v * 100;
                lbsld.Text = string.Format("{0:0}", v);
                int select;
                if (v >= 90.0f)
                    select = 0;
                else if (v >= 65.0f)
                    select = 1;
                else if (v >= 40.0f)
                    select = 2;
                else if (v >= 10.0f)
                    select = 3;
                else select = 4;

                Visibility[] vs = new Visibility[5];
                for (int i = 0; i < vs.Length; i++)
                    if (i == select)
                        vs[i] = Visibility.Visible;
                    else vs[i] = Visibility.Collapsed;

                imgbatteryfull.Visibility = vs[0];
                imgbattery75.Visibility = vs[1];
                imgbattery50.Visibility = vs[2];
                imgbattery25.Visibility = vs[3];
                imgbattery0.Visibility = vs[4];
            }
            catch (Exception) { }

        }

        /// <summary>
        /// The latest position reported by casa, kept for the GPS save button.
        /// </summary>
        private double gpslat = 0.0, gpslon = 0.0;
        /// <summary>
        /// The GPS button is enabled only for an admin, and only while casa has a current run with
        /// an IdPlec. Its caption shows whether GPS is on.
        /// </summary>
        void Casa_GPSStateChanged(bool gpsenabled, double lat, double lon)
        {
            gpslat=lat;
            gpslon=lon;
            if (ecrcontext == null || ecrcontext.User == null || !ecrcontext.User.Admin)
                btGPS.IsEnabled = false;
            else if (casa.CursaCur != null && casa.CursaCur.IdPlec != null)
            {
                btGPS.IsEnabled = true;
                if (gpsenabled)
                    btGPS.Content = "GPS";
                else btGPS.Content = "GPS X";
            }
            else btGPS.IsEnabled = false;
        }
        /// <summary>
        /// Snaps brightness to 0, 25, 50, 75 or 100, with boundaries at 12, 37, 62 and 87. For
        /// example, 60 plus 25 is 85, which is below 87, so it becomes 75. 10 minus 25 is -15,
        /// which becomes 0, so the result is never negative.
        /// </summary>
        void roundbrightness()
        {
            if (brightness < 12)
                brightness = 0;
            else if (brightness < 12 + 25)
                brightness = 25;
            else if (brightness < 12 + 2 * 25)
                brightness = 50;
            else if (brightness < 12 + 3 * 25)
                brightness = 75;
            else brightness = 100;
            tbkbright.Text = brightness.ToString();
        }

        private void btBritPlus_Click(object sender, RoutedEventArgs e)
        {
            if (brightness < 0)
                return;
            brightness += 25;
            roundbrightness();
            General.SetDeviceBrightness(brightness);
        }

        private void btBritMinus_Click(object sender, RoutedEventArgs e)
        {
            if (brightness < 0)
                return;
            brightness -= 25;
            roundbrightness();
            General.SetDeviceBrightness(brightness);
        }

        private AbonamentSofer abosof = null;

        /// <summary>
        /// Ignored while the dialog is already open or when casa has no reader. casa.AboSofer is
        /// true only while the modal dialog runs. e.OK is set only when the dialog returns true.
        /// </summary>
        private void Casa_PrelAbonamentClick(ucCasaMarcat.AboSoferEvent e)
        {
            if (abosof != null || casa.NfcCard == null)
                return;
            abosof = new AbonamentSofer();
            abosof.nfcCard = casa.NfcCard;
            abosof.ecrcontext = ecrcontext;
            abosof.CasaDeMarcat = casa;
            casa.AboSofer = true;
            var ds = abosof.ShowDialog();
            if (ds != null && (bool)ds)
                e.OK = true;
            abosof = null;
            casa.AboSofer = false;
        }

        /// <summary>
        /// Only a double click saves the stored coordinates. A non-null return is an error message.
        /// </summary>
        private void btGPS_DoubleClick(object sender, DoubleClickButton.DoubleClickEvent e)
        {
            if (e.ClickNumber == 2)
            {
                string err = casa.SavePozGPS(gpslat, gpslon);
                if (err != null)
                    MessageBox.Show(err, "Operatie esuata", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
