/*
 * Chooses at startup whether the app runs offline or behind a login, and which API base address
 * the rest of the program uses. Application_Startup defaults to offline and reads optional
 * "offline" and "develop" flags from an .ini file beside the executable. A network (ClickOnce)
 * deployment then forces online mode, and the result picks the first window: MainWindow when
 * offline, LoginWin otherwise. UriApi reads the develop flag set here, so it reflects the .ini
 * only after startup has run.
 */
using System;
using System.Windows;
using System.IO;
using System.Reflection;
using ECRData;
using System.Deployment.Application;


namespace ECRNetManager
{
    /// 
    /// Interaction logic for App.xaml
    /// 
    public partial class App : Application
    {
        static string devApi = "http://localhost:50557/api/transportation/";
        static string prodApi = "http://cloud.cashregister.example/cashregister/api/transportation/";

        /// <summary>
        /// Selects between the two base addresses in UriApi; false means the production address.
        /// </summary>
        static bool develop = false;

        static MainWindow mainwin = null;

        public static string UriApi
        {
            get
            {
                if (develop) return devApi; else return prodApi;
            }
        }

        public static MainWindow mainWindow
        {
            get
            {
                return mainwin;
            }
            set
            {
                mainwin = value;
            }
        }
        void Application_Startup(object sender, StartupEventArgs e)
        {
            // Starting from true means that with no .ini and no network deployment the app opens
            // MainWindow without a login.
            ECRNetManager.MainWindow.Offline = true;

            develop = false;
            ECRData.General.AssemblyName = Assembly.GetExecutingAssembly().GetName().Name;
            string path = Assembly.GetExecutingAssembly().Location;
            string pathdir = System.IO.Path.GetDirectoryName(path);
            // The settings file is "<assembly name>.ini" in the executable's own folder.
            path = pathdir +@"\" +Assembly.GetExecutingAssembly().GetName().Name + ".ini";

            if (System.IO.File.Exists(path))
            {
                string b = ECRData.General.GetSetting("Config", "offline", path, "true");
                b = b.Trim();
                bool bv;
                // An offline value that does not parse leaves Offline at its default of true.
                if (bool.TryParse(b, out bv))
                {                   
                    ECRNetManager.MainWindow.Offline = bv;
                } 
                // TryParse writes false into develop when parsing fails, so a missing or bad value
                // falls back to production.
                bool.TryParse(ECRData.General.GetSetting("Config", "develop", path, "false").Trim(), out develop);
            }

            // Checked after the .ini, so a network-deployed install is always online whatever the
            // file says.
            if ((ApplicationDeployment.IsNetworkDeployed) )
                ECRNetManager.MainWindow.Offline = false;

            if (ECRNetManager.MainWindow.Offline)
                StartupUri = new Uri("/ECRNetManager;component/MainWindow.xaml", UriKind.Relative);
            else
                StartupUri = new Uri("/ECRNetManager;component/LoginWin.xaml", UriKind.Relative);


        }


    }
}
