/*
 * Shows a dialog where the user picks which changed files to commit and types a log message. The
 * constructor turns each file into a ChangeListViewItem, sorts the items and fills the list. Shown
 * then sizes the columns, sets the Select All box and only then wires the item-check handlers. Two
 * flags stop the Select All box and the per-item handlers from re-entering each other. OK fills
 * SelectedFiles, Message and IsStartAnotherCommitIndicated for the caller, which reads them once
 * the dialog closes with DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Licensing;
using WelraVex.Telemetry;
using WelraVex.Utils;
using WelraVex.VCS;

namespace WelraVex.Forms
{
    public partial class CommitMessageForm : Form
    {
        #region Properties

        private DatabaseContext _dbCtx;
        private Notification _notification;
        /// <summary>
        /// While true, changes to chkAll are made by code and must not be pushed back onto the list
        /// items.
        /// </summary>
        private bool disableAutomaticChecking;
        /// <summary>
        /// While true, the per-item check handlers return at once, so a bulk change from chkAll
        /// does not run them once per item.
        /// </summary>
        private bool disableCheckboxEventHandlers;

        #endregion

        #region Internal Interface

        /// <summary>
        /// True only if the box was both checked and enabled when OK was pressed.
        /// </summary>
        internal bool IsStartAnotherCommitIndicated { get; private set; } = false;
        internal List<VCSFile> SelectedFiles { get; private set; }
        internal string Message { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Each stage logs its own exceptions so a failure in one stage does not stop the later
        /// ones. _dbCtx is set last and is only read by btnSave_Click.
        /// </summary>
        internal CommitMessageForm(List<VCSFile> files, DatabaseContext dbCtx, string title = "Commit Log Message")
        {
            try
            {
                _notification = new Notification(this);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "CommitMessageForm.Constructor.1");
            }

            InitializeComponent();
            try
            {
                this.ApplyTheme(); _notification?.NotifyOfEvents();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "CommitMessageForm.Constructor.2");
            }

            try
            {
                this.Text = title;
                Application.DoEvents();

                AddChangeItems(files);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "CommitMessageForm.Constructor.3");
            }

            _dbCtx = dbCtx;

        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Once disabled, the typed text is ignored and OK returns an empty Message.
        /// </summary>
        internal void DisableMessageBox(string notice)
        {
            txtMessage.Enabled = false;
            txtMessage.Text = notice;
        }

        #endregion

        #region Server Operations

        private void btnSave_Click(object sender, EventArgs e)
        {
            try
            {
                // The box is disabled when every item is checked, so in that case this is false
                // even if the box is ticked.
                IsStartAnotherCommitIndicated = chkStartAnotherCommit.Checked && chkStartAnotherCommit.Enabled;

                SelectedFiles = GetCheckedItems();
                // With nothing checked, OK does nothing and the dialog stays open.
                if (SelectedFiles.Count == 0)
                    return;

                if (!LicenseModel.IsProperlyLicensed(_dbCtx, this, true))
                    return;

                // Empty when DisableMessageBox has run, so the notice shown in the box never
                // becomes the commit message.
                Message = txtMessage.Enabled ? txtMessage.Text : "";

                this.Close();
                this.DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "CommitMessageForm.btnSave_Click");
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            try
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.CommitCancel, "1m");
                this.Close();
                this.DialogResult = DialogResult.Cancel;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "CommitMessageForm.btnCancel_Click");
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Tag holds the VCSFile set in ChangeListViewItem.ToListViewItem, so the result keeps the
        /// list's sorted order.
        /// </summary>
        private List<VCSFile> GetCheckedItems()
        {
            return lstItems.Items.Cast<ListViewItem>()
                .Where(x => x.Checked)
                .Select(x => (VCSFile)x.Tag)
                .ToList();
        }

        /// <summary>
        /// Sorting is by the CommitOperation_Type value first, then type, then display name.
        /// </summary>
        private void AddChangeItems(List<VCSFile> files)
        {
            using (new Performance("CommitMessageForm.AddChangeItems", files.Count))
            {
                var sorted = files
                    .Select(x => new ChangeListViewItem(x))
                    .OrderBy(x => x.Operation)
                    .ThenBy(x => x.Type)
                    .ThenBy(x => x.Object)
                    .ToList();

                lstItems.Items.AddRange(sorted.Select(x => x.ToListViewItem()).ToArray());

                // The Indeterminate step of the Select All cycle is offered only when at least one
                // delete is listed, because that state means everything except the deletes.
                chkAll.ThreeState = sorted.Any(x => x.Operation == CommitOperation_Type.Delete);
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Derives chkAll from the items: all unchecked gives Unchecked, all checked gives Checked,
        /// and any mix gives Indeterminate. The flag is set around the change so
        /// chkAll_CheckedStateChanged does not rewrite the items. An empty list matches the first
        /// test and gives Unchecked.
        /// </summary>
        private void SetSelectAllCheckboxState()
        {
            if (disableAutomaticChecking)
                return;

            disableAutomaticChecking = true;
            var items = lstItems.Items.Cast<ListViewItem>();

            if (items.All(x => x?.Checked == false))
            {
                chkAll.CheckState = CheckState.Unchecked;
            }
            else if (items.All(x => x?.Checked == true))
            {
                chkAll.CheckState = CheckState.Checked;
            }
            else
            {
                chkAll.CheckState = CheckState.Indeterminate;
            }
            disableAutomaticChecking = false;

            SetStartAnotherCommitCheckboxState();
        }

        private void SetStartAnotherCommitCheckboxState()
        {
            // Another commit only makes sense if some items are left out of this one.
            chkStartAnotherCommit.Enabled = chkAll.CheckState != CheckState.Checked;
        }

        /// <summary>
        /// With allColumns, every column is first shrunk to 1 and then auto-sized. In both cases
        /// column 0 then takes up the difference between the total column width and the client
        /// width, so the columns fill the list exactly.
        /// </summary>
        private void ResizeListviewColumnHeaders(bool allColumns)
        {
            if (allColumns)
            {
                lstItems.Columns[0].Width = 1;
                lstItems.Columns[1].Width = 1;
                lstItems.Columns[2].Width = 1;

                lstItems.AutoResizeColumn(0, ColumnHeaderAutoResizeStyle.ColumnContent);
                lstItems.AutoResizeColumn(0, ColumnHeaderAutoResizeStyle.HeaderSize);

                lstItems.AutoResizeColumn(1, ColumnHeaderAutoResizeStyle.ColumnContent);
                lstItems.AutoResizeColumn(1, ColumnHeaderAutoResizeStyle.HeaderSize);

                lstItems.AutoResizeColumn(2, ColumnHeaderAutoResizeStyle.ColumnContent);
                lstItems.AutoResizeColumn(2, ColumnHeaderAutoResizeStyle.HeaderSize);
            }

            // Example: widths 300, 80 and 70 add up to 450 and the client width is 518, so column
            // 0 becomes 300 - (450 - 518) = 368.
            lstItems.Columns[0].Width -= lstItems.Columns.Cast<ColumnHeader>().Sum(x => x.Width) - lstItems.ClientRectangle.Width;
        }

        private void lstItems_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            try
            {
                if (disableCheckboxEventHandlers)
                    return;

                // OK is enabled only while at least one item is checked.
                btnSave.Enabled = lstItems.CheckedItems.Count > 0;
                SetSelectAllCheckboxState();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "lstItems_ItemChecked", alertUser: false);
            }
        }

        private async void lstItems_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            try
            {
                var item = lstItems.HitTest(e.X, e.Y)?.Item;
                if (item == null)
                    return;

                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.DiffStart, nameof(lstItems_MouseDoubleClick));
                // Code after this await may resume off the UI thread, so nothing that follows
                // should touch controls.
                await DiffViewer.DiffAsync(item.Tag as VCSFile).ConfigureAwait(false);
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.DiffSuccess, null);
            }
            catch (Exception ex) when (ex.IsCancellation())
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.DiffCancel, null);
            }
            catch (Exception ex)
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.DiffError, ex.Message);
                ExceptionHandler.Log(ex, nameof(lstItems_MouseDoubleClick), alertUser: false);
            }
        }

        private async void lstItems_KeyPress(object sender, KeyPressEventArgs e)
        {
            try
            {
                // Only Enter opens a diff. Marking the key handled stops the list from acting on
                // it as well.
                if (e.KeyChar != '\r')
                    return;
                e.Handled = true;

                // A diff opens only when exactly one item is selected.
                if (lstItems.SelectedItems.Count != 1)
                    return;

                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.DiffStart, nameof(lstItems_KeyPress));
                await DiffViewer.DiffAsync(lstItems.SelectedItems[0].Tag as VCSFile).ConfigureAwait(false);
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.DiffSuccess, null);
            }
            catch (Exception ex) when (ex.IsCancellation())
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.DiffCancel, null);
            }
            catch (Exception ex)
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.DiffError, ex.Message);
                ExceptionHandler.Log(ex, nameof(lstItems_KeyPress), alertUser: false);
            }
        }

        /// <summary>
        /// True between MouseDown and MouseUp on the list. While it is set, lstItems_ItemCheck
        /// keeps every item's current value.
        /// </summary>
        private bool disableUserChecking = false;

        private void lstItems_MouseDown(object sender, MouseEventArgs e)
        {
            disableUserChecking = true;
        }

        private void lstItems_MouseUp(object sender, MouseEventArgs e)
        {
            disableUserChecking = false;
        }

        private void lstItems_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            try
            {
                if (disableCheckboxEventHandlers)
                    return;

                if (disableUserChecking)
                {
                    // Throws away the proposed check change, so checks made while a mouse button
                    // is held on the list do not take effect.
                    e.NewValue = e.CurrentValue;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "lstItems_ItemCheck", alertUser: false);
            }
        }

        private void txtMessage_KeyPress(object sender, KeyPressEventArgs e)
        {
            try
            {
                // Ctrl+Enter arrives as a line feed rather than a carriage return, so it works as
                // a shortcut for OK while plain Enter still adds a new line.
                if (e.KeyChar == '\n' && Control.ModifierKeys.HasFlag(Keys.Control))
                {
                    e.Handled = true;
                    btnSave_Click(null, null);
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "txtMessage_KeyPress", alertUser: false);
            }
        }

        private void CommitMessageForm_Shown(object sender, EventArgs e)
        {
            try
            {
                ResizeListviewColumnHeaders(true);
                SetSelectAllCheckboxState();

                // The handlers are attached only after the list is filled and chkAll is set, so
                // the initial checks made in the constructor never reach them.
                lstItems.ItemCheck += lstItems_ItemCheck;
                lstItems.ItemChecked += lstItems_ItemChecked;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "CommitMessageForm_Shown", alertUser: false);
            }
        }

        private void CommitMessageForm_Resize(object sender, EventArgs e)
        {
            try
            {
                ResizeListviewColumnHeaders(false);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "CommitMessageForm_Resize", alertUser: false);
            }
        }

        private void CommitMessageForm_Load(object sender, EventArgs e)
        {
            try
            {
                // Keeps the form no taller than the working area of the screen it opens on.
                this.Height = Math.Min(this.Height, Screen.FromControl(this).WorkingArea.Height);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "CommitMessageForm_Load");
            }
        }

        private void chkAll_CheckedStateChanged(object sender, EventArgs e)
        {
            try
            {
                if (disableAutomaticChecking)
                    return;

                disableAutomaticChecking = true;
                disableCheckboxEventHandlers = true;
                lstItems.BeginUpdate();

                switch (chkAll.CheckState)
                {
                    case CheckState.Checked:
                        foreach (ListViewItem item in lstItems.Items)
                            item.Checked = true;
                        break;

                    case CheckState.Unchecked:
                        foreach (ListViewItem item in lstItems.Items)
                            item.Checked = false;
                        break;

                    // Checks every item except those whose colour is the themed red that
                    // ChangeListViewItem gives to deletes. Example: with one Add, one Modify and
                    // one Delete, only the Delete is left unchecked.
                    case CheckState.Indeterminate:
                        foreach (ListViewItem item in lstItems.Items)
                            item.Checked = item.ForeColor != Color.Red.ApplyTheme();
                        break;
                }

                lstItems.EndUpdate();
                disableAutomaticChecking = false;
                disableCheckboxEventHandlers = false;

                // ItemChecked was suppressed during the bulk change, so the OK button and the
                // other-commit box are updated here once.
                btnSave.Enabled = lstItems.CheckedItems.Count > 0;
                SetStartAnotherCommitCheckboxState();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "chkAll_CheckedStateChanged");
            }
        }

        #endregion
    }

    internal class ChangeListViewItem
    {
        private readonly VCSFile _file;
        public string Object { get; set; }
        public Framework.ObjectContextMenuGroup Type { get; set; }
        public CommitOperation_Type Operation { get; set; }

        /// <summary>
        /// Holds exactly the three operations the constructor can assign, so the lookup in
        /// ToListViewItem finds every operation it can produce.
        /// </summary>
        private readonly Dictionary<CommitOperation_Type, Color> colors = new Dictionary<CommitOperation_Type, Color>()
        {
            { CommitOperation_Type.Add, Color.Purple.ApplyTheme() },
            { CommitOperation_Type.Modify, Color.Blue.ApplyTheme() },
            { CommitOperation_Type.Delete, Color.Red.ApplyTheme() },
        };

        public ChangeListViewItem(VCSFile file)
        {
            // A file in both the repo and the database is a Modify, one only in the repo is a
            // Delete, and one not in the repo is an Add.
            Operation = file.IsInRepo ? (file.IsInDB ? CommitOperation_Type.Modify : CommitOperation_Type.Delete)
                                      : CommitOperation_Type.Add;
            Object = file.Data.DisplayName;
            Type = file.Data.DataObjectType;
            _file = file;
        }

        public ListViewItem ToListViewItem()
        {
            return new ListViewItem(new string[] { Object, Type.ToString(), Operation.ToString() })
            {
                // Deletes start unchecked, so by default only additions and modifications are
                // committed.
                ForeColor = colors[Operation],
                Checked = Operation != CommitOperation_Type.Delete,
                Tag = _file
            };
        }
    }

    internal class CheckAllCheckBox : CheckBox
    {
        /// <summary>
        /// Replaces the base toggle without calling base.OnClick. A click moves Indeterminate to
        /// Checked, Checked to Unchecked, and Unchecked to Indeterminate when ThreeState is set,
        /// otherwise back to Checked.
        /// </summary>
        protected override void OnClick(EventArgs e)
        {
            CheckState = CheckState switch
            {
                CheckState.Indeterminate => CheckState.Checked,
                CheckState.Checked => CheckState.Unchecked,
                CheckState.Unchecked => ThreeState ? CheckState.Indeterminate : CheckState.Checked,
                _ => throw new ApplicationException("Unexpected CheckState: " + CheckState),
            };
        }
    }
}
