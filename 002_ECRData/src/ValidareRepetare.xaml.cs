/*
 * A WPF dialog that shows the progress an NfcCard reports, swaps the progress for an error message
 * on request, and limits when the cancel button closes it. The caller sets nfcCard and CardPrezent
 * after construction. Loaded reads them, strips the system menu and subscribes to ProgressChange,
 * and Closed unsubscribes. Progress and error updates may come from other threads and are posted
 * to the dispatcher without waiting, while CloseWin waits for the close to finish.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace ECRData
{
    /// <summary>
    /// Validare fara card pentru ciclu nou
    /// Interaction logic for ValidareRepetare.xaml
    /// </summary>
    public partial class ValidareRepetare : Window
    {
        /// <summary>
        /// Clearing the WS_SYSMENU bit in the GWL_STYLE value removes the system menu, and with it
        /// the title-bar close box.
        /// </summary>
        const int GWL_STYLE = -16;
        const int WS_SYSMENU = 0x80000;
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        public NfcCard nfcCard { get; set; }
        public bool CardPrezent { get; set; }
        public ValidareRepetare()
        {
            InitializeComponent();
            Loaded += ValidareRepetare_Loaded;
            Closed += ValidareRepetare_Closed;
            lbRatio.Visibility = Visibility.Collapsed;
            progressBar.Visibility = Visibility.Collapsed;
            lbError.Visibility = Visibility.Collapsed;
            try { WindowStartupLocation = WindowStartupLocation.CenterScreen; }
            catch (Exception) { }
        }

        void ValidareRepetare_Closed(object sender, EventArgs e)
        {
            if (nfcCard != null)
                nfcCard.ProgressChange -= NfcCard_ProgressChange;
            nfcCard = null;
        }

        void ValidareRepetare_Loaded(object sender, RoutedEventArgs e)
        {
            // The window handle exists once Loaded fires, so the style change is made here and not
            // in the constructor.
            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
            // CardPrezent is set by the caller after the constructor, so it is read here.
            if (!CardPrezent) tbkRidicat.Visibility = Visibility.Visible;
            else tbkRidicat.Visibility = Visibility.Collapsed;
             
            // Subscribing only on load and unsubscribing in Closed keeps progress events from
            // reaching a window that is not shown.
            if (nfcCard != null)
                nfcCard.ProgressChange += NfcCard_ProgressChange;
        }
        /// <summary>
        /// Percent is a fraction, while the bar runs from 0 to 100; for example 0.42 sets the bar
        /// to 42 and the label to "42%".
        /// </summary>
        public double Percent
        {
            get { return progressBar.Value / 100; }
            set
            {
                lbRatio.Content = string.Format("{0:0%}", value);
                progressBar.Value = value * 100;
            }
        }

        delegate void CloseValidareRepetareHandler();
        delegate void ShowErrorHandler(string er);
        delegate void progressChangeHandler(float ratio);
        progressChangeHandler progressChange;
        ShowErrorHandler showError;
        CloseValidareRepetareHandler CloseValidareRepetare;
        private void NfcCard_ProgressChange(float ratio)
        {
            if (!Dispatcher.CheckAccess())///se cere accesul la formular
            {
                // The delegate is created on the first cross-thread call and reused, and
                // BeginInvoke returns without waiting for the UI thread.
                if (progressChange == null) progressChange = NfcCard_ProgressChange;
                Dispatcher.BeginInvoke(progressChange, new object[] { ratio });
            }
            else
            {
                // A new progress report shows the bar and label again and hides any earlier error.
                Percent = ratio;
                if (lbRatio.Visibility != Visibility.Visible)
                    lbRatio.Visibility = Visibility.Visible; 
                if (progressBar.Visibility != Visibility.Visible)
                    progressBar.Visibility = Visibility.Visible;
                lbError.Visibility = Visibility.Collapsed;
            }
        }
        public void ShowError(string er)
        {
            if (!Dispatcher.CheckAccess())///se cere accesul la formular
            {
                if (showError == null) showError = ShowError;
                Dispatcher.BeginInvoke(showError, new object[] { er });
            }
            else
            {
                // An error replaces the progress display; a blank or whitespace message also hides
                // the error label.
                lbRatio.Visibility = Visibility.Collapsed;
                progressBar.Visibility = Visibility.Collapsed;
                tbkRidicat.Visibility = Visibility.Collapsed;
                if (!string.IsNullOrWhiteSpace(er))
                { 
                    lbError.Content = er;
                    lbError.Visibility = Visibility.Visible;
                }
                else lbError.Visibility = Visibility.Collapsed;
            }
        }
        public void CloseWin()
        {
            if (!Dispatcher.CheckAccess())///se cere accesul la formular
            {
                if (CloseValidareRepetare == null) CloseValidareRepetare = CloseWin;
                // Invoke blocks the calling thread until the window has closed on the UI thread.
                Dispatcher.Invoke(CloseValidareRepetare, new object[] { });
            }
            else Close();
        }
        private void btCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// With no card, only a second click closes the window. While a card is present, a first
        /// click is marked cancelled. A second click closes the window only if the card is absent.
        /// The card is checked under its LockObject, so its state cannot change between the check
        /// and the close.
        /// </summary>
        private void btCancel_DoubleClick(object sender, DoubleClickButton.DoubleClickEvent e)
        {
            if (nfcCard == null)
            { 
                if (e.ClickNumber == 2) Close(); 
            }
            else if (e.ClickNumber < 2 && nfcCard.CardPrezent)
            { 
                e.Cancel = true;
            }
            else if (e.ClickNumber == 2)
            {
                lock (nfcCard.LockObject)
                {
                    if (!nfcCard.CardPrezent)
                        Close();
                }
            }
        }
    }
}
