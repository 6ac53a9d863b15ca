// Stand-in for Ookii.Dialogs.Wpf (not served): the task dialog members 007 calls. There is no
// Windows task dialog here and no user to answer it, so ShowDialog answers as if the user closed
// it: with the Cancel button when there is one, and the verification box stays unchecked.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;

namespace Ookii.Dialogs.Wpf
{
    public enum ButtonType
    {
        Custom,
        Ok,
        Yes,
        No,
        Cancel,
        Retry,
        Close
    }

    public enum TaskDialogIcon
    {
        Custom,
        Warning,
        Error,
        Information,
        Shield
    }

    public class TaskDialogButton
    {
        public TaskDialogButton(ButtonType type)
        {
            ButtonType = type;
        }

        public ButtonType ButtonType { get; }
    }

    public class HyperlinkClickedEventArgs : EventArgs
    {
        public HyperlinkClickedEventArgs(string href)
        {
            Href = href;
        }

        public string Href { get; }
    }

    public class TaskDialog : Component
    {
        public string WindowTitle { get; set; }
        public string MainInstruction { get; set; }
        public string Content { get; set; }
        public string VerificationText { get; set; }
        public string Footer { get; set; }
        public bool EnableHyperlinks { get; set; }
        public TaskDialogIcon MainIcon { get; set; }
        public TaskDialogIcon FooterIcon { get; set; }
        public Icon CustomMainIcon { get; set; }
        public Collection<TaskDialogButton> Buttons { get; } = new Collection<TaskDialogButton>();
        public bool IsVerificationChecked { get; private set; }

        public event EventHandler<HyperlinkClickedEventArgs> HyperlinkClicked;

        public TaskDialogButton ShowDialog(IntPtr owner)
        {
            return Buttons.FirstOrDefault(b => b.ButtonType == ButtonType.Cancel);
        }
    }
}
