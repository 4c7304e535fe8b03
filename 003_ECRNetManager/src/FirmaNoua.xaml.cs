/*
 * Opens the shared ucFirma editor as a window for entering a new company: it gives the editor a
 * fresh Firma with Id 0 already marked as changing, hides the edit toggle and delete button, and
 * closes once the editor raises Saved.
 */
using System.Windows;
using System.Windows.Controls;
using ECRData;


namespace ECRNetManager
{
    /// <summary>
    /// Interaction logic for FirmaNoua.xaml
    /// </summary>
    public partial class FirmaNoua : Window
    {
        Firma firma;

        public FirmaNoua()
        {
            InitializeComponent();
            ucFirma.chkEnEdit.Visibility = Visibility.Collapsed;
            ucFirma.btSterge.Visibility = Visibility.Collapsed;

            this.Loaded += new RoutedEventHandler(FirmaNoua_Loaded);

            ucFirma.Saved += new ucFirma.SavedHandler(UcFirma_Saved);

            firma = new Firma();
            firma.Id = 0;
            firma.Changing = true;

            ucFirma.Firma = firma;
            ucFirma.chkEnEdit.IsChecked = true;
            ucFirma.HideSterge();
        }

        /// <summary>
        /// Closes on any save and ignores both flags; the caller reads the entered record through
        /// the Firma property.
        /// </summary>
        void UcFirma_Saved(bool firmanoua, bool firmadel)
        {
            Close();
        }

        void FirmaNoua_Loaded(object sender, RoutedEventArgs e)
        {
            General.HideMinimizeAndMaximizeButtons(this, true, true);
        }

        public Firma Firma
        {
            get { return firma; }
        }

        public ECRContext ECRContext
        {
            get { return (ECRContext)this.DataContext; }
            set { this.DataContext = value; }
        }
    }

}
