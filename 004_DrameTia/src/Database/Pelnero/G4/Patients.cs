namespace DrameTia.Database.Pelnero.G4
{
    /// <summary>
    /// G4 keeps its patients in the same files as EzDental (PAT_DAT, ADDRESS, AGING_DA, APPT), read
    /// by the table layouts loaded for the office; EzDental's Patients does the work over G4's tables.
    /// </summary>
    class Patients
    {
        public static bool GetPatients(bool initialSync = false, int CurrentClinic = 1)
        {
            EzDental.DataQuickStore.appointments = DataQuickStore.appointments;
            EzDental.DataQuickStore.patients = DataQuickStore.patients;
            EzDental.DataQuickStore.address = DataQuickStore.address;
            EzDental.DataQuickStore.aging = DataQuickStore.aging;
            return EzDental.Patients.GetPatients(initialSync, CurrentClinic);
        }
    }
}
