/*
 * Binding converters: one shows a null day limit as "Nelimitate" and turns that word back into
 * null, the other labels an int with "luc: " for display only.
 */
using System;

namespace ECRData {
	public class CalZiTrasConverter:System.Windows.Data.IValueConverter {
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			if(value == null) return "Nelimitate";
			return value.ToString();
		}

		/// <summary>
		/// Text other than "Nelimitate" or a number falls back to 1: "2" gives 2, "abc" gives 1.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			if(value == null) return null; // pt "Nelimitate"
			var s = (string)value;
			if(string.Compare(s, "Nelimitate", true) == 0) return null;
			int i;
			if(int.TryParse(s, out i)) return i;
			return 1;
		}
	}

	public class ZileLucratoareText:System.Windows.Data.IValueConverter {
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			if(value == null) return null;
			// Expects a boxed int; ConvertBack throws, so this converter only works one way.
			var i = (int)value;
			return "luc: " + i;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			throw new NotSupportedException();
		}
	}
}
