/*
 * Provides a sales filter panel. BeforeShow fills the combo boxes from the ECRContext held in
 * DataContext and reselects the last accepted choices. The OK button copies the controls' values
 * into the public properties and raises OKClick, and SqlFilter turns those properties into a
 * semicolon-separated key=value string. Pending edits live in the controls and accepted values in
 * the properties, so the clear buttons and Cancel change nothing a caller reads. The converters
 * and validation rule below handle nullable integers, typed hours and empty values.
 */
namespace ECRData {
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Controls;

    public partial class ucVanzariFiltru : UserControl {
        public ucVanzariFiltru() {
            InitializeComponent();
        }

        /// <summary>
        /// Yields null when DataContext is not an ECRContext; BeforeShow and btOK_Click dereference
        /// it, so DataContext must be set before either runs.
        /// </summary>
        private ECRContext ECRContext {
            get {
                if (DataContext == null) return null;
                else return DataContext as ECRContext;
            }
        }

        /// <summary>
        /// Built only from the accepted properties, trimming strings and skipping blank or null
        /// ones. For example SerieCasa " AB " and IdSofer 5 give "SerieCasa=AB;IdSofer=5".
        /// Categorie and IdTraseuRetur are not written, and IdTraseu goes out under the key IdTras.
        /// </summary>
        public string SqlFilter {
            get {
                string result = "";
                if (!string.IsNullOrWhiteSpace(SerieCasa))
                    result += "SerieCasa=" + SerieCasa.Trim();
                if (!string.IsNullOrWhiteSpace(NrAuto)) {
                    // The separator is added only when an entry already exists, so the string
                    // never starts or ends with ';'.
                    if (result.Length > 0) result += ";";
                    result += "NrAuto=" + NrAuto.Trim();
                }
                if (IdSofer.HasValue) {
                    if (result.Length > 0) result += ";";
                    result += "IdSofer=" + IdSofer;
                }
                if (NrZ.HasValue) {
                    if (result.Length > 0) result += ";";
                    result += "NrZ=" + NrZ;
                }
                if (IdTraseu.HasValue) {
                    if (result.Length > 0) result += ";";
                    result += "IdTras=" + IdTraseu;
                }
                if (!string.IsNullOrWhiteSpace(OraPlecCursa)) {
                    if (result.Length > 0) result += ";";
                    result += "OraPlecCursa=" + OraPlecCursa.Trim();
                }
                if (!string.IsNullOrWhiteSpace(Discount)) {
                    if (result.Length > 0) result += ";";
                    result += "Discount=" + Discount.Trim();
                }
                return result;
            }
        }

        /// <summary>
        /// True as soon as any filter value is set. Unlike SqlFilter, it also counts Categorie, and
        /// it counts OraPlecCursa whenever it is non-null.
        /// </summary>
        private bool areFiltru {
            get {
                if (!string.IsNullOrWhiteSpace(SerieCasa)) return true;
                else if (!string.IsNullOrWhiteSpace(NrAuto)) return true;
                else if (IdSofer.HasValue) return true;
                else if (NrZ.HasValue) return true;
                else if (IdTraseu.HasValue) return true;
                else if (OraPlecCursa != null) return true;
                else if (!string.IsNullOrWhiteSpace(Discount)) return true;
                else if (!string.IsNullOrWhiteSpace(Categorie)) return true;
                else return false;
            }
        }

        #region events
        private void btOK_Click(object sender, RoutedEventArgs e) {
            // If the Z number box holds a validation error, the method stops here: no property is
            // updated and OKClick is not raised.
            ReadOnlyObservableCollection<ValidationError> errs = Validation.GetErrors(txtNrZ);
            if (errs.Count > 0) return;

            SerieCasa = (string)cmbCasa.SelectedValue;
            NrAuto = (string)cmbNrAuto.SelectedValue;
            IdSofer = (int?)cmbSofer.SelectedValue;
            // NrZ is read from the NrRapZ dependency property, which BeforeShow and btDelNrZ_Click
            // set, not from the text of txtNrZ.
            NrZ = (int?)GetValue(NrRapZProperty);
            IdTraseu = (int?)cmbTraseu.SelectedValue;
            // Reset first so that clearing the route leaves no stale return route. The lookup
            // takes the first route whose IdTur equals the chosen Id; choosing route 7 picks the
            // first route with IdTur 7.
            IdTraseuRetur = null;
            if (IdTraseu.HasValue) {
                foreach (Traseu t in ECRContext.Trasee) {
                    if (t.IdTur.HasValue && t.IdTur.Value == IdTraseu.Value) {
                        IdTraseuRetur = t.Id;
                        break;
                    }
                }
            }
            OraPlecCursa = (string)GetValue(OraCursaProperty); 
            // The discount comes from the editable text, so a typed name not in the list is
            // accepted; blank text becomes null.
            if (!string.IsNullOrWhiteSpace(cmbDisc.Text)) Discount = cmbDisc.Text;
            else Discount = null;
            Categorie = (string)cmbCateg.SelectedValue;
            // AreFiltru is published after every property is updated and before OKClick, so
            // handlers see a consistent state.
            bool b = areFiltru; SetValue(AreFiltruProperty, b);
            if (OKClick != null) OKClick();
        }

