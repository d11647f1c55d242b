namespace WelraVex.Forms
{
    partial class HistoryForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle4 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle5 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle6 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle7 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle8 = new System.Windows.Forms.DataGridViewCellStyle();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HistoryForm));
            this.gridHistory = new System.Windows.Forms.DataGridView();
            this.flowButtons = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnSave = new System.Windows.Forms.Button();
            this.gridFiles = new System.Windows.Forms.DataGridView();
            this.progressHistory = new System.Windows.Forms.ProgressBar();
            this.split = new System.Windows.Forms.SplitContainer();
            this.lblGridEmpty = new System.Windows.Forms.LinkLabel();
            this.pnlHistoryLoading = new TransparentPanel();
            this.splitFiles = new System.Windows.Forms.SplitContainer();
            this.pnlFilesLoading = new TransparentPanel();
            this.progressFiles = new System.Windows.Forms.ProgressBar();
            this.btnOpenInNewWindow = new System.Windows.Forms.Button();
            this.tabs = new System.Windows.Forms.TabControl();
            this.tabScript = new System.Windows.Forms.TabPage();
            this.txtScript = new System.Windows.Forms.TextBox();
            this.tabDiff = new System.Windows.Forms.TabPage();
            this.tabDiffDb = new System.Windows.Forms.TabPage();
            ((System.ComponentModel.ISupportInitialize)(this.gridHistory)).BeginInit();
            this.flowButtons.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridFiles)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.split)).BeginInit();
            this.split.Panel1.SuspendLayout();
            this.split.Panel2.SuspendLayout();
            this.split.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitFiles)).BeginInit();
            this.splitFiles.Panel1.SuspendLayout();
            this.splitFiles.Panel2.SuspendLayout();
            this.splitFiles.SuspendLayout();
            this.pnlFilesLoading.SuspendLayout();
            this.tabs.SuspendLayout();
            this.tabScript.SuspendLayout();
            this.SuspendLayout();
            // 
            // gridHistory
            // 
            this.gridHistory.AllowUserToAddRows = false;
            this.gridHistory.AllowUserToDeleteRows = false;
            this.gridHistory.AllowUserToResizeRows = false;
            this.gridHistory.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.AllCells;
            this.gridHistory.BackgroundColor = System.Drawing.SystemColors.Window;
            this.gridHistory.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.None;
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.gridHistory.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
            this.gridHistory.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle2.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle2.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.gridHistory.DefaultCellStyle = dataGridViewCellStyle2;
            this.gridHistory.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridHistory.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
            this.gridHistory.Location = new System.Drawing.Point(12, 12);
            this.gridHistory.MultiSelect = false;
            this.gridHistory.Name = "gridHistory";
            this.gridHistory.ReadOnly = true;
            dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle3.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle3.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle3.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle3.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle3.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.gridHistory.RowHeadersDefaultCellStyle = dataGridViewCellStyle3;
            this.gridHistory.RowHeadersVisible = false;
            dataGridViewCellStyle4.Padding = new System.Windows.Forms.Padding(5, 0, 0, 0);
            this.gridHistory.RowsDefaultCellStyle = dataGridViewCellStyle4;
            this.gridHistory.RowTemplate.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.gridHistory.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.gridHistory.Size = new System.Drawing.Size(960, 200);
            this.gridHistory.StandardTab = true;
            this.gridHistory.TabIndex = 16;
            this.gridHistory.VirtualMode = true;
            this.gridHistory.DataError += new System.Windows.Forms.DataGridViewDataErrorEventHandler(this.gridHistory_DataError);
            // 
            // flowButtons
            // 
            this.flowButtons.AutoSize = true;
            this.flowButtons.Controls.Add(this.btnCancel);
            this.flowButtons.Controls.Add(this.btnSave);
            this.flowButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flowButtons.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flowButtons.Location = new System.Drawing.Point(0, 583);
            this.flowButtons.Name = "flowButtons";
            this.flowButtons.Padding = new System.Windows.Forms.Padding(4);
            this.flowButtons.Size = new System.Drawing.Size(984, 38);
            this.flowButtons.TabIndex = 19;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(898, 7);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 24);
            this.btnCancel.TabIndex = 16;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // btnSave
            // 
            this.btnSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSave.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnSave.Location = new System.Drawing.Point(817, 7);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(75, 24);
            this.btnSave.TabIndex = 15;
            this.btnSave.Text = "&Close";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // gridFiles
            // 
            this.gridFiles.AllowUserToAddRows = false;
            this.gridFiles.AllowUserToDeleteRows = false;
            this.gridFiles.AllowUserToResizeRows = false;
            this.gridFiles.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.AllCells;
            this.gridFiles.BackgroundColor = System.Drawing.SystemColors.Window;
            this.gridFiles.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.None;
            dataGridViewCellStyle5.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle5.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle5.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle5.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle5.SelectionBackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle5.SelectionForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle5.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.gridFiles.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle5;
            this.gridFiles.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridViewCellStyle6.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle6.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle6.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle6.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle6.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle6.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.gridFiles.DefaultCellStyle = dataGridViewCellStyle6;
            this.gridFiles.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridFiles.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
            this.gridFiles.Location = new System.Drawing.Point(0, 0);
            this.gridFiles.MultiSelect = false;
            this.gridFiles.Name = "gridFiles";
            this.gridFiles.ReadOnly = true;
            dataGridViewCellStyle7.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle7.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle7.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle7.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle7.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle7.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle7.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.gridFiles.RowHeadersDefaultCellStyle = dataGridViewCellStyle7;
            this.gridFiles.RowHeadersVisible = false;
            dataGridViewCellStyle8.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle8.Padding = new System.Windows.Forms.Padding(5, 0, 0, 0);
            this.gridFiles.RowsDefaultCellStyle = dataGridViewCellStyle8;
            this.gridFiles.RowTemplate.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.gridFiles.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.gridFiles.Size = new System.Drawing.Size(451, 359);
            this.gridFiles.StandardTab = true;
            this.gridFiles.TabIndex = 20;
            this.gridFiles.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.gridFiles_CellDoubleClick);
            this.gridFiles.DataError += new System.Windows.Forms.DataGridViewDataErrorEventHandler(this.gridFiles_DataError);
            // 
            // progressHistory
            // 
            this.progressHistory.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.progressHistory.Location = new System.Drawing.Point(384, 110);
            this.progressHistory.Name = "progressHistory";
            this.progressHistory.Size = new System.Drawing.Size(216, 20);
            this.progressHistory.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressHistory.TabIndex = 25;
            this.progressHistory.Visible = false;
            // 
            // split
            // 
            this.split.Dock = System.Windows.Forms.DockStyle.Fill;
            this.split.Location = new System.Drawing.Point(0, 0);
            this.split.Name = "split";
            this.split.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // split.Panel1
            // 
            this.split.Panel1.Controls.Add(this.lblGridEmpty);
            this.split.Panel1.Controls.Add(this.progressHistory);
            this.split.Panel1.Controls.Add(this.pnlHistoryLoading);
            this.split.Panel1.Controls.Add(this.gridHistory);
            this.split.Panel1.Padding = new System.Windows.Forms.Padding(12, 12, 12, 0);
            // 
            // split.Panel2
            // 
            this.split.Panel2.Controls.Add(this.splitFiles);
            this.split.Panel2.Padding = new System.Windows.Forms.Padding(12, 0, 12, 0);
            this.split.Size = new System.Drawing.Size(984, 583);
            this.split.SplitterDistance = 212;
            this.split.SplitterWidth = 12;
            this.split.TabIndex = 26;
            // 
            // lblGridEmpty
            // 
            this.lblGridEmpty.BackColor = System.Drawing.SystemColors.Window;
            this.lblGridEmpty.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblGridEmpty.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblGridEmpty.LinkArea = new System.Windows.Forms.LinkArea(42, 10);
            this.lblGridEmpty.Location = new System.Drawing.Point(12, 12);
            this.lblGridEmpty.Name = "lblGridEmpty";
            this.lblGridEmpty.Size = new System.Drawing.Size(960, 200);
            this.lblGridEmpty.TabIndex = 24;
            this.lblGridEmpty.TabStop = true;
            this.lblGridEmpty.Text = "Looks like there's no history to show.\r\n\r\nClick here to begin building a history of changes.";
            this.lblGridEmpty.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.lblGridEmpty.UseCompatibleTextRendering = true;
            this.lblGridEmpty.Visible = false;
            this.lblGridEmpty.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblEmpty_LinkClicked);
            // 
            // pnlHistoryLoading
            // 
            this.pnlHistoryLoading.BackColor = System.Drawing.SystemColors.Window;
            this.pnlHistoryLoading.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlHistoryLoading.Location = new System.Drawing.Point(12, 12);
            this.pnlHistoryLoading.Name = "pnlHistoryLoading";
            this.pnlHistoryLoading.Size = new System.Drawing.Size(960, 200);
            this.pnlHistoryLoading.TabIndex = 23;
            this.pnlHistoryLoading.Visible = false;
            // 
            // splitFiles
            // 
            this.splitFiles.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitFiles.Location = new System.Drawing.Point(12, 0);
            this.splitFiles.Name = "splitFiles";
            // 
            // splitFiles.Panel1
            // 
            this.splitFiles.Panel1.Controls.Add(this.pnlFilesLoading);
            this.splitFiles.Panel1.Controls.Add(this.gridFiles);
            // 
            // splitFiles.Panel2
            // 
            this.splitFiles.Panel2.Controls.Add(this.btnOpenInNewWindow);
            this.splitFiles.Panel2.Controls.Add(this.tabs);
            this.splitFiles.Size = new System.Drawing.Size(960, 359);
            this.splitFiles.SplitterDistance = 451;
            this.splitFiles.SplitterWidth = 12;
            this.splitFiles.TabIndex = 25;
            // 
            // pnlFilesLoading
            // 
            this.pnlFilesLoading.BackColor = System.Drawing.SystemColors.Window;
            this.pnlFilesLoading.Controls.Add(this.progressFiles);
            this.pnlFilesLoading.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlFilesLoading.Location = new System.Drawing.Point(0, 0);
            this.pnlFilesLoading.Name = "pnlFilesLoading";
            this.pnlFilesLoading.Size = new System.Drawing.Size(451, 359);
            this.pnlFilesLoading.TabIndex = 24;
            this.pnlFilesLoading.Visible = false;
            // 
            // progressFiles
            // 
            this.progressFiles.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.progressFiles.Location = new System.Drawing.Point(45, 169);
            this.progressFiles.Name = "progressFiles";
            this.progressFiles.Size = new System.Drawing.Size(362, 20);
            this.progressFiles.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressFiles.TabIndex = 22;
            this.progressFiles.Visible = false;
            // 
            // btnOpenInNewWindow
            // 
            this.btnOpenInNewWindow.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOpenInNewWindow.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnOpenInNewWindow.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnOpenInNewWindow.Location = new System.Drawing.Point(444, 0);
            this.btnOpenInNewWindow.Margin = new System.Windows.Forms.Padding(0);
            this.btnOpenInNewWindow.Name = "btnOpenInNewWindow";
            this.btnOpenInNewWindow.Size = new System.Drawing.Size(21, 21);
            this.btnOpenInNewWindow.TabIndex = 27;
            this.btnOpenInNewWindow.Text = "⭷";
            this.btnOpenInNewWindow.UseCompatibleTextRendering = true;
            this.btnOpenInNewWindow.UseVisualStyleBackColor = true;
            this.btnOpenInNewWindow.Click += new System.EventHandler(this.btnOpenInNewWindow_Click);
            // 
            // tabs
            // 
            this.tabs.Controls.Add(this.tabScript);
            this.tabs.Controls.Add(this.tabDiff);
            this.tabs.Controls.Add(this.tabDiffDb);
            this.tabs.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabs.Location = new System.Drawing.Point(0, 0);
            this.tabs.Name = "tabs";
            this.tabs.SelectedIndex = 0;
            this.tabs.Size = new System.Drawing.Size(497, 359);
            this.tabs.TabIndex = 0;
            this.tabs.GiveFeedback += new System.Windows.Forms.GiveFeedbackEventHandler(this.tabs_GiveFeedback);
            this.tabs.QueryContinueDrag += new System.Windows.Forms.QueryContinueDragEventHandler(this.tabs_QueryContinueDrag);
            this.tabs.MouseMove += new System.Windows.Forms.MouseEventHandler(this.tabs_MouseMove);
            // 
            // tabScript
            // 
            this.tabScript.Controls.Add(this.txtScript);
            this.tabScript.Location = new System.Drawing.Point(4, 22);
            this.tabScript.Name = "tabScript";
            this.tabScript.Padding = new System.Windows.Forms.Padding(3);
            this.tabScript.Size = new System.Drawing.Size(489, 333);
            this.tabScript.TabIndex = 0;
            this.tabScript.Text = "Script";
            this.tabScript.UseVisualStyleBackColor = true;
            // 
            // txtScript
            // 
            this.txtScript.BackColor = System.Drawing.SystemColors.Window;
            this.txtScript.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtScript.Location = new System.Drawing.Point(3, 3);
            this.txtScript.Multiline = true;
            this.txtScript.Name = "txtScript";
            this.txtScript.ReadOnly = true;
            this.txtScript.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtScript.Size = new System.Drawing.Size(483, 327);
            this.txtScript.TabIndex = 0;
            this.txtScript.WordWrap = false;
            // 
            // tabDiff
            // 
            this.tabDiff.BackColor = System.Drawing.SystemColors.Window;
            this.tabDiff.Location = new System.Drawing.Point(4, 22);
            this.tabDiff.Name = "tabDiff";
            this.tabDiff.Padding = new System.Windows.Forms.Padding(3);
            this.tabDiff.Size = new System.Drawing.Size(489, 333);
            this.tabDiff.TabIndex = 1;
            this.tabDiff.Text = "Diff";
            // 
            // tabDiffDb
            // 
            this.tabDiffDb.BackColor = System.Drawing.SystemColors.Window;
            this.tabDiffDb.Location = new System.Drawing.Point(4, 22);
            this.tabDiffDb.Name = "tabDiffDb";
            this.tabDiffDb.Size = new System.Drawing.Size(489, 333);
            this.tabDiffDb.TabIndex = 2;
            this.tabDiffDb.Text = "Diff with Database";
            // 
            // HistoryForm
            // 
            this.AcceptButton = this.btnSave;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoValidate = System.Windows.Forms.AutoValidate.EnableAllowFocusChange;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(984, 621);
            this.Controls.Add(this.split);
            this.Controls.Add(this.flowButtons);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(550, 450);
            this.Name = "HistoryForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "History";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.HistoryForm_FormClosing);
            this.Shown += new System.EventHandler(this.HistoryForm_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.gridHistory)).EndInit();
            this.flowButtons.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gridFiles)).EndInit();
            this.split.Panel1.ResumeLayout(false);
            this.split.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.split)).EndInit();
            this.split.ResumeLayout(false);
            this.splitFiles.Panel1.ResumeLayout(false);
            this.splitFiles.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitFiles)).EndInit();
            this.splitFiles.ResumeLayout(false);
            this.pnlFilesLoading.ResumeLayout(false);
            this.tabs.ResumeLayout(false);
            this.tabScript.ResumeLayout(false);
            this.tabScript.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.DataGridView gridHistory;
        private System.Windows.Forms.FlowLayoutPanel flowButtons;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnSave;
        private System.Windows.Forms.DataGridView gridFiles;
        private System.Windows.Forms.ProgressBar progressFiles;
        private TransparentPanel pnlHistoryLoading;
        private System.Windows.Forms.ProgressBar progressHistory;
        private System.Windows.Forms.LinkLabel lblGridEmpty;
        private TransparentPanel pnlFilesLoading;
        private System.Windows.Forms.SplitContainer split;
        private System.Windows.Forms.SplitContainer splitFiles;
        private System.Windows.Forms.TabControl tabs;
        private System.Windows.Forms.TabPage tabScript;
        private System.Windows.Forms.TabPage tabDiff;
        private System.Windows.Forms.TextBox txtScript;
        private System.Windows.Forms.Button btnOpenInNewWindow;
        private System.Windows.Forms.TabPage tabDiffDb;
    }
}
