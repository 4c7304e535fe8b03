/*
 * Settings window that restores its saved position on load and saves it on close. On load it runs
 * CheckCasa on its DatabaseMaster data context under a wait cursor. Closing is guarded: an enabled
 * save button on Config triggers a confirmation prompt.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ECRData
{
    /// <summary>
    /// Interaction logic for ConfigWin.xaml
    /// </summary>
    public partial class ConfigWin : Window
    {
        public ConfigWin()
        {
            InitializeComponent();
            Closing += ConfigWin_Closing;
        }

        void ConfigWin_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // An enabled save button stands for pending edits. Only Yes lets the close proceed,
            // after RestoreOriginal discards them; No and Cancel both keep the window open.
            if (Config.btSave.IsEnabled)
            {
                if (MessageBox.Show("Aveti date nesalvate.\n Continuati sa inchideti ?", "A T E N T I E", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    Config.RestoreOriginal();
                }
                else
                    e.Cancel = true;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            General.GetWindowPos(this);
            General.HideMinimizeAndMaximizeButtons(this, true, false);
            // The check runs only when the DataContext is a DatabaseMaster; otherwise loading
            // skips it.
            if ((DataContext as DatabaseMaster) is DatabaseMaster _ms)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                _ms.CheckCasa();
                Mouse.OverrideCursor = null;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            General.SaveWindowPos(this);
        }
    }
}
