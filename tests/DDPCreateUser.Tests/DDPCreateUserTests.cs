/*
 * Tests the DDPCreateUser program: its version check, both as a separate process and in its
 * window, the partner readme and access dialog, the provider password and rights checks, and the
 * native CreateUser export that makes a database role. Each test gets its own temporary install
 * folder with exe, common/Doc/EXPORTS and partner subfolders, with the partner files copied in,
 * and the program's General registry key under the current user pointed at that folder. Dispose
 * deletes the folder, but the registry values stay until the next constructor writes them again.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DDPCreateUser.Tests
{
    /// <summary>
    /// Runs against the Pelnero stand-ins: the database (stubs/PelneroDB/start.sh) and the partner
    /// package with the built FddUtils stand-in (stubs/FddUtils/partner).
    /// </summary>
    [Collection("pelnero")]
    public class DDPCreateUserTests : IDisposable
    {
        /// <summary>
        /// Climbs four folders from the test binaries' folder to reach the repository's stubs
        /// folder.
        /// </summary>
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/"));
        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts with a fresh, empty
        /// folder. The trailing slash lets names be appended directly.
        /// </summary>
        private readonly string install = Path.Combine(Path.GetTempPath(), "ddp" + Guid.NewGuid().ToString("N")) + "/";
        private readonly RegistryKey general;

        public DDPCreateUserTests()
        {
            Directory.CreateDirectory(install + "exe");
            Directory.CreateDirectory(install + "common/Doc/EXPORTS");
            Directory.CreateDirectory(install + "partner");
            foreach (string file in Directory.GetFiles(Stubs + "FddUtils/partner"))
            {
                File.Copy(file, install + "partner/" + Path.GetFileName(file));
            }
            // CreateSubKey opens the key if it already exists, so these values overwrite whatever
            // an earlier test left. Version 15.2 is the default, which the version test lowers.
            general = Registry.CurrentUser.CreateSubKey(@"Software\Pelnero Dental Systems, Inc.\Pelnero\General");
            general.SetValue("ExePath", install + "exe/");
            general.SetValue("CommonPath", install + "common");
            general.SetValue("Installed Version", "15.2");
            general.SetValue("ServerMachineName", "127.0.0.1");
            general.SetValue("Path", @"C:\Pelnero\Data\PelneroSQL\");
        }

        public void Dispose()
        {
            general.Dispose();
            Directory.Delete(install, true);
        }

        [Fact]
        public void AnOldInstalledVersionStopsWithItsMessage()
        {
            // Flush pushes the lowered version to the registry before another process reads it.
            general.SetValue("Installed Version", "14.2");
            general.Flush();
            // Starts the assembly that holds Partner under mono, in its own process, with the
            // partner folder as its working folder.
            using (Process program = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Partner).Assembly.Location + "\"") { UseShellExecute = false, WorkingDirectory = install + "partner" }))
            {
                string log = install + "common/Doc/EXPORTS/DDPCreateUser.log";
                // Polls up to 50 times at 200 ms, about 10 s, for the message in the log, then
                // kills the process whether or not it has ended. The library file must not appear
                // in the exe folder.
                for (int i = 0; i < 50 && !(File.Exists(log) && File.ReadAllText(log).Contains("Must be")); i++) Thread.Sleep(200);
                program.Kill();
                Assert.Contains("Must be Pelnero version G5.0 or greater", File.ReadAllText(log));
                Assert.False(File.Exists(install + "exe/FddUtils.dll"));
            }
            // The same check runs in this process through the form. Messages are pumped with
            // DoEvents, up to 50 times at 100 ms, until the rich text box shows the message, and
            // the window must still be in its normal state.
            using (var window = new DDPCreateUserFrm())
            {
                Thread.Sleep(1000);
                window.Show();
                RichTextBox text = Field<RichTextBox>(window, "richTextBox1");
                for (int i = 0; i < 50 && !text.Text.Contains("Must be"); i++) { Application.DoEvents(); Thread.Sleep(100); }
                Assert.Contains("Must be Pelnero version G5.0 or greater", text.Text);
                Assert.Equal(FormWindowState.Normal, window.WindowState);
            }
        }

        [Fact]
        public void TheReadMeGivesThePartnerAndTheDialogListsItsWriteDescriptions()
        {
            var partner = new Partner();
            Assert.True(HelperFuncs.loadReadMe(install + "partner/acmepartner.readme", ref partner));
            Assert.Equal("acmepartner", partner.partner_user_name);
            Assert.Equal("2.1", partner.create_user_version);

            File.Copy(install + "partner/acmepartner.readme", install + "partner/other.readme");
            var impostor = new Partner();
            // Same content under another file name is refused, so loadReadMe's result depends on
            // the file name as well as the text.
            Assert.False(HelperFuncs.loadReadMe(install + "partner/other.readme", ref impostor));

            using (var dialog = new DataAccessForm(partner))
            {
                // All walks nested controls, and Single fails unless the dialog holds exactly one
                // ListBox. Each item is a write description prefixed with " - ".
                ListBox list = All(dialog).OfType<ListBox>().Single();
                Assert.Equal(new[] { " - Appointments", " - Patient notes" }, list.Items.Cast<string>());
                Assert.Contains("v.2.1", dialog.Text);
            }
        }

        [Fact]
        public void TheDialogsYesProceedsOnlyWithTheRightPassword()
        {
            Assert.True(HelperFuncs.ArePracticePasswordsEnabled());
            Assert.False(HelperFuncs.IsProvNameAndPasswordValid("ABCD", "wrong"));
            Assert.True(HelperFuncs.IsProvNameAndPasswordValid("ABCD", "secret"));
            Assert.True(HelperFuncs.DoesProvHaveRights("ABCD", 3));
            Assert.False(HelperFuncs.DoesProvHaveRights("NORI", 3));

            var partner = new Partner();
            HelperFuncs.loadReadMe(install + "partner/acmepartner.readme", ref partner);
            using (var dialog = new DataAccessForm(partner))
            {
                // Typing the ID fills the name box. With the button's DialogResult at None, the
                // click handler decides the result; it is invoked by reflection with a null
                // sender.
                Field<TextBox>(dialog, "UserIDTbx").Text = "ABCD";
                Assert.Equal("Smith, DDS", Field<TextBox>(dialog, "UserNameTbx").Text);
                Assert.Equal(DialogResult.None, Field<Button>(dialog, "yesBtn").DialogResult);
                Field<TextBox>(dialog, "UserPWTbx").Text = "secret";
                typeof(DataAccessForm).GetMethod("yesBtn_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog, new object[] { null, EventArgs.Empty });
                Assert.Equal(DialogResult.Yes, dialog.DialogResult);
                Assert.Equal("ABCD", dialog.provID);
            }
        }

        [Fact]
        public void CreateUserReportsItsStepsAndCreatesThePartnersUser()
        {
            // A random 8-character suffix keeps a role left by an aborted run from clashing. The
            // key file carries username= and password= lines.
            string user = "partner" + Guid.NewGuid().ToString("N").Substring(0, 8);
            File.WriteAllText(install + "partner/" + user + ".dtxkey", "username=" + user + "\npassword=pw-" + user + "\n");
            IntPtr library = NativeMethods.LoadLibrary(install + "partner/FddUtils.dll");
            // _CreateUser@8 is the stdcall-decorated name of a function taking 8 bytes of
            // arguments: the key path and the status callback.
            var createUser = (NativeMethods.CreateUser)Marshal.GetDelegateForFunctionPointer(NativeMethods.GetProcAddress(library, "_CreateUser@8"), typeof(NativeMethods.CreateUser));
            var lines = new List<string>();
            NativeMethods.WriteStatus status = line => lines.Add(line);

            // A missing key file gives a nonzero result, and the failure is the last status line.
            Assert.NotEqual(0, createUser(install + "partner\\missing.dtxkey", status));
            Assert.Contains("key file not found", lines.Last());

            lines.Clear();
            Assert.Equal(0, createUser(install + "partner\\" + user + ".dtxkey", status));
            Assert.Equal(new[] { "Creating user " + user, "User " + user + " created" }, lines);
            NativeMethods.FreeLibrary(library);

            // Checks the role in PostgreSQL's pg_roles catalog, then drops it so that reruns don't
            // pile up roles. ODBC binds ? by position, so the parameter's name is not used.
            using (var connection = new OdbcConnection("DSN=c-treeACE ODBC Driver;UID=ddpuser;PWD=YOUR_DB_PASSWORD"))
            using (var command = new OdbcCommand("SELECT COUNT(*) FROM pg_roles WHERE rolname = ?", connection))
            {
                command.Parameters.AddWithValue("@user", user);
                connection.Open();
                Assert.Equal(1, Convert.ToInt32(command.ExecuteScalar()));
                new OdbcCommand("DROP ROLE \"" + user + "\"", connection).ExecuteNonQuery();
            }
        }

        private static T Field<T>(Form form, string name)
        {
            // GetField gives null for a name the form lacks, so a misspelt name ends in
            // NullReferenceException.
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static IEnumerable<Control> All(Control parent)
        {
            // Depth first, each control before its children; the parent itself is left out.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }
    }

    /// <summary>
    /// Runs this collection alone, because its tests share the registry key, the database and the
    /// partner files.
    /// </summary>
    [CollectionDefinition("pelnero", DisableParallelization = true)]
    public class PelneroCollection { }
}
