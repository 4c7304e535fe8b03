/*
 * Holds one object of any type in the Data dependency property of a Freezable, with null as the
 * default. CreateInstanceCore supplies the new empty instance that Freezable cloning needs.
 */
using System.Windows;

namespace ECRData
{
    public class BindingContextProxy : System.Windows.Freezable
    {
        protected override System.Windows.Freezable CreateInstanceCore()
        {
            return new BindingContextProxy();
        }

        public object Data
        {
            get { return GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        public static readonly System.Windows.DependencyProperty DataProperty = System.Windows.DependencyProperty.Register(
        "Data", typeof(object), typeof(BindingContextProxy), new System.Windows.PropertyMetadata(null));
    }
}
