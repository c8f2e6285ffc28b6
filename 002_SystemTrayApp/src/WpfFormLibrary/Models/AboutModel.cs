namespace SystemTrayApp.WpfFormLibrary.Models
{
    /// <summary>
    /// The About view's model: AboutViewModel reads its data from the settings file.
    /// </summary>
    public class AboutModel
    {
    }
}
