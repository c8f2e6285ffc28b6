namespace DrameTia.Database
{
    /// <summary>
    /// A table's time spent reading the database, processing and sending, as DatabaseTools.DataObject
    /// keeps it.
    /// </summary>
    public class DataProcessingStatistics : DatabaseTools.DataObject
    {
    }

    public static class Statistics
    {
        /// <summary>
        /// Stops the running stopwatch and starts the one of the phase ("database", "processing" or
        /// "sending"), counting one more period of it. A null stats starts a new record for the table.
        /// </summary>
        public static DataProcessingStatistics Start(DataProcessingStatistics stats, string phase, string table = "")
        {
            if (stats == null)
            {
                stats = new DataProcessingStatistics { TableName = table };
            }
            stats.DatabaseStopwatch.Stop();
            stats.ProcessingStopwatch.Stop();
            stats.SendingStopwatch.Stop();
            switch (phase)
            {
                case "database":
                    stats.DatabaseCounter++;
                    stats.DatabaseStopwatch.Start();
                    break;
                case "processing":
                    stats.ProcessingCounter++;
                    stats.ProcessingStopwatch.Start();
                    break;
                case "sending":
                    stats.SendingCounter++;
                    stats.SendingStopwatch.Start();
                    break;
            }
            return stats;
        }
    }
}
