/*
 * Holds the about panel's update state: current and offered versions, download progress, two
 * visibility flags, the update hash and URL, and an Update command, plus a shield icon taken from
 * the Windows shell. Versions, progress and visibilities are private data-member fields, and their
 * properties write through the inherited SetProperty. The hash, URL and download time are plain
 * auto-properties. The icon is not stored for serialization; UACImage reads it through
 * GetShieldIcon, which calls SHGetStockIconInfo by P/Invoke and frees the icon handle it gets
 * back.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Frontend.Services.Frameworks.Data;

namespace Frontend.Services.Entities
{
    [DataContract]
    public class AboutData : SecondaryDataBase
    {
        [DataMember]
        private Version _currentVersion;
        [DataMember]
        private Version _updateVersion;
        [DataMember]
        private int _updateProgress;
        [DataMember]
        private Visibility _updateVisibility = Visibility.Collapsed;
        [DataMember]
        private Visibility _updateProgressVisibility = Visibility.Collapsed;
        /// <summary>
        /// Marked for exclusion from both binary and data-contract serialization.
        /// </summary>
        [NonSerialized, IgnoreDataMember]
        private System.Windows.Media.ImageSource _uacIcon;

        /// <summary>
        /// Defines SID for shield UAC icon and other icon identifiers
        /// Value: 77
        /// </summary>
        private const UInt32 SIID_SHIELD = 77;

        /// <summary>
        /// Managed mirror of the shell's stock icon info struct. The sequential layout and Unicode
        /// char set make szPath marshal inline as a fixed buffer of 260 UTF-16 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHSTOCKICONINFO
        {
            public UInt32 cbSize;
            public IntPtr hIcon;
            public Int32 iSysIconIndex;
            public Int32 iIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szPath;
        }

        /// <summary>
        /// Returns an HRESULT, which GetShieldIcon passes to ThrowExceptionForHR.
        /// </summary>
        [DllImport("Shell32.dll", SetLastError = false)]
        public static extern Int32 SHGetStockIconInfo(UInt32 siid, SHGSI uFlags, ref SHSTOCKICONINFO psii);

        public Visibility UpdateVisibility
        {
            get { return _updateVisibility; }
            set { SetProperty(ref _updateVisibility, value); }
        }

        public Visibility UpdateProgressVisibility
        {
            get { return _updateProgressVisibility; }
            set { SetProperty(ref _updateProgressVisibility, value); }
        }

        public ImageSource UACImage
        {
            // The getter builds a new bitmap through GetShieldIcon on each read and does not
            // return _uacIcon.
            get { return GetShieldIcon(); }
            set { SetProperty(ref _uacIcon, value); }
        }

        /// <summary>
        /// Returns the small shield icon as a WPF BitmapSource. When the OS major version is 6 or
        /// higher, it asks the shell for stock icon SIID_SHIELD. Otherwise it converts the
        /// System.Drawing shield icon.
        /// </summary>
        public static BitmapSource GetShieldIcon()
        {
            BitmapSource img;
            if (System.Environment.OSVersion.Version.Major >= 6)
            {
                SHSTOCKICONINFO info = new SHSTOCKICONINFO();

                // cbSize must hold the struct's marshalled size before the call.
                info.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(SHSTOCKICONINFO));

                // A failing HRESULT becomes an exception here, so hIcon is read only after a
                // successful call.
                Marshal.ThrowExceptionForHR(SHGetStockIconInfo(SIID_SHIELD, SHGSI.SHGSI_ICON | SHGSI.SHGSI_SMALLICON, ref info));
                try
                {
                    img = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                }
                finally
                {
                    // Runs in finally, so the shell's icon handle is destroyed even if the bitmap
                    // conversion throws.
                    DestroyIcon(info.hIcon);
                }
            }
            else
            {
                // Uses the handle of the managed shield icon, which this method does not destroy.
                img = Imaging.CreateBitmapSourceFromHIcon(System.Drawing.SystemIcons.Shield.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            return img;
        }

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool DestroyIcon(IntPtr hIcon);

        public int UpdateProgress
        {
            get { return _updateProgress; }
            set { SetProperty(ref _updateProgress, value); }
        }

        public Version CurrentVersion
        {
            get { return _currentVersion; }
            set { SetProperty(ref _currentVersion, value); }
        }

        public Version UpdateVersion
        {
            get { return _updateVersion; }
            set { SetProperty(ref _updateVersion, value); }
        }

        /// <summary>
        /// This and the next two auto-properties carry no DataMember, so the data contract leaves
        /// them out, and they do not go through SetProperty.
        /// </summary>
        public DateTime? LastDownloadReceived { get; set; }

        public string UpdateHashSha256 { get; set; }

        public string UpdateUrl { get; set; }

        [IgnoreDataMember]
        public ICommand Update { get; set; }
    }
}
