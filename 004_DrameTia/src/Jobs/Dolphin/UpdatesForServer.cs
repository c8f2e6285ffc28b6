/*
 * A Quartz job that runs the Dolphin incremental sync through KindUpdatesForServer. It uses the
 * Get methods for patients, appointments, accounting, procedures and recall, plus
 * HistoricalData.GetAppointments.
 */
using Quartz;
using System.Threading.Tasks;

namespace DrameTia.Jobs.Dolphin
{
    /// <summary>The incremental sync of the Dolphin offices.</summary>
    public class UpdatesForServer : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            // Tasks run in this order, as the Tasks array under namespace
            // DrameTia.Database.Dolphin.
            return KindUpdatesForServer.Run("Dolphin",
                KindUpdatesForServer.Task("Patients", "GetPatients") + "," +
                KindUpdatesForServer.Task("Appointments", "GetAppointments") + "," +
                KindUpdatesForServer.Task("PatientAccounting", "GetPatientAccounting") + "," +
                KindUpdatesForServer.Task("Procedures", "GetProcedures") + "," +
                KindUpdatesForServer.Task("Recall", "GetRecall") + "," +
                KindUpdatesForServer.Task("HistoricalData", "GetAppointments"));
        }
    }
}
