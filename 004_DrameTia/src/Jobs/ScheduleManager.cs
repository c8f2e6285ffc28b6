/*
 * Builds and rebuilds the Quartz schedule that drives syncing with the practice management program
 * named by Config.program_name. Initialize and Reinitialize add a fixed set of watchdog jobs
 * through BasicSchedule, then program-specific jobs through SplitPMSTasks. Each job is a row of
 * namespace, class name, start delay in seconds and repeat interval in minutes, passed through
 * RunTaskList into InvokeJob. The on-demand runs (MiniSync, Historical, Insurance, SyncMaint)
 * clear every job with RemoveAllJobs, call the program's database routines directly, then rebuild
 * through Reinitialize. Static flags on Config coordinate all of this: stopProcess halts
 * scheduling and guards rebuilds, and TaskInProgress serializes work between jobs.
 */
using DrameTia.Jobs;
using DrameTia.Settings;
using System;
using System.Collections.Specialized;
using System.Configuration.Install;
using System.Linq;
using IniParser;
using PridaNor;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Triggers;
using System.Threading.Tasks;
using System.ServiceProcess;
using System.Threading;
using System.Management;
using IniParser.Model;
using static Quartz.Impl.Matchers.GroupMatcher<Quartz.TriggerKey>;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using PridaNor.Helpers;
using Quartz.Listener;

namespace DrameTia.Jobs
{
	public class ScheduleManager
	{
		/// <summary>
		/// Together with INIConfig below, Configuration.ini is read once, when the class is first
		/// used. If the file cannot be read, the type initializer throws and every ScheduleManager
		/// member then fails with TypeInitializationException.
		/// </summary>
		public static FileIniDataParser parser = new FileIniDataParser();

		//set defaults
		public static IniData INIConfig = parser.ReadFile(Config.InstallPath + "Configuration.ini");

		/// <summary>
		/// Captured at type load. Initialize refreshes it after reloading config, and Reinitialize
		/// writes it back into Config.program_name, so every program branch below compares against
		/// this value, lowercased.
		/// </summary>
		public static string PMS = Config.program_name;
		
		/// <summary>
		/// Picks one task table for the configured program and schedules it, then starts the
		/// scheduler. When a full update is due, the table is a single InitialSync row; otherwise
		/// it holds the recurring read, write and maintenance rows. A program name outside the six
		/// handled leaves SyncTasks null, so RunTaskList throws, the catch sleeps 30 seconds, and
		/// the scheduler still starts with whatever BasicSchedule already added.
		/// </summary>
		public static void SplitPMSTasks()
		{
			//starting schedule, reset error count
			Config.ErrorCount = 0;

			// Evaluated before the stopProcess check, so its registry reads and SyncSuccess
			// entries happen even when the method then returns early.
			bool NeedCompleteSync = NeedsFullUpdate("");
			// Each cell holds a string[] of namespace, class name, start delay in seconds and
			// repeat interval in minutes, the units InvokeJob applies.
			Array[,] SyncTasks = null; 

			// A halted process gets no program jobs. Reinitialize clears this flag before calling
			// here, so its rebuild is not skipped.
			if (Config.stopProcess)
			{
				return;
			}

			Program.WriteLine("Last Full Update Time: " + Scheduling.LastFullUpdate + ".  Last Incremental Update Time: " + Scheduling.LastUpdate , true, 1);

			// Start delay in seconds for UpdatesForServer.
			string WriteFreq = "5"; //hard code
			// Start delay in seconds for UpdatesFromServer.
			string ReadFreq = "20"; //hard code
			// Used as a start delay in seconds: CheckFrequency times 600. For example, a
			// CheckFrequency of 3 gives 1800 seconds, so Accounting first runs 30 minutes after
			// scheduling.
			string AccountingFreq = (Scheduling.CheckFrequency * 10 * 60).ToString();
			// Same value, used as the DefinitionSync start delay.
			string TransactionFreq = (Scheduling.CheckFrequency * 10 * 60).ToString();
			// Hourly starts 180 seconds after scheduling.
			string SyncMonitorFreq = "180";
			// These two are repeat intervals in minutes, taken straight from the stored scheduling
			// settings.
			string FullWriteFreq = Scheduling.WriteFrequency.ToString();
			string FullReadFreq = Scheduling.ReadFrequency.ToString(); 
			// 1440 minutes, so Accounting repeats once a day.
			string AccountingResetFreq = (24 * 60).ToString();
			// DefinitionSync repeats every 180 minutes.
			string DefinitionSyncFreq = "180";
			// Hourly repeats every 60 minutes.
			string DailyCleanupFreq = "60";

			try
			{
				// Setup Schedule Tasks
				if (Config.appUptime.TotalSeconds < (2 * 60))
				{
					// Only within the first two minutes of uptime is the full-sync decision also
					// recorded through SyncSuccess; later rebuilds skip this entry.
					SyncSuccess.Sync("NeedCompleteSync Status: " + NeedCompleteSync.ToString(), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), 21, 0, 1);
				}

				if (NeedCompleteSync)
				{
					Database.DatabaseTools.ClearDataComparisons(); //when running Initial Sync clear needsUpdate cache
					SyncSuccess.Sync("Starting InitialSync, RecordsFound: 0, RecordsSent: 0, RecordsSentErrors: 0", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), 21, 0, 1);
				}
				if (PMS.ToLower() == "opendental")
				{
					ScheduleBanner("Starting Schedule for OpenDental", "#", true);

					if (NeedCompleteSync)
					{
						// InitialSync starts at once and repeats only every 10000 minutes, about
						// 6.9 days. A later rebuild replaces it with the recurring rows once
						// NeedsFullUpdate returns false.
						SyncTasks = new Array[,]
						{
							{ new string[] { "DrameTia.Jobs.OpenDental", "InitialSync", "0", "10000" } },
						}; //write with delay
					}
					else
					{
						// Each row starts after its delay and repeats forever. Accounting appears
						// only for OpenDental, Eaglesoft and PracticeWorks, and Hourly for every
						// program except PracticeWorks.
						SyncTasks = new Array[,]
						{
							{ new string[] { "DrameTia.Jobs.OpenDental", "UpdatesFromServer", ReadFreq, FullReadFreq } },
							{ new string[] { "DrameTia.Jobs.OpenDental", "UpdatesForServer", WriteFreq, FullWriteFreq } },
							{ new string[] { "DrameTia.Jobs.OpenDental", "Accounting", AccountingFreq, AccountingResetFreq } },
							{ new string[] { "DrameTia.Jobs.OpenDental", "DefinitionSync", TransactionFreq, DefinitionSyncFreq } },
							{ new string[] { "DrameTia.Jobs", "Hourly", SyncMonitorFreq, DailyCleanupFreq } },
						}; //write with delay
					}
				}

