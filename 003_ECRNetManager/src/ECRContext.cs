/*
 * Validates a Sofer row when the grid commits it. The ECRContext is wrapped in a dependency
 * property so the rule can reach the full Soferi list. The rule checks required names, length and
 * uniqueness, and only then marks the object updated and the file changed. Each check returns on
 * its first failure, except the two missing-name messages, which are joined.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using ECRData;
using System.Windows.Data;

namespace ECRNetManager
{
    public class ECRContextWrapper : DependencyObject
    {
        public static readonly DependencyProperty ECRContextProperty = DependencyProperty.Register("ECRContext", typeof(ECRContext), typeof(ECRContextWrapper), new FrameworkPropertyMetadata(null));
        public ECRContext ECRContext
        {
            get { return (ECRContext)GetValue(ECRContextProperty); }
            set { SetValue(ECRContextProperty, value); }
        }
    }

    public class SoferiValidation : ValidationRule
    {
        public ECRContextWrapper ECRContextW { get; set; }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            // Only an exact BindingGroup is accepted; a missing wrapper, a null value or any other
            // type fails with a program error.
            if ((ECRContextW == null) || (value == null) || (value.GetType() != typeof(BindingGroup)))
                return new ValidationResult(false, "Eroare program");

            Sofer sof = (Sofer) (value as BindingGroup).Items[0];

            string err = null;
            if (!sof.IsEditing)
                return ValidationResult.ValidResult;

            if (string.IsNullOrWhiteSpace(sof.Nume)) err = "Lipseste numele";
            if (string.IsNullOrWhiteSpace(sof.Prenume))
            {
                if (err == null) err = ""; else err += "\n";
                err += "Lipseste prenumele";
            }
            if (err != null)
                return new ValidationResult(false, err);

            // Names are trimmed before the length and uniqueness checks, so padding never counts.
            // For example, 3 + 1 + 28 characters gives 32 and passes, while 29 would fail.
            sof.Nume = sof.Nume.Trim();
            sof.Prenume = sof.Prenume.Trim();

            if ((sof.Nume +" "+sof.Prenume).Length > 32)
            {
                return new ValidationResult(false, "Nume + ' ' + Prenume depaseste 32 de caractere");
            }

            //testez unicitatea
            List<Sofer> li = ECRContextW.ECRContext.Soferi.Where(x => ((x != sof) && (string.Compare(x.Nume, sof.Nume, true) == 0) && (string.Compare(x.Prenume, sof.Prenume, true)==0))).ToList();
            // The query above compares other entries case-insensitively on both names and skips
            // the edited object by reference, so it never conflicts with itself.
            if( li.Count > 0 )
                return new ValidationResult(false, "Exista deja o persoana cu acest nume si prenume" );

            // Pin duplicates are checked only after the name pair passes, and the edited object is
            // again excluded by reference.
            li = ECRContextW.ECRContext.Soferi.Where(x => ((x != sof) && (x.Pin == sof.Pin))).ToList();
            if (li.Count > 0)
                return new ValidationResult(false, "Exista deja o persoana cu acest Cod Pin");

            // Only an edit that passed every check reaches here; a saved object becomes updated,
            // while added or other states stay as they are.
            if (sof.State == ObjectState.saved)
                sof.State = ObjectState.updated;
            TraseuWin.SetFileChanged();
            return ValidationResult.ValidResult;
        }
    }
}