        /// <summary>
        /// Stays false until the first successful OK.
        /// </summary>
        public static readonly DependencyProperty AreFiltruProperty = 
            DependencyProperty.Register("AreFiltru", typeof(bool), typeof(ucVanzariFiltru), new FrameworkPropertyMetadata(false));
        public static readonly DependencyProperty NrRapZProperty = 
            DependencyProperty.Register("NrRapZ", typeof(int?), typeof(ucVanzariFiltru), new FrameworkPropertyMetadata(null));
        public static readonly DependencyProperty OraCursaProperty =
            DependencyProperty.Register("OraCursa", typeof(string), typeof(ucVanzariFiltru), new FrameworkPropertyMetadata(null));
            
        /// <summary>
        /// A field rather than a property; it carries the accepted Z number from one OK to the next
        /// BeforeShow.
        /// </summary>
        public int? NrZ;
           
        /// <summary>
        /// Only raises the event; nothing is copied, so the next BeforeShow restores the last
        /// accepted values.
        /// </summary>
        private void btCancel_Click(object sender, RoutedEventArgs e) {
            if (CancelClick != null) CancelClick();
        }

        public delegate void ButtonClickHandler();
        public event ButtonClickHandler OKClick;
        public event ButtonClickHandler CancelClick;
        #endregion events

        #region Properties
        public string SerieCasa { get; set; }
        public string NrAuto { get; set; }
        public int? IdSofer { get; set; }
        public string OraPlecCursa { get; set; }
        public int? IdTraseu { get; set; }
        public int? IdTraseuRetur { get; set; }
        public string Discount { get; set; }
        public string Categorie { get; set; }
        #endregion Properties

        /// <summary>
        /// Call before each display. It rebuilds every list from ECRContext and then selects the
        /// stored values, so DataContext must already hold an ECRContext.
        /// </summary>
        public void BeforeShow() {
            System.Windows.Data.CollectionViewSource xc = FindResource("case") as System.Windows.Data.CollectionViewSource;
            // The first call assigns the source; later calls only refresh the view, so the same
            // collection is reused and its changes show up.
            if (xc.Source == null) xc.Source = ECRContext.CaseMarcat;
            else xc.View.Refresh();
            cmbCasa.SelectedValue = SerieCasa;

            xc = FindResource("autovehicole") as System.Windows.Data.CollectionViewSource;
            // Rebuilt on every call with only the cash registers that have a vehicle number,
            // sorted by culture-sensitive comparison.
            List<CasaMarcat> autovh = ECRContext.CaseMarcat.Where(x => !string.IsNullOrWhiteSpace(x.NrAuto)).ToList();
            autovh.Sort(delegate(CasaMarcat a, CasaMarcat b)
            {
                return string.Compare(a.NrAuto, b.NrAuto);
            });
            xc.Source = autovh;
            cmbNrAuto.SelectedValue = NrAuto;

            xc = FindResource("soferi") as System.Windows.Data.CollectionViewSource;
            List<User> zl = new List<User>();
            // The driver list holds users flagged either Casier or Sofer.
            foreach (User s in ECRContext.Users) {
                if (s.Casier || s.Sofer) zl.Add(s);
            }
            xc.Source = zl;
            cmbSofer.SelectedValue = IdSofer;

            // Clears an error left on the Z box by a previous showing, which would otherwise make
            // btOK_Click return early. The text is then reloaded before the stored NrZ is written
            // back.
            Validation.ClearInvalid(txtNrZ.GetBindingExpression(TextBox.TextProperty));
            txtNrZ.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
            SetValue(NrRapZProperty, NrZ);

            List<Traseu> traseus = new List<Traseu>();
            foreach (Traseu t in ECRContext.Trasee) {
                // Only outbound routes are offered, sorted case-insensitively by name; the
                // matching return route is resolved on OK.
                if (!t.Retur) traseus.Add(t);
            }
            traseus.Sort(delegate(Traseu a, Traseu b)
            {
                return string.Compare(a.Denumire, b.Denumire, true);
            });
            cmbTraseu.ItemsSource = traseus;
            cmbTraseu.SelectedValue = IdTraseu;

            SetValue(OraCursaProperty, OraPlecCursa);

            // The list is "<oricare>" first, then the discount names, then "Student" last.
            List<string> ld = new List<string>();
            ld.Add("<oricare>");
            foreach (Discount d in ECRContext.Discounts) {
                ld.Add(d.Denumire);
            }
            ld.Add("Student");
            cmbDisc.ItemsSource = ld;
            if (!string.IsNullOrWhiteSpace(Discount)) cmbDisc.SelectedValue = Discount;
            else cmbDisc.SelectedValue = null;
            // Text is set after the selection so that a typed discount not in the list reappears.
            cmbDisc.Text = Discount;

            cmbCateg.ItemsSource = Bilet.ListaCateg;
            if (!string.IsNullOrWhiteSpace(Categorie)) cmbCateg.SelectedValue = Categorie;
            else cmbCateg.SelectedValue = null;
        }

