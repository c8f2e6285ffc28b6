using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SystemTrayApp.WpfFormLibrary.ViewModel;

namespace SystemTrayApp.WpfFormLibrary.View
{
    /// <summary>
    /// The About window, bound to AboutViewModel (WPF: it does not run under Mono).
    /// </summary>
    public class AboutView : Window
    {
        public AboutView(AboutViewModel viewModel)
        {
            Title = "About";
            SizeToContent = SizeToContent.WidthAndHeight;
            DataContext = viewModel;
            var panel = new StackPanel { Margin = new Thickness(12) };
            foreach (string field in new[] { "service_name", "service_website", "support_email", "account_id", "account_number", "office_name", "contact_phone", "subscription_status", "last_sync", "Message" })
            {
                var line = new TextBlock();
                line.SetBinding(TextBlock.TextProperty, new Binding(field) { StringFormat = field + ": {0}" });
                panel.Children.Add(line);
            }
            var version = new FrameworkElementFactory(typeof(TextBlock));
            version.SetBinding(TextBlock.TextProperty, new MultiBinding { StringFormat = "{0} {1}", Bindings = { new Binding("Name"), new Binding("Version") } });
            var versions = new ItemsControl { ItemTemplate = new DataTemplate { VisualTree = version } };
            versions.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("ComponentVersions"));
            panel.Children.Add(versions);
            Content = panel;
        }
    }
}
