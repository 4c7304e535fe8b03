/*
 * Provides the code-behind of a WPF settings panel that edits a DatabaseMaster taken from its
 * DataContext, plus the time, money and file-count converters and validation rules that its
 * bindings use. On first load the panel snapshots the object with Clone so Cancel can call Restore
 * with it, and after that any property change enables Save and Cancel. Save optionally verifies
 * the register series, then writes the header and several ini settings, including a hex-encoded
 * encrypted password. A one-second DispatcherTimer keeps the bound COM port list current while the
 * panel is loaded, and an NfcCard's reader list is shown through the "nfccards" resource.
 */
using DaisyLib;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ECRData
{
    public class TimeValidation : ValidationRule
    {
       
       
        /// <summary>
        /// Reports an error only when FromString sets one, so an empty or blank entry passes as
        /// valid (it parses to zero).
        /// </summary>
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            if (value == null) return null;

            string er = null;
            TimeSpan ts1 = TimeValidation.FromString((string)value, out er);
            if (er==null)
            {
                return ValidationResult.ValidResult ;
            }

            return new ValidationResult(false, er);

        }

       
        /// <summary>
        /// Makes loose input parseable: every non-digit becomes ':' and a bare number gets ":00",
        /// so "8.30" becomes "8:30" (08:30) and "8" becomes "8:00" (8 hours, where
        /// TimeSpan.TryParse would read a lone "8" as 8 days). Text such as "abc" turns into ":::",
        /// fails to parse, and returns zero with er set.
        /// </summary>
        public static TimeSpan FromString(string s, out string er)
        {
            er = null;
            s = s.Trim();
            // Blank input is zero with no error, not a failure.
            if (s.Length == 0) return TimeSpan.Zero;

            int ix = 0;
            int cnt = 0;
            while (ix < s.Length)
            {
                if (!Char.IsDigit(s[ix]))
                {
                    // Rebuilds the string in place; its length is unchanged, so ix stays valid for
                    // the loop.
                    s = s.Substring(0, ix) + ":" + s.Substring(ix + 1);
                    cnt++;
                }
                ix++;
            }
            if (cnt == 0) s = s + ":00";
            TimeSpan ts1;
            if (TimeSpan.TryParse(s, out ts1))
            {
                return ts1;
            }
            er = "Valoare invalida";
            return TimeSpan.Zero;
        }
    }

    public class TimeConverter : System.Windows.Data.IValueConverter
    {
       
        object IValueConverter.Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null) return null;

            TimeSpan ts = (TimeSpan)value;
            // Shows only hours and minutes, so a day part or seconds are not displayed; 1.02:30:15
            // shows as "02:30".
            return String.Format("{0:hh\\:mm}", ts);
        }

       
        object IValueConverter.ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null) return null;

            string s = (string)value;
            string er;
            // The parse error is dropped here and bad text becomes TimeSpan.Zero; reporting it is
            // left to TimeValidation on the same binding.
            TimeSpan ts = TimeValidation.FromString(s, out er);
            return ts;
        }
    }


    public class CashConverter : System.Windows.Data.IValueConverter
    {
       
        object IValueConverter.Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A missing amount is shown as a marker instead of an empty cell.
            if (value == null) return "  ?  ";
            // Two fixed decimals in the current culture's format, so 12.5 shows as "12.50".
            return String.Format("{0:0.00}", value); 
        }

       
        object IValueConverter.ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The converter is display-only; nothing is written back to the source.
            return null;
        }
    }


    public partial class ucConfig : UserControl
    {
        /// <summary>
        /// master is the object being edited and master0 the snapshot taken on first load and after
        /// each save, used by RestoreOriginal.
        /// </summary>
        DatabaseMaster master;
        DatabaseMaster master0;
        List<string> mDevices;
        /// <summary>
        /// Re-entrancy flag: set while code fills or selects in cmbNfc, so cmbNfc_SelectionChanged
        /// does not write that selection back to the card, and set while a user selection is being
        /// applied.
        /// </summary>
        bool cmbNfcIni = false;
        NfcCard cardnfc;

        private delegate void CardnfcDeviceListChangedDel();
        /// <summary>
        /// Cached delegate used to marshal device-list notifications onto the UI thread; created
        /// once on first use.
        /// </summary>
        private CardnfcDeviceListChangedDel CardnfcDeviceListChangedHandler;


        DispatcherTimer comTimer;
        List<string> listComPorts;
      

        public ucConfig()
        {
            InitializeComponent();
            listComPorts = new List<string>();
            Loaded += UcConfig_Loaded;
            Unloaded += UcConfig_Unloaded;
            btSave.IsEnabled = false;
            SerieChanged = false;
            
        }


        /// <summary>
        /// Swapping the card moves the DeviceListChanged subscription from the old instance to the
        /// new one and refreshes the combo at once, so the display never waits for the next event.
        /// </summary>
        public NfcCard CardNfc
        {
            get { return cardnfc; }
            set
            {
                if (value != cardnfc)
                {
                    NfcCard old = cardnfc;
                    cardnfc = value;
                    if (old != null) old.DeviceListChanged -= Cardnfc_DeviceListChanged;
                    if (cardnfc != null)
                    {
                       
                        mDevices = cardnfc.NfcDevices;
                        cardnfc.DeviceListChanged += Cardnfc_DeviceListChanged;
                        this.Cardnfc_DeviceListChanged();
                    }
                }

            }
        }

        private void Cardnfc_DeviceListChanged()
        {
            // The card may raise its event from another thread; the call is re-queued on the
            // dispatcher and re-enters this method there.
            if (!this.Dispatcher.CheckAccess())
            {
                if (this.CardnfcDeviceListChangedHandler == null)
                    this.CardnfcDeviceListChangedHandler = new CardnfcDeviceListChangedDel(Cardnfc_DeviceListChanged);
                this.Dispatcher.BeginInvoke(this.CardnfcDeviceListChangedHandler, new object[0]);
            }
            else
            {
                if (mDevices != null)
                {
                    tbkNrNfc.Text = mDevices.Count.ToString();
                    CollectionViewSource cvsNfc = this.FindResource("nfccards") as CollectionViewSource;
                    if (cvsNfc == null) return;

                    // Skips the refresh while a selection is being applied from the combo, so the
                    // two handlers do not feed each other.
                    if (cmbNfcIni) return;

                    cmbNfcIni = true;
                    cvsNfc.Source = mDevices;
                    cvsNfc.View.Refresh();

                    // A blank CurrentReader clears the combo instead of selecting an empty item.
                    if (string.IsNullOrWhiteSpace(cardnfc.CurrentReader))
                        cmbNfc.SelectedValue = null;
                    else
                        cmbNfc.SelectedValue = cardnfc.CurrentReader;

                    cmbNfcIni = false;
                }

            }

        }

        private void cmbNfc_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!cmbNfcIni)
            {
                cmbNfcIni = true;
                // The user's pick becomes the card's current reader, and OnDevicesChanged lets the
                // card notify its listeners; the flag keeps the resulting refresh from reselecting
                // in the combo.
                cardnfc.CurrentReader = (string)e.AddedItems[0];
                cardnfc.OnDevicesChanged();
                cmbNfcIni = false;
            }
        }


        /// <summary>
        /// Shows or collapses the close button, for hosts where this panel is not inside ConfigWin.
        /// </summary>
        public bool InchideEnabled
        {
            get { return btCose.Visibility == System.Windows.Visibility.Visible; }
            set
            {
                if (value) btCose.Visibility = System.Windows.Visibility.Visible;
                else btCose.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// True once the series or access code has been edited since the last cancel; btSave_Click
        /// then checks the register before saving.
        /// </summary>
        public Boolean SerieChanged { get; set; }


        public void RestoreOriginal()
        {
            // Bound fields come back through Restore; the radio buttons and the PasswordBox are
            // filled by hand here, as on load, because this code sets them directly.
            master.Restore(master0);
            //verificam daca e trebuie sa schimbam tipul harta /sharext
            rbFtp.IsChecked = master.VideoFtp;
            rbShare.IsChecked = !master.VideoFtp;
            txtFtpPwd.Password = master.VideoFtpPwd;
            btCancel.IsEnabled = false;
            btSave.IsEnabled = false;
            SerieChanged = false;
        }




        bool firstLoad = true;
        void UcConfig_Loaded(object sender, RoutedEventArgs e)
        {
           

            // Setup runs once; if the DataContext is not yet a DatabaseMaster the method returns
            // before the timer starts and firstLoad stays true, so the next Loaded tries again.
            if (firstLoad)
            {
                CollectionViewSource cvsComPorts = this.FindResource("comports") as CollectionViewSource; 
                // The resource is bound to the same list instance for its whole life;
                // comTimer_Tick only changes its contents and refreshes the view.
                cvsComPorts.Source = listComPorts;

                if (master == null)
                {
                    master = this.DataContext as DatabaseMaster;
                    if (master == null) return;
                    master.PropertyChanged += Master_PropertyChanged;
                    // Snapshot taken after subscribing, so Cancel returns to exactly what was
                    // loaded.
                    master0 = master.Clone();
                }
                if (master != null)
                {
                    //verificam daca e trebuie sa schimbam tipul harta /sharext
                    rbFtp.IsChecked = master.VideoFtp;
                    rbShare.IsChecked = !master.VideoFtp;
                    txtFtpPwd.Password = master.VideoFtpPwd;
                }

                // Grey marks a series already verified, MistyRose one that is not; btVerif_Click
                // and btSave_Click use the same colours.
                if (master != null && master.SerieOK)  btVerif.Background = new SolidColorBrush(Color.FromArgb(255, 221, 221, 221));
                else   btVerif.Background = Brushes.MistyRose;
                VideoRows();
                DataLoaded();


            }

            // The timer is created once and only restarted on later loads, so Tick handlers are
            // never added twice.
            if (comTimer == null)
            {
                comTimer = new DispatcherTimer();
                comTimer.Interval = TimeSpan.FromMilliseconds(1000);
                comTimer.Tick +=comTimer_Tick;
                comTimer.Start();
            }
            else if (!comTimer.IsEnabled) comTimer.Start();

            firstLoad = false;
        }

        void UcConfig_Unloaded(object sender, RoutedEventArgs e)
        {
            // Stops port polling while the panel is off screen; the next Loaded restarts it.
            if (comTimer != null) comTimer.Stop();
        }

        void comTimer_Tick(object sender, EventArgs e)
        {
            //verif portul com pt gps
            List<string> ls = new List<string>();
            foreach (string s in SerialPort.GetPortNames())
            {
                ls.Add(s);
            }
            Boolean ok = true;
            // The list counts as unchanged only when the counts match and every current name is
            // already known; with equal counts that also means none was removed.
            if (ls.Count == listComPorts.Count)
            {
                foreach (string s in ls)
                    if (!listComPorts.Contains(s))
                    {
                        ok = false;
                        break;
                    }
            }
            else ok = false;

            // Rewrites the list only on a change, so the bound selection is not disturbed every
            // second.
            if (!ok)
            {
                listComPorts.Clear();
                foreach (string s in ls) listComPorts.Add(s);
                CollectionViewSource cvsComPorts = FindResource("comports") as CollectionViewSource; 
                cvsComPorts.View.Refresh();
            }

        }

        protected void ListBoxDoubleClick(object sender,MouseButtonEventArgs e)
        {
            string val = ((ListBoxItem)sender).DataContext as string;
            if (!string.IsNullOrWhiteSpace(val))
            {
                // Copies the double-clicked port name into the print COM setting; the explicit
                // notification updates the bound text and, through Master_PropertyChanged, enables
                // Save and Cancel.
                master.DPrintCom = val;
                master.OnPropertyChanged("DPrintCom");
            }
        }

        
        public void DataLoaded()
        {
            btSave.IsEnabled = false;
            btCancel.IsEnabled = false;
        }

        void Master_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes to these names do not enable Save or Cancel; every other property change
            // does.
            if (e.PropertyName == "SerieOK" || e.PropertyName == "SerieError" || e.PropertyName =="NrRamase") return; //variabile calculatte , nu contam ;
            btSave.IsEnabled = true;
            btCancel.IsEnabled = true;
            // Only these two properties require the register check on save.
            if (e.PropertyName == "SerieCasa") SerieChanged = true;
            else if (e.PropertyName == "AccessCode") SerieChanged = true;
        }



        private void btSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                if (SerieChanged)
                {
                    try
                    {
                        Mouse.OverrideCursor = Cursors.Wait;
                        // Register check on save: any exception counts as failure, the user may
                        // still save by answering Yes, and otherwise nothing is written.
                        master.ECRContext.GetData(true, 2);
                        master.SerieOK = true;
                        master.SerieError = null;
                        btVerif.Background = new SolidColorBrush(Color.FromArgb(255, 221, 221, 221));

                    }
                    catch (Exception exp)
                    {
                        Mouse.OverrideCursor = null;
                        master.SerieOK = false;
                        master.SerieError = exp.Message;
                        if (MessageBox.Show(exp.Message + "\nContinuati sa salvati ?", "Eroare verificare casa", MessageBoxButton.YesNo, MessageBoxImage.Error) != MessageBoxResult.Yes)
                        {
                            return;
                        }
                    }
                    finally
                    {
                        // Runs on both paths so the cursor is reset and the bound series status
                        // fields update.
                        Mouse.OverrideCursor = null;
                        master.OnPropertyChanged("SerieOK");
                        master.OnPropertyChanged("SerieError");
                    }
                }

                master.UserName = master.ECRContext.User.UserName; //user-ul curent , e pt logare .
                master.SaveHeader(null);
                // Ini settings are written after SaveHeader; null strings are stored as "" through
                // StringToIni.
                General.SaveSetting("Config", "GPSCom", StringToIni(master.GPSCom), (General.AppsIniFile()));
                General.SaveSetting("Config", "DPrintCom", StringToIni(master.DPrintCom), (General.AppsIniFile()));
                General.SaveSetting("Config", "DPrintFile", StringToIni(master.DPrintFile), (General.AppsIniFile()));
                General.SaveSetting("Config", "GPSPlecare", master.GPSPlecare.ToString(), (General.AppsIniFile()));
                General.SaveSetting("Config", "CodecFolder", master.CodecFolder, (General.AppsIniFile()));

                General.SaveSetting("Config", "VideoFtp", master.VideoFtp.ToString(), (General.AppsIniFile()));
                General.SaveSetting("Config", "VideoFtpAddr", master.VideoFtpAddress, (General.AppsIniFile()));
                General.SaveSetting("Config", "VideoFtpUser", master.VideoFtpUser, (General.AppsIniFile()));
                string s = master.VideoFtpPwd;
                // An empty password is stored as a fixed marker, so a non-empty string is always
                // passed to encryption.
                if ((s==null)|| (s=="")) s = "<--Empty-->";
                // Encrypts through Protect, passing two strings built from type names as its
                // further arguments.
                byte[] ba = Protect.EncryptStringToBytes_Aes(s, typeof(System.Globalization.CultureInfo).ToString(), typeof(System.IO.File).ToString());
                s = "";
                // Hex-encodes the bytes, two upper-case digits each: bytes 0x0A, 0xFF give "0AFF".
                for (int i = 0; i < ba.Length; i++) s += ba[i].ToString("X2");
                General.SaveSetting("Config", "VideoFtpPwd",s, (General.AppsIniFile()));

                // The saved state becomes the new baseline, so a later Cancel returns here and not
                // to the first load.
                master0 = master.Clone(); //recalculam valorile originale 
                master.OnPropertyChanged("Changed");
                btSave.IsEnabled = false;
                btCancel.IsEnabled = false;
            }
            catch (Exception exp)
            {
                // A failure at any step shows the message and leaves Save and Cancel enabled;
                // settings already written stay written.
                Mouse.OverrideCursor = null;
                MessageBox.Show(exp.Message, "", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private string StringToIni(string val)
        {
            // Keeps null out of the ini calls by mapping it to "".
            if (val == null) return "";
            else return val;
        }

        private void btCose_Click(object sender, RoutedEventArgs e)
        {
            // Walks up the visual tree to the hosting ConfigWin and closes it; outside such a
            // window the click does nothing.
            for (DependencyObject d = this; d != null; d = VisualTreeHelper.GetParent(d))
            {
                if (d.GetType() == typeof(ConfigWin))
                {
                    Window w = (Window)d;
                    w.Close();
                    return;
                }
            }
        }


        private void btVerif_Click(object sender, RoutedEventArgs e)
        {
            // A blank series is rejected before CheckCasa is called.
            if (string.IsNullOrWhiteSpace(master.SerieCasa))
            {
                string a ="Lipseste seria casei.";
                MessageBox.Show(a);
                
            }
            else
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // CheckCasa sets SerieOK, which then picks the button colour and the confirmation
                // message.
                master.CheckCasa();
                Mouse.OverrideCursor = null;
                if (master.SerieOK)
                {
                    btVerif.Background = new SolidColorBrush(Color.FromArgb(255, 221, 221, 221));
                    MessageBox.Show("Seria este OK", "", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else btVerif.Background = Brushes.MistyRose;
            }
        }


        private void btCancel_Click(object sender, RoutedEventArgs e)
        {
            RestoreOriginal();
        }

        /// <summary>
        /// This and the other TextChanged handlers below mark the form as changed by enabling Save
        /// and Cancel.
        /// </summary>
        private void txtSerie_TextChanged(object sender, TextChangedEventArgs e)
        {
            btSave.IsEnabled = true;
            btCancel.IsEnabled = true;

        }

        private void txtAccessCode_TextChanged(object sender, TextChangedEventArgs e)
        {
            btSave.IsEnabled = true;
            btCancel.IsEnabled = true;
        }

        private void txtNrFisiere_TextChanged(object sender, TextChangedEventArgs e)
        {
            btSave.IsEnabled = true;
            btCancel.IsEnabled = true;
        }

        private void btDPrintFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog op = new OpenFileDialog();
            op.Filter = "txt files|*.txt";
            op.DereferenceLinks = false;
            // Existence checks are off so the user can type the name of a file that does not exist
            // yet.
            op.CheckFileExists = false;
            op.CheckPathExists = false;
            if (op.ShowDialog() == true)
            {
                master.DPrintFile = op.FileName;
                btSave.IsEnabled = true;
                btCancel.IsEnabled = true;
            }


        }

        private void txtGPSCOM_TextChanged(object sender, TextChangedEventArgs e)
        {
            btSave.IsEnabled = true;
            btCancel.IsEnabled = true;
        }

        private void txtDPrintCOM_TextChanged(object sender, TextChangedEventArgs e)
        {
            btSave.IsEnabled = true;
            btCancel.IsEnabled = true;

        }

        private void txtDPrintFile_TextChanged(object sender, TextChangedEventArgs e)
        {
            btSave.IsEnabled = true;
            btCancel.IsEnabled = true;

        }

        private void btInitGPS_Click(object sender, RoutedEventArgs e)
        {
            //initializare modul gsm pt gps
            try
            {
                // Port, speed and framing are fixed here (COM1, 9600, 8 data bits, no parity, one
                // stop bit) and do not come from the COM settings on this panel.
                SerialPort p = new SerialPort("COM1", 9600, Parity.None, 8, StopBits.One);
                Boolean open = false;
                if (!p.IsOpen)
                {
                    p.Open();
                    open = true;
                }
                string s = "at+qgpscfg=\"autogps\",1";
                p.WriteLine(s);
                // Closes the port only if this method opened it.
                if (open) p.Close();
                // Records in the ini that the initialisation was sent; the message then tells the
                // user a restart of the tablet is needed.
                General.SaveSetting("Config", "IniCom4", "1", (General.AppsIniFile()));
                MessageBox.Show("Pentru a avea efect resetati tableta.");
            }
            catch (Exception exp)
            {
                MessageBox.Show(exp.Message, "Eroare ", MessageBoxButton.OK, MessageBoxImage.Error);

            }

        }

        private void btCodec_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog())
            {
                System.Windows.Forms.DialogResult result = fbd.ShowDialog();

                if (result ==  System.Windows.Forms.DialogResult.OK)
                {
                    // Changing CodecFolder on master also marks the form changed.
                    master.CodecFolder = fbd.SelectedPath;
                    btSave.IsEnabled = true;
                    btCancel.IsEnabled = true;
                }
            }
        }

        private void txtCodec_TextChanged(object sender, TextChangedEventArgs e)
        {
            btSave.IsEnabled = true;
            btCancel.IsEnabled = true;
        }



        /// <summary>
        /// Shared by both radio buttons: only a checked rbFtp sets FTP mode, any other sender
        /// selects the share mode.
        /// </summary>
        private void rbFtp_Click(object sender, RoutedEventArgs e)
        {
            RadioButton rb = sender as RadioButton;
            if (rb != null)
            {
                if (rb == rbFtp) master.VideoFtp = (rb.IsChecked == true);
                else master.VideoFtp = false;

                btSave.IsEnabled = true;
                btCancel.IsEnabled = true;
            }
        }

        private void btFtp_Click(object sender, RoutedEventArgs e)
        {
            // Browsing only applies to share mode; in FTP mode the address is typed and this
            // button does nothing.
            if (rbShare.IsChecked == true)
            {
                using (System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog())
                {

                    System.Windows.Forms.DialogResult result = fbd.ShowDialog();

                    if (result == System.Windows.Forms.DialogResult.OK)
                    {
                        master.VideoFtpAddress = fbd.SelectedPath;
                        btSave.IsEnabled = true;
                        btCancel.IsEnabled = true;
                    }
                }

            }
        }

        /// <summary>
        /// The password box is copied to master by hand when it loses focus, and the form is marked
        /// changed only when the text really differs.
        /// </summary>
        private void txtFtpPwd_LostFocus(object sender, RoutedEventArgs e)
        {
            string ps = txtFtpPwd.Password;
            if (ps != master.VideoFtpPwd)
            {
                master.VideoFtpPwd = ps;
                btSave.IsEnabled = true;
                btCancel.IsEnabled = true;

            }
        }

        /// <summary>
        /// Rows 9 to 12 of gridbase are collapsed to height 0 for Autobuz and sized Auto otherwise,
        /// so the row indexes must match the layout.
        /// </summary>
        private void VideoRows()
        {
            string height;
            if (master.Autobuz) height = "0";
            else height ="Auto";
            GridLengthConverter gl = new GridLengthConverter();
            for (int i = 9; i <= 12; i++)
            {
                RowDefinition rd = gridbase.RowDefinitions[i];
                rd.Height = (GridLength)gl.ConvertFromString(height);
            }
        }

        private void rbAutobuz_Click(object sender, RoutedEventArgs e)
        {
            VideoRows();
        }


    }


    public class  NrFisiereValidate: ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // The bound value is cast to int; the limits are inclusive, so 3 and 100 pass while 2
            // and 101 are rejected.
            int ip = (int)value;
            if (ip<3 || ip >100)  return new ValidationResult(false, "valori admise: 3 .. 100");
            return ValidationResult.ValidResult;
        }
    }


}
