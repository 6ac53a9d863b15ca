// Stand-in for Hardcodet.NotifyIcon.Wpf (not served): the tray icon members 007 calls. There is no
// Windows notification area here (and WPF cannot run under Mono), so the icon keeps what it is
// given, wraps its popup in a Popup and shows no balloon.
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        None,
        Info,
        Warning,
        Error
    }

    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        private UIElement trayPopup;

        public Icon Icon { get; set; }

        public string ToolTipText { get; set; }

        public ICommand LeftClickCommand { get; set; }

        public IntPtr MessageWindowHandle => IntPtr.Zero;

        public Popup TrayPopupResolved { get; private set; }

        public UIElement TrayPopup
        {
            get { return trayPopup; }
            set
            {
                trayPopup = value;
                TrayPopupResolved = new Popup { Child = value, StaysOpen = false };
            }
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
        }

        public void ShowBalloonTip(string title, string message, Icon customIcon, bool largeIcon = false)
        {
        }

        public void Dispose()
        {
            Icon = null;
            TrayPopupResolved = null;
        }
    }
}
