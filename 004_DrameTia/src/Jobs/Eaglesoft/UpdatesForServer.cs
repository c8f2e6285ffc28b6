/*
 * A Quartz job that runs the Eaglesoft incremental sync through KindUpdatesForServer. It uses the
 * Update methods for patients, accounting, procedures and recall, and the Get methods for
 * appointments and historical data.
 */
using Quartz;
using System.Threading.Tasks;

namespace DrameTia.Jobs.Eaglesoft
{
    /// <summary>The incremental sync of the Eaglesoft offices.</summary>
    public class UpdatesForServer : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            // Tasks run in this order, as the Tasks array under namespace
            // DrameTia.Database.Eaglesoft.
            return KindUpdatesForServer.Run("Eaglesoft",
                KindUpdatesForServer.Task("Patients", "UpdatePatients") + "," +
                KindUpdatesForServer.Task("Appointments", "GetAppointments") + "," +
                KindUpdatesForServer.Task("PatientAccounting", "UpdatePatientAccounting") + "," +
                KindUpdatesForServer.Task("Procedures", "UpdateProcedures") + "," +
                KindUpdatesForServer.Task("Recall", "UpdateRecall") + "," +
                KindUpdatesForServer.Task("HistoricalData", "GetAppointments"));
        }
    }
}
