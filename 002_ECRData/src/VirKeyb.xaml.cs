/*
 * A WPF on-screen keyboard control that passes the text of each clicked button to KeyClick
 * subscribers. It shows or collapses its OK area through the bindable OKVisible property, whose
 * change callback sets gridOK's Visibility.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace ECRData
{
    public partial class VirKeyb : UserControl
    {
        /// <summary>
        /// OKVisible defaults to false, and WPF calls OnOkVisChanged only when the value actually
        /// changes, so gridOK is updated only after a real change.
        /// </summary>
        public static readonly DependencyProperty OKVisibleProperty = DependencyProperty.Register("OKVisible", typeof(bool),
            typeof(VirKeyb), new PropertyMetadata(false, OnOkVisChanged));

        public VirKeyb() : base()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The key text is the button's Content, and content that is not a string yields null.
            string k = (sender as Button).Content as string;
            if (KeyClick != null)
                KeyClick(k);
        }

        private void OkVisibleChanged(bool val)
        {
            if(val)
            {
                gridOK.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                gridOK.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        private static void OnOkVisChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            VirKeyb myc = d as VirKeyb;
            myc.OkVisibleChanged( (bool)e.NewValue);
        }

        public bool OKVisible
        {
            get { return (bool)GetValue(OKVisibleProperty); }
            set { SetValue(OKVisibleProperty, value); }
        }

        public delegate void KeyClickHandler(string k);
        public event KeyClickHandler KeyClick;
    }
}
