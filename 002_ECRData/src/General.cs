using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace ECRData
{
    /// <summary>
    /// Helpers shared by the register and the manager: the ini settings, window position, version,
    /// window style, screen brightness and the DataGrid helpers.
    /// </summary>
    public static class General
    {
        #region Ini
        static string mAssemblyName;
        /// <summary>
        /// Name of the program; the ini file is named after it. Unset, it is the entry assembly's.
        /// </summary>
        public static string AssemblyName
        {
            get
            {
                if (mAssemblyName == null && Assembly.GetEntryAssembly() != null)
                    mAssemblyName = Assembly.GetEntryAssembly().GetName().Name;
                return mAssemblyName;
            }
            set { mAssemblyName = value; }
        }

        /// <summary>
        /// The program's folder, without a trailing separator.
        /// </summary>
        public static string AppsIniFolder()
        {
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        }

        /// <summary>
        /// AssemblyName + ".ini" in the program's folder.
        /// </summary>
        public static string AppsIniFile()
        {
            return Path.Combine(AppsIniFolder(), AssemblyName + ".ini");
        }

        /// <summary>
        /// Value of key in [section] of a classic ini file (names ignore case, the value is
        /// trimmed); defaultValue when the file, section or key is missing.
        /// </summary>
        public static string GetSetting(string section, string key, string iniFile, string defaultValue)
        {
            if (!File.Exists(iniFile)) return defaultValue;
            string[] lines = File.ReadAllLines(iniFile);
            int i = IniKeyLine(lines, section, key, out _);
            if (i < 0) return defaultValue;
            return lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// Writes key=value in [section], replacing the key's line or adding it at the end of the
        /// section; a missing section is added at the end of the file.
        /// </summary>
        public static void SaveSetting(string section, string key, string value, string iniFile)
        {
            List<string> lines = File.Exists(iniFile) ? File.ReadAllLines(iniFile).ToList() : new List<string>();
            string line = key + "=" + value;
            int end;
            int i = IniKeyLine(lines.ToArray(), section, key, out end);
            if (i >= 0)
                lines[i] = lines[i].Substring(0, lines[i].IndexOf('=') + 1) + value;
            else if (end >= 0)
                lines.Insert(end, line);
            else
            {
                lines.Add("[" + section + "]");
                lines.Add(line);
            }
            File.WriteAllLines(iniFile, lines);
        }

        /// <summary>
        /// Index of the key's line in the section, or -1. sectionEnd is where a new key of the
        /// section goes (after its last non-blank line), or -1 when there is no such section.
        /// </summary>
        private static int IniKeyLine(string[] lines, string section, string key, out int sectionEnd)
        {
            sectionEnd = -1;
            bool inSection = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string l = lines[i].Trim();
                if (l.StartsWith("["))
                {
                    if (inSection) return -1;
                    inSection = l.EndsWith("]") && string.Compare(l.Substring(1, l.Length - 2).Trim(), section, true) == 0;
                    if (inSection) sectionEnd = i + 1;
                    continue;
                }
                if (!inSection || l.Length == 0 || l.StartsWith(";")) continue;
                sectionEnd = i + 1;
                int j = l.IndexOf('=');
                if (j > 0 && string.Compare(l.Substring(0, j).Trim(), key, true) == 0)
                    return i;
            }
            return -1;
        }
        #endregion

        #region Window
        /// <summary>
        /// Puts the window where SaveWindowPos left it (the ini section named after its type).
        /// </summary>
        public static void GetWindowPos(Window w)
        {
            string sect = w.GetType().Name;
            string f = AppsIniFile();
            double top, left, width, height;
            if (double.TryParse(GetSetting(sect, "Top", f, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out top) &&
                double.TryParse(GetSetting(sect, "Left", f, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out left))
            {
                w.WindowStartupLocation = WindowStartupLocation.Manual;
                w.Top = top;
                w.Left = left;
            }
            if (w.SizeToContent == SizeToContent.Manual &&
                double.TryParse(GetSetting(sect, "Width", f, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out width) &&
                double.TryParse(GetSetting(sect, "Height", f, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out height))
            {
                w.Width = width;
                w.Height = height;
            }
            if (string.Compare(GetSetting(sect, "State", f, ""), WindowState.Maximized.ToString(), true) == 0)
                w.WindowState = WindowState.Maximized;
        }

        public static void SaveWindowPos(Window w)
        {
            string sect = w.GetType().Name;
            string f = AppsIniFile();
            Rect r = w.WindowState == WindowState.Normal ? new Rect(w.Left, w.Top, w.ActualWidth, w.ActualHeight) : w.RestoreBounds;
            if (r.IsEmpty) return;
            SaveSetting(sect, "Top", r.Top.ToString(CultureInfo.InvariantCulture), f);
            SaveSetting(sect, "Left", r.Left.ToString(CultureInfo.InvariantCulture), f);
            SaveSetting(sect, "Width", r.Width.ToString(CultureInfo.InvariantCulture), f);
            SaveSetting(sect, "Height", r.Height.ToString(CultureInfo.InvariantCulture), f);
            SaveSetting(sect, "State", w.WindowState == WindowState.Maximized ? WindowState.Maximized.ToString() : WindowState.Normal.ToString(), f);
        }

        /// <summary>
        /// The deployment version of a ClickOnce install, otherwise the entry assembly's.
        /// </summary>
        public static string AppVersion
        {
            get
            {
                Version version;
                if (System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed)
                    version = System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion;
                else
                {
                    Assembly asm = Assembly.GetEntryAssembly();
                    version = (Version)asm.GetName().Version;
                }
                return version.Major + "." + version.Minor + "." + version.Build + "." + version.Revision;
            }
        }

        private const int GWL_STYLE = -16;
        private const int WS_MAXIMIZEBOX = 0x10000;
        private const int WS_MINIMIZEBOX = 0x20000;

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Clears the caption's minimize and/or maximize button from the window style.
        /// </summary>
        public static void HideMinimizeAndMaximizeButtons(Window w, bool hideMinimize, bool hideMaximize)
        {
            var hwnd = new WindowInteropHelper(w).Handle;
            int style = GetWindowLong(hwnd, GWL_STYLE);
            if (hideMinimize) style &= ~WS_MINIMIZEBOX;
            if (hideMaximize) style &= ~WS_MAXIMIZEBOX;
            SetWindowLong(hwnd, GWL_STYLE, style);
        }
        #endregion

        #region Brightness
        static byte[] brightnessLevels = new byte[0];

        /// <summary>
        /// Reads the brightness levels the screen supports (WmiMonitorBrightness); none when the
        /// screen has no WMI brightness control.
        /// </summary>
        public static void IniBrightness()
        {
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("root\\WMI", "SELECT Level FROM WmiMonitorBrightness"))
                    foreach (ManagementObject mo in s.Get())
                    {
                        brightnessLevels = (byte[])mo["Level"];
                        break;
                    }
            }
            catch (Exception)
            {
                brightnessLevels = new byte[0];
            }
        }

        /// <summary>
        /// The screen's current brightness in percent, or -1 when it cannot be read.
        /// </summary>
        public static int GetDeviceCurrentBrightness()
        {
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("root\\WMI", "SELECT CurrentBrightness FROM WmiMonitorBrightness"))
                    foreach (ManagementObject mo in s.Get())
                        return Convert.ToInt32(mo["CurrentBrightness"]);
            }
            catch (Exception)
            {
            }
            return -1;
        }

        /// <summary>
        /// Sets the screen to the highest supported level not above percent (the lowest level when
        /// all are above); nothing when IniBrightness found no levels.
        /// </summary>
        public static void SetDeviceBrightness(int percent)
        {
            if (brightnessLevels.Length == 0) return;
            byte level = brightnessLevels.Min();
            foreach (byte b in brightnessLevels)
                if (b <= percent && b > level) level = b;
            try
            {
                using (ManagementClass mc = new ManagementClass("root\\WMI", "WmiMonitorBrightnessMethods", null))
                    foreach (ManagementObject mo in mc.GetInstances())
                        mo.InvokeMethod("WmiSetBrightness", new object[] { (uint)1, level });
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region DataGrid
        public delegate bool BeforeDeleteObject<T>(T obj);

        /// <summary>
        /// Puts the focus on the cell of the selected row in the given column.
        /// </summary>
        public static void DataGridFocus(DataGrid grid, int columnIndex)
        {
            if (grid == null || grid.SelectedItem == null || columnIndex < 0 || columnIndex >= grid.Columns.Count)
                return;
            object item = grid.SelectedItem;
            grid.ScrollIntoView(item, grid.Columns[columnIndex]);
            grid.UpdateLayout();
            grid.CurrentCell = new DataGridCellInfo(item, grid.Columns[columnIndex]);
            DataGridRow row = grid.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow;
            if (row == null) return;
            DataGridCellsPresenter p = GetVisualChild<DataGridCellsPresenter>(row, "");
            if (p == null) return;
            DataGridCell cell = p.ItemContainerGenerator.ContainerFromIndex(columnIndex) as DataGridCell;
            if (cell != null) cell.Focus();
        }

        /// <summary>
        /// The row that contains sender, or null.
        /// </summary>
        public static DataGridRow CurrentDataGridRow(object sender)
        {
            DependencyObject d = sender as DependencyObject;
            while (d != null && !(d is DataGridRow))
                d = VisualTreeHelper.GetParent(d);
            return d as DataGridRow;
        }

        /// <summary>
        /// First visual descendant of type T (named name, when name is not empty), or null. T is
        /// constrained to class, not Visual: a Visual constraint makes loading General itself need
        /// WPF, so the ini helpers would not run without it.
        /// </summary>
        public static T GetVisualChild<T>(Visual parent, string name) where T : class
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                Visual v = VisualTreeHelper.GetChild(parent, i) as Visual;
                if (v == null) continue;
                T t = v as T;
                FrameworkElement fe = v as FrameworkElement;
                if (t != null && (string.IsNullOrEmpty(name) || (fe != null && fe.Name == name)))
                    return t;
                t = GetVisualChild<T>(v, name);
                if (t != null) return t;
            }
            return null;
        }

        /// <summary>
        /// Deletes the grid's selected rows of type T when sender's row is part of the selection and
        /// the user answers Yes to question. Each row goes only when beforeDelete (if given) allows
        /// it; it is then removed from list. Returns the rows removed.
        /// </summary>
        public static List<T> DataGridDelRows<T>(object sender, RoutedEventArgs e, string question, ICollection<T> list, BeforeDeleteObject<T> beforeDelete)
        {
            List<T> sterse = new List<T>();
            DataGridRow row = CurrentDataGridRow(sender);
            DataGrid grid = row == null ? null : ItemsControl.ItemsControlFromItemContainer(row) as DataGrid;
            if (grid == null || !row.IsSelected) return sterse;
            List<T> sel = grid.SelectedItems.OfType<T>().ToList();
            if (sel.Count == 0) return sterse;
            e.Handled = true;
            if (MessageBox.Show(question, "ATENTIE", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return sterse;
            foreach (T o in sel)
            {
                if (beforeDelete != null && !beforeDelete(o)) continue;
                list.Remove(o);
                sterse.Add(o);
            }
            return sterse;
        }

        /// <summary>
        /// Shows the validation error of the row whose header was pressed.
        /// </summary>
        public static void DataGridRowHdErr_Click(object sender, MouseEventArgs e)
        {
            DataGridRow row = CurrentDataGridRow(sender);
            if (row == null || !Validation.GetHasError(row)) return;
            string err = string.Join("\n", Validation.GetErrors(row).Select(x => x.ErrorContent == null ? "" : x.ErrorContent.ToString()));
            MessageBox.Show(err, "Eroare");
        }
        #endregion

        public static bool StringCompare(string a, string b, bool ignoreCase)
        {
            return string.Compare(a, b, ignoreCase) == 0;
        }
    }
}
