/*
 * Shows a modal consent dialog that asks whether an application may read the practice database,
 * and in some layouts also carry out listed write actions. The outcome is kept in DialogResult,
 * authorizeProvider and provID. The constructor asks HelperFuncs whether practice passwords are
 * on, builds the fixed designer controls, and then runs one of four layout builders. Which builder
 * runs depends on whether the Partner's writeDesc lists any actions and whether passwords are on.
 * In the password layouts, a four-character user ID fills in the user's name and enables Yes, and
 * Yes then checks the ID, the password and the user's rights through HelperFuncs. The
 * closedByYesNoBtn and shouldCloseForm flags, set by the button handlers, decide in FormClosing
 * whether a close goes through or is cancelled for another try.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DDPCreateUser
{
    /// <summary>
    /// Results are exposed through the form's DialogResult and the internal fields
    /// authorizeProvider and provID.
    /// </summary>
    internal class DataAccessForm : Form
    {
        /// <summary>
        /// Set from the ID box only when Yes is clicked in a password layout; it stays empty in the
        /// plain layouts.
        /// </summary>
        internal string provID = string.Empty;
        private System.ComponentModel.IContainer components = null;
        private PictureBox pictureBox1;
        private Button yesBtn;
        private Button noBtn;
        private Byte[] perm = new Byte[64];
        private Char[] c_perm = new Char[64];
        /// <summary>
        /// Set by both button handlers; FormClosing reads it to tell a button close from any other
        /// close, such as the window's close box.
        /// </summary>
        private bool closedByYesNoBtn;
        /// <summary>
        /// Starts true, and only the failed checks in yesBtn_Click clear it, so the plain layouts
        /// always leave it true.
        /// </summary>
        internal bool authorizeProvider = true;
        /// <summary>
        /// FormClosing cancels a button-driven close while this is false; it is set true by No, by
        /// an authorized Yes, and by FormClosing itself for non-button closes.
        /// </summary>
        private bool shouldCloseForm;
        /// <summary>
        /// Read once in the constructor; if the query throws it keeps its default false, and the
        /// plain layouts are used.
        /// </summary>
        private bool passwordsEnabled;
        /// <summary>
        /// These three boxes are created only by the password builders and stay null otherwise,
        /// which is why yesBtn_Click tests UserIDTbx for null.
        /// </summary>
        private TextBox UserNameTbx;
        private TextBox UserIDTbx;
        private TextBox UserPWTbx;       
        //-- Form initializations --
        // Overrides dispose to clean up the component list.
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the picture and the Yes and No buttons with the base size and title; each layout
        /// builder later replaces the size and adds its own controls.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DataAccessForm));
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.yesBtn = new System.Windows.Forms.Button();
            this.noBtn = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(8, 8);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(2);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(64, 71);
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // yesBtn
            // 
            this.yesBtn.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.yesBtn.AutoSize = true;
            this.yesBtn.Location = new System.Drawing.Point(39, 130);
            this.yesBtn.Margin = new System.Windows.Forms.Padding(2);
            this.yesBtn.Name = "yesBtn";
            this.yesBtn.Size = new System.Drawing.Size(52, 23);
            this.yesBtn.TabIndex = 1;
            this.yesBtn.Text = "&Yes";
            this.yesBtn.UseVisualStyleBackColor = true;
            this.yesBtn.Click += new System.EventHandler(this.yesBtn_Click);
            // 
            // noBtn
            // 
            this.noBtn.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.noBtn.AutoSize = true;
            this.noBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.noBtn.Location = new System.Drawing.Point(95, 130);
            this.noBtn.Margin = new System.Windows.Forms.Padding(2);
            this.noBtn.Name = "noBtn";
            this.noBtn.Size = new System.Drawing.Size(53, 23);
            this.noBtn.TabIndex = 0;
            this.noBtn.Text = "&No";
            this.noBtn.UseVisualStyleBackColor = true;
            this.noBtn.Click += new System.EventHandler(this.noBtn_Click);
            // 
            // DataAccessForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size(185, 159);
            this.Controls.Add(this.noBtn);
            this.Controls.Add(this.yesBtn);
            this.Controls.Add(this.pictureBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DataAccessForm";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Data Access Request";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.DataAccessForm_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        //-- End of form initializations --

        internal DataAccessForm(Partner _pard)
        {
            // A failure here is only logged; passwordsEnabled stays false and the dialog falls
            // back to a layout without a password.
            try
            {
                this.passwordsEnabled = HelperFuncs.ArePracticePasswordsEnabled();       

            }
            catch (Exception ex)
            {
                LogFile.WriteToLogFile("passwordsEnabled Exception: " + ex.Message);
            }

            // Must run before the title suffix below and before the builders, because it creates
            // the buttons they reposition and sets the Text being extended.
            InitializeComponent();

            // Appends the version after three spaces, so the title reads "Data Access Request   -
            // v." followed by create_user_version.
            this.Text += "   - v." + _pard.create_user_version;

            //Create the form contents prior to bringing up the Dialog
            try
            {

                // An empty writeDesc and one holding a single empty string both count as read-only
                // access. A null writeDesc throws here; the catch below logs it and the dialog
                // shows only the designer controls.
                if (_pard.writeDesc.Length == 0 )
                {
                    if (passwordsEnabled)
                    {
                        this.InitializeNoWriteFormPW();
                    }
                    else
                    {
                        this.InitializeNoWriteForm();
                    }
                }
                else if (_pard.writeDesc.Length == 1 && _pard.writeDesc[0] == "")
                {
                    if (passwordsEnabled)
                    {
                        this.InitializeNoWriteFormPW();
                    }
                    else
                    {
                        this.InitializeNoWriteForm();
                    }
                }
                else
                {
                    // Any other content goes to a write layout, which lists every entry, blank
                    // ones included, when there are two or more.
                    if (passwordsEnabled)
                    {
                        this.InitializeWriteFormPW(_pard);
                    }
                    else
                    {
                        this.InitializeWriteForm(_pard);
                    }
                }

            }
            catch (Exception ex)
            {
                // The dialog is still shown after this, with whatever controls were added before
                // the exception.
                LogFile.WriteToLogFile("Dynamic init of form Exception: " + ex.Message);
            }               
        }

        private void yesBtn_Click(object sender, EventArgs e)
        {
            // Reset on each click so that a failure from an earlier attempt does not carry over
            // into a retry.
            authorizeProvider = true;

            // Check provider ID / password if passwords are enabled
            if (this.passwordsEnabled && UserIDTbx != null)
            {
                 this.provID = this.UserIDTbx.Text;
                string provPW = this.UserPWTbx.Text;

                // Check ID and password if password administration active
                if (!HelperFuncs.IsProvNameAndPasswordValid(this.provID, provPW))
                {
                    this.authorizeProvider = false;
                    MessageBox.Show("Invalid User ID or Password", "Pelnero Dental Systems", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    this.UserPWTbx.Clear();
                    // Marking any close as button-driven with shouldCloseForm false makes
                    // DataAccessForm_FormClosing cancel it, which keeps the dialog open for
                    // another try.
                    this.closedByYesNoBtn = true;
                    this.shouldCloseForm = false;
                    this.UserIDTbx.Focus();
                    return;
                }
                else
                {
                    // A valid ID and password still fail unless DoesProvHaveRights passes for this
                    // ID with the argument 3.
                    if (!HelperFuncs.DoesProvHaveRights(this.provID, 3))
                    {
                        this.authorizeProvider = false;
                        // The name shown comes from UserNameTbx, which UserIDTbx_TextChanged
                        // filled from the ID lookup.
                        MessageBox.Show("The current user(" + this.UserNameTbx.Text + ") does not have rights to this operation.", "Pelnero Dental Systems", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        LogFile.WriteToLogFile("The current user(" + this.UserNameTbx.Text + ") does not have rights to this operation.");
                        this.UserPWTbx.Clear();
                        this.UserIDTbx.Focus();
                    }

                }
            }
           
            // On the rights-failure path shouldCloseForm is still false here, so the dialog stays
            // open. The Yes button carries no DialogResult of its own: one set on the button
            // closes the dialog before this handler runs under Mono.
            this.closedByYesNoBtn = true;
            if (this.authorizeProvider)
            {
                // Only an authorized Yes sets shouldCloseForm and the Yes result, and that is
                // what lets FormClosing accept this close.
                this.shouldCloseForm = true;
                this.DialogResult = DialogResult.Yes;
                this.Close();
            }
            // Repaints the dialog when it stays open after a failed check.
            this.Refresh();
        }

        /// <summary>
        /// Setting both flags makes FormClosing let this close through; the form's result is
        /// Cancel, taken from the button's DialogResult.
        /// </summary>
        private void noBtn_Click(object sender, EventArgs e)
        {
            this.closedByYesNoBtn=true;
            this.shouldCloseForm = true;
            this.Close();
        }

        /// <summary>
        /// Each builder always returns true, and the constructor ignores the value.
        /// </summary>
        private bool InitializeNoWriteForm()
        {
            bool Ok = true;

            // These sizes replace the designer ClientSize; Yes and No are anchored to the bottom,
            // so they move down as the height grows.
            this.Width = 475;
            this.Height = 175;

            Label messageLoc = new Label();

            // Text starts at x=75 to clear the 64-pixel picture placed at x=8.
            messageLoc.Location = new Point(75, 15);
            messageLoc.Width = 470;
            messageLoc.Height = 14;
            messageLoc.Text = "This application is requesting the ability to read and display information from";
            this.Controls.Add(messageLoc);

            Label message3 = new Label();
            message3.Location = new Point(75, 30);
            message3.Width = 470;
            message3.Height = 14;
            message3.Text = "your Pelnero database. Do you authorize the requested Pelnero data access?";
            this.Controls.Add(message3);


            Label message4 = new Label();
            message4.Location = new Point(75, 55);
            message4.Width = 470;
            message4.Height = 14;
            message4.Text = "Click 'Yes' to authorize the data access requested by this application.";
            this.Controls.Add(message4);

            Label message5 = new Label();
            message5.Location = new Point(75, 70);
            message5.Width = 470;
            message5.Height = 14;
            message5.Text = "Click 'No' to deny the database access request by this application.";
            this.Controls.Add(message5);

            return Ok;
        }

        /// <summary>
        /// Unlike InitializeWriteFormPW, this builder leaves Yes enabled, so Yes can be clicked
        /// before any ID is typed and then fails the password check.
        /// </summary>
        private bool InitializeNoWriteFormPW()
        {
            bool Ok = true;

            this.Height = 310;
            this.Width = 450;
            // Higher tab indices keep Yes and No after the password group in the tab order.
            this.yesBtn.TabIndex = 3;
            this.noBtn.TabIndex = 4;

            Label message1 = new Label();
            message1.Location = new Point(75, 15);
            message1.Width = 470;
            message1.Height = 14;
            message1.Text = "This application is requesting the ability to read and display information";
            this.Controls.Add(message1);

            Label message3 = new Label();
            message3.Location = new Point(75, 30);
            message3.Width = 470;
            message3.Height = 14;
            message3.Text = "from your Pelnero database. Do you authorize the requested Pelnero";
            this.Controls.Add(message3);

            Label message5 = new Label();
            message5.Location = new Point(75, 45);
            message5.Width = 470;
            message5.Height = 14;
            message5.Text = "data access?";
            this.Controls.Add(message5);

            Label message6 = new Label();
            message6.Location = new Point(75, 75);
            message6.Width = 470;
            message6.Height = 14;
            message6.Text = "Enter your Pelnero User ID/Password and Click 'Yes' to authorize the";
            this.Controls.Add(message6);

            Label message7 = new Label();
            message7.Location = new Point(75, 90);
            message7.Width = 470;
            message7.Height = 14;
            message7.Text = "data access requested by this application.";
            this.Controls.Add(message7);

            Label message8 = new Label();
            message8.Location = new Point(75, 120);
            message8.Width = 470;
            message8.Height = 14;
            message8.Text = "Click 'No' to deny the data access requested by this application.";
            this.Controls.Add(message8);

            // Groups the read-only name box with the ID and password entry boxes.
            GroupBox PWAdmin = new GroupBox();
            PWAdmin.Name = "PWAdminGbx";
            PWAdmin.Text = "Password - Password Administration";
            PWAdmin.Location = new Point(75, 150);
            PWAdmin.Width = 300;
            PWAdmin.Height = 90;

                Label NameLabel = new Label();
                NameLabel.Text = "User Name:";
                NameLabel.Location = new Point(5, 25);
                NameLabel.Width = 65;
                NameLabel.Height = 14;

                this.UserNameTbx = new TextBox();
                this.UserNameTbx.Location = new Point(72, 25);
                this.UserNameTbx.Width = 215;
                this.UserNameTbx.Height = 15;
                this.UserNameTbx.BackColor = SystemColors.Control;
                // Disabled so the box only displays the name looked up from the ID and cannot be
                // edited.
                this.UserNameTbx.Enabled = false;
                this.UserNameTbx.TextAlign = HorizontalAlignment.Left;

                Label IDLabel = new Label();
                IDLabel.Text = "User ID:";
                IDLabel.Location = new Point(23, 60);
                IDLabel.Width = 48;
                IDLabel.Height = 14;

                this.UserIDTbx = new TextBox();
                this.UserIDTbx.Location = new Point(72, 55);
                this.UserIDTbx.Width = 50;
                this.UserIDTbx.Height = 15;
                this.UserIDTbx.TextAlign = HorizontalAlignment.Left;
                // Forcing upper case and a maximum of four characters gives the lookup in
                // UserIDTbx_TextChanged a complete ID exactly when TextLength reaches 4.
                this.UserIDTbx.CharacterCasing = CharacterCasing.Upper;
                this.UserIDTbx.MaxLength = 4;
                this.UserIDTbx.TextChanged += new EventHandler(UserIDTbx_TextChanged);
                this.UserIDTbx.TabIndex = 0;
                this.UserIDTbx.TabStop = true;
                this.UserIDTbx.Focus();

                Label PWLabel = new Label();
                PWLabel.Text = "Password:";
                PWLabel.Location = new Point(130, 60);
                PWLabel.Width = 57;
                PWLabel.Height = 14;

                this.UserPWTbx = new TextBox();
                this.UserPWTbx.Location = new Point(190, 55);
                this.UserPWTbx.Width = 98;
                this.UserPWTbx.Height = 15;
                this.UserPWTbx.TextAlign = HorizontalAlignment.Left;
                // Masks the typed password; yesBtn_Click reads its Text and clears it after each
                // failed check.
                this.UserPWTbx.PasswordChar = '*';
                this.UserPWTbx.TabIndex = 1;
                this.UserPWTbx.TabStop = true;

                PWAdmin.Controls.Add(NameLabel);
                PWAdmin.Controls.Add(this.UserNameTbx);

                PWAdmin.Controls.Add(IDLabel);
                PWAdmin.Controls.Add(this.UserIDTbx);

                PWAdmin.Controls.Add(PWLabel);
                PWAdmin.Controls.Add(this.UserPWTbx);
 
            this.Controls.Add(PWAdmin);

            UserIDTbx.Focus();

            return Ok;
        }

        /// <summary>
        /// Same as the read-only layout, plus a list of the requested write actions taken from
        /// writeDesc.
        /// </summary>
        private bool InitializeWriteForm(Partner pard)
        {
            bool Ok = true;

            this.Height = 300;
            this.Width = 465;

            Label messageLoc = new Label();

            messageLoc.Location = new Point(75, 15);
            messageLoc.Width = 470;
            messageLoc.Height = 14;
            messageLoc.Text = "This application is requesting the ability to read and display information";
            this.Controls.Add(messageLoc);

            Label message3 = new Label();
            message3.Location = new Point(75, 30);
            message3.Width = 470;
            message3.Height = 14;
            message3.Text = "from your Pelnero database as well as do the following:";
            this.Controls.Add(message3);

            ListBox lbx = new ListBox();
            lbx.Height = 100;
            lbx.Width = 340;
            lbx.Location = new Point(75, 50);

            // Each entry is prefixed, so "Add patients" is listed as " - Add patients".
            foreach (string s in pard.writeDesc)
            {
                lbx.Items.Add(" - " + s);
            }

            this.Controls.Add(lbx);

            Label message4 = new Label();
            message4.Location = new Point(75, 160);
            message4.Width = 470;
            message4.Height = 14;
            message4.Text = "Do you authorize the requested Pelnero data access?";
            this.Controls.Add(message4);

            Label message5 = new Label();
            message5.Location = new Point(75, 185);
            message5.Width = 470;
            message5.Height = 14;
            message5.Text = "Click 'Yes' to authorize the data access requested by this application.";
            this.Controls.Add(message5);

            Label message6 = new Label();
            message6.Location = new Point(75, 200);
            message6.Width = 470;
            message6.Height = 14;
            message6.Text = "Click 'No' to deny the data access requested by this application.";
            this.Controls.Add(message6);

            return Ok;
        }

        /// <summary>
        /// Yes starts disabled here and is enabled only by UserIDTbx_TextChanged once a
        /// four-character ID is typed.
        /// </summary>
        private bool InitializeWriteFormPW(Partner pard)
        {
            bool Ok = true;

            this.yesBtn.Enabled = false;

            this.Height = 410;
            this.Width = 450;
            this.yesBtn.TabIndex = 3;
            this.noBtn.TabIndex = 4;

            Label message1 = new Label();
            message1.Location = new Point(75, 15);
            message1.Width = 470;
            message1.Height = 14;
            message1.Text = "This application is requesting the ability to read and display information";
            this.Controls.Add(message1);

            Label message3 = new Label();
            message3.Location = new Point(75, 30);
            message3.Width = 470;
            message3.Height = 14;
            message3.Text = "from your Pelnero database as well as do the following:";
            this.Controls.Add(message3);

            ListBox lbx = new ListBox();
            lbx.Height = 100;
            lbx.Width = 340;
            lbx.Location = new Point(75, 50);
            lbx.BackColor = SystemColors.Control;

            foreach (string s in pard.writeDesc)
            {
                lbx.Items.Add(" - " + s);
            }

            this.Controls.Add(lbx);


            Label message4 = new Label();
            message4.Location = new Point(75, 158);
            message4.Width = 470;
            message4.Height = 14;
            message4.Text = "Do you authorize the requested Pelnero data access?";
            this.Controls.Add(message4);

            Label message5 = new Label();
            message5.Location = new Point(75, 180);
            message5.Width = 470;
            message5.Height = 14;
            message5.Text = "Enter your Pelnero User ID/Password and Click 'Yes' to authorize the";
            this.Controls.Add(message5);

            Label message6 = new Label();
            message6.Location = new Point(75, 195);
            message6.Width = 470;
            message6.Height = 14;
            message6.Text = "data access requested by this application.";
            this.Controls.Add(message6);

            Label message7 = new Label();
            message7.Location = new Point(75, 220);
            message7.Width = 470;
            message7.Height = 14;
            message7.Text = "Click 'No' to deny the data access requested by this application.";
            this.Controls.Add(message7);

            GroupBox PWAdmin = new GroupBox();
            PWAdmin.Name = "PWAdminGbx";
            PWAdmin.Text = "Password - Password Administration";
            PWAdmin.Location = new Point(75, 250);
            PWAdmin.Width = 300;
            PWAdmin.Height = 90;

                Label NameLabel = new Label();
                NameLabel.Text = "User Name:";
                NameLabel.Location = new Point(5, 25);
                NameLabel.Width = 65;
                NameLabel.Height = 14;

                this.UserNameTbx = new TextBox();
                this.UserNameTbx.Location = new Point(72, 25);
                this.UserNameTbx.Width = 215;
                this.UserNameTbx.Height = 15;
                this.UserNameTbx.BackColor = SystemColors.Control;
                this.UserNameTbx.Enabled = false;
                this.UserNameTbx.TextAlign = HorizontalAlignment.Left;

                Label IDLabel = new Label();
                IDLabel.Text = "User ID:";
                IDLabel.Location = new Point(23, 60);
                IDLabel.Width = 48;
                IDLabel.Height = 14;

                this.UserIDTbx = new TextBox();
                this.UserIDTbx.Location = new Point(72, 55);
                this.UserIDTbx.Width = 50;
                this.UserIDTbx.Height = 15;
                this.UserIDTbx.TextAlign = HorizontalAlignment.Left;
                this.UserIDTbx.CharacterCasing = CharacterCasing.Upper;
                this.UserIDTbx.MaxLength = 4;
                this.UserIDTbx.TextChanged += new EventHandler(UserIDTbx_TextChanged);
                this.UserIDTbx.TabIndex = 0;
                this.UserIDTbx.TabStop = true;
                this.UserIDTbx.Focus();

                Label PWLabel = new Label();
                PWLabel.Text = "Password:";
                PWLabel.Location = new Point(130, 60);
                PWLabel.Width = 57;
                PWLabel.Height = 14;

                this.UserPWTbx = new TextBox();
                this.UserPWTbx.Location = new Point(190, 55);
                this.UserPWTbx.Width = 98;
                this.UserPWTbx.Height = 15;
                this.UserPWTbx.TextAlign = HorizontalAlignment.Left;
                this.UserPWTbx.PasswordChar = '*';
                this.UserPWTbx.TabIndex = 1;
                this.UserPWTbx.TabStop = true;

                PWAdmin.Controls.Add(NameLabel);
                PWAdmin.Controls.Add(this.UserNameTbx);

                PWAdmin.Controls.Add(IDLabel);
                PWAdmin.Controls.Add(this.UserIDTbx);

                PWAdmin.Controls.Add(PWLabel);
                PWAdmin.Controls.Add(this.UserPWTbx);

            this.Controls.Add(PWAdmin);

            UserIDTbx.Focus();

            return Ok;
        }

        /// <summary>
        /// Fires on every edit of the ID box. At exactly four characters it looks up the name and
        /// enables Yes whether or not the ID exists, leaving the real check to yesBtn_Click. Any
        /// other length clears the name and disables Yes again, so deleting one character from
        /// "AB12" turns Yes off.
        /// </summary>
        private void UserIDTbx_TextChanged(object sender, EventArgs e)
        {
            if (UserIDTbx.TextLength == 4)
            {
                // Check that the prov id is in the database
                string provName = string.Empty;
                string provTitle = string.Empty; 
                // provName and provTitle start empty, so if the lookup leaves them unchanged the
                // name box shows just ", ".
                HelperFuncs.GetProvName(UserIDTbx.Text, ref provName, ref provTitle);

                // Format the name - trimming off unnecessary spaces
                this.UserNameTbx.Text = provName.Trim() + ", " + provTitle.Trim();
                yesBtn.Enabled = true;
            }
            else
            {
                this.UserNameTbx.Text = "";
                yesBtn.Enabled = false;
            }
            return;
        }

        /// <summary>
        /// A close that no button started, such as the close box, is logged as a user cancel and
        /// allowed. After a failed password Yes, closedByYesNoBtn is true and shouldCloseForm is
        /// false, so a later close from the close box is cancelled; from then on only No or an
        /// authorized Yes can close the dialog.
        /// </summary>
        private void DataAccessForm_FormClosing(object sender, FormClosingEventArgs e)
        {   
            if (!closedByYesNoBtn)
            {
                LogFile.WriteToLogFile("Data Access Form (User Cancelled)");
                shouldCloseForm = true;
            }

            if (!shouldCloseForm)
            {
                // Only a failed password check leaves the flags in this state, and that check runs
                // only in the password layouts, which create this box.
                this.UserPWTbx.Text = "";
                this.UserPWTbx.Focus();
                e.Cancel = true;
                this.Refresh();
            }
        }  
    }
}
