/*
 * Row-level WPF validation for a CasaMarcat edited in a grid: the row is taken from the
 * BindingGroup, and only a row that is being edited is checked. It rejects an empty Serie or one
 * that another register in Context already uses, then saves the row and returns any save
 * exception's message as the error.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Controls;
using System.Globalization;
using System.Windows.Data;

using ECRData;

namespace ECRNetManager
{
    public class CasaMarcatValidation : ValidationRule
    {
        public ECRContextWrapper Context { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            CasaMarcat cm = (CasaMarcat)((BindingGroup)value).Items[0];
            if (!cm.IsEditing)
                return ValidationResult.ValidResult;
            if (string.IsNullOrWhiteSpace(cm.Serie))
                return new ValidationResult(false, "Serie lipsa");
            // Without a context both the duplicate check and the save are skipped, so only the
            // empty-Serie rule applies.
            if (Context != null && Context.ECRContext != null)
            {
                CasaMarcat colid = Context.ECRContext.ToateCasele.FirstOrDefault(x => x != cm && General.StringCompare(x.Serie, cm.Serie, true));
                if (colid != null)
                {
                    return new ValidationResult(false, "Exista deja o casa cu seria " + cm.Serie);
                }
                try
                {
                    Context.ECRContext.SaveCasaMarcat(cm, false);
                }
                catch (Exception x)
                {
                    return new ValidationResult(false, x.Message);
                }
            }

            return ValidationResult.ValidResult;
        }
    }
}