        /// <summary>
        /// Each clear button resets only its control; the property changes only when OK is pressed.
        /// </summary>
        private void btDelCasa_Click(object sender, RoutedEventArgs e) {
            cmbCasa.SelectedValue = null;
        }

        private void btDelNrAuto_Click(object sender, RoutedEventArgs e) {
            cmbNrAuto.SelectedValue = null;
        }

        private void btDelSofer_Click(object sender, RoutedEventArgs e) {
            cmbSofer.SelectedValue = null;
        }

        private void btDelNrZ_Click(object sender, RoutedEventArgs e) {
            SetValue(NrRapZProperty, null);
        }

        private void btDelTraseu_Click(object sender, RoutedEventArgs e) {
            cmbTraseu.SelectedValue = null;
        }

        private void btDelOraCursa_Click(object sender, RoutedEventArgs e) {
            SetValue(OraCursaProperty, null);
        }

        private void btDelDisc_Click(object sender, RoutedEventArgs e) {
            cmbDisc.Text = null;
        }

        private void btDelCateg_Click(object sender, RoutedEventArgs e) {
            cmbCateg.SelectedValue = null;
        }

        private void cmbDisc_LostFocus(object sender, RoutedEventArgs e) {
        }
    }

    /// <summary>
    /// Null or an empty string gives Hidden. Any other value, including a whitespace string or 0,
    /// gives Visible. Conversion is one-way, since ConvertBack throws.
    /// </summary>
    public class NotNullVisible : System.Windows.Data.IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            if (value == null) return Visibility.Hidden;
            else if (value.GetType() == typeof(string) && string.IsNullOrEmpty((string)value)) return Visibility.Hidden;
            else return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotImplementedException();
        }
    }

    public class NullableInt : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            if (value == null) return "";
            else return value.ToString();
        }

        /// <summary>
        /// Blank text becomes null. Text that does not parse becomes 0, because TryParse sets its
        /// output to 0 on failure; for example "12a" gives 0.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            if (string.IsNullOrWhiteSpace((string)value)) return null;
            else {
                int x = 0;
                Int32.TryParse((string)value, out x);
                return x;
            }
        }
    }

    public class NrRapZValidation : System.Windows.Controls.ValidationRule {
        /// <summary>
        /// Null passes. Anything else must parse to a positive integer: "5" is valid, while "0",
        /// "-3", "abc" and "" are invalid.
        /// </summary>
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo) {
            if (value != null) {
                string s = (string)value;
                int x = 0;
                Int32.TryParse(s, out x);
                if (!(x > 0)) return new ValidationResult(false, "Valoare invalida");
            }
            return ValidationResult.ValidResult;
        }
    }

    public class OraCursaConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            return value;
        }

        /// <summary>
        /// Normalizes typed hours. Digits are kept; a non-digit right after a digit becomes ':' and
        /// any other non-digit a space. For example "8.5" gives "08:05" and "9 - 30" gives "09:30".
        /// Text without digits gives null.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            if (value == null) return null;
            else {
                String s = (string)value;
                s = s.Trim();

                String sOut = "";
                for (int i = 0; i < s.Length; i++) {
                    if (Char.IsDigit(s[i])) sOut += s[i].ToString();             //cifrele raman
                    else if (i == 0) sOut += " ";                                 //primul caracter nu e cifra -> il transf in spatiu
                    else if (Char.IsDigit(s[i - 1])) sOut += ":";                 //caracterul non cifra transf in ':' daca cel anterior era cifra
                    else sOut += " ";                         //caracterul anterior nu era cifra -> il transf in spatiu
                }
                // Dropping the spaces leaves only digits and colons, so leading separators and
                // repeated separators collapse; "8..5" becomes "8:5".
                s = sOut.Replace(" ", "");
                if (s.Length > 0) {
                    String[] ss = s.Split(new Char[] { ':' });
                    s = "";
                    Int32 t;
                    for (int i = 0; i < ss.Length; i++) {
                        if (Int32.TryParse(ss[i], out t)) {
                            // Pads single-digit parts, so "007" becomes "07". An empty part left
                            // by a trailing separator stays empty, so "8:" gives "08:".
                            if (t < 10) ss[i] = "0" + t.ToString();
                        }
                        if (s.Length > 0) s += ":";
                        s += ss[i];
                    }
                }
                else return null;

                return s;
            }

        }
    }
}
