/*
 * WPF user control for editing one Abonament taken from its DataContext: start and end dates, a
 * second period, a whole-month option and a day count typed in or entered on a keypad popup. Edits
 * reach the Abonament through bindings, and the ValidationRule classes at the end run on those
 * bindings, recompute dependent dates, call CheckDate and, when Error stays null, request a new
 * price. Pricing goes through CardAboWrapper to this control's SetPret, which walks the visual
 * tree up to the hosting AbonamentWin or AbonamentSofer. Apart from a missing wrapper or Abonament
 * in NrZileValidation, the rules report success and record problems in Abonament.Error instead.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using ECRData.Abonamente;

namespace ECRData {
	/// <summary>
	/// Interaction logic for ucAbonament.xaml
	/// </summary>
	public partial class ucAbonament : UserControl {
		public ucAbonament() {
			InitializeComponent();
			var lst1 = new List<string>();
			lst1.Add("1");
			lst1.Add("2");
			// The combo only offers the values 1 and 2 as strings.
			cmbNrCalZiTras.ItemsSource = lst1;
			this.Loaded += new RoutedEventHandler(UcAbonament_Loaded);
			this.Unloaded += new RoutedEventHandler(UcAbonament_Unloaded);
			this.DataContextChanged += new DependencyPropertyChangedEventHandler(UcAbonament_DataContextChanged);

			// Replaces the thread culture with a copy of the current one whose short date pattern
			// is day/month/year; this affects all date formatting on the UI thread, not only this
			// control.
			var myCI = System.Globalization.CultureInfo.CreateSpecificCulture(System.Globalization.CultureInfo.CurrentCulture.Name);
			myCI.DateTimeFormat.ShortDatePattern = "dd/MM/yyyy";
			System.Threading.Thread.CurrentThread.CurrentCulture = myCI;
		}

		void UcAbonament_Unloaded(object sender, RoutedEventArgs e) {
		}

		void UcAbonament_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
		}

		/// <summary>
		/// Null both when there is no DataContext and when it is not an Abonament.
		/// </summary>
		public ECRData.Abonamente.Abonament Abonament {
			get {
				if(DataContext == null) return null;
				return DataContext as ECRData.Abonamente.Abonament;
			}
		}

		void UcAbonament_Loaded(object sender, RoutedEventArgs e) {
		}
//==========================================
		private static void EnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			var uc = d as ucAbonament;
			if(uc == null) return;
		}

		/// <summary>
		/// Dependency property that defaults to true.
		/// </summary>
		public bool Enabled {
			get {
				return (bool) GetValue(EnabledProperty);
			}
			set {
				SetValue(EnabledProperty, value);
			}
		}

		// Using a DependencyProperty as the backing store for Enabled.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty EnabledProperty =
			DependencyProperty.Register("Enabled", typeof(bool), typeof(ucAbonament), new PropertyMetadata(true, EnabledChanged));

		/// <summary>
		/// Switches the DatePicker's visual state so its look follows IsEnabled.
		/// </summary>
		private void DeLa2_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e) {
			var dp = sender as DatePicker;
			if(dp.IsEnabled) VisualStateManager.GoToState(dp, "Normal", true);
			else VisualStateManager.GoToState(dp, "Disabled", true);
		}

		/// <summary>
		/// Turning the second period on clears the whole-month box; turning it off resets NrZile to
		/// the inclusive span of the single period.
		/// </summary>
		private void chkPer2_Click(object sender, RoutedEventArgs e) {
			if(Abonament == null) return;
			if(Abonament.Perioada2) {
				chkIntegral.IsChecked = false;
			} else {
				// Years before 2000 are treated as unset dates, such as a default DateTime, and
				// stop the recalculation.
				if(Abonament == null || Abonament.DeLa.Year < 2000 || Abonament.PanaLa.Year < 2000) return;
				// The span is inclusive: from the 1st to the 10th of a month gives 9 days of
				// difference plus one, so 10.
				Abonament.NrZile = (Abonament.PanaLa - Abonament.DeLa).Days + 1;
				Abonament.CheckDate(this);
			}
			if(Abonament.Error == null) SetPret();
		}

		private void cmbNrCalZiTras_SourceUpdated(object sender, System.Windows.Data.DataTransferEventArgs e) {
			if(Abonament != null && Abonament.Error == null) SetPret();
		}

		/// <summary>
		/// Whole-month mode ends the period the day before the same day next month, e.g. 15 January
		/// to 14 February, 31 days, and turns the second period off. Unchecking leaves the dates as
		/// they are, and the price is recomputed without checking Error.
		/// </summary>
		private void chkIntegral_Click(object sender, RoutedEventArgs e) {
			if(Abonament == null) return;
			if(Abonament.Integral) {
				if(Abonament == null || Abonament.DeLa.Year < 2000) return;
				Abonament.Perioada2 = false;
				Abonament.PanaLa = Abonament.DeLa.AddMonths(1).AddDays(-1);
				Abonament.NrZile = (Abonament.PanaLa - Abonament.DeLa).Days + 1;
				Abonament.CheckDate(this);
			}
			popvk.IsOpen = false;
			SetPret();
		}

		/// <summary>
		/// Prefers an AbonamentWin ancestor; otherwise tries an AbonamentSofer; with neither,
		/// nothing is priced.
		/// </summary>
		public void SetPret() {
			var awin = ParentAbonamentWin();
			if(awin != null)
				awin.SetPretAntares(null);
			else {
				var asof = ParentAbonamentSofer();
				if(asof != null)
					asof.PretAbonament();
			}
		}

		/// <summary>
		/// Climbs the visual parents and stops on an exact type match, so a subclass of
		/// AbonamentWin is not found; returns null when the control is not hosted in one.
		/// </summary>
		public AbonamentWin ParentAbonamentWin() {
			DependencyObject o = this;
			while(o != null) {
				if(o.GetType() == typeof(AbonamentWin)) break;
				o = VisualTreeHelper.GetParent(o);
			}
			if(o == null) return null;
			return o as AbonamentWin;
		}

		public AbonamentSofer ParentAbonamentSofer() {
			DependencyObject o = this;
			while(o != null) {
				if(o.GetType() == typeof(AbonamentSofer)) break;
				o = VisualTreeHelper.GetParent(o);
			}
			if(o == null) return null;
			return o as AbonamentSofer;
		}
//==========================================
		string txtNrZileStr;
		/// <summary>
		/// Enter pushes the text to the source only when it differs from the text saved at focus,
		/// so an unchanged count does not rerun the day-count rule and repricing; focus then moves
		/// to the start date.
		/// </summary>
		private void txtNrZile_KeyDown(object sender, KeyEventArgs e) {
			if (e.Key==Key.Return) {
				e.Handled = true;
				if (txtNrZileStr!=txtNrZile.Text) {
					var be = txtNrZile.GetBindingExpression(TextBox.TextProperty);
					be.UpdateSource();
				}
				dpStart.Focus();
			}
		}


		/// <summary>
		/// Saves the text for the Enter comparison; the keypad popup opens only when the control
		/// sits inside an AbonamentSofer.
		/// </summary>
		private void txtNrZile_GotFocus(object sender, RoutedEventArgs e) {
			txtNrZileStr = this.txtNrZile.Text;
			if(ParentAbonamentSofer() != null)
				popvk.IsOpen = true;
		}

		private void dpStart_CalendarClosed(object sender, RoutedEventArgs e) {
		}

		private void dpPanaLa_CalendarClosed(object sender, RoutedEventArgs e) {
		}

		private void txtNrZile_LostFocus(object sender, RoutedEventArgs e) {
		}
//==========================================
		string nrziletext;
		/// <summary>
		/// Keypad keys are matched case-insensitively: Cancel restores the text saved when the
		/// popup opened, OK commits the text through the binding, C clears it, and any other key's
		/// text is appended.
		/// </summary>
		private void vkey_KeyClick(string k) {
			if(string.Compare(k,"Cancel",true)==0) {
				popvk.IsOpen = false;
				txtNrZile.Text = nrziletext;
				dpStart.Focus();
			} else
			if(string.Compare(k,"OK",true)==0) {
				popvk.IsOpen = false;
				var be = txtNrZile.GetBindingExpression(TextBox.TextProperty);
				be.UpdateSource();
				dpStart.Focus();
			} else
			if(string.Compare(k,"C",true)==0) {
				this.txtNrZile.Text = "";
			} else this.txtNrZile.Text += k;
		}

		/// <summary>
		/// Remembers the text at popup opening so Cancel can restore it.
		/// </summary>
		private void popvk_Opened(object sender, EventArgs e) {
			nrziletext = this.txtNrZile.Text;
		}

		/// <summary>
		/// Shared by the plus and minus buttons: the sender picks the direction, and the explicit
		/// UpdateSource writes the new date to the bound source at once.
		/// </summary>
		private void btDeLaPlus_Click(object sender, RoutedEventArgs e) {
			if(!dpStart.SelectedDate.HasValue) return;
			var d = dpStart.SelectedDate.Value;
			if(sender==this.btDeLaPlus) d = d.AddDays(1);
			else d = d.AddDays(-1);
			dpStart.SelectedDate = d;
			dpStart.GetBindingExpression(DatePicker.SelectedDateProperty).UpdateSource();
		}

		/// <summary>
		/// Minus stops once the end date equals the start date: from the day after start it steps
		/// to start, and from start itself it does nothing.
		/// </summary>
		private void btPanaLaPlus_Click(object sender, RoutedEventArgs e) {
			if(!dpPanaLa.SelectedDate.HasValue) return;
			var d = dpPanaLa.SelectedDate.Value;
			if(sender==this.btPanaLaPlus) d = d.AddDays(1);
			else {
				if(dpStart.SelectedDate.HasValue && d<=dpStart.SelectedDate.Value) return;
				d = d.AddDays(-1);
			}
			dpPanaLa.SelectedDate = d;
			dpPanaLa.GetBindingExpression(DatePicker.SelectedDateProperty).UpdateSource();
		}

//======================== Clase ajutatoare ========================
		public class SaveCardArgs:EventArgs {
			public string SaveError {get; set;}
		}
	}

	/// <summary>
	/// Dependency object that lets the ValidationRule classes, which sit outside the element tree,
	/// reach the Abonament and the control through bound properties.
	/// </summary>
	public class CardAboWrapper:DependencyObject {
		public static readonly DependencyProperty AbonamentProperty = 
			DependencyProperty.Register("Abonament", typeof(ECRData.Abonamente.Abonament), typeof(CardAboWrapper), new System.Windows.FrameworkPropertyMetadata(null));

		public ECRData.Abonamente.Abonament Abonament {
			get { return (ECRData.Abonamente.Abonament)GetValue(AbonamentProperty); }
			set { SetValue(AbonamentProperty, value); }
		}

		public static readonly DependencyProperty UcAbonamentProperty = 
			DependencyProperty.Register("UcAbonament", typeof(UserControl), typeof(CardAboWrapper), new System.Windows.FrameworkPropertyMetadata(null));

		public ucAbonament UcAbonament {
			get { return (ucAbonament)GetValue(UcAbonamentProperty); }
			set { SetValue(UcAbonamentProperty, value); }
		}

		/// <summary>
		/// Does nothing while no control is set.
		/// </summary>
		public void SetPret() {
			var uc = UcAbonament;
			if(uc != null) uc.SetPret();
		}
	}

	#region === Validation Rules ===
	/// <summary>
	/// Parses the day count into NrZile and recomputes the end of the open period. Null, unparsable
	/// or out-of-range text like "40000" gives 0, which records an error but still returns success,
	/// so the text stays in the box. With one period and DeLa set, 10 days from the 1st ends on the
	/// 10th. With two periods the second gets what remains: 20 days with a first period of the 1st
	/// to the 10th leaves 10, so PanaLa2 is DeLa2 plus 9 days.
	/// </summary>
	public class NrZileValidation:ValidationRule {
		public CardAboWrapper WrapperCardAbo {get; set;}

		public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo) {
			if(WrapperCardAbo == null) return new ValidationResult(false, "Referinta invalida");
			ECRData.Abonamente.Abonament abo = WrapperCardAbo.Abonament;
			if(abo == null) return new ValidationResult(false, "Referinta invalida (2)");
			if(value == null) {
				abo.NrZile = 0;
				abo.Error = "Nr de zile: valoare invalida";
				abo.OnPropertyChanged("Error");
				return ValidationResult.ValidResult;
			}
			short nrzile;
			short.TryParse((string) value, out nrzile);
			abo.NrZile = nrzile;
			if(abo.NrZile <= 0) {
				abo.Error = "Nr de zile: valoare invalida";
				abo.OnPropertyChanged("Error");
				return ValidationResult.ValidResult;
			}
			if(WrapperCardAbo == null || WrapperCardAbo.Abonament == null) return ValidationResult.ValidResult;
			if(!abo.Perioada2) {
				if(abo.DeLa.Year > 2000) {
					abo.PanaLa = abo.DeLa.AddDays(abo.NrZile - 1);
					abo.PanaLaChanged();
				}
			}
			else {
				if(abo.DeLa2.HasValue) {
					var nrzileI = abo.NrZile - ((abo.PanaLa - abo.DeLa).Days + 1);
					abo.PanaLa2 = abo.DeLa2.Value.AddDays(nrzileI - 1);
					abo.OnPropertyChanged("PanaLa2");
				}
			}
			// Rewrites the text from the parsed number, so "007" shows as "7".
			abo.NrZileText = abo.NrZile.ToString();
			abo.CheckDate(WrapperCardAbo.UcAbonament);
			if(abo.Error == null) WrapperCardAbo.SetPret();
			return ValidationResult.ValidResult;
		}
	}

	/// <summary>
	/// Reads DeLa from the Abonament rather than from value, then moves PanaLa: one month minus a
	/// day in whole-month mode, otherwise NrZile days inclusive; an NrZile of 0 puts PanaLa one day
	/// before DeLa.
	/// </summary>
	public class DeLaValidation:ValidationRule {
		public CardAboWrapper WrapperCardAbo {get; set;}

		public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo) {
				if(WrapperCardAbo == null || WrapperCardAbo.Abonament == null) return ValidationResult.ValidResult;
				ECRData.Abonamente.Abonament abo = WrapperCardAbo.Abonament;
				if(abo.Integral) {
					abo.PanaLa = abo.DeLa.AddMonths(1).AddDays(-1);
				}
				else {
					abo.PanaLa = abo.DeLa.AddDays(abo.NrZile - 1);
				}
				abo.CheckDate(WrapperCardAbo.UcAbonament);
				if(abo.Error == null) WrapperCardAbo.SetPret();
				return ValidationResult.ValidResult;
		}
	}

	/// <summary>
	/// A new end date changes no other field; only the date check and repricing run.
	/// </summary>
	public class PanaLaValidation:ValidationRule {
		public CardAboWrapper WrapperCardAbo {get; set;}

		public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo) {
			if(WrapperCardAbo == null || WrapperCardAbo.Abonament == null) return ValidationResult.ValidResult;
			ECRData.Abonamente.Abonament abo = WrapperCardAbo.Abonament;
			abo.CheckDate(WrapperCardAbo.UcAbonament);
			if(abo.Error == null) WrapperCardAbo.SetPret();
			return ValidationResult.ValidResult;
		}
	}

	/// <summary>
	/// Like the end-date rule, this only checks and reprices; PanaLa2 is recomputed only on the
	/// day-count path.
	/// </summary>
	public class DeLa2Validation:ValidationRule {
		public CardAboWrapper WrapperCardAbo {get; set;}

		public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo) {
			if(WrapperCardAbo == null || WrapperCardAbo.Abonament == null) return ValidationResult.ValidResult;
			ECRData.Abonamente.Abonament abo = WrapperCardAbo.Abonament;
			abo.CheckDate(WrapperCardAbo.UcAbonament);
			if(abo.Error == null) WrapperCardAbo.SetPret();
			return ValidationResult.ValidResult;
		}
	}

	public class PanaLa2Validation:ValidationRule {
		public CardAboWrapper WrapperCardAbo {get; set;}

		public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo) {
			if(WrapperCardAbo == null || WrapperCardAbo.Abonament == null) return ValidationResult.ValidResult;
			ECRData.Abonamente.Abonament abo = WrapperCardAbo.Abonament;
			abo.CheckDate(WrapperCardAbo.UcAbonament);
			if(abo.Error == null) WrapperCardAbo.SetPret();
			return ValidationResult.ValidResult;
		}
	}
	#endregion
}
