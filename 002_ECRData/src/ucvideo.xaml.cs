using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace ECRData
{
    /// <summary>
    /// Interaction logic for ucvideo.xaml
    /// </summary>
    public partial class ucvideo : System.Windows.Controls.UserControl
    {


        #region mpv implementation

        /// <summary>
        /// Name of the native library that every DllImport below loads; it must be found by the
        /// loader at run time, or the first native call throws DllNotFoundException.
        /// </summary>
        private const string libmpv = "mpv-1.dll";

        /// <summary>
        /// Format codes passed as the format argument of mpv option and property calls; string,
        /// double and int64 follow mpv's mpv_format numbering.
        /// </summary>
        private const int MPV_FORMAT_STRING = 1;

        private const int MPV_FORMAT_DOUBLE = 5;

        private const int MPV_FORMAT_INT64 = 4;

        /// <summary>
        /// Returns a new, not yet initialized player handle, or zero on failure, which PlayVideo
        /// checks before going on.
        /// </summary>
        [DllImport(libmpv, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mpv_create", CharSet = CharSet.Ansi, SetLastError = true, BestFitMapping = false)]
        private static extern IntPtr _mpvCreate();

        [DllImport(libmpv, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mpv_initialize", CharSet = CharSet.Ansi, SetLastError = true, BestFitMapping = false)]
        private static extern int _mpvInitialize(IntPtr mpvHandle);

        /// <summary>
        /// Takes a pointer to a null-terminated array of C string pointers, the layout that
        /// AllocateUtf8IntPtrArrayWithSentinel builds.
        /// </summary>
        [DllImport(libmpv, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mpv_command", CharSet = CharSet.Ansi, SetLastError = true, BestFitMapping = false)]
        private static extern int _mpvCommand(IntPtr mpvHandle, IntPtr strings);

        /// <summary>
        /// Stops the player and releases the handle; callers zero _mpvHandle afterwards so that no
        /// wrapper uses it again.
        /// </summary>
        [DllImport(libmpv, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mpv_terminate_destroy", CharSet = CharSet.Ansi, SetLastError = true, BestFitMapping = false)]
        private static extern int _mpvTerminateDestroy(IntPtr mpvHandle);

        /// <summary>
        /// Used only to pass "wid" as an int64 by reference, so mpv renders into MediaBox.
        /// </summary>
        [DllImport(libmpv, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mpv_set_option", CharSet = CharSet.Ansi, SetLastError = true, BestFitMapping = false)]
        private static extern int _mpvSetOption(IntPtr mpvHandle, byte[] name, int format, ref long data);

        /// <summary>
        /// Names and values are passed as NUL-terminated UTF-8 byte arrays from GetUtf8Bytes, not
        /// as marshalled strings.
        /// </summary>
        [DllImport(libmpv, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mpv_set_option_string", CharSet = CharSet.Ansi, SetLastError = true, BestFitMapping = false)]
        private static extern int _mpvSetOptionString(IntPtr mpvHandle, byte[] name, byte[] value);

        /// <summary>
        /// Returns a string that mpv allocates; IsPaused hands the returned pointer straight to
        /// _mpvFree.
        /// </summary>
        [DllImport(libmpv, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mpv_get_property_string", CharSet = CharSet.Ansi, SetLastError = true, BestFitMapping = false)]
        private static extern IntPtr _mpvGetPropertyString(IntPtr mpvHandle, byte[] name, int format, IntPtr data);

        /// <summary>
        /// Writes the value into the buffer the caller supplies, in the layout of the given format,
        /// and returns a negative code on error.
        /// </summary>
        [DllImport(libmpv, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mpv_get_property", CharSet = CharSet.Ansi, SetLastError = true, BestFitMapping = false)]
        private static extern int _mpvGetProperty(IntPtr mpvHandle, byte[] name, int format, IntPtr data);

        /// <summary>
        /// Pause and Play call this with format 1 (string) to set "pause" to "yes" or "no".
        /// </summary>
        [DllImport(libmpv, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mpv_set_property", CharSet = CharSet.Ansi, SetLastError = true, BestFitMapping = false)]
        private static extern int _mpvSetProperty(IntPtr mpvHandle, byte[] name, int format, ref byte[] data);

        [DllImport(libmpv, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mpv_free", CharSet = CharSet.Ansi, SetLastError = true, BestFitMapping = false)]
        private static extern int _mpvFree(IntPtr data);
        #endregion
        /// <summary>
        /// Handle of the current mpv instance; zero means no player, and each wrapper returns early
        /// in that case.
        /// </summary>
        private IntPtr _mpvHandle;
        /// <summary>
        /// Path or URL handed to mpv; a .dav suffix selects the polling load in PlayVideo and the
        /// slider tracking in changeStatus.
        /// </summary>
        private string FilePath { get; set; }
        /// <summary>
        /// Managed record of the pause state: IsPaused returns it, and changeStatus does nothing
        /// while it is true.
        /// </summary>
        private bool isPaused =false;
        private double _playRate = 1;
        /// <summary>
        /// The last path and number given to startvideo; btStart_Click replays them, and a null
        /// pathvid makes the pause button only reset its label.
        /// </summary>
        private  string pathvid;
        private  string nrauto;
        string codecFolder = "";
        string codecError = "";
        string mConfigError = "";
         /// <summary>
         /// While true, a change of slider value becomes a seek in mpv; changeStatus clears it
         /// around its own slider updates so that tracking playback does not seek.
         /// </summary>
         bool bseek = true;
        /// <summary>
        /// Set once time-pos first reaches 1 second; from then on changeStatus follows every
        /// position, even values below 1.
        /// </summary>
        bool started;
        /// <summary>
        /// Created by the first PlayVideo, restarted by each later one and stopped by CloseVideo.
        /// </summary>
        private DispatcherTimer ticks;

       
        public ucvideo()
        {
            InitializeComponent();
            // The error label stays hidden until a setter or checkError puts a message in it.
            tbkCodec.Visibility = System.Windows.Visibility.Hidden;
            Loaded += Videocal_Loaded;
            Unloaded += Ucvideo_Unloaded;
        }
        /// <summary>
        /// Pauses, stops the timer and destroys the player, ignoring any exception. With the handle
        /// zeroed, later wrapper calls return at once, a second CloseVideo does nothing, and a
        /// later startvideo creates a new player through PlayVideo.
        /// </summary>
        public void CloseVideo()
        {
            try
            {
                isPaused = true;
                if (ticks != null)
                    ticks.Stop();
                if (_mpvHandle != IntPtr.Zero)
                {
                    _mpvTerminateDestroy(_mpvHandle);
                    _mpvHandle = IntPtr.Zero;
                }
            }
            catch (Exception)
            { }
        }
        private void Ucvideo_Unloaded(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Walks up the visual tree from this control to the first ancestor whose exact type is
        /// videocal (GetType equality, so a subclass does not match) and returns its ECRContext. It
        /// returns null if there is no such ancestor, and checkError treats null as an error.
        /// </summary>
        private ECRContext ecrcontext
        {
            get {
                DependencyObject d = this;
                videocal v = null;
                while (d != null) {
                    if (d.GetType() == typeof(videocal)) {
                        v = d as videocal;
                        break;
                    }
                    d = System.Windows.Media.VisualTreeHelper.GetParent(d);
                }
                if (v == null)
                    return null;
                else return v.ECRContext;
            }
        }
        /// <summary>
        /// A null value is stored as "", and the comparison ignores case, so "C:\Codec" and
        /// "c:\codec" count as no change. codecError is recomputed on every set; a blank or missing
        /// folder shows its message in tbkCodec, but a valid folder does not hide a label that is
        /// already visible; only checkError does that.
        /// </summary>
        public string CodecFolder
        {
            get { return codecFolder; }
            set
            {
                string aux;
                bool bch = false;
                if (value == null)
                    aux = "";
                else
                    aux = value;
                if (String.Compare(aux, codecFolder, true) != 0)
                {
                    codecFolder = aux;
                    bch = true;
                }
                codecError = "";
                if (string.IsNullOrWhiteSpace(codecFolder))
                    codecError = "Cale fisiere codec lipsa";
                else
                if (!System.IO.Directory.Exists(codecFolder))
                        codecError = "Nu exista cale codec: " + codecFolder;
                else if (bch)
                {
                    try
                    {
                    }
                    catch (Exception ex)
                    {
                        codecError = ex.Message;
                    }
                }
                if (!string.IsNullOrWhiteSpace(codecError))
                {
                    tbkCodec.Text = codecError;
                    tbkCodec.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }
        /// <summary>
        /// Stores the value as given and shows it when it is not blank; a blank value leaves the
        /// label as it was.
        /// </summary>
        public string ConfigError
        {
            get { return mConfigError; }
            set
            {
                mConfigError = value;
                if (!string.IsNullOrWhiteSpace(mConfigError))
                {
                    tbkCodec.Text = mConfigError;
                    tbkCodec.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }
        /// <summary>
        /// Checks in priority order: codec error, then configuration error, then a missing context.
        /// The first one found is shown and the method returns true; with none, the label is hidden
        /// and it returns false. startvideo stops at once on true, so pathvid keeps its previous
        /// value.
        /// </summary>
        public bool checkError()
        {
            string s=null;
            if (!string.IsNullOrWhiteSpace(codecError))
                s = codecError;
            else
            if (!(string.IsNullOrWhiteSpace(mConfigError)))
                s = mConfigError;
            else
            if(ecrcontext==null)
                s = "context null reference";
            if (!string.IsNullOrWhiteSpace(s))
            {
                tbkCodec.Text = s;
                tbkCodec.Visibility = System.Windows.Visibility.Visible;
                return true;
            }
            tbkCodec.Visibility = System.Windows.Visibility.Hidden;
            return false;
        }
       
        private void Videocal_Loaded(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// A null path only stores null in pathvid, which turns the pause button into a label
        /// reset. Any other path is trimmed and stored for btStart_Click, a wait cursor is shown
        /// and the file is loaded through PlayVideo. The cursor is cleared at the end whether
        /// loading threw or not.
        /// </summary>
        public void startvideo(string spath,string nra)
        {
            if (checkError()) return;
            
            if (spath != null)
            {
                spath = spath.Trim();
                pathvid = spath;
                nrauto = nra;
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                 if (false && spath.EndsWith(".dav", StringComparison.InvariantCultureIgnoreCase))
                {
                    string fileCodec = ecrcontext.MasterFile.CodecFolder.Trim();
                    if (!fileCodec.EndsWith("\\"))
                        fileCodec += "\\";
                    fileCodec += "ffmpeg.exe";
                    if (!File.Exists(fileCodec))
                    {
                        tbkCodec.Text = "Lipseste fisierul ffmpeg.exe";
                        tbkCodec.Visibility = System.Windows.Visibility.Visible;
                        return;
                    }
                    tbkCodec.Visibility =  System.Windows.Visibility.Hidden;
                    string filesrc, filev;
                    string filevName = null;
                    filev = tempDir();
                    if (ecrcontext.MasterFile.VideoFtp)
                    {
                        int poz = spath.LastIndexOf("/");
                        filevName = spath.Substring(poz + 1);
                        filevName = nra +filevName.Substring(0, filevName.Length - 4) + ".avi";
                        if (System.IO.File.Exists(filev + "\\" + filevName))
                        {
                            spath = filev + "\\" + filevName;
                            filesrc = null;
                        }
                        else
                        {
                            filesrc = downLoadFtp(spath);
                            if (string.IsNullOrWhiteSpace(filesrc))
                                return;
                        }
                    }
                    else
                        filesrc = spath;
                    string[] fda = System.IO.Directory.GetFiles(filev, "*.avi");
                    foreach (string file in fda)
                    {
                        try
                        {
                            FileInfo fi = new FileInfo(file);
                            if ((DateTime.Now - fi.CreationTime).TotalDays > 5)  System.IO.File.Delete(file);
                        }
                        catch (Exception) { }
                    }
                    
                    try{
                            if (filesrc != null)
                            {
                                FileInfo fi = new FileInfo(filesrc);
                                long flen = Convert.ToInt64(0.6 * fi.Length);
                                Process proc = new System.Diagnostics.Process();
                                proc.StartInfo.FileName = fileCodec;
                                
                                int poz1 = filesrc.LastIndexOf("\\");
                                filevName = filesrc.Substring(poz1 + 1);
                                filevName = nra + filevName.Substring(0, filevName.Length - 4) + ".avi";
                                spath = filev + "\\" + filevName;
                            if (!File.Exists(spath))
                            {
                                proc.StartInfo.Arguments = "-i \"" + filesrc + "\"  -vcodec libx264 -crf 24 -filter:v setpts=1*PTS \"" + spath + "\"";
                                proc.StartInfo.UseShellExecute = false;
                                proc.StartInfo.CreateNoWindow = true;

                                Task task = new Task(() =>
                                  {
                                      proc.Start();
                                      proc.WaitForExit();
                                  }
                                );
                                task.Start();
                                long flenc = 0;
                                DateTime tcoded = DateTime.Now;
                                progConv.Value = 0;
                                progConv.Visibility = System.Windows.Visibility.Visible;
                                while (!task.IsCompleted)
                                {
                                    if (File.Exists(spath))
                                    {
                                        fi = new FileInfo(spath);
                                        flenc = fi.Length;
                                    }
                                    else
                                    {
                                        flenc = 0;
                                        if ((DateTime.Now - tcoded).TotalSeconds > 20)
                                        {
                                            System.Windows.MessageBox.Show("Timeout conversion");
                                            return;
                                        }
                                    }
                                    if (flenc > flen)
                                        progConv.Value = progConv.Maximum;
                                    else
                                        progConv.Value = progConv.Maximum * ((float)flenc / (float)flen);
                                    System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate { }));
                                    Thread.Sleep(200);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        progConv.Visibility = System.Windows.Visibility.Hidden;
                        System.Windows.MessageBox.Show(ex.Message);
                        return;
                    }
                }
                else
                if (spath.Length > 6 && spath.Substring(0, 6).ToLower() == "ftp://")
                {
                    spath = spath.Substring(0, 6) + ecrcontext.MasterFile.VideoFtpUser + ":" + ecrcontext.MasterFile.VideoFtpPwd
                        + "@" + spath.Substring(6);
                }
                try
                {
                    // An exception from PlayVideo is shown in a message box rather than rethrown,
                    // so control still reaches the cursor reset below.
                    progConv.Visibility = System.Windows.Visibility.Hidden;
                    FilePath = spath;
                    PlayVideo();
                }
                catch (Exception ex) {
                    System.Windows.MessageBox.Show(ex.Message,
                        "Eroare", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error );
                }

            }
            else
            {
                pathvid = spath;
            }
            System.Windows.Input.Mouse.OverrideCursor = null;

        }

        string tempDir()
        {
            string sfile = System.Reflection.Assembly.GetExecutingAssembly().Location;

            int poz = sfile.LastIndexOf("\\");
            if (poz < 0)
                return "";
            sfile = sfile.Substring(0, poz + 1) + "temp";

            if (!System.IO.Directory.Exists(sfile))
                System.IO.Directory.CreateDirectory(sfile);

            return sfile;
        }
        private string downLoadFtp(string f)
        {
            try
            {
                string filev = tempDir();
                string[] fda = System.IO.Directory.GetFiles(filev, "*.dav");
                try {
                    foreach (string file in fda)
                        System.IO.File.Delete(file);
                    
                } catch(Exception) { }


                int poz = f.LastIndexOf("/");
                if (poz < 0) return "";
                string filef = f.Substring(poz + 1);
                Uri uri = new Uri(f);
                WebClient wc = new WebClient();
                wc.Credentials = new NetworkCredential(ecrcontext.MasterFile.VideoFtpUser, ecrcontext.MasterFile.VideoFtpPwd);
                wc.DownloadFile(f, filev + "\\" + filef);
                return filev + "\\" + filef;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Replays the last startvideo call, which reloads the file from the start in a fresh
        /// player.
        /// </summary>
        private void btStart_Click(object sender, RoutedEventArgs e)
        {
            startvideo(pathvid,nrauto);

        }
        /// <summary>
        /// The label is switched by comparing its text with the exact padded strings, and any other
        /// text is treated like "  reluare  " and set to "  pauza  ". Playback follows isPaused
        /// through IsPaused: true resumes, false pauses, and the flag is flipped afterwards.
        /// </summary>
        private void btPauza_Click(object sender, RoutedEventArgs e)
        {
            if (pathvid != null)
            {
                if (pauza.Content.ToString() == "  pauza  ")
                {
                    pauza.Content = "  reluare  ";
                }
                else {
                    pauza.Content = "  pauza  ";
                }
                if (IsPaused())
                {
                    Play();
                }
                else
                {
                    Pause();
                }
                isPaused = !isPaused;
            }
            else
            {
                pauza.Content = "  pauza  ";
            }
        }

        /// <summary>
        /// Handles both speed buttons: btFast adds 2, and the other button subtracts 2 while the
        /// rate is above 2 and otherwise sets it to 1. Starting from 1, up gives 3 and then 5; down
        /// from 5 gives 3 and then 1, and stays at 1.
        /// </summary>
        private void btFast_Click(object sender, RoutedEventArgs e)
        {
            if (sender == btFast)
                PlayRate += 2;
            else
               if(PlayRate>2)
                    PlayRate -= 2;
                else
                    PlayRate = 1;
        }

        /// <summary>
        /// The speed goes to mpv in invariant culture, so 1.5 is sent as "1.5" and not "1,5" under
        /// a comma locale, and the label rounds it to a whole number. With no player the command is
        /// skipped, but the field and the label still change.
        /// </summary>
        public double PlayRate
        {
            get { return _playRate; }
            set
            {
                DoMpvCommand("set", "speed", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                _playRate = value;
                tbkRate.Text = string.Format("{0:0}", _playRate);
            }
        }

        /// <summary>
        /// Only sets mpv's pause property; isPaused is left to the callers.
        /// </summary>
        public void Pause()
        {
            if (_mpvHandle == IntPtr.Zero) return;
              var data = GetUtf8Bytes("yes");
              _mpvSetProperty(_mpvHandle, GetUtf8Bytes("pause"), 1, ref data);
               
        }

        private void Play()
        {
            if (_mpvHandle == IntPtr.Zero) return;
            byte[] data = GetUtf8Bytes("no");
            _mpvSetProperty(_mpvHandle, GetUtf8Bytes("pause"), 1, ref data);
        }

        /// <summary>
        /// Returns true when there is no player. Otherwise it reads mpv's "pause" string, frees it
        /// and the scratch buffer, and returns the isPaused field.
        /// </summary>
        public bool IsPaused()
        {
            if (_mpvHandle == IntPtr.Zero) return true;
            IntPtr data = Marshal.AllocHGlobal(Marshal.SizeOf(100));
            _mpvFree(_mpvGetPropertyString(_mpvHandle, GetUtf8Bytes("pause"), MPV_FORMAT_STRING, data));
            Marshal.FreeHGlobal(data);
            return isPaused;

        }
        /// <summary>
        /// Reads one property into an 8-byte unmanaged buffer, large enough for a double or an
        /// Int64, boxes it by format and frees the buffer before returning. The handle parameter
        /// hides the field of the same name.
        /// </summary>
        public object mpvGetProperty(IntPtr _mpvHandle, string S, int F){
            if (_mpvHandle == IntPtr.Zero) return IntPtr.Zero;
            IntPtr data = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Int64)));
            int err = _mpvGetProperty(_mpvHandle, GetUtf8Bytes(S), F, data);
            object result;
            // A property not available yet (an error code below 0) reads as NaN, which
            // changeStatus skips.
            if (err < 0 && F == MPV_FORMAT_DOUBLE)
                result = double.NaN;
            else if (F == MPV_FORMAT_DOUBLE)
                result = Marshal.PtrToStructure(data, typeof(double));
            else
                result = Marshal.PtrToStructure(data, typeof(Int64));
            Marshal.FreeHGlobal(data);
            return result;
        }

        /// <summary>
        /// Seeks to an absolute time in seconds, then moves the slider. If that changes the
        /// slider's value, ValueChanged fires and, while bseek is true and TimeFile is above 0,
        /// also sends a percentage seek.
        /// </summary>
        public void SetTime(double value)
        {
            if (_mpvHandle == IntPtr.Zero) return;
            DoMpvCommand("seek", value.ToString(System.Globalization.CultureInfo.InvariantCulture), "absolute");
            DurationSlider.Value = value;
        }

        /// <summary>
        /// Adds a NUL terminator so the bytes form a C string; "pause" becomes 6 bytes.
        /// </summary>
        private static byte[] GetUtf8Bytes(string s)
        {
            return System.Text.Encoding.UTF8.GetBytes(s + "\0");
        }

        /// <summary>
        /// Builds an argv-style array for mpv_command. For {"seek","0","absolute"} it makes 4
        /// pointer slots: 3 strings copied into HGlobal memory and a last slot left at IntPtr.Zero
        /// as the terminator. The caller must free each string with FreeHGlobal and the root with
        /// FreeCoTaskMem, as DoMpvCommand does.
        /// </summary>
        public static IntPtr AllocateUtf8IntPtrArrayWithSentinel(
            string[] arr, out IntPtr[] byteArrayPointers)
        {
            int numberOfStrings = arr.Length + 1; // add extra element for extra null pointer last (sentinel)
            byteArrayPointers = new IntPtr[numberOfStrings];
            IntPtr rootPointer = Marshal.AllocCoTaskMem(IntPtr.Size * numberOfStrings);
            for (int index = 0; index < arr.Length; ++index)
            {
                var bytes = GetUtf8Bytes(arr[index]);
                IntPtr unmanagedPointer = Marshal.AllocHGlobal(bytes.Length);
                Marshal.Copy(bytes, 0, unmanagedPointer, bytes.Length);
                byteArrayPointers[index] = unmanagedPointer;
            }
            Marshal.Copy(byteArrayPointers, 0, rootPointer, numberOfStrings);
            return rootPointer;
        }

        /// <summary>
        /// Allocates the argument array, runs the command and frees everything; mpv's return code
        /// is ignored. Freeing also covers the zero sentinel entry, on which FreeHGlobal does
        /// nothing.
        /// </summary>
        private void DoMpvCommand(params string[] args)
        {
            // No player loaded (before the first video or after CloseVideo): nothing to command.
            if (_mpvHandle == IntPtr.Zero) return;
            IntPtr[] byteArrayPointers;
            var mainPtr = AllocateUtf8IntPtrArrayWithSentinel(args, out byteArrayPointers);
            _mpvCommand(_mpvHandle, mainPtr);
            foreach (var ptr in byteArrayPointers)
            {
                Marshal.FreeHGlobal(ptr);
            }
            Marshal.FreeCoTaskMem(mainPtr);
        }

        /// <summary>
        /// Duration in seconds, used as the slider maximum and as the divisor for percentage seeks;
        /// 0 turns slider seeking off.
        /// </summary>
        public double TimeFile { set; get; }

        /// <summary>
        /// Stops the timer and destroys any earlier player, so its handle is not lost, then
        /// creates, initializes and configures a new one, attaches it to MediaBox, unpauses and
        /// resets the speed to 1, all before loading the file.
        /// </summary>
        private void PlayVideo()
        {
            isPaused = true;
            started = false;
            if (ticks != null)
                ticks.Stop();
            if (_mpvHandle != IntPtr.Zero) _mpvTerminateDestroy(_mpvHandle);
            _mpvHandle = _mpvCreate();
            // If creation fails the method returns with a zero handle, and later wrapper calls do
            // nothing.
            if (_mpvHandle == IntPtr.Zero) return;
            _mpvInitialize(_mpvHandle);

            // The video output list tries opengl first and falls back to direct3d.
            _mpvSetOptionString(_mpvHandle, GetUtf8Bytes("vo"), GetUtf8Bytes("opengl,direct3d"));
                   
              // keep-open always keeps the last frame at the end of the file instead of unloading
              // it, so seeking back still works; the remaining options turn on the on-screen
              // controller, 3000 ms OSD messages and mpv's keyboard bindings in the video window.
              _mpvSetOptionString(_mpvHandle, GetUtf8Bytes("keep-open"), GetUtf8Bytes("always"));
              _mpvSetOptionString(_mpvHandle, GetUtf8Bytes("osc"), GetUtf8Bytes("yes"));
              _mpvSetOptionString(_mpvHandle, GetUtf8Bytes("osd-duration"), GetUtf8Bytes("3000"));
                _mpvSetOptionString(_mpvHandle, GetUtf8Bytes("input-default-bindings"), GetUtf8Bytes("yes"));
                 _mpvSetOptionString(_mpvHandle, GetUtf8Bytes("input-vo-keyboard"), GetUtf8Bytes("yes"));
            // "wid" takes the native handle of MediaBox as an int64.
            int fmt = MPV_FORMAT_INT64;
            var data = MediaBox.Handle.ToInt64();
            _mpvSetOption(_mpvHandle, GetUtf8Bytes("wid"), fmt, ref data);
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            Play();
            PlayRate = 1;

            // A .dav file is loaded at the 10000 second mark, and the loop polls "duration" every
            // 700 ms until two readings in a row are equal and at least 0.5. While the value is
            // unavailable it reads as NaN, and NaN never equals NaN, so polling goes on. Readings
            // of 0, 120.4 and 120.4 end the loop after the third.
            if (FilePath.EndsWith(".dav", StringComparison.InvariantCultureIgnoreCase))
            {
               DoMpvCommand("loadfile", FilePath, "replace","start=10000");
                System.Threading.Thread.Sleep(1000);
                //fisierul se incarca pornind de la 10000 secunde
                DateTime tref = DateTime.Now;
                bool blg=true;
                double ctps=0;
                double ltps=-1;
                TimeFile = 0;
                while (ltps != TimeFile || ltps < 0.5)
                {
                    ctps = Convert.ToDouble(mpvGetProperty(_mpvHandle, "time-pos", MPV_FORMAT_DOUBLE));
                    ltps = TimeFile;
                    System.Threading.Thread.Sleep(700);
                    TimeFile = Convert.ToDouble(mpvGetProperty(_mpvHandle, "duration", MPV_FORMAT_DOUBLE));
                    // After 100 minutes of polling the file is reloaded from its start without the
                    // offset, and the slider is turned off by setting its maximum and TimeFile to
                    // 0.
                    if ((DateTime.Now - tref).TotalMinutes > 100)
                    {
                        blg = false;//fisier prea mare pt a fi derulat
                        btStop_Click(null, null);
                        DoMpvCommand("loadfile", FilePath, "replace");
                        
                        Play();
                        break;
                    }
                };
                PlayRate = 1;
                if (blg)
                    DurationSlider.Maximum = TimeFile;
                else
                { 
                    DurationSlider.Maximum = 0;
                    TimeFile = 0;
                }
                // Clearing bseek keeps the slider reset in SetTime(0) below from also sending a
                // percentage seek.
                bseek = false;
            }
            else
            {
                // Other files load with mpv's default replace mode, and seeking from the slider
                // stays on.
                DurationSlider.Maximum = TimeFile;
                DoMpvCommand("loadfile", FilePath);
                bseek = true;
            }
               
            isPaused = false;
            
            // Sends an absolute seek to 0, which takes a .dav file that was loaded at the 10000
            // second mark back to its start.
            SetTime(0);
            System.Windows.Input.Mouse.OverrideCursor = null;
            // The timer and its delegate are made only once, and each load restarts the same 250
            // ms timer.
            if (ticks == null)
            {
                ticks = new System.Windows.Threading.DispatcherTimer();
                ticks.Interval = TimeSpan.FromMilliseconds(250);
                ticks.Tick += ticks_Tick;
                tick = new timerTick(changeStatus);
            }
            ticks.Start();
        }

        /// <summary>
        /// A DispatcherTimer ticks on the dispatcher thread, so Invoke runs changeStatus right
        /// away.
        /// </summary>
        private void ticks_Tick(object sender, object e)
        {
            this.Dispatcher.Invoke(tick);
        }
        public delegate void timerTick();
        timerTick tick;
        /// <summary>
        /// Runs only for an unpaused .dav file whose slider maximum is not 0, and skips NaN
        /// positions. Until the position first reaches 1 second, the slider stays at 0 under a wait
        /// cursor; for example 0.4 keeps it at 0, while 1.2 sets started and moves the slider to
        /// 1.2. bseek is cleared around the assignment so that ValueChanged does not seek.
        /// </summary>
        private void changeStatus()
        {
            if (isPaused)
                return;
            if (DurationSlider.Maximum == 0)
                return;
            if (!FilePath.EndsWith(".dav", StringComparison.InvariantCultureIgnoreCase))
                return;

            double tpos = Convert.ToDouble(mpvGetProperty(_mpvHandle, "time-pos", MPV_FORMAT_DOUBLE));
            if(!double.IsNaN(tpos))
            {
                if (tpos >= 1 || started)
                {
                    bseek = false;
                    DurationSlider.Value = tpos;
                    bseek = true;
                    started = true;
                    System.Windows.Input.Mouse.OverrideCursor = null;
                }
                    else if (!started)
                {
                    DurationSlider.Value = 0;
                    System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                }
            }
        }

        /// <summary>
        /// Also called from PlayVideo with null arguments when .dav polling times out. It pauses,
        /// seeks to 0, zeroes the slider and marks the control as paused.
        /// </summary>
        private void btStop_Click(object sender, RoutedEventArgs e)
        {
            Pause();
            SetTime(0);
            DurationSlider.Value = 0;
            isPaused = true;
        }

        /// <summary>
        /// Turns the slider value in seconds into a percentage, so 30 with a TimeFile of 120 gives
        /// a seek to 25 percent.
        /// </summary>
        private void DurationSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
           
            if (bseek && TimeFile>0)
                SeekByPercentage(e.NewValue / TimeFile * 100);
        }

        /// <summary>
        /// Seek by percentage.
        /// </summary>
        /// <param name="percentage">Percentage to seek to (0-100)</param>
        private void SeekByPercentage(double percentage)
        {
            if (_mpvHandle == IntPtr.Zero) return;
            DoMpvCommand("seek", percentage.ToString(System.Globalization.CultureInfo.InvariantCulture), "absolute-percent");
        }

       
        private void DurationSlider_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

    }
}
