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
        }

        private void ShowAboutView()
        {
            // WPF types stay inside this method, so the tray starts where WPF is missing (Mono).
            new AboutView(new AboutViewModel(new AboutModel())).Show();
        }
    }
}
