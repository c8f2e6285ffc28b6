namespace DrameTia.Jobs.Dolphin
{
    /// <summary>The full sync of the first office, run as Eaglesoft's, then the incremental schedule.</summary>
    public class InitialSync : Eaglesoft.InitialSync
    {
        protected override string Kind => "Dolphin";
    }
}
