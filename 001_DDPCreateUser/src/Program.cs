/*
 * Starts the Windows Forms application with the user-creation form, first hooking assembly
 * resolution so that dependent DLLs are loaded from the folder in the registry ExePath value.
 */
using System;
using System.Windows.Forms;
using System.Reflection;

namespace DDPCreateUser
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            
            // Registered before the form is created, so assemblies the form needs can already be
            // resolved.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
                        
            Application.Run(new DDPCreateUserFrm());
            
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                string assemblyName = args.Name.Substring(0, args.Name.IndexOf(","));
                if (assemblyName.EndsWith(".resources"))
                {
                    return null;
                }
                return Assembly.LoadFrom(HelperFuncs.GetDTXPath("ExePath") + assemblyName + ".dll");
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Failed resolving assembly", ex);
            }
        }
    }
}