				else if (PMS.ToLower() == "pelnero")
				{
					SyncSuccess.Sync("Config.PMSVersion: " + Config.PMSVersion.ToString(), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), 0, 0, 1);
					Program.WriteLine("Config.PMSVersion: " + Config.PMSVersion.ToString(), false, 1);

					// Tests the numeric PMSVersion: 40 selects the PelneroG4 job classes, and any
					// other value selects the Pelnero ones.
					if (Config.PMSVersion != 40)
					{
						ScheduleBanner("Starting Schedule for Pelnero", "#", true);

						if (NeedCompleteSync)
						{
							SyncTasks = new Array[,]
							{
								{ new string[] { "DrameTia.Jobs.Pelnero", "InitialSync", "0", "10000" } },
							}; //write with delay
						}
						else
						{
							SyncTasks = new Array[,]
							{
								{ new string[] { "DrameTia.Jobs.Pelnero", "UpdatesFromServer", ReadFreq, FullReadFreq } },
								{ new string[] { "DrameTia.Jobs.Pelnero", "UpdatesForServer", WriteFreq, FullWriteFreq } },
								{ new string[] { "DrameTia.Jobs.Pelnero", "DefinitionSync", TransactionFreq, DefinitionSyncFreq } },
								{ new string[] { "DrameTia.Jobs", "Hourly", SyncMonitorFreq, DailyCleanupFreq } },
							}; //write with delay
						}
					}
					else
					{
						ScheduleBanner("Starting Schedule for Pelnero G4", "#", true);

						if (NeedCompleteSync)
						{
							SyncTasks = new Array[,]
							{
								{ new string[] { "DrameTia.Jobs.PelneroG4", "InitialSync", "0", "10000" } },
							}; //write with delay
						}
						else
						{
							// G4 gets no Accounting or DefinitionSync rows.
							SyncTasks = new Array[,]
							{
								{ new string[] { "DrameTia.Jobs.PelneroG4", "UpdatesFromServer", ReadFreq, FullReadFreq } },
								{ new string[] { "DrameTia.Jobs.PelneroG4", "UpdatesForServer", WriteFreq, FullWriteFreq } },
								{ new string[] { "DrameTia.Jobs", "Hourly", SyncMonitorFreq, DailyCleanupFreq } },
							}; //write with delay
						}
					}
				}

				else if (PMS.ToLower() == "eaglesoft")
				{
					ScheduleBanner("Starting Schedule for Eaglesoft", "#", true);

					if (NeedCompleteSync)
					{
						SyncTasks = new Array[,]
						{
							{ new string[] { "DrameTia.Jobs.Eaglesoft", "InitialSync", "0", "10000" } },
						}; //write with delay
					}
					else
					{
						SyncTasks = new Array[,]
						{
							{ new string[] { "DrameTia.Jobs.Eaglesoft", "UpdatesFromServer", ReadFreq, FullReadFreq} },
							{ new string[] { "DrameTia.Jobs.Eaglesoft", "UpdatesForServer", WriteFreq, FullWriteFreq} },
							{ new string[] { "DrameTia.Jobs.Eaglesoft", "Accounting", AccountingFreq, AccountingResetFreq } },
							{ new string[] { "DrameTia.Jobs.Eaglesoft", "DefinitionSync", TransactionFreq, DefinitionSyncFreq } },
							{ new string[] { "DrameTia.Jobs", "Hourly", SyncMonitorFreq, DailyCleanupFreq } },
						}; //write with delay
					}
				}

