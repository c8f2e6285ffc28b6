/*
 * Supplies the data an About view binds to. The constructor copies text fields from the "About"
 * section of the INI configuration, creates an empty component list and starts a one-second timer.
 * Each tick of that timer rewrites Message, and AddVersionInfo inserts or updates name/version
 * entries in ComponentVersions. Only Icon, Message and ComponentVersions raise change
 * notifications, so later changes to the plain string properties are not reported to bindings.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using ADR_Library.ViewModel;
using SystemTrayApp.WpfFormLibrary.Models;

namespace SystemTrayApp.WpfFormLibrary.ViewModel
{
    public class AboutViewModel : ViewModelBase
    {
        private ObservableCollection<ComponentVersionInfo> _componentVersions;
        private ImageSource _icon;

        public AboutViewModel(AboutModel model)
        {
            this.account_id = Config.INIConfig["About"]["account_id"];
            this.account_number = Config.INIConfig["About"]["account_number"];
            this.subscription_status = Config.INIConfig["About"]["SubscriptionStatus"];
            this.support_email = Config.INIConfig["About"]["support_email"];
            this.service_name = Config.INIConfig["About"]["service_name"];
            this.service_website = Config.INIConfig["About"]["service_website"];
            this.office_name = Config.INIConfig["About"]["office_name"];
            this.contact_phone = Config.INIConfig["About"]["contact_phone"];
            this.last_sync = "33";

            _componentVersions = new ObservableCollection<ComponentVersionInfo>();
            // The timer is tied to the dispatcher of the thread running the constructor.
            // UpdateMessage therefore runs on that thread, and only while that thread pumps
            // messages.
            new DispatcherTimer(TimeSpan.FromMilliseconds(1000), DispatcherPriority.Normal, UpdateMessage, Dispatcher.CurrentDispatcher).Start();
        }

        public ImageSource Icon
        {
            get { return _icon; }
            set
            {
                _icon = value;
                OnPropertyChanged(nameof(Icon));
            }
        }

        public String service_name { get; set; }
        public String service_website { get; set; }
        public String support_email { get; set; }
        public String account_id { get; set; }
        public String account_number { get; set; }
        public String office_name { get; set; }
        public String contact_phone { get; set; }
        public String subscription_status { get; set; }
        public String last_sync { get; set; }

        private int invocationCounter = 0;

        private String message;
        public String Message
        {
            get { return message; }
            set
            {
                message = value;
                OnPropertyChanged(nameof(Message));
            }
        }

        public ObservableCollection<ComponentVersionInfo> ComponentVersions
        {
            get
            {
                return _componentVersions;
            }

            set
            {
                _componentVersions = value;
                OnPropertyChanged(nameof(ComponentVersions));
            }
        }

        /// <summary>
        /// The post-increment formats the count from before this tick: the first tick shows
        /// "Invoked 0 times.", the second "Invoked 1 times.".
        /// </summary>
        private void UpdateMessage(Object sender, EventArgs e)
        {
            Message = String.Format("Invoked {0} times.", invocationCounter++);
        }

        public void AddVersionInfo(string name, string version)
        {
            // Names are compared exactly and case-sensitively, and the return means only the first
            // matching entry is updated.
            foreach (var item in ComponentVersions)
            {
                if (item.Name == name)
                {
                    item.Version = version;
                    // ComponentVersionInfo raises no change events, so an edited entry is
                    // signalled by raising a change for the whole collection. A new entry is
                    // announced by the ObservableCollection's own Add.
                    OnPropertyChanged(nameof(ComponentVersions));
                    return;
                }
            }
            ComponentVersionInfo Info = new ComponentVersionInfo();
            Info.Name = name;
            Info.Version = version;
            ComponentVersions.Add(Info);
        }
    }

    /// <summary>
    /// A plain name/version pair with no change notification. Edits to an entry reach the view only
    /// through the collection notice in AddVersionInfo.
    /// </summary>
    public class ComponentVersionInfo
    {
        public string Name { get; set; }

        public string Version { get; set; }
    }
}
