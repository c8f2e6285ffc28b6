namespace DrameTia.Database.Pelnero.G4
{
    /// <summary>
    /// G4 keeps its operatories in RSC_DAT as EzDental does; EzDental's Locations does the work.
    /// </summary>
    class Locations
    {
        public static bool GetLocations(bool initialSync = false, int CurrentClinic = 1)
        {
            return EzDental.Locations.GetLocations(initialSync, CurrentClinic);
        }
    }
}