				else if (PMS.ToLower() == "practiceworks")
				{
					ScheduleBanner("Starting Schedule for PracticeWorks", "#", true);

					if (NeedCompleteSync)
					{
						// PracticeWorks is the only program whose InitialSync waits 20 seconds
						// instead of starting at once.
						SyncTasks = new Array[,]
						{
							{ new string[] { "DrameTia.Jobs.PracticeWorks", "InitialSync", "20", "10000" } },
						}; //write with delay
					}
					else
					{
						SyncTasks = new Array[,]
						{
							{ new string[] { "DrameTia.Jobs.PracticeWorks", "UpdatesFromServer", ReadFreq, FullReadFreq} },
							{ new string[] { "DrameTia.Jobs.PracticeWorks", "UpdatesForServer", WriteFreq, FullWriteFreq} },
							{ new string[] { "DrameTia.Jobs.PracticeWorks", "Accounting", AccountingFreq, AccountingResetFreq } },
							{ new string[] { "DrameTia.Jobs.PracticeWorks", "DefinitionSync", TransactionFreq, DefinitionSyncFreq } },
						}; //write with delay
					}
				}

				else if (PMS.ToLower() == "ezdental")
				{					
					ScheduleBanner("Starting Schedule for EzDental. NeedCompleteSync=" + NeedCompleteSync.ToString(), "#", true);

					if (NeedCompleteSync)
					{
						SyncTasks = new Array[,]
						{
							{ new string[] { "DrameTia.Jobs.EzDental", "InitialSync", "0", "10000" } },
						}; //write with delay
					}
					else
					{
						SyncTasks = new Array[,]
						{
							{ new string[] { "DrameTia.Jobs.EzDental", "UpdatesFromServer", ReadFreq, FullReadFreq} },
							{ new string[] { "DrameTia.Jobs.EzDental", "UpdatesForServer", WriteFreq, FullWriteFreq} },
							{ new string[] { "DrameTia.Jobs", "Hourly", SyncMonitorFreq, DailyCleanupFreq } },
						}; //write with delay
					}
				}

				else if (PMS.ToLower() == "dolphin")
				{
					ScheduleBanner("Starting Schedule for Dolphin", "#", true);

					if (NeedCompleteSync)
					{
						SyncTasks = new Array[,]
						{
							{ new string[] { "DrameTia.Jobs.Dolphin", "InitialSync", "0", "10000" } },
						}; //write with delay
					}
					else
					{
						SyncTasks = new Array[,]
						{
							{ new string[] { "DrameTia.Jobs.Dolphin", "UpdatesFromServer", ReadFreq, FullReadFreq} },
							{ new string[] { "DrameTia.Jobs.Dolphin", "UpdatesForServer", WriteFreq, FullWriteFreq} },
							{ new string[] { "DrameTia.Jobs", "Hourly", SyncMonitorFreq, DailyCleanupFreq } },
						}; //write with delay
					}
				}

				// Casts every cell to string[] and schedules it. A null table or a non-numeric
				// delay throws here and is absorbed by the catch below.
				RunTaskList(SyncTasks);
				

