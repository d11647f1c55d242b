namespace WelraVex.Forms
{
    partial class GlobalSettingsForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GlobalSettingsForm));
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            this.dlgBrowse = new System.Windows.Forms.OpenFileDialog();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.chkGitAlwaysNormalizeLineEndings = new System.Windows.Forms.CheckBox();
            this.chkFileNameLegacyEncoding = new System.Windows.Forms.CheckBox();
            this.label26 = new System.Windows.Forms.Label();
            this.chkUseAGNameForServerName = new System.Windows.Forms.CheckBox();
            this.label27 = new System.Windows.Forms.Label();
            this.numMaxSqlConnections = new System.Windows.Forms.NumericUpDown();
            this.chkScriptInBulk = new System.Windows.Forms.CheckBox();
            this.label3 = new System.Windows.Forms.Label();
            this.chkAutoClose = new System.Windows.Forms.CheckedListBox();
            this.panel2 = new System.Windows.Forms.Panel();
            this.tabSettings = new System.Windows.Forms.TabControl();
            this.tabGeneral = new System.Windows.Forms.TabPage();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.label25 = new System.Windows.Forms.Label();
            this.tabPatterns = new System.Windows.Forms.TabPage();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.txtGlobalIgnore = new System.Windows.Forms.TextBox();
            this.lnkIgnoreDocs = new System.Windows.Forms.LinkLabel();
            this.tabDiffMerge = new System.Windows.Forms.TabPage();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.cmbMergeArgs = new System.Windows.Forms.ComboBox();
            this.label24 = new System.Windows.Forms.Label();
            this.label21 = new System.Windows.Forms.Label();
            this.label22 = new System.Windows.Forms.Label();
            this.label23 = new System.Windows.Forms.Label();
            this.btnMergeBrowse = new System.Windows.Forms.Button();
            this.txtMerge = new System.Windows.Forms.TextBox();
            this.grpDiff = new System.Windows.Forms.GroupBox();
            this.chkDiffInternal = new System.Windows.Forms.CheckBox();
            this.cmbDiffArgs = new System.Windows.Forms.ComboBox();
            this.lblDiffHelp = new System.Windows.Forms.Label();
            this.lblDiffArgs = new System.Windows.Forms.Label();
            this.lblDiffPath = new System.Windows.Forms.Label();
            this.btnDiffBrowse = new System.Windows.Forms.Button();
            this.txtDiff = new System.Windows.Forms.TextBox();
            this.tabSubversion = new System.Windows.Forms.TabPage();
            this.btnSubversionProxySettingsFileEdit = new System.Windows.Forms.Button();
            this.label11 = new System.Windows.Forms.Label();
            this.chkSubversionProxyEnable = new System.Windows.Forms.CheckBox();
            this.grpSubversionProxy = new System.Windows.Forms.GroupBox();
            this.label10 = new System.Windows.Forms.Label();
            this.txtSubversionProxyExceptions = new System.Windows.Forms.TextBox();
            this.label9 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.txtSubversionProxyPassword = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.txtSubversionProxyUsername = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.txtSubversionProxyServerAddress = new System.Windows.Forms.TextBox();
            this.numSubversionProxyServerPort = new System.Windows.Forms.NumericUpDown();
            this.numSubversionProxyServerTimeout = new System.Windows.Forms.NumericUpDown();
            this.label12 = new System.Windows.Forms.Label();
            this.tabGit = new System.Windows.Forms.TabPage();
            this.grpGitUserInfo = new System.Windows.Forms.GroupBox();
            this.label13 = new System.Windows.Forms.Label();
            this.txtGitUserInfoEmail = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.txtGitUserInfoName = new System.Windows.Forms.TextBox();
            this.chkGitProxyEnable = new System.Windows.Forms.CheckBox();
            this.grpGitProxySettings = new System.Windows.Forms.GroupBox();
            this.label14 = new System.Windows.Forms.Label();
            this.txtGitProxyPassword = new System.Windows.Forms.TextBox();
            this.label15 = new System.Windows.Forms.Label();
            this.txtGitProxyUsername = new System.Windows.Forms.TextBox();
            this.label16 = new System.Windows.Forms.Label();
            this.txtGitProxyAddress = new System.Windows.Forms.TextBox();
            this.numGitProxyPort = new System.Windows.Forms.NumericUpDown();
            this.label17 = new System.Windows.Forms.Label();
            this.tabUpdates = new System.Windows.Forms.TabPage();
            this.label2 = new System.Windows.Forms.Label();
            this.cmbCommitReminderFrequency = new System.Windows.Forms.ComboBox();
            this.cmbUpdateCheckFrequency = new System.Windows.Forms.ComboBox();
            this.btnUpdates = new System.Windows.Forms.Button();
            this.grpUpdateProxy = new System.Windows.Forms.GroupBox();
            this.pnlUpdateProxyManualType = new System.Windows.Forms.Panel();
            this.rdoUpdateProxyType5 = new System.Windows.Forms.RadioButton();
            this.rdoUpdateProxyType4 = new System.Windows.Forms.RadioButton();
            this.rdoUpdateProxyTypeHTTP = new System.Windows.Forms.RadioButton();
            this.numUpdateProxyPort = new System.Windows.Forms.NumericUpDown();
            this.lblUpdateProxyManualPort = new System.Windows.Forms.Label();
            this.txtUpdateProxyIP = new System.Windows.Forms.TextBox();
            this.txtUpdateProxyURL = new System.Windows.Forms.TextBox();
            this.rdoUpdateProxyURL = new System.Windows.Forms.RadioButton();
            this.rdoUpdateProxyManual = new System.Windows.Forms.RadioButton();
            this.rdoUpdateProxySystem = new System.Windows.Forms.RadioButton();
            this.chkCheckForUpdates = new System.Windows.Forms.CheckBox();
            this.tabAdvanced = new System.Windows.Forms.TabPage();
            this.lblTheme = new System.Windows.Forms.Label();
            this.cmbTheme = new System.Windows.Forms.ComboBox();
            this.chkUndoQuickNonTable = new System.Windows.Forms.CheckBox();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numMaxSqlConnections)).BeginInit();
            this.panel2.SuspendLayout();
            this.tabSettings.SuspendLayout();
            this.tabGeneral.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.tabPatterns.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.tabDiffMerge.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.grpDiff.SuspendLayout();
            this.tabSubversion.SuspendLayout();
            this.grpSubversionProxy.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numSubversionProxyServerPort)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numSubversionProxyServerTimeout)).BeginInit();
            this.tabGit.SuspendLayout();
            this.grpGitUserInfo.SuspendLayout();
            this.grpGitProxySettings.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numGitProxyPort)).BeginInit();
            this.tabUpdates.SuspendLayout();
            this.grpUpdateProxy.SuspendLayout();
            this.pnlUpdateProxyManualType.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numUpdateProxyPort)).BeginInit();
            this.tabAdvanced.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOK.Location = new System.Drawing.Point(299, 9);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 9998;
            this.btnOK.Text = "&OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnCancel.Location = new System.Drawing.Point(380, 9);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 9999;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.btnCancel);
            this.panel1.Controls.Add(this.btnOK);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(0, 357);
            this.panel1.Margin = new System.Windows.Forms.Padding(2);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(468, 44);
            this.panel1.TabIndex = 10000;
            // 
            // dlgBrowse
            // 
            this.dlgBrowse.Filter = "Executable files|*.exe";
            this.dlgBrowse.Title = "Locate diff tool executable";
            // 
            // chkGitAlwaysNormalizeLineEndings
            // 
            this.chkGitAlwaysNormalizeLineEndings.AutoSize = true;
            this.chkGitAlwaysNormalizeLineEndings.Location = new System.Drawing.Point(16, 35);
            this.chkGitAlwaysNormalizeLineEndings.Name = "chkGitAlwaysNormalizeLineEndings";
            this.chkGitAlwaysNormalizeLineEndings.Size = new System.Drawing.Size(179, 17);
            this.chkGitAlwaysNormalizeLineEndings.TabIndex = 1;
            this.chkGitAlwaysNormalizeLineEndings.Text = "Always normalize git line endings";
            this.toolTip.SetToolTip(this.chkGitAlwaysNormalizeLineEndings, "Set core.autocrlf=true on git checkout, ignoring any system or repo values.");
            this.chkGitAlwaysNormalizeLineEndings.UseVisualStyleBackColor = true;
            // 
            // chkFileNameLegacyEncoding
            // 
            this.chkFileNameLegacyEncoding.AutoSize = true;
            this.chkFileNameLegacyEncoding.Location = new System.Drawing.Point(16, 12);
            this.chkFileNameLegacyEncoding.Name = "chkFileNameLegacyEncoding";
            this.chkFileNameLegacyEncoding.Size = new System.Drawing.Size(241, 17);
            this.chkFileNameLegacyEncoding.TabIndex = 0;
            this.chkFileNameLegacyEncoding.Text = "Use legacy encoding for file and folder names";
            this.toolTip.SetToolTip(this.chkFileNameLegacyEncoding, resources.GetString("chkFileNameLegacyEncoding.ToolTip"));
            this.chkFileNameLegacyEncoding.UseVisualStyleBackColor = true;
            // 
            // label26
            // 
            this.label26.AutoSize = true;
            this.label26.Location = new System.Drawing.Point(57, 62);
            this.label26.Name = "label26";
            this.label26.Size = new System.Drawing.Size(236, 13);
            this.label26.TabIndex = 3;
            this.label26.Text = "Maximum concurrent connections to SQL Server";
            this.toolTip.SetToolTip(this.label26, "When committing the entire database, up to this many threads will be created to read from the SQL Server simultaneously");
            // 
            // chkUseAGNameForServerName
            // 
            this.chkUseAGNameForServerName.AutoSize = true;
            this.chkUseAGNameForServerName.Location = new System.Drawing.Point(16, 84);
            this.chkUseAGNameForServerName.Name = "chkUseAGNameForServerName";
            this.chkUseAGNameForServerName.Size = new System.Drawing.Size(311, 17);
            this.chkUseAGNameForServerName.TabIndex = 4;
            this.chkUseAGNameForServerName.Text = "Replace server name with Availability Group name, if present";
            this.toolTip.SetToolTip(this.chkUseAGNameForServerName, resources.GetString("chkUseAGNameForServerName.ToolTip"));
            this.chkUseAGNameForServerName.UseVisualStyleBackColor = true;
            // 
            // label27
            // 
            this.label27.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label27.AutoSize = true;
            this.label27.Location = new System.Drawing.Point(9, 283);
            this.label27.Name = "label27";
            this.label27.Size = new System.Drawing.Size(276, 13);
            this.label27.TabIndex = 7;
            this.label27.Text = "Hover over each option for a tooltip with more information";
            this.toolTip.SetToolTip(this.label27, "Just like this one");
            // 
            // numMaxSqlConnections
            // 
            this.numMaxSqlConnections.Location = new System.Drawing.Point(16, 58);
            this.numMaxSqlConnections.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numMaxSqlConnections.Name = "numMaxSqlConnections";
            this.numMaxSqlConnections.Size = new System.Drawing.Size(36, 20);
            this.numMaxSqlConnections.TabIndex = 2;
            this.toolTip.SetToolTip(this.numMaxSqlConnections, "When committing the entire database, up to this many threads will be created to read from the SQL Server simultaneously");
            this.numMaxSqlConnections.Value = new decimal(new int[] { 4, 0, 0, 0 });
            // 
            // chkScriptInBulk
            // 
            this.chkScriptInBulk.AutoSize = true;
            this.chkScriptInBulk.Location = new System.Drawing.Point(16, 108);
            this.chkScriptInBulk.Name = "chkScriptInBulk";
            this.chkScriptInBulk.Size = new System.Drawing.Size(173, 17);
            this.chkScriptInBulk.TabIndex = 8;
            this.chkScriptInBulk.Text = "Batch scripting for performance";
            this.toolTip.SetToolTip(this.chkScriptInBulk, "When more than one object is selected for scripting, combine all scripting into as few SQL calls as possible.\r\nImproves scripting speed substantially when processing several objects at once.");
            this.chkScriptInBulk.UseVisualStyleBackColor = true;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(14, 153);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(157, 13);
            this.label3.TabIndex = 13;
            this.label3.Text = "Auto-close progress window on:";
            this.toolTip.SetToolTip(this.label3, "Select which operation results trigger an automatic close of the progress window");
            // 
            // chkAutoClose
            // 
            this.chkAutoClose.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.chkAutoClose.CheckOnClick = true;
            this.chkAutoClose.ColumnWidth = 80;
            this.chkAutoClose.FormattingEnabled = true;
            this.chkAutoClose.Items.AddRange(new object[] {
            "Success",
            "Info",
            "Warning",
            "Error",
            "Cancel"});
            this.chkAutoClose.Location = new System.Drawing.Point(179, 153);
            this.chkAutoClose.MultiColumn = true;
            this.chkAutoClose.Name = "chkAutoClose";
            this.chkAutoClose.Size = new System.Drawing.Size(251, 30);
            this.chkAutoClose.TabIndex = 12;
            this.toolTip.SetToolTip(this.chkAutoClose, "Select which operation results trigger an automatic close of the progress window");
            // 
            // panel2
            // 
            this.panel2.AutoSize = true;
            this.panel2.Controls.Add(this.tabSettings);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel2.Location = new System.Drawing.Point(0, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(468, 357);
            this.panel2.TabIndex = 10001;
            // 
            // tabSettings
            // 
            this.tabSettings.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.tabSettings.Controls.Add(this.tabGeneral);
            this.tabSettings.Controls.Add(this.tabPatterns);
            this.tabSettings.Controls.Add(this.tabDiffMerge);
            this.tabSettings.Controls.Add(this.tabSubversion);
            this.tabSettings.Controls.Add(this.tabGit);
            this.tabSettings.Controls.Add(this.tabUpdates);
            this.tabSettings.Controls.Add(this.tabAdvanced);
            this.tabSettings.Location = new System.Drawing.Point(12, 10);
            this.tabSettings.Name = "tabSettings";
            this.tabSettings.SelectedIndex = 0;
            this.tabSettings.Size = new System.Drawing.Size(441, 337);
            this.tabSettings.TabIndex = 2;
            // 
            // tabGeneral
            // 
            this.tabGeneral.Controls.Add(this.pictureBox1);
            this.tabGeneral.Controls.Add(this.label25);
            this.tabGeneral.Location = new System.Drawing.Point(4, 22);
            this.tabGeneral.Name = "tabGeneral";
            this.tabGeneral.Padding = new System.Windows.Forms.Padding(3);
            this.tabGeneral.Size = new System.Drawing.Size(433, 311);
            this.tabGeneral.TabIndex = 0;
            this.tabGeneral.Text = "About";
            this.tabGeneral.UseVisualStyleBackColor = true;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.pictureBox1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pictureBox1.Image = global::WelraVex.Properties.Resources.tour1;
            this.pictureBox1.Location = new System.Drawing.Point(4, 65);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(425, 229);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabIndex = 10;
            this.pictureBox1.TabStop = false;
            // 
            // label25
            // 
            this.label25.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.label25.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label25.Location = new System.Drawing.Point(3, 5);
            this.label25.Name = "label25";
            this.label25.Size = new System.Drawing.Size(424, 59);
            this.label25.TabIndex = 9;
            this.label25.Text = "This dialog contains global settings that affect behavior across the entire application. Looking to get started using WelraVex? Right-click a database in the Object Explorer:";
            // 
            // tabPatterns
            // 
            this.tabPatterns.Controls.Add(this.groupBox2);
            this.tabPatterns.Location = new System.Drawing.Point(4, 22);
            this.tabPatterns.Name = "tabPatterns";
            this.tabPatterns.Size = new System.Drawing.Size(433, 311);
            this.tabPatterns.TabIndex = 6;
            this.tabPatterns.Text = "Patterns";
            this.tabPatterns.UseVisualStyleBackColor = true;
            // 
            // groupBox2
            // 
            this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox2.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.groupBox2.Controls.Add(this.txtGlobalIgnore);
            this.groupBox2.Controls.Add(this.lnkIgnoreDocs);
            this.groupBox2.Location = new System.Drawing.Point(17, 16);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(402, 279);
            this.groupBox2.TabIndex = 7;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Global Ignore Patterns (blacklist / whitelist)";
            // 
            // txtGlobalIgnore
            // 
            this.txtGlobalIgnore.AcceptsReturn = true;
            this.txtGlobalIgnore.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.txtGlobalIgnore.Location = new System.Drawing.Point(17, 19);
            this.txtGlobalIgnore.Multiline = true;
            this.txtGlobalIgnore.Name = "txtGlobalIgnore";
            this.txtGlobalIgnore.Size = new System.Drawing.Size(367, 149);
            this.txtGlobalIgnore.TabIndex = 7;
            // 
            // lnkIgnoreDocs
            // 
            this.lnkIgnoreDocs.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.lnkIgnoreDocs.AutoSize = true;
            this.lnkIgnoreDocs.LinkArea = new System.Windows.Forms.LinkArea(183, 73);
            this.lnkIgnoreDocs.Location = new System.Drawing.Point(15, 179);
            this.lnkIgnoreDocs.Name = "lnkIgnoreDocs";
            this.lnkIgnoreDocs.Size = new System.Drawing.Size(381, 92);
            this.lnkIgnoreDocs.TabIndex = 11;
            this.lnkIgnoreDocs.TabStop = true;
            this.lnkIgnoreDocs.Text = resources.GetString("lnkIgnoreDocs.Text");
            this.lnkIgnoreDocs.UseCompatibleTextRendering = true;
            this.lnkIgnoreDocs.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkIgnoreDocs_LinkClicked);
            // 
            // tabDiffMerge
            // 
            this.tabDiffMerge.Controls.Add(this.groupBox1);
            this.tabDiffMerge.Controls.Add(this.grpDiff);
            this.tabDiffMerge.Location = new System.Drawing.Point(4, 22);
            this.tabDiffMerge.Name = "tabDiffMerge";
            this.tabDiffMerge.Padding = new System.Windows.Forms.Padding(3);
            this.tabDiffMerge.Size = new System.Drawing.Size(433, 311);
            this.tabDiffMerge.TabIndex = 5;
            this.tabDiffMerge.Text = "Diff && Merge";
            this.tabDiffMerge.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.cmbMergeArgs);
            this.groupBox1.Controls.Add(this.label24);
            this.groupBox1.Controls.Add(this.label21);
            this.groupBox1.Controls.Add(this.label22);
            this.groupBox1.Controls.Add(this.label23);
            this.groupBox1.Controls.Add(this.btnMergeBrowse);
            this.groupBox1.Controls.Add(this.txtMerge);
            this.groupBox1.Location = new System.Drawing.Point(16, 144);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(392, 114);
            this.groupBox1.TabIndex = 12;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "External Merge Tool";
            // 
            // cmbMergeArgs
            // 
            this.cmbMergeArgs.FormattingEnabled = true;
            this.cmbMergeArgs.Location = new System.Drawing.Point(81, 42);
            this.cmbMergeArgs.Name = "cmbMergeArgs";
            this.cmbMergeArgs.Size = new System.Drawing.Size(263, 21);
            this.cmbMergeArgs.TabIndex = 14;
            this.cmbMergeArgs.Text = "\"%1\" \"%2\" -o \"%out\"";
            // 
            // label24
            // 
            this.label24.AutoSize = true;
            this.label24.Location = new System.Drawing.Point(14, 86);
            this.label24.Name = "label24";
            this.label24.Size = new System.Drawing.Size(371, 13);
            this.label24.TabIndex = 12;
            this.label24.Text = "Use \"%out\" to indicate output path (if omitted, %2 will be monitored for output)";
            // 
            // label21
            // 
            this.label21.AutoSize = true;
            this.label21.Location = new System.Drawing.Point(14, 71);
            this.label21.Name = "label21";
            this.label21.Size = new System.Drawing.Size(252, 13);
            this.label21.TabIndex = 11;
            this.label21.Text = "Use \"%1\" and \"%2\" to indicate input script file paths";
            // 
            // label22
            // 
            this.label22.AutoSize = true;
            this.label22.Location = new System.Drawing.Point(14, 45);
            this.label22.Name = "label22";
            this.label22.Size = new System.Drawing.Size(31, 13);
            this.label22.TabIndex = 9;
            this.label22.Text = "Args:";
            // 
            // label23
            // 
            this.label23.AutoSize = true;
            this.label23.Location = new System.Drawing.Point(14, 24);
            this.label23.Name = "label23";
            this.label23.Size = new System.Drawing.Size(32, 13);
            this.label23.TabIndex = 6;
            this.label23.Text = "Path:";
            // 
            // btnMergeBrowse
            // 
            this.btnMergeBrowse.Location = new System.Drawing.Point(351, 18);
            this.btnMergeBrowse.Name = "btnMergeBrowse";
            this.btnMergeBrowse.Size = new System.Drawing.Size(35, 22);
            this.btnMergeBrowse.TabIndex = 8;
            this.btnMergeBrowse.Text = "...";
            this.btnMergeBrowse.UseVisualStyleBackColor = true;
            this.btnMergeBrowse.Click += new System.EventHandler(this.btnMergeBrowse_Click);
            // 
            // txtMerge
            // 
            this.txtMerge.Location = new System.Drawing.Point(81, 19);
            this.txtMerge.Name = "txtMerge";
            this.txtMerge.Size = new System.Drawing.Size(263, 20);
            this.txtMerge.TabIndex = 7;
            // 
            // grpDiff
            // 
            this.grpDiff.Controls.Add(this.chkDiffInternal);
            this.grpDiff.Controls.Add(this.cmbDiffArgs);
            this.grpDiff.Controls.Add(this.lblDiffHelp);
            this.grpDiff.Controls.Add(this.lblDiffArgs);
            this.grpDiff.Controls.Add(this.lblDiffPath);
            this.grpDiff.Controls.Add(this.btnDiffBrowse);
            this.grpDiff.Controls.Add(this.txtDiff);
            this.grpDiff.Location = new System.Drawing.Point(16, 17);
            this.grpDiff.Name = "grpDiff";
            this.grpDiff.Size = new System.Drawing.Size(392, 121);
            this.grpDiff.TabIndex = 2;
            this.grpDiff.TabStop = false;
            this.grpDiff.Text = "Diff Viewer";
            // 
            // chkDiffInternal
            // 
            this.chkDiffInternal.AutoSize = true;
            this.chkDiffInternal.Location = new System.Drawing.Point(17, 20);
            this.chkDiffInternal.Name = "chkDiffInternal";
            this.chkDiffInternal.Size = new System.Drawing.Size(133, 17);
            this.chkDiffInternal.TabIndex = 16;
            this.chkDiffInternal.Text = "&Use internal diff viewer";
            this.chkDiffInternal.UseVisualStyleBackColor = true;
            this.chkDiffInternal.CheckedChanged += new System.EventHandler(this.chkDiffInternal_CheckedChanged);
            // 
            // cmbDiffArgs
            // 
            this.cmbDiffArgs.FormattingEnabled = true;
            this.cmbDiffArgs.Location = new System.Drawing.Point(81, 65);
            this.cmbDiffArgs.Name = "cmbDiffArgs";
            this.cmbDiffArgs.Size = new System.Drawing.Size(263, 21);
            this.cmbDiffArgs.TabIndex = 15;
            this.cmbDiffArgs.Text = "\"%1\" \"%2\"";
            // 
            // lblDiffHelp
            // 
            this.lblDiffHelp.AutoSize = true;
            this.lblDiffHelp.Location = new System.Drawing.Point(14, 94);
            this.lblDiffHelp.Name = "lblDiffHelp";
            this.lblDiffHelp.Size = new System.Drawing.Size(252, 13);
            this.lblDiffHelp.TabIndex = 11;
            this.lblDiffHelp.Text = "Use \"%1\" and \"%2\" to indicate input script file paths";
            // 
            // lblDiffArgs
            // 
            this.lblDiffArgs.AutoSize = true;
            this.lblDiffArgs.Location = new System.Drawing.Point(14, 68);
            this.lblDiffArgs.Name = "lblDiffArgs";
            this.lblDiffArgs.Size = new System.Drawing.Size(31, 13);
            this.lblDiffArgs.TabIndex = 9;
            this.lblDiffArgs.Text = "Args:";
            // 
            // lblDiffPath
            // 
            this.lblDiffPath.AutoSize = true;
            this.lblDiffPath.Location = new System.Drawing.Point(14, 47);
            this.lblDiffPath.Name = "lblDiffPath";
            this.lblDiffPath.Size = new System.Drawing.Size(32, 13);
            this.lblDiffPath.TabIndex = 6;
            this.lblDiffPath.Text = "Path:";
            // 
            // btnDiffBrowse
            // 
            this.btnDiffBrowse.Location = new System.Drawing.Point(351, 41);
            this.btnDiffBrowse.Name = "btnDiffBrowse";
            this.btnDiffBrowse.Size = new System.Drawing.Size(35, 22);
            this.btnDiffBrowse.TabIndex = 8;
            this.btnDiffBrowse.Text = "...";
            this.btnDiffBrowse.UseVisualStyleBackColor = true;
            this.btnDiffBrowse.Click += new System.EventHandler(this.btnDiffBrowse_Click);
            // 
            // txtDiff
            // 
            this.txtDiff.Location = new System.Drawing.Point(81, 42);
            this.txtDiff.Name = "txtDiff";
            this.txtDiff.Size = new System.Drawing.Size(263, 20);
            this.txtDiff.TabIndex = 7;
            // 
            // tabSubversion
            // 
            this.tabSubversion.Controls.Add(this.btnSubversionProxySettingsFileEdit);
            this.tabSubversion.Controls.Add(this.label11);
            this.tabSubversion.Controls.Add(this.chkSubversionProxyEnable);
            this.tabSubversion.Controls.Add(this.grpSubversionProxy);
            this.tabSubversion.Location = new System.Drawing.Point(4, 22);
            this.tabSubversion.Name = "tabSubversion";
            this.tabSubversion.Padding = new System.Windows.Forms.Padding(3);
            this.tabSubversion.Size = new System.Drawing.Size(433, 311);
            this.tabSubversion.TabIndex = 2;
            this.tabSubversion.Text = "Subversion";
            this.tabSubversion.UseVisualStyleBackColor = true;
            // 
            // btnSubversionProxySettingsFileEdit
            // 
            this.btnSubversionProxySettingsFileEdit.Location = new System.Drawing.Point(289, 209);
            this.btnSubversionProxySettingsFileEdit.Name = "btnSubversionProxySettingsFileEdit";
            this.btnSubversionProxySettingsFileEdit.Size = new System.Drawing.Size(119, 23);
            this.btnSubversionProxySettingsFileEdit.TabIndex = 116;
            this.btnSubversionProxySettingsFileEdit.Text = "&Edit";
            this.btnSubversionProxySettingsFileEdit.UseVisualStyleBackColor = true;
            this.btnSubversionProxySettingsFileEdit.Click += new System.EventHandler(this.btnSubversionProxySettingsFileEdit_Click);
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(16, 214);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(270, 13);
            this.label11.TabIndex = 115;
            this.label11.Text = "Subversion Server Settings File (overrides above, if set):";
            // 
            // chkSubversionProxyEnable
            // 
            this.chkSubversionProxyEnable.AutoSize = true;
            this.chkSubversionProxyEnable.Checked = true;
            this.chkSubversionProxyEnable.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkSubversionProxyEnable.Location = new System.Drawing.Point(16, 12);
            this.chkSubversionProxyEnable.Name = "chkSubversionProxyEnable";
            this.chkSubversionProxyEnable.Size = new System.Drawing.Size(237, 17);
            this.chkSubversionProxyEnable.TabIndex = 100;
            this.chkSubversionProxyEnable.Text = "Use &proxy server for Subversion connections";
            this.chkSubversionProxyEnable.UseVisualStyleBackColor = true;
            this.chkSubversionProxyEnable.CheckedChanged += new System.EventHandler(this.chkSubversionProxyEnable_CheckedChanged);
            // 
            // grpSubversionProxy
            // 
            this.grpSubversionProxy.Controls.Add(this.label10);
            this.grpSubversionProxy.Controls.Add(this.txtSubversionProxyExceptions);
            this.grpSubversionProxy.Controls.Add(this.label9);
            this.grpSubversionProxy.Controls.Add(this.label8);
            this.grpSubversionProxy.Controls.Add(this.txtSubversionProxyPassword);
            this.grpSubversionProxy.Controls.Add(this.label7);
            this.grpSubversionProxy.Controls.Add(this.txtSubversionProxyUsername);
            this.grpSubversionProxy.Controls.Add(this.label6);
            this.grpSubversionProxy.Controls.Add(this.txtSubversionProxyServerAddress);
            this.grpSubversionProxy.Controls.Add(this.numSubversionProxyServerPort);
            this.grpSubversionProxy.Controls.Add(this.numSubversionProxyServerTimeout);
            this.grpSubversionProxy.Controls.Add(this.label12);
            this.grpSubversionProxy.Location = new System.Drawing.Point(16, 38);
            this.grpSubversionProxy.Name = "grpSubversionProxy";
            this.grpSubversionProxy.Size = new System.Drawing.Size(392, 162);
            this.grpSubversionProxy.TabIndex = 101;
            this.grpSubversionProxy.TabStop = false;
            this.grpSubversionProxy.Text = "Subversion Global Proxy Settings";
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(6, 132);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(62, 13);
            this.label10.TabIndex = 112;
            this.label10.Text = "E&xceptions:";
            // 
            // txtSubversionProxyExceptions
            // 
            this.txtSubversionProxyExceptions.Location = new System.Drawing.Point(94, 129);
            this.txtSubversionProxyExceptions.Name = "txtSubversionProxyExceptions";
            this.txtSubversionProxyExceptions.Size = new System.Drawing.Size(177, 20);
            this.txtSubversionProxyExceptions.TabIndex = 113;
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(6, 106);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(74, 13);
            this.label9.TabIndex = 110;
            this.label9.Text = "&Timeout (sec):";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(6, 80);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(56, 13);
            this.label8.TabIndex = 108;
            this.label8.Text = "&Password:";
            // 
            // txtSubversionProxyPassword
            // 
            this.txtSubversionProxyPassword.Location = new System.Drawing.Point(94, 77);
            this.txtSubversionProxyPassword.Name = "txtSubversionProxyPassword";
            this.txtSubversionProxyPassword.PasswordChar = '*';
            this.txtSubversionProxyPassword.Size = new System.Drawing.Size(177, 20);
            this.txtSubversionProxyPassword.TabIndex = 109;
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(6, 54);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(58, 13);
            this.label7.TabIndex = 106;
            this.label7.Text = "&Username:";
            // 
            // txtSubversionProxyUsername
            // 
            this.txtSubversionProxyUsername.Location = new System.Drawing.Point(94, 51);
            this.txtSubversionProxyUsername.Name = "txtSubversionProxyUsername";
            this.txtSubversionProxyUsername.Size = new System.Drawing.Size(177, 20);
            this.txtSubversionProxyUsername.TabIndex = 107;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(6, 28);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(82, 13);
            this.label6.TabIndex = 102;
            this.label6.Text = "Server &Address:";
            // 
            // txtSubversionProxyServerAddress
            // 
            this.txtSubversionProxyServerAddress.Location = new System.Drawing.Point(94, 25);
            this.txtSubversionProxyServerAddress.Name = "txtSubversionProxyServerAddress";
            this.txtSubversionProxyServerAddress.Size = new System.Drawing.Size(177, 20);
            this.txtSubversionProxyServerAddress.TabIndex = 103;
            // 
            // numSubversionProxyServerPort
            // 
            this.numSubversionProxyServerPort.Location = new System.Drawing.Point(315, 25);
            this.numSubversionProxyServerPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.numSubversionProxyServerPort.Name = "numSubversionProxyServerPort";
            this.numSubversionProxyServerPort.Size = new System.Drawing.Size(61, 20);
            this.numSubversionProxyServerPort.TabIndex = 105;
            this.numSubversionProxyServerPort.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.numSubversionProxyServerPort.Enter += new System.EventHandler(this.numSubversionProxyServerPort_Enter);
            // 
            // numSubversionProxyServerTimeout
            // 
            this.numSubversionProxyServerTimeout.Location = new System.Drawing.Point(94, 103);
            this.numSubversionProxyServerTimeout.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.numSubversionProxyServerTimeout.Name = "numSubversionProxyServerTimeout";
            this.numSubversionProxyServerTimeout.Size = new System.Drawing.Size(177, 20);
            this.numSubversionProxyServerTimeout.TabIndex = 111;
            this.numSubversionProxyServerTimeout.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.numSubversionProxyServerTimeout.Enter += new System.EventHandler(this.numSubversionProxyServerTimeout_Enter);
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(280, 28);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(29, 13);
            this.label12.TabIndex = 104;
            this.label12.Text = "&Port:";
            // 
            // tabGit
            // 
            this.tabGit.Controls.Add(this.grpGitUserInfo);
            this.tabGit.Controls.Add(this.chkGitProxyEnable);
            this.tabGit.Controls.Add(this.grpGitProxySettings);
            this.tabGit.Location = new System.Drawing.Point(4, 22);
            this.tabGit.Name = "tabGit";
            this.tabGit.Padding = new System.Windows.Forms.Padding(3);
            this.tabGit.Size = new System.Drawing.Size(433, 311);
            this.tabGit.TabIndex = 3;
            this.tabGit.Text = "Git";
            this.tabGit.UseVisualStyleBackColor = true;
            // 
            // grpGitUserInfo
            // 
            this.grpGitUserInfo.Controls.Add(this.label13);
            this.grpGitUserInfo.Controls.Add(this.txtGitUserInfoEmail);
            this.grpGitUserInfo.Controls.Add(this.label1);
            this.grpGitUserInfo.Controls.Add(this.txtGitUserInfoName);
            this.grpGitUserInfo.Location = new System.Drawing.Point(16, 17);
            this.grpGitUserInfo.Name = "grpGitUserInfo";
            this.grpGitUserInfo.Size = new System.Drawing.Size(392, 83);
            this.grpGitUserInfo.TabIndex = 200;
            this.grpGitUserInfo.TabStop = false;
            this.grpGitUserInfo.Text = "Git Global User Info";
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(6, 51);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(35, 13);
            this.label13.TabIndex = 203;
            this.label13.Text = "&Email:";
            // 
            // txtGitUserInfoEmail
            // 
            this.txtGitUserInfoEmail.Location = new System.Drawing.Point(94, 48);
            this.txtGitUserInfoEmail.Name = "txtGitUserInfoEmail";
            this.txtGitUserInfoEmail.Size = new System.Drawing.Size(282, 20);
            this.txtGitUserInfoEmail.TabIndex = 204;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 25);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(38, 13);
            this.label1.TabIndex = 201;
            this.label1.Text = "&Name:";
            // 
            // txtGitUserInfoName
            // 
            this.txtGitUserInfoName.Location = new System.Drawing.Point(94, 22);
            this.txtGitUserInfoName.Name = "txtGitUserInfoName";
            this.txtGitUserInfoName.Size = new System.Drawing.Size(282, 20);
            this.txtGitUserInfoName.TabIndex = 202;
            // 
            // chkGitProxyEnable
            // 
            this.chkGitProxyEnable.AutoSize = true;
            this.chkGitProxyEnable.Checked = true;
            this.chkGitProxyEnable.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkGitProxyEnable.Location = new System.Drawing.Point(16, 126);
            this.chkGitProxyEnable.Name = "chkGitProxyEnable";
            this.chkGitProxyEnable.Size = new System.Drawing.Size(197, 17);
            this.chkGitProxyEnable.TabIndex = 205;
            this.chkGitProxyEnable.Text = "Use &proxy server for Git connections";
            this.chkGitProxyEnable.UseVisualStyleBackColor = true;
            this.chkGitProxyEnable.CheckedChanged += new System.EventHandler(this.chkGitProxyEnable_CheckedChanged);
            // 
            // grpGitProxySettings
            // 
            this.grpGitProxySettings.Controls.Add(this.label14);
            this.grpGitProxySettings.Controls.Add(this.txtGitProxyPassword);
            this.grpGitProxySettings.Controls.Add(this.label15);
            this.grpGitProxySettings.Controls.Add(this.txtGitProxyUsername);
            this.grpGitProxySettings.Controls.Add(this.label16);
            this.grpGitProxySettings.Controls.Add(this.txtGitProxyAddress);
            this.grpGitProxySettings.Controls.Add(this.numGitProxyPort);
            this.grpGitProxySettings.Controls.Add(this.label17);
            this.grpGitProxySettings.Location = new System.Drawing.Point(16, 152);
            this.grpGitProxySettings.Name = "grpGitProxySettings";
            this.grpGitProxySettings.Size = new System.Drawing.Size(392, 113);
            this.grpGitProxySettings.TabIndex = 206;
            this.grpGitProxySettings.TabStop = false;
            this.grpGitProxySettings.Text = "Git Global Proxy Settings";
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(6, 80);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(56, 13);
            this.label14.TabIndex = 213;
            this.label14.Text = "&Password:";
            // 
            // txtGitProxyPassword
            // 
            this.txtGitProxyPassword.Location = new System.Drawing.Point(94, 77);
            this.txtGitProxyPassword.Name = "txtGitProxyPassword";
            this.txtGitProxyPassword.PasswordChar = '*';
            this.txtGitProxyPassword.Size = new System.Drawing.Size(177, 20);
            this.txtGitProxyPassword.TabIndex = 214;
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(6, 54);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(58, 13);
            this.label15.TabIndex = 211;
            this.label15.Text = "&Username:";
            // 
            // txtGitProxyUsername
            // 
            this.txtGitProxyUsername.Location = new System.Drawing.Point(94, 51);
            this.txtGitProxyUsername.Name = "txtGitProxyUsername";
            this.txtGitProxyUsername.Size = new System.Drawing.Size(177, 20);
            this.txtGitProxyUsername.TabIndex = 212;
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(6, 28);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(82, 13);
            this.label16.TabIndex = 207;
            this.label16.Text = "Server &Address:";
            // 
            // txtGitProxyAddress
            // 
            this.txtGitProxyAddress.Location = new System.Drawing.Point(94, 25);
            this.txtGitProxyAddress.Name = "txtGitProxyAddress";
            this.txtGitProxyAddress.Size = new System.Drawing.Size(177, 20);
            this.txtGitProxyAddress.TabIndex = 208;
            // 
            // numGitProxyPort
            // 
            this.numGitProxyPort.Location = new System.Drawing.Point(315, 25);
            this.numGitProxyPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.numGitProxyPort.Name = "numGitProxyPort";
            this.numGitProxyPort.Size = new System.Drawing.Size(61, 20);
            this.numGitProxyPort.TabIndex = 210;
            this.numGitProxyPort.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.numGitProxyPort.ValueChanged += new System.EventHandler(this.numGitProxyPort_ValueChanged);
            // 
            // label17
            // 
            this.label17.AutoSize = true;
            this.label17.Location = new System.Drawing.Point(280, 28);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(29, 13);
            this.label17.TabIndex = 209;
            this.label17.Text = "&Port:";
            // 
            // tabUpdates
            // 
            this.tabUpdates.Controls.Add(this.label2);
            this.tabUpdates.Controls.Add(this.cmbCommitReminderFrequency);
            this.tabUpdates.Controls.Add(this.cmbUpdateCheckFrequency);
            this.tabUpdates.Controls.Add(this.btnUpdates);
            this.tabUpdates.Controls.Add(this.grpUpdateProxy);
            this.tabUpdates.Controls.Add(this.chkCheckForUpdates);
            this.tabUpdates.Location = new System.Drawing.Point(4, 22);
            this.tabUpdates.Name = "tabUpdates";
            this.tabUpdates.Padding = new System.Windows.Forms.Padding(3);
            this.tabUpdates.Size = new System.Drawing.Size(433, 311);
            this.tabUpdates.TabIndex = 1;
            this.tabUpdates.Text = "Notifications";
            this.tabUpdates.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(17, 276);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(155, 13);
            this.label2.TabIndex = 43;
            this.label2.Text = "Remind me to commit if I forget:";
            // 
            // cmbCommitReminderFrequency
            // 
            this.cmbCommitReminderFrequency.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbCommitReminderFrequency.FormattingEnabled = true;
            this.cmbCommitReminderFrequency.Location = new System.Drawing.Point(178, 273);
            this.cmbCommitReminderFrequency.Name = "cmbCommitReminderFrequency";
            this.cmbCommitReminderFrequency.Size = new System.Drawing.Size(94, 21);
            this.cmbCommitReminderFrequency.TabIndex = 42;
            // 
            // cmbUpdateCheckFrequency
            // 
            this.cmbUpdateCheckFrequency.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbUpdateCheckFrequency.FormattingEnabled = true;
            this.cmbUpdateCheckFrequency.Location = new System.Drawing.Point(135, 12);
            this.cmbUpdateCheckFrequency.Name = "cmbUpdateCheckFrequency";
            this.cmbUpdateCheckFrequency.Size = new System.Drawing.Size(94, 21);
            this.cmbUpdateCheckFrequency.TabIndex = 41;
            // 
            // btnUpdates
            // 
            this.btnUpdates.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnUpdates.Location = new System.Drawing.Point(328, 12);
            this.btnUpdates.Name = "btnUpdates";
            this.btnUpdates.Size = new System.Drawing.Size(90, 23);
            this.btnUpdates.TabIndex = 39;
            this.btnUpdates.Text = "Check &Now";
            this.btnUpdates.UseVisualStyleBackColor = true;
            this.btnUpdates.Click += new System.EventHandler(this.btnUpdates_Click);
            // 
            // grpUpdateProxy
            // 
            this.grpUpdateProxy.Controls.Add(this.pnlUpdateProxyManualType);
            this.grpUpdateProxy.Controls.Add(this.numUpdateProxyPort);
            this.grpUpdateProxy.Controls.Add(this.lblUpdateProxyManualPort);
            this.grpUpdateProxy.Controls.Add(this.txtUpdateProxyIP);
            this.grpUpdateProxy.Controls.Add(this.txtUpdateProxyURL);
            this.grpUpdateProxy.Controls.Add(this.rdoUpdateProxyURL);
            this.grpUpdateProxy.Controls.Add(this.rdoUpdateProxyManual);
            this.grpUpdateProxy.Controls.Add(this.rdoUpdateProxySystem);
            this.grpUpdateProxy.Location = new System.Drawing.Point(16, 45);
            this.grpUpdateProxy.Name = "grpUpdateProxy";
            this.grpUpdateProxy.Size = new System.Drawing.Size(392, 217);
            this.grpUpdateProxy.TabIndex = 40;
            this.grpUpdateProxy.TabStop = false;
            this.grpUpdateProxy.Text = "Update Check Proxy Settings";
            // 
            // pnlUpdateProxyManualType
            // 
            this.pnlUpdateProxyManualType.Controls.Add(this.rdoUpdateProxyType5);
            this.pnlUpdateProxyManualType.Controls.Add(this.rdoUpdateProxyType4);
            this.pnlUpdateProxyManualType.Controls.Add(this.rdoUpdateProxyTypeHTTP);
            this.pnlUpdateProxyManualType.Enabled = false;
            this.pnlUpdateProxyManualType.Location = new System.Drawing.Point(32, 97);
            this.pnlUpdateProxyManualType.Name = "pnlUpdateProxyManualType";
            this.pnlUpdateProxyManualType.Size = new System.Drawing.Size(344, 28);
            this.pnlUpdateProxyManualType.TabIndex = 47;
            // 
            // rdoUpdateProxyType5
            // 
            this.rdoUpdateProxyType5.AutoSize = true;
            this.rdoUpdateProxyType5.Location = new System.Drawing.Point(146, 4);
            this.rdoUpdateProxyType5.Name = "rdoUpdateProxyType5";
            this.rdoUpdateProxyType5.Size = new System.Drawing.Size(76, 17);
            this.rdoUpdateProxyType5.TabIndex = 50;
            this.rdoUpdateProxyType5.Text = "SOCKS v&5";
            this.rdoUpdateProxyType5.UseVisualStyleBackColor = true;
            // 
            // rdoUpdateProxyType4
            // 
            this.rdoUpdateProxyType4.AutoSize = true;
            this.rdoUpdateProxyType4.Location = new System.Drawing.Point(64, 4);
            this.rdoUpdateProxyType4.Name = "rdoUpdateProxyType4";
            this.rdoUpdateProxyType4.Size = new System.Drawing.Size(76, 17);
            this.rdoUpdateProxyType4.TabIndex = 49;
            this.rdoUpdateProxyType4.Text = "SOCKS v&4";
            this.rdoUpdateProxyType4.UseVisualStyleBackColor = true;
            // 
            // rdoUpdateProxyTypeHTTP
            // 
            this.rdoUpdateProxyTypeHTTP.AutoSize = true;
            this.rdoUpdateProxyTypeHTTP.Checked = true;
            this.rdoUpdateProxyTypeHTTP.Location = new System.Drawing.Point(4, 4);
            this.rdoUpdateProxyTypeHTTP.Name = "rdoUpdateProxyTypeHTTP";
            this.rdoUpdateProxyTypeHTTP.Size = new System.Drawing.Size(54, 17);
            this.rdoUpdateProxyTypeHTTP.TabIndex = 48;
            this.rdoUpdateProxyTypeHTTP.TabStop = true;
            this.rdoUpdateProxyTypeHTTP.Text = "&HTTP";
            this.rdoUpdateProxyTypeHTTP.UseVisualStyleBackColor = true;
            // 
            // numUpdateProxyPort
            // 
            this.numUpdateProxyPort.Enabled = false;
            this.numUpdateProxyPort.Location = new System.Drawing.Point(315, 69);
            this.numUpdateProxyPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.numUpdateProxyPort.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numUpdateProxyPort.Name = "numUpdateProxyPort";
            this.numUpdateProxyPort.Size = new System.Drawing.Size(61, 20);
            this.numUpdateProxyPort.TabIndex = 46;
            this.numUpdateProxyPort.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.numUpdateProxyPort.Value = new decimal(new int[] { 80, 0, 0, 0 });
            // 
            // lblUpdateProxyManualPort
            // 
            this.lblUpdateProxyManualPort.AutoSize = true;
            this.lblUpdateProxyManualPort.Enabled = false;
            this.lblUpdateProxyManualPort.Location = new System.Drawing.Point(280, 72);
            this.lblUpdateProxyManualPort.Name = "lblUpdateProxyManualPort";
            this.lblUpdateProxyManualPort.Size = new System.Drawing.Size(29, 13);
            this.lblUpdateProxyManualPort.TabIndex = 45;
            this.lblUpdateProxyManualPort.Text = "&Port:";
            // 
            // txtUpdateProxyIP
            // 
            this.txtUpdateProxyIP.Enabled = false;
            this.txtUpdateProxyIP.Location = new System.Drawing.Point(32, 69);
            this.txtUpdateProxyIP.Name = "txtUpdateProxyIP";
            this.txtUpdateProxyIP.Size = new System.Drawing.Size(239, 20);
            this.txtUpdateProxyIP.TabIndex = 44;
            // 
            // txtUpdateProxyURL
            // 
            this.txtUpdateProxyURL.Enabled = false;
            this.txtUpdateProxyURL.Location = new System.Drawing.Point(32, 155);
            this.txtUpdateProxyURL.Name = "txtUpdateProxyURL";
            this.txtUpdateProxyURL.Size = new System.Drawing.Size(344, 20);
            this.txtUpdateProxyURL.TabIndex = 52;
            // 
            // rdoUpdateProxyURL
            // 
            this.rdoUpdateProxyURL.AutoSize = true;
            this.rdoUpdateProxyURL.Location = new System.Drawing.Point(14, 132);
            this.rdoUpdateProxyURL.Name = "rdoUpdateProxyURL";
            this.rdoUpdateProxyURL.Size = new System.Drawing.Size(192, 17);
            this.rdoUpdateProxyURL.TabIndex = 51;
            this.rdoUpdateProxyURL.Text = "&Automatic proxy configuration URL:";
            this.rdoUpdateProxyURL.UseVisualStyleBackColor = true;
            this.rdoUpdateProxyURL.CheckedChanged += new System.EventHandler(this.rdoUpdateProxyURL_CheckedChanged);
            // 
            // rdoUpdateProxyManual
            // 
            this.rdoUpdateProxyManual.AutoSize = true;
            this.rdoUpdateProxyManual.Location = new System.Drawing.Point(14, 46);
            this.rdoUpdateProxyManual.Name = "rdoUpdateProxyManual";
            this.rdoUpdateProxyManual.Size = new System.Drawing.Size(155, 17);
            this.rdoUpdateProxyManual.TabIndex = 43;
            this.rdoUpdateProxyManual.Text = "&Manual proxy configuration:";
            this.rdoUpdateProxyManual.UseVisualStyleBackColor = true;
            this.rdoUpdateProxyManual.CheckedChanged += new System.EventHandler(this.rdoUpdateProxyManual_CheckedChanged);
            // 
            // rdoUpdateProxySystem
            // 
            this.rdoUpdateProxySystem.AutoSize = true;
            this.rdoUpdateProxySystem.Checked = true;
            this.rdoUpdateProxySystem.Location = new System.Drawing.Point(14, 23);
            this.rdoUpdateProxySystem.Name = "rdoUpdateProxySystem";
            this.rdoUpdateProxySystem.Size = new System.Drawing.Size(146, 17);
            this.rdoUpdateProxySystem.TabIndex = 42;
            this.rdoUpdateProxySystem.TabStop = true;
            this.rdoUpdateProxySystem.Text = "&Use system proxy settings";
            this.rdoUpdateProxySystem.UseVisualStyleBackColor = true;
            // 
            // chkCheckForUpdates
            // 
            this.chkCheckForUpdates.AutoSize = true;
            this.chkCheckForUpdates.Checked = true;
            this.chkCheckForUpdates.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkCheckForUpdates.Location = new System.Drawing.Point(16, 14);
            this.chkCheckForUpdates.Name = "chkCheckForUpdates";
            this.chkCheckForUpdates.Size = new System.Drawing.Size(113, 17);
            this.chkCheckForUpdates.TabIndex = 36;
            this.chkCheckForUpdates.Text = "&Check for updates";
            this.chkCheckForUpdates.UseVisualStyleBackColor = true;
            this.chkCheckForUpdates.CheckedChanged += new System.EventHandler(this.chkCheckForUpdates_CheckedChanged);
            // 
            // tabAdvanced
            // 
            this.tabAdvanced.Controls.Add(this.chkUndoQuickNonTable);
            this.tabAdvanced.Controls.Add(this.label3);
            this.tabAdvanced.Controls.Add(this.chkAutoClose);
            this.tabAdvanced.Controls.Add(this.lblTheme);
            this.tabAdvanced.Controls.Add(this.cmbTheme);
            this.tabAdvanced.Controls.Add(this.chkScriptInBulk);
            this.tabAdvanced.Controls.Add(this.label27);
            this.tabAdvanced.Controls.Add(this.chkUseAGNameForServerName);
            this.tabAdvanced.Controls.Add(this.label26);
            this.tabAdvanced.Controls.Add(this.numMaxSqlConnections);
            this.tabAdvanced.Controls.Add(this.chkGitAlwaysNormalizeLineEndings);
            this.tabAdvanced.Controls.Add(this.chkFileNameLegacyEncoding);
            this.tabAdvanced.Location = new System.Drawing.Point(4, 22);
            this.tabAdvanced.Name = "tabAdvanced";
            this.tabAdvanced.Size = new System.Drawing.Size(433, 311);
            this.tabAdvanced.TabIndex = 4;
            this.tabAdvanced.Text = "Advanced";
            this.tabAdvanced.UseVisualStyleBackColor = true;
            // 
            // lblTheme
            // 
            this.lblTheme.AutoSize = true;
            this.lblTheme.Location = new System.Drawing.Point(14, 131);
            this.lblTheme.Name = "lblTheme";
            this.lblTheme.Size = new System.Drawing.Size(66, 13);
            this.lblTheme.TabIndex = 11;
            this.lblTheme.Text = "Color theme:";
            // 
            // cmbTheme
            // 
            this.cmbTheme.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbTheme.FormattingEnabled = true;
            this.cmbTheme.Location = new System.Drawing.Point(82, 128);
            this.cmbTheme.Name = "cmbTheme";
            this.cmbTheme.Size = new System.Drawing.Size(107, 21);
            this.cmbTheme.TabIndex = 10;
            // 
            // chkUndoQuickNonTable
            // 
            this.chkUndoQuickNonTable.AutoSize = true;
            this.chkUndoQuickNonTable.Location = new System.Drawing.Point(16, 185);
            this.chkUndoQuickNonTable.Name = "chkUndoQuickNonTable";
            this.chkUndoQuickNonTable.Size = new System.Drawing.Size(148, 17);
            this.chkUndoQuickNonTable.TabIndex = 14;
            this.chkUndoQuickNonTable.Text = "Quick undo for non-tables";
            this.toolTip.SetToolTip(this.chkUndoQuickNonTable, "Skips dependency checking when performing the Undo operation against non-table objects.");
            this.chkUndoQuickNonTable.UseVisualStyleBackColor = true;
            // 
            // GlobalSettingsForm
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(468, 401);
            this.ControlBox = false;
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(474, 407);
            this.Name = "GlobalSettingsForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "WelraVex Settings";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.GlobalSettingsForm_FormClosing);
            this.Load += new System.EventHandler(this.GlobalSettingsForm_Load);
            this.panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.numMaxSqlConnections)).EndInit();
            this.panel2.ResumeLayout(false);
            this.tabSettings.ResumeLayout(false);
            this.tabGeneral.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.tabPatterns.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.tabDiffMerge.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.grpDiff.ResumeLayout(false);
            this.grpDiff.PerformLayout();
            this.tabSubversion.ResumeLayout(false);
            this.tabSubversion.PerformLayout();
            this.grpSubversionProxy.ResumeLayout(false);
            this.grpSubversionProxy.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numSubversionProxyServerPort)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numSubversionProxyServerTimeout)).EndInit();
            this.tabGit.ResumeLayout(false);
            this.tabGit.PerformLayout();
            this.grpGitUserInfo.ResumeLayout(false);
            this.grpGitUserInfo.PerformLayout();
            this.grpGitProxySettings.ResumeLayout(false);
            this.grpGitProxySettings.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numGitProxyPort)).EndInit();
            this.tabUpdates.ResumeLayout(false);
            this.tabUpdates.PerformLayout();
            this.grpUpdateProxy.ResumeLayout(false);
            this.grpUpdateProxy.PerformLayout();
            this.pnlUpdateProxyManualType.ResumeLayout(false);
            this.pnlUpdateProxyManualType.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numUpdateProxyPort)).EndInit();
            this.tabAdvanced.ResumeLayout(false);
            this.tabAdvanced.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.OpenFileDialog dlgBrowse;
        private System.Windows.Forms.ToolTip toolTip;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.TabControl tabSettings;
        private System.Windows.Forms.TabPage tabGeneral;
        private System.Windows.Forms.TabPage tabDiffMerge;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.ComboBox cmbMergeArgs;
        private System.Windows.Forms.Label label24;
        private System.Windows.Forms.Label label21;
        private System.Windows.Forms.Label label22;
        private System.Windows.Forms.Label label23;
        private System.Windows.Forms.Button btnMergeBrowse;
        private System.Windows.Forms.TextBox txtMerge;
        private System.Windows.Forms.GroupBox grpDiff;
        private System.Windows.Forms.ComboBox cmbDiffArgs;
        private System.Windows.Forms.Label lblDiffHelp;
        private System.Windows.Forms.Label lblDiffArgs;
        private System.Windows.Forms.Label lblDiffPath;
        private System.Windows.Forms.Button btnDiffBrowse;
        private System.Windows.Forms.TextBox txtDiff;
        private System.Windows.Forms.TabPage tabUpdates;
        private System.Windows.Forms.Button btnUpdates;
        private System.Windows.Forms.GroupBox grpUpdateProxy;
        private System.Windows.Forms.Panel pnlUpdateProxyManualType;
        private System.Windows.Forms.RadioButton rdoUpdateProxyType5;
        private System.Windows.Forms.RadioButton rdoUpdateProxyType4;
        private System.Windows.Forms.RadioButton rdoUpdateProxyTypeHTTP;
        private System.Windows.Forms.NumericUpDown numUpdateProxyPort;
        private System.Windows.Forms.Label lblUpdateProxyManualPort;
        private System.Windows.Forms.TextBox txtUpdateProxyIP;
        private System.Windows.Forms.TextBox txtUpdateProxyURL;
        private System.Windows.Forms.RadioButton rdoUpdateProxyURL;
        private System.Windows.Forms.RadioButton rdoUpdateProxyManual;
        private System.Windows.Forms.RadioButton rdoUpdateProxySystem;
        private System.Windows.Forms.CheckBox chkCheckForUpdates;
        private System.Windows.Forms.TabPage tabSubversion;
        private System.Windows.Forms.Button btnSubversionProxySettingsFileEdit;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.CheckBox chkSubversionProxyEnable;
        private System.Windows.Forms.GroupBox grpSubversionProxy;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.TextBox txtSubversionProxyExceptions;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.TextBox txtSubversionProxyPassword;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.TextBox txtSubversionProxyUsername;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.TextBox txtSubversionProxyServerAddress;
        private System.Windows.Forms.NumericUpDown numSubversionProxyServerPort;
        private System.Windows.Forms.NumericUpDown numSubversionProxyServerTimeout;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.TabPage tabGit;
        private System.Windows.Forms.GroupBox grpGitUserInfo;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.TextBox txtGitUserInfoEmail;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txtGitUserInfoName;
        private System.Windows.Forms.CheckBox chkGitProxyEnable;
        private System.Windows.Forms.GroupBox grpGitProxySettings;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.TextBox txtGitProxyPassword;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.TextBox txtGitProxyUsername;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.TextBox txtGitProxyAddress;
        private System.Windows.Forms.NumericUpDown numGitProxyPort;
        private System.Windows.Forms.Label label17;
        private System.Windows.Forms.TabPage tabAdvanced;
        private System.Windows.Forms.CheckBox chkGitAlwaysNormalizeLineEndings;
        private System.Windows.Forms.CheckBox chkFileNameLegacyEncoding;
        private System.Windows.Forms.Label label25;
        private System.Windows.Forms.Label label26;
        private System.Windows.Forms.NumericUpDown numMaxSqlConnections;
        private System.Windows.Forms.CheckBox chkUseAGNameForServerName;
        private System.Windows.Forms.Label label27;
        private System.Windows.Forms.CheckBox chkScriptInBulk;
        private System.Windows.Forms.ComboBox cmbUpdateCheckFrequency;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox cmbCommitReminderFrequency;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.TabPage tabPatterns;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.TextBox txtGlobalIgnore;
        private System.Windows.Forms.LinkLabel lnkIgnoreDocs;
        private System.Windows.Forms.Label lblTheme;
        private System.Windows.Forms.ComboBox cmbTheme;
        private System.Windows.Forms.CheckBox chkDiffInternal;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.CheckedListBox chkAutoClose;
        private System.Windows.Forms.CheckBox chkUndoQuickNonTable;
    }
}
