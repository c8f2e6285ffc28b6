/*
 * Holds shared static scheduling state: a Quartz scheduler factory, scheduler references, a
 * running flag, frequency settings and the times or text of the last updates, database query and
 * JSON post.
 */
using Quartz;
using Quartz.Impl;

namespace DrameTia
{
  public static class Scheduling
  {
    public static IScheduler CurrentSchedule;
    public static bool isRunning = false;
    /// <summary>
    /// The factory is created once during type initialization and shared by every caller.
    /// </summary>
    public static ISchedulerFactory ScheduleFactory = new StdSchedulerFactory();
    public static IScheduler BasicSchedule = null;
    public static int ReadFrequency = 5;
    public static int WriteFrequency = 5;
    public static int CheckFrequency = 3;
    public static string LastUpdate = string.Empty;
    public static string LastFullUpdate = string.Empty;
    public static string LastHistoricalUpdate = string.Empty;
    public static string LastInsuranceUpdate = string.Empty;
    public static System.DateTime LastDatabaseQuery;
    public static System.DateTime LastPostJSON;
  }
}
