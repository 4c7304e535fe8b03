/*
 * Exposes a ucConfigAltele control as a bindable dependency property, so a row-level validation
 * rule declared in XAML can reach it and use it to store discount edits when a grid row commits.
 * The rule passes any value that is not a BindingGroup and any row not being edited. Otherwise it
 * turns the save's error text into a failed result.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using ECRData;
using System.Windows.Data;
using System.Globalization;

namespace ECRNetManager
{
    public class ConfigAlteWrapper : DependencyObject
    {
        public static readonly DependencyProperty ConfigAlteControlProperty = DependencyProperty.Register("ConfigAlteControl", typeof(ucConfigAltele), typeof(ConfigAlteWrapper), new FrameworkPropertyMetadata(null));

        public ucConfigAltele ConfigAlteControl
        {
            get { return (ucConfigAltele)GetValue(ConfigAlteControlProperty); }
            set { SetValue(ConfigAlteControlProperty, value); }
        }

    }

   

    public class DiscountValidation : ValidationRule
    {
        public ConfigAlteWrapper Wrapper { get; set; }
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            try
            {
                BindingGroup bg = value as BindingGroup;
                if (bg == null) return ValidationResult.ValidResult;

                ucConfigAltele.Discount dis = (value as BindingGroup).Items[0] as ucConfigAltele.Discount;
                if (!dis.IsEditing)
                    return ValidationResult.ValidResult;

                if (dis.State == ObjectState.saved)
                    dis.State = ObjectState.updated;

                // A saved row is first flagged updated. An empty or whitespace reply from
                // UpdateDiscounts means success. Any exception is shown in a message box and the
                // row still passes.
                string rez = Wrapper.ConfigAlteControl.UpdateDiscounts();
                if (string.IsNullOrWhiteSpace(rez)) 
                    return ValidationResult.ValidResult;
                return new ValidationResult(false, rez);                
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                return ValidationResult.ValidResult;
            }

        }
    }
}
