using System.Windows;

namespace ECRData
{
    /// <summary>
    /// The window of the video player: it hosts ucvideo, which finds this window up its visual tree
    /// and takes the data context (the master file's codec folder and video FTP) from it.
    /// </summary>
    public partial class videocal : Window
    {
        public videocal()
        {
            InitializeComponent();
        }

        public ECRContext ECRContext { get; set; }
    }
}
