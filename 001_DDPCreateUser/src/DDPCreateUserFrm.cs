/*
 * Runs a one-shot setup in a minimized tool window. Once the form is shown, a BackgroundWorker
 * checks the installed version, copies five native libraries from the working directory into the
 * install folder, and reads login details from a .readme file while noting any .dtxkey file. It
 * then asks for confirmation in a modal DataAccessForm and calls a CreateUser export from the
 * copied library. Status text reaches the RichTextBox through a callback that posts to the UI
 * thread. Stops on a checked condition post DoEnable so the user can dismiss the window; exception
 * paths set the static exceptionClose flag, which the completion handler reads to close the form
 * itself.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace DDPCreateUser
{
    public class DDPCreateUserFrm : Form
    {
        /// <summary>
        /// Static, so it is shared by every instance and is never reset once set; it is written on
        /// the worker thread and read in bgWorker_RunWorkerCompleted after DoWork returns.
        /// </summary>
        static bool exceptionClose = false;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        
        /// <summary>
        /// The form starts minimized, with no control box and the OK button disabled, so it cannot
        /// be dismissed until the worker posts DoEnable; the button is also the form's
        /// CancelButton, so Esc closes it once it is enabled.
        /// </summary>
        private void InitializeComponent()
        {
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.CancelBtn = new System.Windows.Forms.Button();
            this.bgWorker = new System.ComponentModel.BackgroundWorker();
            this.SuspendLayout();
            // 
            // richTextBox1
            // 
            this.richTextBox1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.richTextBox1.Location = new System.Drawing.Point(1, 1);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.Size = new System.Drawing.Size(513, 183);
            this.richTextBox1.TabIndex = 0;
            this.richTextBox1.Text = "";
            // 
            // CancelBtn
            // 
            this.CancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CancelBtn.Enabled = false;
            this.CancelBtn.Location = new System.Drawing.Point(409, 190);
            this.CancelBtn.Name = "CancelBtn";
            this.CancelBtn.Size = new System.Drawing.Size(92, 35);
            this.CancelBtn.TabIndex = 2;
            this.CancelBtn.Text = "OK";
            this.CancelBtn.UseVisualStyleBackColor = true;
            this.CancelBtn.Click += new System.EventHandler(this.CancelBtn_Click);
            // 
            // DDPCreateUserFrm
            // 

            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoValidate = System.Windows.Forms.AutoValidate.EnableAllowFocusChange;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.CancelButton = this.CancelBtn;
            this.ClientSize = new System.Drawing.Size(513, 265);
            this.ControlBox = false;
            this.Controls.Add(this.CancelBtn);
            this.Controls.Add(this.richTextBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "DDPCreateUserFrm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Pelnero DDP Update";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;

            this.ResumeLayout(false);

        }

        public DDPCreateUserFrm()
        {
            InitializeComponent();
            // Handlers must be attached here, before Shown fires and starts the worker.
            this.InitializeBackGroundWorker();
            // Started once the window is shown, so the worker's BeginInvoke calls find its handle.
            this.Shown += (sender, e) => bgWorker.RunWorkerAsync();
        }

        private void CancelBtn_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        //  Set up the BackgroundWorker object by 
        //  attaching event handlers. 
        private void InitializeBackGroundWorker()
        {
            bgWorker.DoWork += new DoWorkEventHandler(bgWorker_DoWork);
            bgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bgWorker_RunWorkerCompleted);
            bgWorker.ProgressChanged += new ProgressChangedEventHandler(bgWorker_ProgressChanged);
        }

        IContainer components;
        RichTextBox richTextBox1;
        Button CancelBtn;
        BackgroundWorker bgWorker;

        /// <summary>
        /// On run worker started will copy the libraries and create the user
        /// </summary>
        /// <param name="sender">BackgroundWorker object</param>
        /// <param name="e">Arguments</param>
        private void bgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The log path has to be injected before the first WriteToLogFile below.
            String sharePath = HelperFuncs.GetCommonShareLocalPath();
            LogFile.injectLogFilePath(sharePath + "\\Doc\\EXPORTS\\");

            LogFile.WriteToLogFile("\n\n*****Begin CreateUser*****\n");
            try
            {
                BackgroundWorker w = sender as BackgroundWorker;
                w.WorkerSupportsCancellation = true;

                // Also restores the minimized window, so a message that ends the run is seen.
                MethodInvoker DoEnable = delegate()
                {
                    this.CancelBtn.Enabled = true;
                    this.WindowState = FormWindowState.Normal;
                };

                MethodInvoker bringFormToTop = delegate()
                {
                    this.WindowState = FormWindowState.Normal;
                };

                NativeMethods.WriteStatus wrt = new NativeMethods.WriteStatus((string value) =>
                {
                    // Native code may invoke this callback from a non-UI thread, so each line is
                    // appended through BeginInvoke on the UI thread instead of touching the
                    // control directly.
                    MethodInvoker dele = new MethodInvoker(() => richTextBox1.Text += value + "\n");
                    richTextBox1.BeginInvoke(dele);
                });

                // This is the folder the libraries, the .readme and the .dtxkey are taken from.
                String currentDir = Directory.GetCurrentDirectory();

                // The value is joined to file names without a separator, so it is expected to end
                // with one.
                String dtxPath = HelperFuncs.GetDTXPath("ExePath");

                // If no .dtxkey file is found, this stays empty and is passed to CreateUser as an
                // empty string.
                String keyFile = String.Empty;


                String strVersion = HelperFuncs.GetDTXPath("Installed Version");
                LogFile.WriteToLogFile("Pelnero Version: " + strVersion + " - m");

                char[] c = { '.', ' ' };             
                // For example, "15.2" splits into "15" and "2" and parses to 15, so the run goes
                // on; "14.9" parses to 14 and aborts; "G5.0" fails TryParse and aborts through the
                // else branch.
                string[] version = strVersion.Split(c);
                int iVersion = 0;

                if (strVersion.Length > 0) {
                    try
                    {
                        if (Int32.TryParse(version[0], out iVersion))
                        {
                            if (iVersion < 15)
                            {
                                LogFile.WriteToLogFile("Pelnero Version: " + strVersion + "Installation aborted");
                                LogFile.WriteToLogFile("Must be Pelnero version G5.0 or greater - m");
                                wrt.Invoke("Must be Pelnero version G5.0 or greater.");
                                this.BeginInvoke(DoEnable);
                                return;
                            }
                        }
                        else {
                                LogFile.WriteToLogFile("Pelnero Version: " + strVersion + "Installation aborted");
                                LogFile.WriteToLogFile("Must be Pelnero version G5.0 or greater - m");
                                wrt.Invoke("Must be Pelnero version G5.0 or greater.");
                                this.BeginInvoke(DoEnable);
                                return;
                        }
                        
                    }
                    catch (Exception)
                    {
                        LogFile.WriteToLogFile("Pelnero Version: " + strVersion + "Installation aborted");
                        LogFile.WriteToLogFile("Must be Pelnero version G5.0 or greater.");
                        wrt.Invoke("Must be Pelnero version G5.0 or greater - m");
                        this.BeginInvoke(DoEnable);
                        exceptionClose = true;
                        return;
                    }
                }
                else {
                    LogFile.WriteToLogFile("Pelnero Version: " + strVersion + "Installation aborted");
                    LogFile.WriteToLogFile("Must be Pelnero version G5.0 or greater - m");
                    wrt.Invoke("Must be Pelnero version G5.0 or greater.");
                    this.BeginInvoke(DoEnable);
                    return;
                }


                //move libraries to Pelnero
                if (!File.Exists(dtxPath + "FddUtils.dll"))
                {
                    File.Copy(currentDir + "\\FddUtils.dll", dtxPath + "FddUtils.dll");
                    LogFile.WriteToLogFile("copy FddUtils - m");
                }
                File.Delete(currentDir + "\\FddUtils.dll");


                if (!File.Exists(dtxPath + "iconv.dll"))
                {
                    File.Copy(currentDir + "\\iconv.dll", dtxPath + "iconv.dll");
                    LogFile.WriteToLogFile(", copy iconv - m");
                }
                File.Delete(currentDir + "\\iconv.dll");

                if (!File.Exists(dtxPath + "libxml2.dll"))
                {
                    File.Copy(currentDir + "\\libxml2.dll", dtxPath + "libxml2.dll");
                    LogFile.WriteToLogFile(", copy libxml2 - m");
                }
                File.Delete(currentDir + "\\libxml2.dll");

                if (!File.Exists(dtxPath + "zlib1.dll"))
                {
                    File.Copy(currentDir + "\\zlib1.dll", dtxPath + "zlib1.dll");
                    LogFile.WriteToLogFile(", copy zlib1 - m");
                }
                File.Delete(currentDir + "\\zlib1.dll");


                if (!File.Exists(dtxPath + "ctsqlapi.dll"))
                {
                    File.Copy(currentDir + "\\ctsqlapi.dll", dtxPath + "ctsqlapi.dll");
                    LogFile.WriteToLogFile(", copy ctsqlapi.dll - m");
                }
                File.Delete(currentDir + "\\ctsqlapi.dll");

                //find readMe
                String fileDir = Directory.GetCurrentDirectory();

                Partner loginInfo = new Partner();

                DirectoryInfo myDirInfo = new DirectoryInfo(fileDir);

                string readMePath = String.Empty;
                try {
                    // Every .readme match loads into the same loginInfo, so with several matches
                    // the one enumerated last wins; the same holds for keyFile. The .readme test
                    // is case-sensitive, while the .dtxkey test lowercases the name first.
                    foreach (FileInfo file in myDirInfo.EnumerateFiles())
                    {
                        if (file.Name.Contains(".readme"))
                        {
                            readMePath = fileDir + "\\" + file.Name;
                            if (!HelperFuncs.loadReadMe(readMePath, ref loginInfo))
                            {
                                //show error
                                wrt.Invoke("UserName: " + loginInfo.partner_user_name + " ReadMe error - Abort update - m");
                                this.BeginInvoke(DoEnable);
                                return;
                            }
                        }
                        if (file.Name.ToLower().Contains(".dtxkey"))
                        {
                            keyFile = fileDir + "\\" + file.Name;
                        }
                    } //end for each in getfiles

                }
                catch (UnauthorizedAccessException UAEx)
                {
                    LogFile.WriteToLogFile("UserName: " + loginInfo.partner_user_name + " ReadMe error" + UAEx.Message);
                    wrt.Invoke("UserName: " + loginInfo.partner_user_name + " ReadMe error - Abort update - m");
                    this.BeginInvoke(DoEnable);
                    exceptionClose = true;
                    return;
                }
                catch (PathTooLongException PathEx)
                {
                    LogFile.WriteToLogFile("UserName: " + loginInfo.partner_user_name + " ReadMe error - " + PathEx.Message);
                    wrt.Invoke("UserName: " + loginInfo.partner_user_name + " ReadMe error - Abort update - m");
                    this.BeginInvoke(DoEnable);
                    exceptionClose = true;
                    return;
                }

                // This changes the working directory for the whole process, so every relative path
                // resolved afterwards starts from the install folder.
                System.Environment.CurrentDirectory = dtxPath;

                LogFile.WriteToLogFile("UserName: " + loginInfo.partner_user_name + " - m");

                DataAccessForm daf = new DataAccessForm(loginInfo);
                // The dialog runs modally on the worker thread, blocking the worker until it
                // closes; any result other than Yes stops the run.
                daf.ShowDialog();

                if (daf.DialogResult != DialogResult.Yes)
                {
                    wrt.Invoke("Update Cancelled");
                    LogFile.WriteToLogFile("DAF: User cancelled update! - m");
                    this.BeginInvoke(bringFormToTop);
                    this.BeginInvoke(DoEnable);
                    return;
                }

                this.BeginInvoke(bringFormToTop);

                MethodInvoker frmFocus = delegate()
                {
                    this.Focus();
                };
                richTextBox1.BeginInvoke(frmFocus);

                // Pauses the worker for 200 ms after queuing the restore and focus calls, before
                // the native call starts.
                Thread.Sleep(200);



                IntPtr ppDll;
                IntPtr ppFunc;

                ppDll = NativeMethods.LoadLibrary(dtxPath + "FddUtils.dll");
                // If the export is not found, ppFunc is zero and GetDelegateForFunctionPointer
                // throws, which lands in the inner catch.
                ppFunc = NativeMethods.GetProcAddress(ppDll, "_CreateUser@8");
                LogFile.WriteToLogFile("ppDll: " + ppDll.ToString());
                LogFile.WriteToLogFile("ppFunc: " + ppFunc.ToString());
                try
                {                   
                    LogFile.WriteToLogFile("Create user - m");
                    LogFile.WriteToLogFile("keyFile: " + keyFile + " - m");

                    NativeMethods.CreateUser createUser = (NativeMethods.CreateUser)Marshal.GetDelegateForFunctionPointer(ppFunc, typeof(NativeMethods.CreateUser));
                    // Any non-zero return is treated as failure; the native code reports its own
                    // messages through wrt, and the window stays open for the user to read them.
                    if (createUser(keyFile, wrt) != 0)
                    {
                        LogFile.WriteToLogFile("CreateUser (" + loginInfo.partner_user_name + ") update failed - m");

                        this.BeginInvoke(DoEnable);

                        return;
                    }
                }
                catch (Exception er_create)
                {
                    wrt.Invoke("Update failed");
                    LogFile.WriteToLogFile("CreateUser (" + loginInfo.partner_user_name + ") update failed - " + er_create.Message);
                    exceptionClose = true;
                }


                this.BeginInvoke(DoEnable);

                NativeMethods.FreeLibrary(ppDll);
            }
            catch (Exception er)
            {
                LogFile.WriteToLogFile("Update failed - " + er.Message);
                exceptionClose = true; //kill window after returning;
                bgWorker.CancelAsync();
            }
        }
       
        /// <summary>
        /// When the flag is not set, the form stays open until the user clicks OK. The close is
        /// posted with BeginInvoke so it runs after the completion event has been handled.
        /// </summary>
        private void bgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (exceptionClose)
            {
                MethodInvoker closeForm = delegate()
                {
                    this.Close();
                };

                this.BeginInvoke(closeForm);
            }
        }

        private void bgWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
        }


        private void OKBtn_EnabledChanged(object sender, EventArgs e)
        {

        }
    }
}
