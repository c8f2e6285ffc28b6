/*
 * Runs sync tasks named by text. RunTaskFromJson reads a JSON list and RunTaskList a grid of
 * string arrays, and both hand each task to RunTask. RunTask finds the class by full name in any
 * loaded assembly and calls its public static method through reflection. A task fails when it
 * throws or returns false, and each failure raises Config.ErrorCount. The first failure that does
 * not ignore errors ends the list with false.
 */
using DrameTia.Settings;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace DrameTia.Helpers
{
    public static class General
    {
        /// <summary>
        /// Runs the tasks of a task list, [{NameSpace, Tasks:[{Class, Method, InitialSync, IgnoreErrors}]}],
        /// in order, each as Class.Method(InitialSync, office id). A task that fails (throws or returns
        /// false) is reported and counted, and ends the list as failed unless it ignores errors.
        /// </summary>
        public static bool RunTaskFromJson(string json, Office office)
        {
            foreach (JToken group in JArray.Parse(json))
            {
                foreach (JToken task in group["Tasks"])
                {
                    if (Config.stopProcess) return false;
                    // A missing InitialSync or IgnoreErrors gives a null int?, which is not 1, so
                    // both default to false.
                    bool initialSync = (int?)task["InitialSync"] == 1;
                    bool ignoreErrors = (int?)task["IgnoreErrors"] == 1;
                    if (!RunTask((string)group["NameSpace"], (string)task["Class"], (string)task["Method"], initialSync, office.id) && !ignoreErrors)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Runs rows of {Class, Method, InitialSync ("true"), IgnoreErrors ("true")} of one namespace
        /// for office 1, as RunTaskFromJson does.
        /// </summary>
        public static bool RunTaskList(string NameSpace, Array[,] tasks)
        {
            foreach (Array row in tasks)
            {
                if (Config.stopProcess) return false;
                string[] task = (string[])row;
                // A row of fewer than three or four strings leaves InitialSync or IgnoreErrors
                // false. The office id is always 1.
                if (!RunTask(NameSpace, task[0], task[1], task.Length > 2 && task[2] == "true", 1) && !(task.Length > 3 && task[3] == "true"))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool RunTask(string NameSpace, string className, string methodName, bool initialSync, int officeId)
        {
            try
            {
                Program.WriteLine("Running task " + NameSpace + "." + className + "." + methodName + " for office " + officeId, false, 5);
                // First throws when no loaded assembly has the type. A missing method leaves
                // method null, and the next line throws. Both cases land in the catch as a
                // failure.
                MethodInfo method = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(NameSpace + "." + className)).First(t => t != null)
                    .GetMethod(methodName, BindingFlags.Public | BindingFlags.Static);
                object[] arguments = method.GetParameters()
                    .Select((p, i) => i == 0 ? initialSync : i == 1 ? officeId : p.DefaultValue).ToArray();
                object result = method.Invoke(null, arguments);
                // Only a bool false fails the task; a void method or another return type counts as
                // success.
                if (result is bool succeeded && !succeeded)
                {
                    Interlocked.Increment(ref Config.ErrorCount);
                    Program.WriteLine("Task " + className + "." + methodName + " failed for office " + officeId, false, 1);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref Config.ErrorCount);
                // Reflection wraps the task's own exception in TargetInvocationException, so the
                // inner one is logged.
                Exception error = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                PridaNor.Errors.GeneralException(error, "RunTask", NameSpace + "." + className + "." + methodName, "", Office.GetOffice(officeId)?.BearerToken, "DrameTia.log");
                return false;
            }
        }
    }
}
