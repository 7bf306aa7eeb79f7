/*
 * Shows a tray icon with a start-up balloon for the life of the application context, and removes
 * it when the context is disposed.
 */
using System.Windows.Forms;

namespace TeldaLia
{
    public class MyCustomApplicationContext : ApplicationContext
    {
        private NotifyIcon notifyIcon;

        public MyCustomApplicationContext()
        {
            notifyIcon = new NotifyIcon();
            // The relative file name is resolved against the current working directory, so a
            // missing icon file throws here.
            notifyIcon.Icon = new System.Drawing.Icon("chrome_token_sign.ico");
            notifyIcon.Text = "Công cụ kí số";
            notifyIcon.Visible = true;
            notifyIcon.ShowBalloonTip(1000, "Công cụ ký số", "Đã chạy", ToolTipIcon.None);
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the NotifyIcon takes the icon out of the tray.
            if (disposing && notifyIcon != null)
            {
                notifyIcon.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
