using System;
using System.Drawing;
using System.Windows.Forms;

namespace velrito.winclient.WinClientEA
{
    /// <summary>
    /// Shows balloons through a notify icon of its own.
    /// </summary>
    public class CustomNotifyIcon
    {
        private NotifyIcon notifyIcon = new NotifyIcon();

        public CustomNotifyIcon()
        {
            // The icon goes with the program: one left to the finalizer holds up its end.
            Application.ApplicationExit += dispose;
        }

        private void dispose(object sender, EventArgs e)
        {
            Application.ApplicationExit -= dispose;
            notifyIcon.Dispose();
        }

        public void ShowBalloon(ToolTipIcon icon, string title, string text, int timeout)
        {
            notifyIcon.Icon = SystemIcons.Information;
            notifyIcon.Visible = true;
            notifyIcon.BalloonTipIcon = icon;
            notifyIcon.BalloonTipTitle = title;
            notifyIcon.BalloonTipText = text;
            notifyIcon.ShowBalloonTip(timeout);
        }
    }
}