				// Reads the first configured office; an empty office list throws and also lands in
				// the catch.
				Program.WriteLine("Office: " + Config.Offices[0].ClinicName, false, 1);

			}
			catch
			{
				// Any failure above is swallowed after a 30-second pause, and the scheduler is
				// still started below.
				Thread.Sleep(30000);
			}

			try
			{
				// Starts firing whatever triggers exist, including the BasicSchedule ones.
				Scheduling.CurrentSchedule.Start();
			}
			catch
			{
				// Records the failed start in Scheduling.isRunning, then pauses 30 seconds.
				Scheduling.isRunning = false;
				Thread.Sleep(30000);
            }

		}

		/// <summary>
		/// Deletes the job behind every trigger in any group and logs each job name with Reason. It
		/// clears QueryInProgress even when no scheduler exists. InvokeJob keys each job and
		/// trigger by a fixed name, so this clearing is what lets the same names be scheduled
		/// again.
		/// </summary>
		public static void RemoveAllJobs(string Reason)
		{	
			if (Scheduling.CurrentSchedule != null)
			{
				IScheduler sched = Scheduling.CurrentSchedule;

				foreach (var thisTriggerOld in sched.GetTriggerKeys(AnyGroup()).Result)
				{
					var trigger = sched.GetTrigger(thisTriggerOld);
					Program.WriteLine("Removing -" + trigger.Result.JobKey.Name + " for: " + Reason, false, 1);
					sched.DeleteJob(trigger.Result.JobKey);
					sched.UnscheduleJob(thisTriggerOld);
				}
            }

			Config.QueryInProgress = false;
		}

		/// <summary>
		/// Centers ScheduleName by repeating AccentMarker (100 - length) / 2 times on each side;
		/// for example, a 32-character name gets 34 markers per side. A name over 100 characters
		/// makes the count negative, and Enumerable.Repeat then throws ArgumentOutOfRangeException.
		/// </summary>
		public static void ScheduleBanner(string ScheduleName, string AccentMarker = "*", bool ExtraLines = false)
		{
			int schedLength = ScheduleName.Length;
			string header = string.Concat(Enumerable.Repeat(AccentMarker, (100-schedLength) / 2)) ;

			Program.WriteLine(header + "  " + ScheduleName + "  " + header, true, 1, ExtraLines);
		}

		/// <summary>
		/// Decides whether the next schedule should be a full InitialSync. It returns true in three
		/// cases: an InitialSyncCompleted value that fails the check below, no LastFullUpdate for
		/// the clinic, or an elapsed time plus randomizer that reaches 2880.
		/// </summary>
		public static bool NeedsFullUpdate(string LastFullUpdateTime = "", int ClinicNum = 1)
		{
			//Implement Registry First
			if (LastFullUpdateTime == "")
			{
				// An empty argument falls back to Clinic-1's stored value, whatever ClinicNum is.
				LastFullUpdateTime = RegistryUtils.GetValue("Clinic-1", "LastFullUpdate", "DrameTia.log");
				Program.WriteLine("LastFullUpdateTime == \"\", got value " + LastFullUpdateTime + " from registry", true, 1);
            }

			//InitialSyncComplete should = false such as upon a new installation, while running InitialSync then set to true
			if (RegistryUtils.GetValue("Clinic-" + ClinicNum.ToString(), "InitialSyncCompleted", "DrameTia.log").ToLower() == "false" ||
				string.IsNullOrEmpty(RegistryUtils.GetValue("Clinic-1", "InitialSyncCompleted", "DrameTia.log")))
			{
				// The first test reads this clinic's value and the second always reads Clinic-1's;
				// either one alone forces a full update.
				SyncSuccess.Sync("NeedsFullUpdate returns true because InitialSyncCompleted = false", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), 21, 0, 1);
				Program.WriteLine("NeedsFullUpdate returns true because InitialSyncCompleted = false", true, 1);
				return true;
            }

			// Used only to add the Eaglesoft offset below.
			string softwareName = RegistryUtils.GetValue("Clinic-" + ClinicNum.ToString(), "SoftwareName", "DrameTia.log");

			// The emptiness test reads this clinic's registry value, while the time itself comes
			// from LastFullUpdateTime.
			if (RegistryUtils.GetValue("Clinic-" + ClinicNum.ToString(), "LastFullUpdate", "DrameTia.log") != "")
			{
				// Stays at the threshold if parsing fails, so an unparseable time forces a full
				// update.
				int diffInMinutes = 2880; //2880min == 48hours == 2days
				// Fifty times ScheduleRandomizer: a randomizer of 2 gives 100, and Eaglesoft adds
				// 200 more for 300.
				int randomizerFactor = 5 * Config.ScheduleRandomizer * 10;
				if (softwareName.ToLower() == "eaglesoft")
				{
					randomizerFactor = randomizerFactor + 200;
                }

				try
				{
					// The offset is added to the elapsed value, so the threshold is reached
					// sooner. With an offset of 100, a DiffFromNow result of 2780 already sums to
					// 2880. The text must match yyyy-MM-dd HH:mm:ss exactly.
					diffInMinutes = Time.DiffFromNow(DateTime.ParseExact(LastFullUpdateTime, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)) + randomizerFactor;
				}
				catch
				{
					Program.WriteLine("Error getting LastFullUpdate during NeedsFullUpdate()", true, 1);
                }

				if (diffInMinutes >= 2880) {
					SyncSuccess.Sync("NeedsFullUpdate returns true because diff = " + diffInMinutes.ToString(), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), 21, 0, 1);
					Program.WriteLine("NeedsFullUpdate returns true because diff = " + diffInMinutes.ToString(), true, 1);
					return true;
				}
				else
				{
					SyncSuccess.Sync("NeedsFullUpdate returns false", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), 21, 0, 1);
					return false;
				}
			}
			else
			{
				Program.WriteLine("NeedsFullUpdate returns true because LastFullUpdate = " + LastFullUpdateTime, true, 1);
				return true;
			}
		}

		/// <summary>
		/// Blocks the caller while Config.TaskInProgress is set, sleeping MediumWait per loop and
		/// copying the loop count to the registry. It logs at level 8 every loop and at level 1
		/// every 50th loop. From loop 201 it calls CloseService on each further loop. It never sets
		/// TaskInProgress itself, and exceptions are logged and swallowed.
		/// </summary>
		public static void preventOverlap(string taskname = "")
		{
			try
			{
				int preventOverlapCounter = 0;

				while (Config.TaskInProgress)
				{
					Program.WriteLine("ScheduleHelper Message: preventOverlap() has been waiting a while for: " + taskname + ". Current loop counter is: " + preventOverlapCounter.ToString() + ". Current Task is: " + Config.CurrentTask, false, 8);

					Thread.Sleep(Config.MediumWait);
					preventOverlapCounter = preventOverlapCounter + 1;
					RegistryUtils.SetValue("SyncOptions", "preventOverlapCounter", preventOverlapCounter.ToString(), false, "PridaNor.log");

					if (preventOverlapCounter % 50 == 0)
					{
						Program.WriteLine("ScheduleHelper Message: preventOverlap() has been waiting a while for: " + taskname + ". Current loop counter is: " + preventOverlapCounter.ToString() + ". Current Task is: " + Config.CurrentTask, false, 1);
					}

					if (preventOverlapCounter > 200)
					{
						Program.WriteLine("preventOverlap() over 200, stopping service so it can be restarted ", false, 1);
						KeepAliveScripts.CloseService("preventOverlap() over 1000", "PridaNor.log");
					}

				}
				// Reset only when the wait ends normally; an exception leaves the last count in
				// the registry.
				RegistryUtils.SetValue("SyncOptions", "preventOverlapCounter", "0", false, "PridaNor.log");

			}
			catch (Exception ex)
			{
				Program.WriteLine("preventOverlap() had an error for: " + taskname + ". Error: " + ex.Message, false, 1);
			}


		}

		/// <summary>
		/// Schedules each row unless its class name appears, case-insensitively, as a substring of
		/// the SkipSection registry value. For example, "Accounting,Hourly" skips both, and "Sync"
		/// would skip InitialSync and DefinitionSync. Returns false only when Config.stopProcess is
		/// set; the rows are scheduled either way.
		/// </summary>
		public static bool RunTaskList(Array[,] SyncTasks)
		{
			//run sync tasks
			string skipSection = RegistryUtils.GetValue("SyncOptions", "SkipSection", "DrameTia.log");
			bool error = false;
			string tempNameSpace = "";
			string tempMethodName = "";
			int tempStartDelay = 0;
			int tempRepeatFrequency = 0;
			// foreach walks the two-dimensional array cell by cell, and each cell must be a
			// string[] or the cast throws.
			foreach (string[] element in SyncTasks)
			{
				tempNameSpace = element[0];
				tempMethodName = element[1];
				// Convert.ToInt32 throws on non-numeric text; the exception leaves this method,
				// and later rows are not scheduled.
				tempStartDelay = Convert.ToInt32(element[2]);
				tempRepeatFrequency = Convert.ToInt32(element[3]);

                if (!skipSection.ToLower().Contains(tempMethodName.ToLower()))
                {
					InvokeJob(tempNameSpace, tempMethodName, tempStartDelay, tempRepeatFrequency);
                }
			}

			if (error || Config.stopProcess)
			{
				return false;
			}
			else
			{
				return true;
			}
			
			
		}

		/// <summary>
		/// Resolves the job class by full name, such as "DrameTia.Jobs" plus "CheckForRestart". Its
		/// trigger first fires StartDelay seconds from now and repeats every RepeatFrequency
		/// minutes. Job and trigger are both keyed by methodName alone, so scheduling a name
		/// already present fails. Such failures, like any other here, are reported twice through
		/// Errors.GeneralException with office 1's bearer token and are not rethrown.
		/// </summary>
		public static void InvokeJob(string NameSpace, string methodName, int StartDelay, int RepeatFrequency)
		{
			try
			{

				Type type = Type.GetType(NameSpace + "." + methodName);

				IJobDetail job = JobBuilder.Create()
					.OfType(type)
					.WithIdentity(methodName)
					.Build();

				// Trigger the job to run now, and then repeat every 1 ( Repeat Freq); a run that comes
				// due while another job holds the single worker runs once that job ends.
				ITrigger trigger = TriggerBuilder.Create()
				  .WithIdentity(methodName)
				  .WithSimpleSchedule(x => x
					.WithIntervalInMinutes(RepeatFrequency)
					.RepeatForever()
					.WithMisfireHandlingInstructionFireNow())
					.StartAt(DateTimeOffset.UtcNow.AddSeconds(StartDelay))
				  .Build();

				Scheduling.CurrentSchedule.ScheduleJob(job, trigger);
                Program.WriteLine("Adding to scheduler: " + NameSpace + ", " + "MethodName: " + methodName + ", " + "startDelay (seconds): " + StartDelay + ", " + "Repeat (minutes): " + RepeatFrequency, true, 1);

			}
			catch (Exception ex)
			{
				Errors.GeneralException(ex, "Error InvokeJob", "Exception in: " + NameSpace + ", during: " + methodName, "", Settings.Office.GetOffice(1).BearerToken, "DrameTia.log");
				Errors.GeneralException(ex, "Error InvokeJob", "Incoming variables were -- NameSpace: " + NameSpace + ", methodName: " + methodName + ", StartDelay: " + StartDelay + ", RepeatFrequency: " + RepeatFrequency , "", Settings.Office.GetOffice(1).BearerToken, "DrameTia.log");
			}
		}

		/// <summary> 
		/// This schedule checks to make sure the program is still running, if it is not then it will restart it.
		/// </summary>
		public static async Task BasicSchedule()
		{
			// Here the randomizer is in minutes: with a value of 2 it is 10, so ReInitialize first
			// runs after 80 minutes and then every 100 minutes.
			int randomizerFactor = 5 * Config.ScheduleRandomizer;
			// Three single-cell rows for the watchdog jobs, added alongside whatever SplitPMSTasks
			// schedules.
			Array[,] SyncTasks = new Array[3, 1];
				// GetRuntimeInfo starts immediately and repeats every CheckFrequency minutes.
				SyncTasks[0, 0] = new string[] { "DrameTia.Jobs", "GetRuntimeInfo", "0", Scheduling.CheckFrequency.ToString() };
				// Starts after 15 seconds and repeats every three times CheckFrequency minutes,
				// for example 15 minutes when CheckFrequency is 5.
				SyncTasks[1, 0] = new string[] { "DrameTia.Jobs", "CheckForRestart", "15", (Scheduling.CheckFrequency * 3).ToString() };
				SyncTasks[2, 0] = new string[] { "DrameTia.Jobs", "ReInitialize", (randomizerFactor * 8 * 60).ToString(), (randomizerFactor * 10).ToString() };



			// No await runs in this method, so it completes synchronously, and callers that
			// discard its task still have these jobs scheduled before their next line.
			RunTaskList(SyncTasks);
			// Logs the delay in minutes, eight times the factor, which is the seconds value above
			// divided by 60.
			ScheduleBanner("Initializing BasicSchedule, ReInitialize in: " + (randomizerFactor * 8).ToString() + " minutes");
		}

		/// <summary>
		/// Startup path: reloads config, starts a background version and disk-speed probe, resets
		/// flags, then adds the watchdog jobs and the program jobs. The scheduler itself is started
		/// inside SplitPMSTasks.
		/// </summary>
		public static async void Initialize()
		{
			Config.GetConfig();
			PMS = Config.program_name;

			//start a background thread for PMS version (has to wait for COM DLL to load)
			Thread BackgroundThread = new Thread(delegate ()
			{
				Thread.CurrentThread.IsBackground = true;
				try
				{
					GetPMSVersion.SearchPMSVersion("DrameTia.log", false);
					Config.HddSpeed = ComputerStats.TestHddSpeed();
				}
				catch (Exception ex)
				{
					Program.WriteLine("Error with SearchPMSVersion: " + ex.Message, false, 2);
				}
			});
			// Nothing joins this thread, so the schedule is built below without waiting for the
			// version search to finish.
			BackgroundThread.Start();



			// This setting is reset to "false" on every startup, before SplitPMSTasks consults
			// NeedsFullUpdate.
			SyncSettings.Quarera.InitialSyncCompleted = "false";
			Program.WriteLine("Initializing Schedule", true, 1);

			Config.TaskInProgress = false;
            // Sending ALL tasks to scheduling Manager

            //start basic schedule
            BasicSchedule();
            SplitPMSTasks();
			// Cleared again once SplitPMSTasks returns, including after its 30-second failure
			// pauses.
			Config.TaskInProgress = false;

            //write and delete old logs
            LogManagement.CheckAllLogs();
		}

		/// <summary>
		/// Tears down and rebuilds the whole schedule, using Config.stopProcess as a re-entry
		/// guard: a call arriving while another rebuild holds it returns at once. The flag stays
		/// set through the pause, log check, job removal and BasicSchedule; that makes RunTaskList
		/// return false, though the jobs are still added. It is cleared before SplitPMSTasks, which
		/// would otherwise return without program jobs.
		/// </summary>
		public static async void Reinitialize(string Reason = "Scheduled Reinitialization")
        {
			if (Config.stopProcess)
			{
				return; //check for reinit flooding on login
			}
			Config.GetConfig();
			Config.stopProcess = true;
			Config.ErrorCount = 0;
			Config.RecordsFound = 0;
			Config.RecordsSent = 0;
			Config.RecordsSentErrors = 0;
			// Blocks the calling thread for 20 seconds while stopProcess is set.
			Thread.Sleep(20000);
			
			//write and delete old logs
			LogManagement.CheckAllLogs();

			Program.WriteLine("Reinitializing Schedule for: " + Reason, true, 1);

			RemoveAllJobs("ReInitialize");

			BasicSchedule();

			Config.stopProcess = false;
			// Writes the name captured earlier back over whatever GetConfig loaded; SplitPMSTasks
			// branches on PMS, not on this field.
			Config.program_name = PMS;
			SplitPMSTasks();
		}

		/// <summary> 
		///MiniSync is an sync without a prompt or notice to the user. used for moving updates quicker and syncing procedures from PMS to server
		/// </summary>
		public static void MiniSync()
		{
			Database.DatabaseTools.ClearDataComparisons();
			Program.WriteLine("Incremental Update Requested", true, 1);

			// With every job removed, no scheduled run fires during the direct pulls below.
			RemoveAllJobs("MiniSync");

			Config.stopProcess = false; //allows a stopped schedule to restart

			// Reinitialize runs inside this loop once per enabled office, each time with its
			// 20-second pause. With no enabled office, the jobs removed above are not rebuilt
			// here.
			for (int i = 0; i <= Config.Offices.Count - 1; i++)
			{
				DrameTia.Settings.Office thisOffice = Config.Offices[i];
				// Only the exact string "true" enables an office.
				if (thisOffice.ClinicEnabled == "true")
				{
					// Only the OpenDental calls use thisOffice.id; the Pelnero, Eaglesoft and
					// PracticeWorks calls pass clinic 1. EzDental and Dolphin have no branch, so
					// for them only the rebuild happens.
					if (PMS.ToLower() == "opendental")
					{
						JSONDataSources.HttpRequestService.GetMessages(thisOffice);
						Database.OpenDental.Appointments.GetAppointments(false, thisOffice.id);
						Database.OpenDental.Procedures.GetProcedures(false, thisOffice.id);
						Database.OpenDental.Patients.GetPatients(false, thisOffice.id);
						Database.OpenDental.PatientAccounting.GetPatientAccounting(false, thisOffice.id);
					}
					else if (PMS.ToLower() == "pelnero")
					{
						// Tests the string Config.program_version against "40", where
						// SplitPMSTasks tests the numeric Config.PMSVersion.
						if (Config.program_version != "40")
						{
							Database.Pelnero.Patients.GetPatients(false, 1);
							Database.Pelnero.Appointments.GetAppointments(false, 1);
							Database.Pelnero.Procedures.GetProcedures(false, 1);
							Database.Pelnero.PatientAccounting.GetPatientAccounting(false, 1);
						}
						else
						{
							Database.Pelnero.G4.Patients.GetPatients(false);
							Database.Pelnero.G4.Appointments.GetAppointments(false);
							Database.Pelnero.G4.Procedures.GetProcedures(false);
						}
					}
					else if (PMS.ToLower() == "eaglesoft")
					{
						Database.Eaglesoft.Appointments.GetAppointments(false, 1);
						Database.Eaglesoft.Procedures.UpdateProcedures(false, 1);
						Database.Eaglesoft.Patients.UpdatePatients(false, 1);
						Database.Eaglesoft.PatientAccounting.UpdatePatientAccounting(false, 1);
					}
					else if (PMS.ToLower() == "practiceworks")
					{
						Database.PracticeWorks.Appointments.UpdateAppointments(false, 1);
						Database.PracticeWorks.Procedures.UpdateProcedures(false, 1);
						Database.PracticeWorks.Patients.GetPatients(false, 1);
						Database.PracticeWorks.PatientAccounting.UpdatePatientAccounting(false, 1);
					}

					//restart schedule
					Reinitialize("ScheduleManager MiniSync");
				}
			}
		}
		/// <summary>
		/// Pulls up to 36 months of past data from the configured program, then rebuilds the
		/// schedule. The cutoff is stored in SyncSettings.GarleVan before any pull runs. Pelnero
		/// with version "40", EzDental and Dolphin pull nothing but are still rebuilt.
		/// </summary>
		public static void Historical()
		{
			DrameTia.Database.DatabaseTools.ClearDataComparisons();
			Program.WriteLine("Historical Update Requested", true, 1);

			RemoveAllJobs("Historical");

			DateTime minDate = DateTime.Now;
			// The cutoff is 36 calendar months before now, at the same time of day.
			minDate = minDate.AddMonths(-36);
			SyncSettings.GarleVan.HistoricalMinimumRecordDate = minDate.ToString("yyyy-MM-dd HH:mm:ss");

			Config.stopProcess = false; //allows a stopped schedule to restart

			if (PMS.ToLower() == "opendental")
			{
				Database.OpenDental.HistoricalData.GetAppointments(false, 1);
				Database.OpenDental.HistoricalData.GetProcedures();
			}
			else if (PMS.ToLower() == "pelnero")
			{
				if (Config.program_version != "40")
				{
					Database.Pelnero.HistoricalData.GetAppointments(true, 1);
				}
			}
			else if (PMS.ToLower() == "eaglesoft")
			{
				Database.Eaglesoft.HistoricalData.GetAppointments(false, 1);
				Database.Eaglesoft.HistoricalData.GetProcedures();
			}
			else if (PMS.ToLower() == "practiceworks")
			{
				Database.PracticeWorks.HistoricalData.GetAppointments(false, 1);
				Database.PracticeWorks.HistoricalData.GetProcedures(false, 1);
			}

			//restart schedule
			Reinitialize("ScheduleManager Historical");
		}

		/// <summary>
		/// Follows the same order as Historical: clear jobs, pull insurance data for clinic 1, then
		/// rebuild. Pelnero "40", EzDental and Dolphin pull nothing.
		/// </summary>
		public static void Insurance()
        {
			DrameTia.Database.DatabaseTools.ClearDataComparisons();
			Program.WriteLine("Insurance Update Requested", true, 1);

			RemoveAllJobs("Insurance");

			Config.stopProcess = false; //allows a stopped schedule to restart

			if (PMS.ToLower() == "opendental")
			{
				Database.OpenDental.Insurance.GetInsurance(false, 1);
			}
			else if (PMS.ToLower() == "pelnero")
			{
				if (Config.program_version != "40")
				{
					Database.Pelnero.Insurance.GetInsurance(false, 1);
				}
			}
			else if (PMS.ToLower() == "eaglesoft")
			{
				Database.Eaglesoft.Insurance.GetInsurance(false, 1);
			}
			else if (PMS.ToLower() == "practiceworks")
			{
				Database.PracticeWorks.Insurance.GetInsurance(false, 1);
			}


			//restart schedule
			Reinitialize("ScheduleManager Insurance");
		}
		
		/// <summary>
		/// Runs the program's CleanOld routine for clinic 1, records a "syncmaint" entry through
		/// SyncSuccess, then rebuilds. Unlike the other on-demand runs it covers EzDental; Dolphin
		/// and Pelnero "40" get only the entry and the rebuild.
		/// </summary>
		public static void SyncMaint()
        {
			DrameTia.Database.DatabaseTools.ClearDataComparisons();
			Program.WriteLine("SyncMaint Update Requested", true, 1);

			//syncmaint only
			RemoveAllJobs("SyncMaint");

			Config.stopProcess = false; //allows a stopped schedule to restart


			if (PMS.ToLower() == "opendental")
			{
				Database.OpenDental.CleanOld.CleanIt(false, 1);
			}
			else if (PMS.ToLower() == "pelnero")
			{
				if (Config.program_version != "40")
				{
					Database.Pelnero.CleanOld.CleanIt(false, 1);
				}
			}
			else if (PMS.ToLower() == "eaglesoft")
			{
				Database.Eaglesoft.CleanOld.CleanIt(false, 1);
			}
			else if (PMS.ToLower() == "practiceworks")
			{
				Database.PracticeWorks.CleanOld.CleanIt(false, 1);
			}
			else if (PMS.ToLower() == "ezdental")
			{
				Database.EzDental.CleanOld.CleanIt(false, 1);
			}

			//syncned, not by syncservice tho (we can't guarantee 5 min delay between syncs)
			SyncSuccess.Sync("syncmaint", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

			//restart schedule
			Reinitialize("ScheduleManager SyncMaint");
			
		}


		/// <summary>
		/// Adds only the watchdog jobs, clears TaskInProgress and checks logs; it neither schedules
		/// program jobs nor starts the scheduler. The watchdog job names must be free, since
		/// InvokeJob reports a name that is still scheduled as an error.
		/// </summary>
		public static async void MACConflict()
		{
            //start basic schedule
            BasicSchedule();
			Config.TaskInProgress = false;

			//write and delete old logs
			LogManagement.CheckAllLogs();
		}
		
		/// <summary>
		/// Waits without limit, polling every ShortWait, until no task is marked in progress, then
		/// runs the monitoring checks and clears TaskInProgress. It runs on the scheduler's single
		/// worker thread, so no other job runs meanwhile.
		/// </summary>
		public static void CheckForRestart()
		{
            while (Config.TaskInProgress)
			{
				Thread.Sleep(Config.ShortWait);
			}

            Monitoring.CheckForRestart();
			Config.TaskInProgress = false;
			
		}

		/// <summary>
		/// Builds the scheduler factory with an in-memory job store and one worker thread. Jobs
		/// therefore never run in parallel, a trigger that comes due while another job runs waits
		/// for it, and nothing survives a process exit. It only stores the factory; no scheduler is
		/// created here.
		/// </summary>
		public static void SetScheduleOptions()
		{
			NameValueCollection properties = new NameValueCollection();
			properties["quartz.serializer.type"] = "binary";
			properties["quartz.scheduler.instanceName"] = "DrameTia";
			properties["quartz.jobStore.type"] = "Quartz.Simpl.RAMJobStore, Quartz";
			properties["quartz.threadPool.threadCount"] = "1";
			Scheduling.ScheduleFactory = new StdSchedulerFactory(properties);
		}

	}

}
