namespace DrameTia.Database.Pelnero.G4
{
    /// <summary>
    /// G4 keeps its patients in the same files as EzDental (PAT_DAT, ADDRESS, AGING_DA, APPT), read
    /// by the table layouts loaded for the office; EzDental's Patients does the work.
    /// </summary>
    class Patients
    {
        public static bool GetPatients(bool initialSync = false, int CurrentClinic = 1)
        {
            return EzDental.Patients.GetPatients(initialSync, CurrentClinic);
        }
    }
}
