/*
 * Progress window sized to half the work-area width and a fifth of its height (never under 150),
 * centred on the work area, showing a fraction as a bar and a percent label.
 */
using System.Windows;
using System.Windows.Controls;

namespace ECRData {
	/// <summary>
	/// Interaction logic for ProgressWin.xaml
	/// </summary>
	public partial class ProgressWin : Window {
		public ProgressWin() {
			InitializeComponent();

			var swidth = SystemParameters.WorkArea.Width;
			var sheight = SystemParameters.WorkArea.Height;
			this.Width = 0.5 * swidth;
			this.Left = (swidth - this.Width) / 2.0;

			var h = (int) (0.2 * sheight);
			if(h<150) h = 150;
			this.Height = h;
			this.Top = (sheight - this.Height) / 2.0;
		}

		public double Percent {
			get {
				return progressBar.Value / 100.0;
			}
			// Percent is a fraction, not a percentage: setting 0.25 puts the bar at 25 and the
			// label at "25%", and the getter divides by 100 to give 0.25 back.
			set {
					lbRatio.Content = string.Format("{0:0%}", value);
					progressBar.Value = 100*value;
			}
		}
	}
}
