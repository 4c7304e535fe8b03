/*
 * WPF helpers for editing a route (Traseu) with its localities and trips. Validation rules sit
 * outside the visual tree and cannot bind, so they hold a TraseuWrapper whose dependency
 * properties supply the current Traseu and its window. Through the wrapper they reach the route's
 * ECRContext to check name uniqueness. Some rules also act during validation: LocalitateValidation
 * saves the locality, and CursaValidation marks the file changed and enables saving. The
 * coordinate rules accept either a comma or a dot as the decimal separator.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ECRData;
namespace ECRNetManager
{

    /// <summary>
    /// A Freezable whose Data property can carry a bound value into places that are not in the
    /// element tree, such as resources.
    /// </summary>
    public class BindingContextProxy: Freezable
    {
        public Object Data
        {
            get { return (Object)GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        /// <summary>
        /// Freezable needs this override to clone; the new instance starts with Data null.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new BindingContextProxy();
        }

        // Using a DependencyProperty as the backing store for Data.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty DataProperty =
           DependencyProperty.Register("Data", typeof(Object), typeof(BindingContextProxy), new PropertyMetadata(null));
    }

    /// <summary>
    /// Deriving from DependencyObject lets Traseul and TraseuWindow be binding targets, so the
    /// rules that hold this object see the window's current values.
    /// </summary>
    public class TraseuWrapper: DependencyObject    {
        public Traseu Traseul
        {
            get { return (Traseu)GetValue(TraseulProperty); }
            set { SetValue(TraseulProperty, value); }
        }

        public static readonly DependencyProperty TraseulProperty =
            DependencyProperty.Register("Traseul", typeof(Traseu), typeof(TraseuWrapper), new FrameworkPropertyMetadata((Traseu)null));

        public Window TraseuWindow
        {
            // The getter casts to TraseuWin, so only a TraseuWin or null can be read back without
            // an InvalidCastException.
            get { return (TraseuWin)GetValue(TraseuWindowProperty); }
            set { SetValue(TraseuWindowProperty, value); }
        }

        public static readonly DependencyProperty TraseuWindowProperty =
            DependencyProperty.Register("TraseuWindow", typeof(Window), typeof(TraseuWrapper), new FrameworkPropertyMetadata((Window)null));
    }

    public class TraseuValidation : ValidationRule   {
        public TraseuWrapper TWrapper { get; set; }
        /// <summary>
        /// Checks a route name in order: the wrapper must reference a route, the text must be
        /// non-empty, and it may contain only letters, digits, spaces and hyphens. It must also not
        /// match another route in the same context.
        /// </summary>
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            string errorText = "Denumirea nu poate sa fie lipsa";
            if (TWrapper.Traseul == null)
                return new ValidationResult(false, "Nu se poate referentia traseul");
            string text = (value as string);
            if (!string.IsNullOrEmpty(text))
            {
                int i;
                // The loop stops at the first disallowed character; for "Linia_5" it breaks at '_'
                // (i = 5), so i < Length and the name is rejected, while "Linia 5-A" runs to the
                // end.
                for (i = 0; i < text.Length; i++)
                {
                    if ((!char.IsLetterOrDigit(text[i])) && (text[i] != ' ') && (text[i] != '-'))
                    {
                        break;
                    }
                }

                if (i < text.Length)
                    return new ValidationResult(false, "Denumirea trebuie sa contina doar litere si cifre");
                // Finding the edited route itself is not a conflict; only a different Traseu with
                // an equal name fails.
                Traseu trs = TWrapper.Traseul.ECRContext.Trasee.Where(x => x.DenumireEquals(text)).FirstOrDefault();
                if (trs != null && trs != TWrapper.Traseul)
                    return new ValidationResult(false, "Exista un alt traseu cu aceasta denumire");
                // Runs only on a valid name; for a window with a company id it calls
                // setFileChanged(false) on that window.
                if (TWrapper.TraseuWindow!=null)
                {
                    TraseuWin twin = TWrapper.TraseuWindow as TraseuWin;
                    if (twin != null && twin.IdFirma.HasValue)
                        twin.setFileChanged(false);
                }
                return ValidationResult.ValidResult;
            }
            else
            {
                return new ValidationResult(false, errorText);
            }
        }
    }

    public class LocalitateValidation : ValidationRule
    {
        public TraseuWrapper TWrapper { get; set; }
        /// <summary>
        /// Handles two cases: a plain string for a single cell, or a BindingGroup for a whole row,
        /// whose first item is the Localitate.
        /// </summary>
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            BindingGroup b = value as BindingGroup;
            string errorText = "Denumirea nu poate lipsi";
                if (b == null)
                {
                string text = value as string;
            
                // Whitespace-only names fail here, unlike the route rule, which only rejects null
                // or empty.
                if (string.IsNullOrWhiteSpace(text))
                        return new ValidationResult(false, errorText);
                    else
                    {
                        int i;
                        for (i = 0; i < text.Length; i++)
                        {
                            // Hyphens are not allowed here, although route names accept them.
                            if ((!char.IsLetterOrDigit(text[i])) && (text[i] != ' '))
                            {
                                break;
                            }
                        }

                        if (i < text.Length)
                            return new ValidationResult(false, "Denumirea trebuie sa contina doar litere si cifre");
                        else
                            return ValidationResult.ValidResult;
                    }
                }
            Localitate loc = (value as BindingGroup).Items[0] as Localitate;
            if (loc == null)
                return ValidationResult.ValidResult;
            // A row that is not being edited passes without the duplicate check or the save.
            if (!loc.IsEditing)
                return ValidationResult.ValidResult;
            if ((loc == null) || string.IsNullOrEmpty(loc.Denumire))
                return new ValidationResult(false, errorText);
            var objcol = TWrapper.Traseul.ECRContext.Localitati;
            if (objcol == null)
                return ValidationResult.ValidResult;
            // Duplicates are matched ignoring spaces and case, so "Sat Nou" conflicts with
            // "satnou"; entries with empty names are skipped.
            var alike = objcol.Where(l => !String.IsNullOrEmpty(l.Denumire) && String.Compare(l.Denumire.Replace(" ", ""), loc.Denumire.Replace(" ", ""), true)==0);
            foreach (Localitate l in alike.ToList()) {
                if (l != loc)
                    return new ValidationResult(false, "Exista deja aceasta localitate.");
            }
            // The locality gets the route's context before saving, so the save works against the
            // same context as the duplicate check.
            loc.ECRContext = TWrapper.Traseul.ECRContext;
            TraseuWin twin=TWrapper.TraseuWindow as TraseuWin;
            if (twin == null)
                return new ValidationResult(false, "Eroare referinta UI");
            try
            {
                // With a company id, the locality is saved at once; any exception's message
                // becomes the validation error and the row stays invalid.
                if (twin.IdFirma.HasValue)
                   TWrapper.Traseul.ECRContext.SaveLocalitate(loc, twin.IdFirma.Value, false, true);
            }
            catch (Exception ex)
            {
                return new ValidationResult(false, ex.Message);
            }
            // Without a company id nothing is saved here; the static SetFileChanged records the
            // change instead.
            if (!twin.IdFirma.HasValue)
                TraseuWin.SetFileChanged();
            return ValidationResult.ValidResult;
        }
    }

    public class LatitudeValidation: ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            // A blank coordinate is accepted, so the field is optional.
            if (String.IsNullOrWhiteSpace((string)value)) return ValidationResult.ValidResult;
            string text = (string)value;
            // The comma is turned into a dot and the text is parsed invariantly, so "45,75" gives
            // 45.75 and is valid, while "91" is out of range.
            text = text.Replace(",", ".");
            double l;
            if (double.TryParse(text,
                                System.Globalization.NumberStyles.Number,
                                System.Globalization.NumberFormatInfo.InvariantInfo,
                                out l))
            {
                if ((l < -90.0) || (l > 90.0)) return new ValidationResult(false, "Valoare invalida");
                return ValidationResult.ValidResult;
            }
            else return new ValidationResult(false, "Valoare invalida");
        }
    }

    public class LongitudeValidation : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            if (String.IsNullOrWhiteSpace((string)value)) return ValidationResult.ValidResult;
                string text = (string)value;
            text = text.Replace(",", ".");
            double l;
            if (double.TryParse(text,
                                System.Globalization.NumberStyles.Number,
                                System.Globalization.NumberFormatInfo.InvariantInfo,
                                out l))
            {
                // Same parsing as latitude, with a range of -180 to 180; "-181" fails.
                if ((l < -180.0) || (l > 180.0)) return new ValidationResult(false, "Valoare invalida");
                return ValidationResult.ValidResult;
            }
            else return new ValidationResult(false, "Valoare invalida");
        }
    }

    public class PretValidation : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            // Unboxes the value as a decimal; 0 passes and -0.01 fails.
            decimal pret = (decimal)value;
            if (pret < 0.0m) return new ValidationResult(false, "Pret invalid (trebuie sa fie mai mare sau egal cu 0)");
            return ValidationResult.ValidResult;
        }
    }

    public class CursaValidation : ValidationRule
    {
        public TraseuWrapper TWrapper { get; set; }
        /// <summary>
        /// Never rejects a row. It marks the file changed, lets the route reset its trips' default
        /// day, and enables the Save button when the window has a company id.
        /// </summary>
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            BindingGroup b = value as BindingGroup;
            CursaTraseu c = (value as BindingGroup).Items[0] as CursaTraseu;
            TraseuWin.SetFileChanged();
            if (TWrapper != null && TWrapper.Traseul != null)
            {
                TWrapper.Traseul.CursaTraseuDefaultZi();
            }
            TraseuWin twin = TWrapper.TraseuWindow as TraseuWin;
            if (twin != null && twin.IdFirma.HasValue)
            {
                twin.btSave.IsEnabled = true;
            }

            return ValidationResult.ValidResult;
        }
    }
}
