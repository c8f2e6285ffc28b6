using System;
using System.Drawing;
using System.Windows.Forms;
using SystemTrayApp.WpfFormLibrary.Models;
using SystemTrayApp.WpfFormLibrary.View;
using SystemTrayApp.WpfFormLibrary.ViewModel;

namespace SystemTrayApp
{
    /// <summary>
    /// Owns the tray icon and its menu, and opens the About view.
    /// </summary>
    public class ViewManager
    {
        private readonly NotifyIcon _notifyIcon;
        private readonly Timer _activityTimer;

        public ViewManager()
        {
            _notifyIcon = new NotifyIcon
            {
                // The tray icon's art is missing: a blank placeholder stands in.
                Icon = Icon.FromHandle(new Bitmap(16, 16).GetHicon()),
                Text = "GarleVan",
                ContextMenuStrip = new ContextMenuStrip(),
                Visible = true
            };
            _notifyIcon.ContextMenuStrip.Items.Add("About", null, (sender, e) => ShowAboutView());
            _notifyIcon.DoubleClick += (sender, e) => ShowAboutView();

            // The service's keep-alive (PridaNor WelfareCheck.Tray) restarts a tray whose last
            // activity is more than 10 minutes old: it is recorded now and every minute.
            RecordActivity();
            _activityTimer = new Timer { Interval = 60 * 1000 };
            _activityTimer.Tick += (sender, e) => RecordActivity();
            _activityTimer.Start();
        }

        private void RecordActivity()
        {
            PridaNor.Helpers.RegistryUtils.SetValue("API", "TrayLastCheck", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        private void ShowAboutView()
        {
            // WPF types stay inside this method, so the tray starts where WPF is missing (Mono).
            new AboutView(new AboutViewModel(new AboutModel())).Show();
        }
    }
}
