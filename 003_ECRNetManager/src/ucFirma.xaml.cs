/*
 * Shows and saves one Firma through the HTTP API. After a required-field check, a new firm (Id 0)
 * is posted as JSON and receives its Id from the reply. An existing firm is updated or, from the
 * delete button, deleted. Listeners learn the outcome through the Saved event, and chkEnEdit can
 * be toggled only by an admin.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ECRData;
using System.Windows.Input;
using Newtonsoft.Json;

namespace ECRNetManager
{
    /// <summary>
    /// Interaction logic for ucFirma.xaml
    /// </summary>
    public partial class ucFirma : UserControl
    {
        public ucFirma()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(UcFirma_Loaded);
        }

        private void UcFirma_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public Firma Firma
        {
            get { return (Firma)gridFirma.DataContext; }
            // Setting a Firma rebinds the grid and always unchecks chkEnEdit.
            set
            {
                gridFirma.DataContext = value;
                chkEnEdit.IsChecked = false;
            }
        }
        public ECRContext ECRContext
        {
            get
            {
                return (ECRContext)this.DataContext;
            }
        }

        /// <summary>
        /// Sets rows 9 and 10 of gridFirma to Auto height with no upper limit, so they take the
        /// height of their content.
        /// </summary>
        public void HideSterge()
        {
            RowDefinition rdef = gridFirma.RowDefinitions[9];
            GridLengthConverter glh = new GridLengthConverter();
            rdef.Height = (GridLength)glh.ConvertFromString("Auto");
            rdef.MaxHeight = Double.PositiveInfinity;
            rdef = gridFirma.RowDefinitions[10];
            rdef.Height = (GridLength)glh.ConvertFromString("Auto");
            rdef.MaxHeight = Double.PositiveInfinity;
        }

        public delegate void SavedHandler(bool firmanoua, bool firmadel);
        public event SavedHandler Saved;

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string err = "";
            // The three required fields are checked for every button, the delete one included, and
            // all missing ones are reported together.
            if (string.IsNullOrWhiteSpace(Firma.Denumire)) err = "Lipseste denumirea firmei\n";
            if (string.IsNullOrWhiteSpace(Firma.dbname)) err += "Lipseste denumirea bazei de date\n";
            if (string.IsNullOrWhiteSpace(Firma.CF)) err += "Lipseste codul fiscal\n";
            if (err != "")
            {
                MessageBox.Show(err);
                return;
            }

            try
            {
                if (sender == btSterge)
                {
                    // Only Yes proceeds; No and Cancel return before the wait cursor is set.
                    if (MessageBox.Show("Se va sterge firma " + Firma.Denumire + " ?", "ATENTIE",
                        MessageBoxButton.YesNoCancel, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                }
                Mouse.OverrideCursor = Cursors.Wait;

                bool isNewFirma = (Firma.Id == 0);
                bool pdelete = false;
                HttpApi api = new HttpApi();
                if (isNewFirma)
                {
                    api.AddParameter("token", ECRContext.token);
                    err = JsonConvert.SerializeObject(Firma);
                    err = api.Post(ECRContext.UriApi, "SaveFirmaNoua", err);
                    // As elsewhere, a reply starting with eroare, in any letter case, is thrown;
                    // otherwise the reply is parsed as the new Id.
                    if (err.Length >= 6 && string.Compare(err.Substring(0, 6), "eroare", true) == 0)
                        throw new Exception(err);
                    Firma.Id = Convert.ToInt32(err);
                }
                else
                {
                    api.AddParameter("token", ECRContext.token);
                    // pdelete is true only for btSterge and is sent as a parameter with the same
                    // UpdateDateFirma call.
                    pdelete = (sender == btSterge);
                    api.AddParameter("pdelete", pdelete.ToString() );
                    err = JsonConvert.SerializeObject(Firma);
                    err = api.Post(ECRContext.UriApi, "UpdateDateFirma", err);
                    if (err.Length >= 6 && string.Compare(err.Substring(0, 6), "eroare", true) == 0)
                        throw new Exception(err);
                }

                // Saved fires only on success, with isNewFirma and pdelete; a new firm never
                // reports a deletion.
                if (Saved != null) Saved(isNewFirma, pdelete);

                Mouse.OverrideCursor = null;
            }
            catch (Exception e1)
            {                
                Mouse.OverrideCursor = null;
                MessageBox.Show(e1.Message);
            }
        }

        /// <summary>
        /// The click has already toggled the box; for a non-admin it is flipped back, so the state
        /// never changes. Admin is the Admin flag of the first UserInfo with IdFirma 1; no list or
        /// no such entry means not admin.
        /// </summary>
        private void chkEnEdit_Click(object sender, RoutedEventArgs e)
        {
            bool admin = false;
            if (LoginWin.UserInfoList != null)
            {
                foreach (UserInfo ui in LoginWin.UserInfoList)
                    if (ui.IdFirma == 1)
                    {
                        admin = ui.Admin;
                        break;
                    }
            }

            if (!admin )
                chkEnEdit.IsChecked = !chkEnEdit.IsChecked;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {

        }

        private void chkEnEdit_Unchecked(object sender, RoutedEventArgs e)
        {
        }
    }
}
