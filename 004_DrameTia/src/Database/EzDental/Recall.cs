namespace DrameTia.Database.EzDental
{
    /// <summary>
    /// EzDental keeps its recalls in RECPEND and RECTYPE as Pelnero G4 does; G4's Recall does the
    /// work over EzDental's patient list.
    /// </summary>
    class Recall
    {
        public static bool GetRecall(bool initialSync = false, int CurrentClinic = 1)
        {
            Pelnero.G4.DataQuickStore.PatientIdList = DataQuickStore.PatientIdList;
            return Pelnero.G4.Recall.GetRecall(initialSync);
        }
    }
}
