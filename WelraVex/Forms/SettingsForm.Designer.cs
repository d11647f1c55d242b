namespace WelraVex.Forms {
	partial class SettingsForm {
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose( bool disposing ) {
			if( disposing && ( components != null ) ) {
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SettingsForm));
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnSave = new System.Windows.Forms.Button();
			this.lblPath = new System.Windows.Forms.Label();
			this.lblDatabase = new System.Windows.Forms.Label();
			this.lblServer = new System.Windows.Forms.Label();
			this.txtServer = new System.Windows.Forms.TextBox();
			this.txtDatabase = new System.Windows.Forms.TextBox();
			this.lblWillBe = new System.Windows.Forms.Label();
			this.lblEdition = new System.Windows.Forms.Label();
			this.pnlRepoType = new System.Windows.Forms.Panel();
			this.rdoFolder = new System.Windows.Forms.RadioButton();
			this.rdoGit = new System.Windows.Forms.RadioButton();
			this.rdoSubversion = new System.Windows.Forms.RadioButton();
			this.lblType = new System.Windows.Forms.Label();
			this.panel1 = new System.Windows.Forms.Panel();
			this.chkAdvanced = new System.Windows.Forms.CheckBox();
			this.panel2 = new System.Windows.Forms.Panel();
			this.pnlRepoOptionsFolder = new System.Windows.Forms.Panel();
			this.cmbFolderAfterSaveCommand = new System.Windows.Forms.ComboBox();
			this.label2 = new System.Windows.Forms.Label();
			this.cmbPath = new PlaceholderComboBox();
			this.panelAdvanced = new System.Windows.Forms.Panel();
			this.advTabPanel = new System.Windows.Forms.TabControl();
			this.advTabConnection = new System.Windows.Forms.TabPage();
			this.btnConnectionExport = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.btnConnectionImport = new System.Windows.Forms.Button();
			this.label5 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.btnRemoveConnection = new System.Windows.Forms.Button();
			this.btnClearCredentials = new System.Windows.Forms.Button();
			this.advTabScripting = new System.Windows.Forms.TabPage();
			this.lstScriptingOptions = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.cmbRootDirectory = new System.Windows.Forms.ComboBox();
			this.chkIncludeRootDirectoryInPath = new System.Windows.Forms.CheckBox();
			this.advTabGit = new System.Windows.Forms.TabPage();
			this.grpGitAuthor = new System.Windows.Forms.GroupBox();
			this.lblGitAuthorEmail = new System.Windows.Forms.Label();
			this.txtGitAuthorEmail = new System.Windows.Forms.TextBox();
			this.lblGitAuthorName = new System.Windows.Forms.Label();
			this.txtGitAuthorName = new System.Windows.Forms.TextBox();
			this.chkGitAuthorAutodetect = new System.Windows.Forms.CheckBox();
			this.lblBranch = new System.Windows.Forms.Label();
			this.txtBranch = new PlaceholderTextBox();
			this.advTabFolder = new System.Windows.Forms.TabPage();
			this.lstCustomCommands = new System.Windows.Forms.ListBox();
			this.btnCommandEdit = new System.Windows.Forms.Button();
			this.btnCommandRemove = new System.Windows.Forms.Button();
			this.btnCommandAdd = new System.Windows.Forms.Button();
			this.label3 = new System.Windows.Forms.Label();
			this.chkCommandAutoclose = new System.Windows.Forms.CheckBox();
			this.advTabSearch = new System.Windows.Forms.TabPage();
			this.lstSearchResults = new System.Windows.Forms.ListView();
			this.chName = new System.Windows.Forms.ColumnHeader();
			this.chWindow = new System.Windows.Forms.ColumnHeader();
			this.chTab = new System.Windows.Forms.ColumnHeader();
			this.chPanel = new System.Windows.Forms.ColumnHeader();
			this.btnSearch = new System.Windows.Forms.Button();
			this.lblSearch = new System.Windows.Forms.Label();
			this.txtSearch = new PlaceholderTextBox();
			this.lblDivider = new System.Windows.Forms.Label();
			this.toolTip = new System.Windows.Forms.ToolTip(this.components);
			this.pnlRepoType.SuspendLayout();
			this.panel1.SuspendLayout();
			this.panel2.SuspendLayout();
			this.pnlRepoOptionsFolder.SuspendLayout();
			this.panelAdvanced.SuspendLayout();
			this.advTabPanel.SuspendLayout();
			this.advTabConnection.SuspendLayout();
			this.advTabScripting.SuspendLayout();
			this.advTabGit.SuspendLayout();
			this.grpGitAuthor.SuspendLayout();
			this.advTabFolder.SuspendLayout();
			this.advTabSearch.SuspendLayout();
			this.SuspendLayout();
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(328, 0);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 24);
			this.btnCancel.TabIndex = 12;
			this.btnCancel.Text = "&Cancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// btnSave
			// 
			this.btnSave.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			this.btnSave.Location = new System.Drawing.Point(248, 0);
			this.btnSave.Name = "btnSave";
			this.btnSave.Size = new System.Drawing.Size(75, 24);
			this.btnSave.TabIndex = 11;
			this.btnSave.Text = "&OK";
			this.btnSave.UseVisualStyleBackColor = true;
			this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
			// 
			// lblPath
			// 
			this.lblPath.AutoSize = true;
			this.lblPath.Location = new System.Drawing.Point(10, 102);
			this.lblPath.Name = "lblPath";
			this.lblPath.Size = new System.Drawing.Size(85, 13);
			this.lblPath.TabIndex = 4;
			this.lblPath.Text = "Repository Path:";
			// 
			// lblDatabase
			// 
			this.lblDatabase.AutoSize = true;
			this.lblDatabase.Location = new System.Drawing.Point(10, 56);
			this.lblDatabase.Name = "lblDatabase";
			this.lblDatabase.Size = new System.Drawing.Size(56, 13);
			this.lblDatabase.TabIndex = 2;
			this.lblDatabase.Text = "Database:";
			// 
			// lblServer
			// 
			this.lblServer.AutoSize = true;
			this.lblServer.Location = new System.Drawing.Point(10, 12);
			this.lblServer.Name = "lblServer";
			this.lblServer.Size = new System.Drawing.Size(41, 13);
			this.lblServer.TabIndex = 0;
			this.lblServer.Text = "Server:";
			// 
			// txtServer
			// 
			this.txtServer.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.txtServer.Enabled = false;
			this.txtServer.Location = new System.Drawing.Point(13, 28);
			this.txtServer.Name = "txtServer";
			this.txtServer.Size = new System.Drawing.Size(392, 20);
			this.txtServer.TabIndex = 1;
			// 
			// txtDatabase
			// 
			this.txtDatabase.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.txtDatabase.Enabled = false;
			this.txtDatabase.Location = new System.Drawing.Point(13, 72);
			this.txtDatabase.Name = "txtDatabase";
			this.txtDatabase.Size = new System.Drawing.Size(392, 20);
			this.txtDatabase.TabIndex = 3;
			// 
			// lblWillBe
			// 
			this.lblWillBe.AutoSize = true;
			this.lblWillBe.Location = new System.Drawing.Point(10, 145);
			this.lblWillBe.Name = "lblWillBe";
			this.lblWillBe.Size = new System.Drawing.Size(353, 13);
			this.lblWillBe.TabIndex = 20;
			this.lblWillBe.Text = "Schema files will be saved to a /WelraVex/ subfolder in the above path";
			// 
			// lblEdition
			// 
			this.lblEdition.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.lblEdition.Location = new System.Drawing.Point(135, 11);
			this.lblEdition.Name = "lblEdition";
			this.lblEdition.Size = new System.Drawing.Size(270, 14);
			this.lblEdition.TabIndex = 21;
			this.lblEdition.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// pnlRepoType
			// 
			this.pnlRepoType.Controls.Add(this.rdoFolder);
			this.pnlRepoType.Controls.Add(this.rdoGit);
			this.pnlRepoType.Controls.Add(this.rdoSubversion);
			this.pnlRepoType.Controls.Add(this.lblType);
			this.pnlRepoType.Location = new System.Drawing.Point(10, 161);
			this.pnlRepoType.Name = "pnlRepoType";
			this.pnlRepoType.Size = new System.Drawing.Size(194, 54);
			this.pnlRepoType.TabIndex = 42;
			// 
			// rdoFolder
			// 
			this.rdoFolder.AutoSize = true;
			this.rdoFolder.Location = new System.Drawing.Point(132, 28);
			this.rdoFolder.Name = "rdoFolder";
			this.rdoFolder.Size = new System.Drawing.Size(54, 17);
			this.rdoFolder.TabIndex = 8;
			this.rdoFolder.TabStop = true;
			this.rdoFolder.Text = "&Folder";
			this.rdoFolder.UseVisualStyleBackColor = true;
			// 
			// rdoGit
			// 
			this.rdoGit.AutoSize = true;
			this.rdoGit.Checked = true;
			this.rdoGit.Location = new System.Drawing.Point(4, 28);
			this.rdoGit.Name = "rdoGit";
			this.rdoGit.Size = new System.Drawing.Size(38, 17);
			this.rdoGit.TabIndex = 6;
			this.rdoGit.TabStop = true;
			this.rdoGit.Text = "&Git";
			this.rdoGit.UseVisualStyleBackColor = true;
			// 
			// rdoSubversion
			// 
			this.rdoSubversion.AutoSize = true;
			this.rdoSubversion.Location = new System.Drawing.Point(48, 28);
			this.rdoSubversion.Name = "rdoSubversion";
			this.rdoSubversion.Size = new System.Drawing.Size(78, 17);
			this.rdoSubversion.TabIndex = 7;
			this.rdoSubversion.TabStop = true;
			this.rdoSubversion.Text = "S&ubversion";
			this.rdoSubversion.UseVisualStyleBackColor = true;
			// 
			// lblType
			// 
			this.lblType.AutoSize = true;
			this.lblType.Location = new System.Drawing.Point(0, 11);
			this.lblType.Name = "lblType";
			this.lblType.Size = new System.Drawing.Size(87, 13);
			this.lblType.TabIndex = 42;
			this.lblType.Text = "Repository T&ype:";
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.chkAdvanced);
			this.panel1.Controls.Add(this.btnCancel);
			this.panel1.Controls.Add(this.btnSave);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panel1.Location = new System.Drawing.Point(0, 226);
			this.panel1.Margin = new System.Windows.Forms.Padding(2);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(417, 36);
			this.panel1.TabIndex = 46;
			// 
			// chkAdvanced
			// 
			this.chkAdvanced.Appearance = System.Windows.Forms.Appearance.Button;
			this.chkAdvanced.Location = new System.Drawing.Point(11, 0);
			this.chkAdvanced.Name = "chkAdvanced";
			this.chkAdvanced.Size = new System.Drawing.Size(125, 24);
			this.chkAdvanced.TabIndex = 10;
			this.chkAdvanced.Text = "&Advanced Options >>";
			this.chkAdvanced.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.chkAdvanced.UseVisualStyleBackColor = true;
			// 
			// panel2
			// 
			this.panel2.AutoSize = true;
			this.panel2.Controls.Add(this.pnlRepoOptionsFolder);
			this.panel2.Controls.Add(this.lblServer);
			this.panel2.Controls.Add(this.lblPath);
			this.panel2.Controls.Add(this.cmbPath);
			this.panel2.Controls.Add(this.lblDatabase);
			this.panel2.Controls.Add(this.pnlRepoType);
			this.panel2.Controls.Add(this.txtServer);
			this.panel2.Controls.Add(this.lblEdition);
			this.panel2.Controls.Add(this.txtDatabase);
			this.panel2.Controls.Add(this.lblWillBe);
			this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel2.Location = new System.Drawing.Point(0, 0);
			this.panel2.Margin = new System.Windows.Forms.Padding(2);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(417, 226);
			this.panel2.TabIndex = 40;
			// 
			// pnlRepoOptionsFolder
			// 
			this.pnlRepoOptionsFolder.Controls.Add(this.cmbFolderAfterSaveCommand);
			this.pnlRepoOptionsFolder.Controls.Add(this.label2);
			this.pnlRepoOptionsFolder.Location = new System.Drawing.Point(210, 161);
			this.pnlRepoOptionsFolder.Name = "pnlRepoOptionsFolder";
			this.pnlRepoOptionsFolder.Size = new System.Drawing.Size(195, 54);
			this.pnlRepoOptionsFolder.TabIndex = 43;
			this.pnlRepoOptionsFolder.Visible = false;
			// 
			// cmbFolderAfterSaveCommand
			// 
			this.cmbFolderAfterSaveCommand.FormattingEnabled = true;
			this.cmbFolderAfterSaveCommand.Location = new System.Drawing.Point(3, 27);
			this.cmbFolderAfterSaveCommand.Name = "cmbFolderAfterSaveCommand";
			this.cmbFolderAfterSaveCommand.Size = new System.Drawing.Size(186, 21);
			this.cmbFolderAfterSaveCommand.TabIndex = 9;
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(0, 11);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(133, 13);
			this.label2.TabIndex = 42;
			this.label2.Text = "Run Co&mmand After Save:";
			// 
			// cmbPath
			// 
			this.cmbPath.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.cmbPath.FormattingEnabled = true;
			this.cmbPath.Location = new System.Drawing.Point(13, 116);
			this.cmbPath.Name = "cmbPath";
			this.cmbPath.Placeholder = "";
			this.cmbPath.PlaceholderColor = System.Drawing.SystemColors.GrayText;
			this.cmbPath.Size = new System.Drawing.Size(392, 21);
			this.cmbPath.TabIndex = 5;
			// 
			// panelAdvanced
			// 
			this.panelAdvanced.Controls.Add(this.advTabPanel);
			this.panelAdvanced.Controls.Add(this.lblDivider);
			this.panelAdvanced.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panelAdvanced.Location = new System.Drawing.Point(0, 262);
			this.panelAdvanced.Margin = new System.Windows.Forms.Padding(2);
			this.panelAdvanced.Name = "panelAdvanced";
			this.panelAdvanced.Size = new System.Drawing.Size(417, 216);
			this.panelAdvanced.TabIndex = 146;
			this.panelAdvanced.Visible = false;
			// 
			// advTabPanel
			// 
			this.advTabPanel.Controls.Add(this.advTabConnection);
			this.advTabPanel.Controls.Add(this.advTabScripting);
			this.advTabPanel.Controls.Add(this.advTabGit);
			this.advTabPanel.Controls.Add(this.advTabFolder);
			this.advTabPanel.Controls.Add(this.advTabSearch);
			this.advTabPanel.Location = new System.Drawing.Point(9, 14);
			this.advTabPanel.Name = "advTabPanel";
			this.advTabPanel.SelectedIndex = 0;
			this.advTabPanel.Size = new System.Drawing.Size(396, 193);
			this.advTabPanel.TabIndex = 13;
			this.advTabPanel.Selected += new System.Windows.Forms.TabControlEventHandler(this.advTabPanel_Selected);
			// 
			// advTabConnection
			// 
			this.advTabConnection.Controls.Add(this.btnConnectionExport);
			this.advTabConnection.Controls.Add(this.label1);
			this.advTabConnection.Controls.Add(this.btnConnectionImport);
			this.advTabConnection.Controls.Add(this.label5);
			this.advTabConnection.Controls.Add(this.label4);
			this.advTabConnection.Controls.Add(this.btnRemoveConnection);
			this.advTabConnection.Controls.Add(this.btnClearCredentials);
			this.advTabConnection.Location = new System.Drawing.Point(4, 22);
			this.advTabConnection.Name = "advTabConnection";
			this.advTabConnection.Size = new System.Drawing.Size(388, 167);
			this.advTabConnection.TabIndex = 4;
			this.advTabConnection.Text = "Connection";
			this.advTabConnection.UseVisualStyleBackColor = true;
			// 
			// btnConnectionExport
			// 
			this.btnConnectionExport.AutoSize = true;
			this.btnConnectionExport.Location = new System.Drawing.Point(109, 126);
			this.btnConnectionExport.Name = "btnConnectionExport";
			this.btnConnectionExport.Size = new System.Drawing.Size(88, 23);
			this.btnConnectionExport.TabIndex = 20;
			this.btnConnectionExport.Text = "&Export to File";
			this.btnConnectionExport.UseVisualStyleBackColor = true;
			this.btnConnectionExport.Click += new System.EventHandler(this.btnConnectionExport_Click);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(13, 110);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(127, 13);
			this.label1.TabIndex = 18;
			this.label1.Text = "Import/Export connection";
			// 
			// btnConnectionImport
			// 
			this.btnConnectionImport.AutoSize = true;
			this.btnConnectionImport.Location = new System.Drawing.Point(15, 126);
			this.btnConnectionImport.Name = "btnConnectionImport";
			this.btnConnectionImport.Size = new System.Drawing.Size(88, 23);
			this.btnConnectionImport.TabIndex = 19;
			this.btnConnectionImport.Text = "&Import from File";
			this.btnConnectionImport.UseVisualStyleBackColor = true;
			this.btnConnectionImport.Click += new System.EventHandler(this.btnConnectionImport_Click);
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.Location = new System.Drawing.Point(12, 59);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(158, 13);
			this.label5.TabIndex = 16;
			this.label5.Text = "Click to remove this connection:";
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(11, 11);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(374, 13);
			this.label4.TabIndex = 14;
			this.label4.Text = "Click to delete saved credentials for this connection (Git and Subversion only):";
			// 
			// btnRemoveConnection
			// 
			this.btnRemoveConnection.AutoSize = true;
			this.btnRemoveConnection.Location = new System.Drawing.Point(14, 75);
			this.btnRemoveConnection.Name = "btnRemoveConnection";
			this.btnRemoveConnection.Size = new System.Drawing.Size(168, 23);
			this.btnRemoveConnection.TabIndex = 17;
			this.btnRemoveConnection.Text = "&Disconnect from Version Control";
			this.btnRemoveConnection.UseVisualStyleBackColor = true;
			this.btnRemoveConnection.Click += new System.EventHandler(this.btnRemoveConnection_Click);
			// 
			// btnClearCredentials
			// 
			this.btnClearCredentials.AutoSize = true;
			this.btnClearCredentials.Location = new System.Drawing.Point(14, 27);
			this.btnClearCredentials.Name = "btnClearCredentials";
			this.btnClearCredentials.Size = new System.Drawing.Size(130, 23);
			this.btnClearCredentials.TabIndex = 15;
			this.btnClearCredentials.Text = "Clear Stored Credentials";
			this.btnClearCredentials.UseVisualStyleBackColor = true;
			this.btnClearCredentials.Click += new System.EventHandler(this.btnClearCredentials_Click);
			// 
			// advTabScripting
			// 
			this.advTabScripting.Controls.Add(this.lstScriptingOptions);
			this.advTabScripting.Controls.Add(this.cmbRootDirectory);
			this.advTabScripting.Controls.Add(this.chkIncludeRootDirectoryInPath);
			this.advTabScripting.Location = new System.Drawing.Point(4, 22);
			this.advTabScripting.Name = "advTabScripting";
			this.advTabScripting.Size = new System.Drawing.Size(388, 167);
			this.advTabScripting.TabIndex = 3;
			this.advTabScripting.Text = "Scripting";
			this.advTabScripting.UseVisualStyleBackColor = true;
			// 
			// lstScriptingOptions
			// 
			this.lstScriptingOptions.CheckBoxes = true;
			this.lstScriptingOptions.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			this.columnHeader1});
			this.lstScriptingOptions.FullRowSelect = true;
			this.lstScriptingOptions.GridLines = true;
			this.lstScriptingOptions.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
			this.lstScriptingOptions.HideSelection = false;
			this.lstScriptingOptions.Location = new System.Drawing.Point(14, 35);
			this.lstScriptingOptions.MultiSelect = false;
			this.lstScriptingOptions.Name = "lstScriptingOptions";
			this.lstScriptingOptions.ShowItemToolTips = true;
			this.lstScriptingOptions.Size = new System.Drawing.Size(358, 116);
			this.lstScriptingOptions.TabIndex = 31;
			this.lstScriptingOptions.UseCompatibleStateImageBehavior = false;
			this.lstScriptingOptions.View = System.Windows.Forms.View.Details;
			// 
			// columnHeader1
			// 
			this.columnHeader1.Width = 27;
			// 
			// cmbRootDirectory
			// 
			this.cmbRootDirectory.FormattingEnabled = true;
			this.cmbRootDirectory.Location = new System.Drawing.Point(143, 10);
			this.cmbRootDirectory.Name = "cmbRootDirectory";
			this.cmbRootDirectory.Size = new System.Drawing.Size(121, 21);
			this.cmbRootDirectory.TabIndex = 19;
			this.cmbRootDirectory.Text = "WelraVex";
			// 
			// chkIncludeRootDirectoryInPath
			// 
			this.chkIncludeRootDirectoryInPath.AutoSize = true;
			this.chkIncludeRootDirectoryInPath.Checked = true;
			this.chkIncludeRootDirectoryInPath.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkIncludeRootDirectoryInPath.Location = new System.Drawing.Point(14, 12);
			this.chkIncludeRootDirectoryInPath.Name = "chkIncludeRootDirectoryInPath";
			this.chkIncludeRootDirectoryInPath.Size = new System.Drawing.Size(132, 17);
			this.chkIncludeRootDirectoryInPath.TabIndex = 24;
			this.chkIncludeRootDirectoryInPath.Text = "Save files in su&bfolder:";
			this.toolTip.SetToolTip(this.chkIncludeRootDirectoryInPath, "Useful when saving SQL to a shared repository. Prevents conflicts with other code in the repo.");
			this.chkIncludeRootDirectoryInPath.UseVisualStyleBackColor = true;
			// 
			// advTabGit
			// 
			this.advTabGit.Controls.Add(this.grpGitAuthor);
			this.advTabGit.Controls.Add(this.lblBranch);
			this.advTabGit.Controls.Add(this.txtBranch);
			this.advTabGit.Location = new System.Drawing.Point(4, 22);
			this.advTabGit.Name = "advTabGit";
			this.advTabGit.Padding = new System.Windows.Forms.Padding(3);
			this.advTabGit.Size = new System.Drawing.Size(388, 167);
			this.advTabGit.TabIndex = 6;
			this.advTabGit.Text = "Git Repository Type";
			this.advTabGit.UseVisualStyleBackColor = true;
			// 
			// grpGitAuthor
			// 
			this.grpGitAuthor.Controls.Add(this.lblGitAuthorEmail);
			this.grpGitAuthor.Controls.Add(this.txtGitAuthorEmail);
			this.grpGitAuthor.Controls.Add(this.lblGitAuthorName);
			this.grpGitAuthor.Controls.Add(this.txtGitAuthorName);
			this.grpGitAuthor.Controls.Add(this.chkGitAuthorAutodetect);
			this.grpGitAuthor.Location = new System.Drawing.Point(14, 56);
			this.grpGitAuthor.Name = "grpGitAuthor";
			this.grpGitAuthor.Size = new System.Drawing.Size(358, 99);
			this.grpGitAuthor.TabIndex = 22;
			this.grpGitAuthor.TabStop = false;
			this.grpGitAuthor.Text = "Git Author Information";
			// 
			// lblGitAuthorEmail
			// 
			this.lblGitAuthorEmail.AutoSize = true;
			this.lblGitAuthorEmail.Enabled = false;
			this.lblGitAuthorEmail.Location = new System.Drawing.Point(6, 73);
			this.lblGitAuthorEmail.Name = "lblGitAuthorEmail";
			this.lblGitAuthorEmail.Size = new System.Drawing.Size(35, 13);
			this.lblGitAuthorEmail.TabIndex = 207;
			this.lblGitAuthorEmail.Text = "&Email:";
			// 
			// txtGitAuthorEmail
			// 
			this.txtGitAuthorEmail.Enabled = false;
			this.txtGitAuthorEmail.Location = new System.Drawing.Point(50, 70);
			this.txtGitAuthorEmail.Name = "txtGitAuthorEmail";
			this.txtGitAuthorEmail.Size = new System.Drawing.Size(295, 20);
			this.txtGitAuthorEmail.TabIndex = 208;
			// 
			// lblGitAuthorName
			// 
			this.lblGitAuthorName.AutoSize = true;
			this.lblGitAuthorName.Enabled = false;
			this.lblGitAuthorName.Location = new System.Drawing.Point(6, 47);
			this.lblGitAuthorName.Name = "lblGitAuthorName";
			this.lblGitAuthorName.Size = new System.Drawing.Size(38, 13);
			this.lblGitAuthorName.TabIndex = 205;
			this.lblGitAuthorName.Text = "&Name:";
			// 
			// txtGitAuthorName
			// 
			this.txtGitAuthorName.Enabled = false;
			this.txtGitAuthorName.Location = new System.Drawing.Point(50, 44);
			this.txtGitAuthorName.Name = "txtGitAuthorName";
			this.txtGitAuthorName.Size = new System.Drawing.Size(295, 20);
			this.txtGitAuthorName.TabIndex = 206;
			// 
			// chkGitAuthorAutodetect
			// 
			this.chkGitAuthorAutodetect.AutoSize = true;
			this.chkGitAuthorAutodetect.Checked = true;
			this.chkGitAuthorAutodetect.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkGitAuthorAutodetect.Location = new System.Drawing.Point(9, 22);
			this.chkGitAuthorAutodetect.Name = "chkGitAuthorAutodetect";
			this.chkGitAuthorAutodetect.Size = new System.Drawing.Size(78, 17);
			this.chkGitAuthorAutodetect.TabIndex = 22;
			this.chkGitAuthorAutodetect.Text = "Autodetect";
			this.chkGitAuthorAutodetect.UseVisualStyleBackColor = true;
			// 
			// lblBranch
			// 
			this.lblBranch.AutoSize = true;
			this.lblBranch.Location = new System.Drawing.Point(11, 11);
			this.lblBranch.Name = "lblBranch";
			this.lblBranch.Size = new System.Drawing.Size(88, 13);
			this.lblBranch.TabIndex = 18;
			this.lblBranch.Text = "Branch (Git only):";
			this.toolTip.SetToolTip(this.lblBranch, "Must match the branch name on the remote server exactly. ");
			// 
			// txtBranch
			// 
			this.txtBranch.Location = new System.Drawing.Point(14, 27);
			this.txtBranch.Name = "txtBranch";
			this.txtBranch.Placeholder = "e.g. main";
			this.txtBranch.PlaceholderColor = System.Drawing.SystemColors.GrayText;
			this.txtBranch.ShowPlaceholderWhileFocused = false;
			this.txtBranch.Size = new System.Drawing.Size(126, 20);
			this.txtBranch.TabIndex = 19;
			this.toolTip.SetToolTip(this.txtBranch, resources.GetString("txtBranch.ToolTip"));
			// 
			// advTabFolder
			// 
			this.advTabFolder.Controls.Add(this.lstCustomCommands);
			this.advTabFolder.Controls.Add(this.btnCommandEdit);
			this.advTabFolder.Controls.Add(this.btnCommandRemove);
			this.advTabFolder.Controls.Add(this.btnCommandAdd);
			this.advTabFolder.Controls.Add(this.label3);
			this.advTabFolder.Controls.Add(this.chkCommandAutoclose);
			this.advTabFolder.Location = new System.Drawing.Point(4, 22);
			this.advTabFolder.Name = "advTabFolder";
			this.advTabFolder.Size = new System.Drawing.Size(388, 167);
			this.advTabFolder.TabIndex = 2;
			this.advTabFolder.Text = "Folder Repository Type";
			this.advTabFolder.UseVisualStyleBackColor = true;
			// 
			// lstCustomCommands
			// 
			this.lstCustomCommands.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.lstCustomCommands.FormattingEnabled = true;
			this.lstCustomCommands.Location = new System.Drawing.Point(11, 48);
			this.lstCustomCommands.Name = "lstCustomCommands";
			this.lstCustomCommands.Size = new System.Drawing.Size(363, 82);
			this.lstCustomCommands.TabIndex = 23;
			this.lstCustomCommands.SelectedIndexChanged += new System.EventHandler(this.lstCustomCommands_SelectedIndexChanged);
			this.lstCustomCommands.DoubleClick += new System.EventHandler(this.btnCommandEdit_Click);
			// 
			// btnCommandEdit
			// 
			this.btnCommandEdit.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
			this.btnCommandEdit.AutoSize = true;
			this.btnCommandEdit.Enabled = false;
			this.btnCommandEdit.Location = new System.Drawing.Point(78, 133);
			this.btnCommandEdit.Name = "btnCommandEdit";
			this.btnCommandEdit.Size = new System.Drawing.Size(80, 23);
			this.btnCommandEdit.TabIndex = 25;
			this.btnCommandEdit.Text = "Edit Selected";
			this.btnCommandEdit.UseVisualStyleBackColor = true;
			this.btnCommandEdit.Click += new System.EventHandler(this.btnCommandEdit_Click);
			// 
			// btnCommandRemove
			// 
			this.btnCommandRemove.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
			this.btnCommandRemove.AutoSize = true;
			this.btnCommandRemove.Enabled = false;
			this.btnCommandRemove.Location = new System.Drawing.Point(164, 133);
			this.btnCommandRemove.Name = "btnCommandRemove";
			this.btnCommandRemove.Size = new System.Drawing.Size(102, 23);
			this.btnCommandRemove.TabIndex = 26;
			this.btnCommandRemove.Text = "Remove Selected";
			this.btnCommandRemove.UseVisualStyleBackColor = true;
			this.btnCommandRemove.Click += new System.EventHandler(this.btnCommandRemove_Click);
			// 
			// btnCommandAdd
			// 
			this.btnCommandAdd.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
			this.btnCommandAdd.AutoSize = true;
			this.btnCommandAdd.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.btnCommandAdd.Location = new System.Drawing.Point(11, 133);
			this.btnCommandAdd.Name = "btnCommandAdd";
			this.btnCommandAdd.Size = new System.Drawing.Size(61, 23);
			this.btnCommandAdd.TabIndex = 24;
			this.btnCommandAdd.Text = "Add New";
			this.btnCommandAdd.UseVisualStyleBackColor = true;
			this.btnCommandAdd.Click += new System.EventHandler(this.btnCommandAdd_Click);
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(8, 33);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(130, 13);
			this.label3.TabIndex = 22;
			this.label3.Text = "Custom &Menu Commands:";
			// 
			// chkCommandAutoclose
			// 
			this.chkCommandAutoclose.AutoSize = true;
			this.chkCommandAutoclose.Checked = true;
			this.chkCommandAutoclose.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkCommandAutoclose.Location = new System.Drawing.Point(11, 11);
			this.chkCommandAutoclose.Name = "chkCommandAutoclose";
			this.chkCommandAutoclose.Size = new System.Drawing.Size(175, 17);
			this.chkCommandAutoclose.TabIndex = 21;
			this.chkCommandAutoclose.Text = "&Auto-close after-save command";
			this.chkCommandAutoclose.UseVisualStyleBackColor = true;
			// 
			// advTabSearch
			// 
			this.advTabSearch.Controls.Add(this.lstSearchResults);
			this.advTabSearch.Controls.Add(this.btnSearch);
			this.advTabSearch.Controls.Add(this.lblSearch);
			this.advTabSearch.Controls.Add(this.txtSearch);
			this.advTabSearch.Location = new System.Drawing.Point(4, 22);
			this.advTabSearch.Name = "advTabSearch";
			this.advTabSearch.Padding = new System.Windows.Forms.Padding(3);
			this.advTabSearch.Size = new System.Drawing.Size(388, 167);
			this.advTabSearch.TabIndex = 5;
			this.advTabSearch.Text = "Search";
			this.advTabSearch.UseVisualStyleBackColor = true;
			// 
			// lstSearchResults
			// 
			this.lstSearchResults.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			this.chName,
			this.chWindow,
			this.chTab,
			this.chPanel});
			this.lstSearchResults.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.lstSearchResults.FullRowSelect = true;
			this.lstSearchResults.GridLines = true;
			this.lstSearchResults.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.lstSearchResults.HideSelection = false;
			this.lstSearchResults.Location = new System.Drawing.Point(3, 34);
			this.lstSearchResults.MultiSelect = false;
			this.lstSearchResults.Name = "lstSearchResults";
			this.lstSearchResults.Size = new System.Drawing.Size(382, 130);
			this.lstSearchResults.TabIndex = 19;
			this.lstSearchResults.UseCompatibleStateImageBehavior = false;
			this.lstSearchResults.View = System.Windows.Forms.View.Details;
			this.lstSearchResults.ItemActivate += new System.EventHandler(this.lstSearchResults_ItemActivate);
			this.lstSearchResults.Click += new System.EventHandler(this.lstSearchResults_ItemActivate);
			this.lstSearchResults.DoubleClick += new System.EventHandler(this.lstSearchResults_ItemActivate);
			// 
			// chName
			// 
			this.chName.Text = "Name";
			this.chName.Width = 90;
			// 
			// chWindow
			// 
			this.chWindow.Text = "Window";
			// 
			// chTab
			// 
			this.chTab.Text = "Tab";
			this.chTab.Width = 90;
			// 
			// chPanel
			// 
			this.chPanel.Text = "Panel";
			// 
			// btnSearch
			// 
			this.btnSearch.AutoSize = true;
			this.btnSearch.Location = new System.Drawing.Point(244, 6);
			this.btnSearch.Name = "btnSearch";
			this.btnSearch.Size = new System.Drawing.Size(81, 23);
			this.btnSearch.TabIndex = 18;
			this.btnSearch.Text = "Search >>";
			this.btnSearch.UseVisualStyleBackColor = true;
			this.btnSearch.Click += new System.EventHandler(this.btnSearch_Click);
			// 
			// lblSearch
			// 
			this.lblSearch.AutoSize = true;
			this.lblSearch.Location = new System.Drawing.Point(11, 11);
			this.lblSearch.Name = "lblSearch";
			this.lblSearch.Size = new System.Drawing.Size(95, 13);
			this.lblSearch.TabIndex = 0;
			this.lblSearch.Text = "Search for Setting:";
			// 
			// txtSearch
			// 
			this.txtSearch.Location = new System.Drawing.Point(112, 8);
			this.txtSearch.Name = "txtSearch";
			this.txtSearch.Placeholder = "e.g. Proxy";
			this.txtSearch.PlaceholderColor = System.Drawing.SystemColors.GrayText;
			this.txtSearch.ShowPlaceholderWhileFocused = false;
			this.txtSearch.Size = new System.Drawing.Size(126, 20);
			this.txtSearch.TabIndex = 1;
			// 
			// lblDivider
			// 
			this.lblDivider.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.lblDivider.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.lblDivider.Location = new System.Drawing.Point(0, 0);
			this.lblDivider.Name = "lblDivider";
			this.lblDivider.Size = new System.Drawing.Size(418, 2);
			this.lblDivider.TabIndex = 0;
			// 
			// SettingsForm
			// 
			this.AcceptButton = this.btnSave;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoSize = true;
			this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(417, 478);
			this.ControlBox = false;
			this.Controls.Add(this.panel2);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.panelAdvanced);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SettingsForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "WelraVex - Connect Database to Version Control";
			this.Load += new System.EventHandler(this.SettingsForm_Load);
			this.pnlRepoType.ResumeLayout(false);
			this.pnlRepoType.PerformLayout();
			this.panel1.ResumeLayout(false);
			this.panel2.ResumeLayout(false);
			this.panel2.PerformLayout();
			this.pnlRepoOptionsFolder.ResumeLayout(false);
			this.pnlRepoOptionsFolder.PerformLayout();
			this.panelAdvanced.ResumeLayout(false);
			this.advTabPanel.ResumeLayout(false);
			this.advTabConnection.ResumeLayout(false);
			this.advTabConnection.PerformLayout();
			this.advTabScripting.ResumeLayout(false);
			this.advTabScripting.PerformLayout();
			this.advTabGit.ResumeLayout(false);
			this.advTabGit.PerformLayout();
			this.grpGitAuthor.ResumeLayout(false);
			this.grpGitAuthor.PerformLayout();
			this.advTabFolder.ResumeLayout(false);
			this.advTabFolder.PerformLayout();
			this.advTabSearch.ResumeLayout(false);
			this.advTabSearch.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Button btnSave;
		private System.Windows.Forms.Label lblPath;
		private PlaceholderComboBox cmbPath;
		private System.Windows.Forms.Label lblDatabase;
		private System.Windows.Forms.Label lblServer;
		private System.Windows.Forms.TextBox txtServer;
		private System.Windows.Forms.TextBox txtDatabase;
		private System.Windows.Forms.Label lblWillBe;
		private System.Windows.Forms.Label lblEdition;
		private System.Windows.Forms.Panel pnlRepoType;
		private System.Windows.Forms.RadioButton rdoGit;
		private System.Windows.Forms.RadioButton rdoSubversion;
		private System.Windows.Forms.Label lblType;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Panel panel2;
		private System.Windows.Forms.Panel panelAdvanced;
		private System.Windows.Forms.RadioButton rdoFolder;
		private System.Windows.Forms.Panel pnlRepoOptionsFolder;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ComboBox cmbFolderAfterSaveCommand;
		private System.Windows.Forms.CheckBox chkAdvanced;
		private System.Windows.Forms.Label lblDivider;
		private System.Windows.Forms.TabControl advTabPanel;
		private System.Windows.Forms.TabPage advTabFolder;
		private System.Windows.Forms.CheckBox chkCommandAutoclose;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Button btnCommandEdit;
		private System.Windows.Forms.Button btnCommandRemove;
		private System.Windows.Forms.Button btnCommandAdd;
		private System.Windows.Forms.ListBox lstCustomCommands;
		private System.Windows.Forms.TabPage advTabScripting;
		private System.Windows.Forms.TabPage advTabConnection;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Button btnRemoveConnection;
		private System.Windows.Forms.Button btnClearCredentials;
		private System.Windows.Forms.ComboBox cmbRootDirectory;
		private System.Windows.Forms.ToolTip toolTip;
		private System.Windows.Forms.TabPage advTabSearch;
		private System.Windows.Forms.Button btnSearch;
		private PlaceholderTextBox txtSearch;
		private System.Windows.Forms.Label lblSearch;
		private System.Windows.Forms.ListView lstSearchResults;
		private System.Windows.Forms.ColumnHeader chName;
		private System.Windows.Forms.ColumnHeader chTab;
		private System.Windows.Forms.ColumnHeader chWindow;
		private System.Windows.Forms.ColumnHeader chPanel;
		private System.Windows.Forms.TabPage advTabGit;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button btnConnectionImport;
		private PlaceholderTextBox txtBranch;
		private System.Windows.Forms.Label lblBranch;
		private System.Windows.Forms.Button btnConnectionExport;
		private System.Windows.Forms.GroupBox grpGitAuthor;
		private System.Windows.Forms.CheckBox chkGitAuthorAutodetect;
		private System.Windows.Forms.Label lblGitAuthorEmail;
		private System.Windows.Forms.TextBox txtGitAuthorEmail;
		private System.Windows.Forms.Label lblGitAuthorName;
		private System.Windows.Forms.TextBox txtGitAuthorName;
		private System.Windows.Forms.CheckBox chkIncludeRootDirectoryInPath;
		private System.Windows.Forms.ListView lstScriptingOptions;
		private System.Windows.Forms.ColumnHeader columnHeader1;
	}
}
