namespace DrameTia.Database.OpenDental.LocalInstall
{
    /// <summary>
    /// An appointment of the local OpenDental install, as the web-schedule write-back builds it.
    /// </summary>
    public class AppointmentModel
    {
    }
}
