/*
 * Displays a connection's change history as a two-level browser: a virtual-mode grid of revisions
 * that loads more as the user scrolls, a bound grid of the files in the selected revision, and
 * tabs showing the file's script, its diff against the previous revision and, for a single item,
 * its diff against the live database. Show opens it modeless for browsing, while GetRevision opens
 * it as a modal picker and returns the chosen revision with the primary file's script. The form
 * pushes grid selections into HistoryFormModel and reacts to the model's PropertyChanged and data
 * bindings, so the model owns all loading and selection state. Tabs can be dragged or clicked out
 * into floating windows and return when those windows close.
 */
using DiffViewer = DiffPlex.WindowsForms.Controls.DiffViewer;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Extensions;
using WelraVex.Telemetry;
using WelraVex.Utils;
using WelraVex.VCS;

namespace WelraVex.Forms
{
    public partial class HistoryForm : Form
    {
        /// <summary>
        /// Shared state behind every grid, tab and binding; assigned once in the constructor after
        /// the controls are built.
        /// </summary>
        private readonly HistoryFormModel _model;
        private DiffViewer _diffView;
        private DiffViewer _diffDbView;
        /// <summary>
        /// True only in Item context with a non-blank database script; gates both the database diff
        /// bindings and the showing or hiding of the database diff tab as files are selected.
        /// </summary>
        private bool _isDiffDbViewAvailable;

        /// <summary>
        /// Raised by the empty-history link; Show and GetRevision each subscribe a handler that
        /// closes this form and then runs the caller's startCommit.
        /// </summary>
        private event EventHandler? StartCommit;

        /// <summary>
        /// Opens the history browser modeless, owned by a new progress window, with select-revision
        /// mode and single-item focus both off. The progress window is closed out from the form's
        /// FormClosed handler with a cancel or success message, depending on whether its
        /// cancellation token was triggered. Setup errors are logged unless the exception is
        /// routine, and nothing is rethrown.
        /// </summary>
        internal static void Show(ConnectionInfo connection, HistoryFormModel.ContextType context, Action startCommit, Database.DBObject? obj = null)
        {
            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.HistoryOpen, nameof(Show));

            var progressWindow = new CommitProgressForm("Read History", out CancellationToken cancellationToken);
            var progress = new Progress<CommitProgressForm.ProgressLog>(progressWindow.LogMessage);
            progressWindow.Show();

            try
            {
                var form = new HistoryForm(new HistoryFormModel(connection, context, progressWindow, progress, false, false, cancellationToken, obj));
                // The handler is async void, so its own try/catch is the only place exceptions
                // from Done can be caught and logged.
                form.FormClosed += async (object? sender, FormClosedEventArgs e) =>
                {
                    try
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            await progressWindow.Done(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Cancel, "Operation canceled."));
                            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.HistoryCancel);
                        }
                        else
                        {
                            await progressWindow.Done(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Complete, "Operation successful."));
                            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.HistoryClose);
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Log(ex, "HistoryForm.Show.FormClosed");
                    }
                };
                // The form is closed before startCommit runs, so the commit flow never starts
                // while the history window is still open.
                form.StartCommit += (object? sender, EventArgs e) =>
                {
                    try
                    {
                        form.Close();
                        startCommit();
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Log(ex, "HistoryForm.Show.StartCommit", null, true);
                    }
                };
                form.Show(progressWindow);
            }
            catch (Exception ex)
            {
                if (!ex.IsRoutine())
                {
                    foreach (var innerEx in ex.GetAllExceptions())
                    {
                        ExceptionHandler.Log(innerEx, nameof(HistoryForm));
                    }
                }
            }
        }

        /// <summary>
        /// Shows the form as a modal revision picker and returns the selected revision with its
        /// primary file's script. Selection mode is always on, and the file list is hidden when the
        /// context is Item. Anything but an OK dialog result, or no selected revision, becomes an
        /// OperationCanceledException. Failures are wrapped into the result for telemetry and then
        /// rethrown, so callers see exceptions rather than a failed envelope.
        /// </summary>
        internal static async Task<Envelope<Revision>> GetRevision(ConnectionInfo connection, HistoryFormModel.ContextType context, IWin32Window parentWindow, IProgress<CommitProgressForm.ProgressLog> progress, CancellationToken cancellationToken, Action startCommit, Database.DBObject? obj = null)
        {
            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.HistoryOpen, nameof(GetRevision));

            // Starts as a failure so the telemetry in finally reports a failure if an exception
            // escapes before the result is reassigned.
            Envelope<Revision> result = Envelope<Revision>.Failure("Unknown error");
            try
            {
                var form = new HistoryForm(new HistoryFormModel(connection, context, parentWindow, progress, true, context == HistoryFormModel.ContextType.Item, cancellationToken, obj));
                form.StartCommit += (object? sender, EventArgs e) =>
                {
                    try
                    {
                        form.Close();
                        startCommit();
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Log(ex, "HistoryForm.GetRevision.StartCommit", null, true);
                    }
                };
                // OK comes only from the select button or the HistoryForm_FormClosing rules.
                // Escape, the Cancel button and token cancellation all leave Cancel.
                if (form.ShowDialog(parentWindow) != DialogResult.OK)
                {
                    throw new System.OperationCanceledException();
                }

                // The script fetch runs after the dialog has closed, so progress is reported
                // through a throbber on the caller's progress sink instead of the form.
                using (var sp = new SteadyProgress(progress, cancellationToken))
                {
                    using (sp.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Preparing, "Fetching selected revision... {0}")))
                    {
                        var selection = await form.GetSelection();
                        if (selection == null)
                        {
                            throw new System.OperationCanceledException();
                        }
                        result = Envelope<Revision>.Success(selection);
                    }
                }
            }
            catch (Exception ex)
            {
                result = Envelope<Revision>.Failure(ex);

                if (!ex.IsRoutine())
                {
                    foreach (var innerEx in ex.GetAllExceptions())
                    {
                        ExceptionHandler.Log(innerEx, nameof(HistoryForm));
                    }
                }
                // The rethrow happens after result is set, so the finally block still logs
                // success, cancel or failure from the envelope before the exception propagates.
                throw;
            }
            finally
            {
                Telemetry.Telemetry.Log(result.IsSuccessful ? Telemetry.Telemetry.Type.HistorySuccess : (result.IsCancellation == true ? Telemetry.Telemetry.Type.HistoryCancel : Telemetry.Telemetry.Type.HistoryFail), result.Error);
            }
            return result;
        }
        /// <summary>
        /// A chosen revision id paired with the primary file's script at that revision; the
        /// secondary constructor takes the id from a history log entry.
        /// </summary>
        internal record Revision(string Id, string Script)
        {
            public Revision(HistoryFormModel.LogEntry log, string script) : this(log.Id, script) { }
        }

        /// <summary>
        /// Builds the UI around the model in a fixed order: diff viewers and tabs, theme,
        /// mode-specific buttons, cancellation hook, bindings, grid setup, and finally the
        /// PropertyChanged subscription. Binding before subscribing means the first model
        /// notifications already reach the grids and viewers.
        /// </summary>
        private HistoryForm(HistoryFormModel model)
        {
            InitializeComponent();
            // Both viewers use the inline layout. _diffDbView is created even when it is never
            // attached to a tab.
            _diffView = new DiffViewer()
            {
                Margin = new Padding(0),
                Dock = DockStyle.Fill,
                IsSideBySide = false,
                BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle
            };
            _diffDbView = new DiffViewer()
            {
                Margin = new Padding(0),
                Dock = DockStyle.Fill,
                IsSideBySide = false,
                BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle
            };
            tabDiff.Controls.Add(_diffView);
            // Removing the page, not hiding it, keeps the database diff tab out of the tab strip.
            // The files grid SelectionChanged handler re-adds or removes it only when this flag is
            // true.
            _isDiffDbViewAvailable = model.Context == HistoryFormModel.ContextType.Item && !string.IsNullOrWhiteSpace(model.DiffDatabaseScript);
            if (_isDiffDbViewAvailable)
            {
                tabDiffDb.Controls.Add(_diffDbView);
            }
            else
            {
                tabs.TabPages.Remove(tabDiffDb);
            }
            // The theme runs before the dark-mode check below, because that check reads the
            // BackColor the theme leaves on the button.
            this.ApplyTheme();

            //Move the open in new window button to upper right (at z-level 0)
            btnOpenInNewWindow.Left = btnOpenInNewWindow.Parent.Width - btnOpenInNewWindow.Width;
            btnOpenInNewWindow.Top = 0;
            if (btnOpenInNewWindow.BackColor == SystemColors.Control)//We're using this as a way to measure if we're in dark mode
            {
                btnOpenInNewWindow.Left -= 2;//Looks ugly the default real 'right'
            }

            // Alpha 178 of 255 makes the loading overlays partly see-through over the grids
            // beneath them.
            pnlHistoryLoading.BackColor = Color.FromArgb(178, pnlHistoryLoading.BackColor);
            pnlFilesLoading.BackColor = Color.FromArgb(178, pnlFilesLoading.BackColor);

            DoubleBuffered = true;
            // Select mode starts as Cancel with the select button disabled; Model_PropertyChanged
            // enables it and writes the revision id into its caption once a revision is selected.
            // The Diff tab is preselected in this mode.
            if (model.IsSelectRevisionMode)
            {
                DialogResult = DialogResult.Cancel;
                btnCancel.Visible = true;
                this.Text = "Select a Revision";
                btnSave.Enabled = false;
                btnSave.Text = "No Selection";
                btnSave.AutoSize = true;
                tabs.SelectedTab = tabDiff;
            }
            else
            {
                // Browse mode has no Cancel button and defaults to OK; HistoryForm_FormClosing
                // leaves OK untouched.
                DialogResult = DialogResult.OK;
                btnCancel.Visible = false;
                this.Text = "History of Changes";
            }

            gridHistory.DoubleBuffered(true);
            gridFiles.DoubleBuffered(true);

            // Cancelling the shared token closes the form with Cancel, on the UI thread's
            // synchronization context. In GetRevision that makes ShowDialog return non-OK, which
            // turns into an OperationCanceledException.
            model.CancellationToken.Register(() =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }, true);

            // Assigned after the token registration; the registered callback uses only the form,
            // not the model.
            _model = model;
            // Each binding reads the named model property and refreshes when the model raises
            // PropertyChanged for it.
            txtScript.DataBindings.Add(nameof(txtScript.Text), _model, nameof(_model.SelectedRevisionSelectedFileScript_Formatted));
            if (_isDiffDbViewAvailable)
            {
                // The database diff has the selected revision's script as the old side and the
                // live database script as the new side.
                _diffDbView.DataBindings.Add(nameof(_diffDbView.OldText), _model, nameof(_model.SelectedRevisionSelectedFileScript));
                _diffDbView.DataBindings.Add(nameof(_diffDbView.OldTextHeader), _model, nameof(_model.DiffSelectedHeader));
                _diffDbView.DataBindings.Add(nameof(_diffDbView.NewText), _model, nameof(_model.DiffDatabaseScript));
                _diffDbView.DataBindings.Add(nameof(_diffDbView.NewTextHeader), _model, nameof(_model.DiffDatabaseHeader));
            }
            // Single-item focus hides the file list entirely, leaving only the tabs in the lower
            // pane.
            if (_model.IsFocusOnSingleItemMode)
            {
                gridFiles.Visible = false;
                splitFiles.Panel1Collapsed = true;
                splitFiles.Panel1.Hide();
                // If every tab has been popped out into floating windows, the empty lower pane is
                // collapsed so the history grid fills the form.
                tabs.ControlRemoved += (object? sender, ControlEventArgs e) =>
                {
                    try
                    {
                        if (tabs.Controls.Count == 0)
                        {
                            split.Panel2Collapsed = true;
                            split.Panel2.Hide();
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Warn(ex, "SelectionModeSplitterHideMishap");
                    }
                };
                // Reopens the lower pane when the first tab comes back, and keeps the file panel
                // collapsed in case layout restored it.
                tabs.ControlAdded += (object? sender, ControlEventArgs e) =>
                {
                    try
                    {
                        if (sender is TabControl tc && tc.TabCount == 1)
                        {
                            splitFiles.Panel1Collapsed = true;
                            splitFiles.Panel1.Hide();
                            split.Panel2Collapsed = false;
                            split.Panel2.Show();
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Warn(ex, "SelectionModeSplitterShowMishap");
                    }
                };
            }

            // Columns are added by hand because the grid runs in virtual mode;
            // gridHistory_CellValueNeeded_ maps cells to history entries by these column names, so
            // renaming a column blanks that column.
            void DatabindHistoryGrid_VirtualMethod()
            {
                gridHistory.VirtualMode = true;
                gridHistory.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = "Id",
                    HeaderText = "Id",
                    MinimumWidth = 50
                });
                gridHistory.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = "Date",
                    HeaderText = "Date",
                    MinimumWidth = 50
                });
                gridHistory.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = "Author",
                    HeaderText = "Author",
                    MinimumWidth = 50
                });
                gridHistory.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = "Message",
                    HeaderText = "Message",
                    MinimumWidth = 50,
                    AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill
                });

                gridHistory.CellValueNeeded += gridHistory_CellValueNeeded_;
            }

            void SetHistoryGridEvents()
            {
                gridHistory.SelectionChanged += (object? sender, EventArgs e) =>
                {
                    try
                    {
                        if (sender is DataGridView grid)
                        {
                            // The row index maps directly into the model's History list, because
                            // virtual rows are numbered in the same order.
                            _model.SelectedRevisionIndex = (grid.SelectedRows.Count == 0) ? null : grid.SelectedRows[0].Index;
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Log(ex, "SelectionChanged", null, true);
                    }
                };
            }

            // Unlike the history grid, the file grid is ordinary data-bound to the model's Files
            // list.
            void DatabindFilesGrid()
            {
                gridFiles.DataSource = _model.Files;//This forces a databind

                // Both handlers run after every rebind, so column sizing and the cleared selection
                // are reapplied each time the file list changes.
                gridFiles.DataBindingComplete += DataGridView_Autosize;
                gridFiles.DataBindingComplete += DataGridView_NoDefaultSelection;

                gridFiles.CellFormatting += (object? sender, DataGridViewCellFormattingEventArgs e) =>
                {
                    try
                    {
                        if (sender is DataGridView grid)
                        {
                            // Colours each row by its file entry; the IndexOutOfRangeException
                            // catch below covers row indexes that no longer exist in the grid.
                            if (grid.Rows[e.RowIndex].DataBoundItem is HistoryFormModel.FileEntry file)
                            {
                                e.CellStyle.ForeColor = file.GetColor();
                            }
                        }
                    }
                    catch (IndexOutOfRangeException) { }//Ignore
                    catch (Exception ex)
                    {
                        ExceptionHandler.Log(ex, "CellFormatting");
                    }
                };
                gridFiles.SelectionChanged += (object? sender, EventArgs e) =>
                {
                    try
                    {
                        // Only a non-empty selection updates the model, so ClearSelection after a
                        // rebind leaves SelectedFileIndex as it was.
                        if (sender is DataGridView grid && grid.SelectedRows.Count > 0)
                        {
                            _model.SelectedFileIndex = grid.SelectedRows[0].Index;
                            if (_isDiffDbViewAvailable)
                            {
                                if (_model.SelectedFileIndex.HasValue)
                                {
                                    // The database diff only makes sense for the primary file, so
                                    // its tab is added for primary rows and removed for every
                                    // other file.
                                    if (grid.Rows[_model.SelectedFileIndex.Value].DataBoundItem is HistoryFormModel.FileEntry file && file.IsPrimary())
                                    {
                                        if (!tabs.TabPages.Contains(tabDiffDb))
                                        {
                                            tabs.TabPages.Add(tabDiffDb);
                                        }
                                    }
                                    else
                                    {
                                        if (tabs.TabPages.Contains(tabDiffDb))
                                        {
                                            tabs.TabPages.Remove(tabDiffDb);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Log(ex, "SelectionChanged");
                    }
                };
            }

            // The main diff shows the previous revision's script as old text and the selected
            // revision's as new, with matching headers.
            _diffView.DataBindings.Add(nameof(_diffView.OldText), _model, nameof(_model.PreviousRevisionSelectedFileScript));
            _diffView.DataBindings.Add(nameof(_diffView.OldTextHeader), _model, nameof(_model.DiffPreviousHeader));
            _diffView.DataBindings.Add(nameof(_diffView.NewText), _model, nameof(_model.SelectedRevisionSelectedFileScript));
            _diffView.DataBindings.Add(nameof(_diffView.NewTextHeader), _model, nameof(_model.DiffSelectedHeader));

            // These must follow the bindings: DatabindFilesGrid assigns DataSource, which binds at
            // once and fires the handlers attached to it.
            DatabindHistoryGrid_VirtualMethod();
            SetHistoryGridEvents();
            DatabindFilesGrid();

            _model.PropertyChanged += Model_PropertyChanged;
        }

        /// <summary>
        /// Undoes the grid's automatic first-row selection after binding, so nothing is selected
        /// until the user picks a row.
        /// </summary>
        private void DataGridView_NoDefaultSelection(object? sender, DataGridViewBindingCompleteEventArgs e)
        {
            try
            {
                if (sender is DataGridView grid)
                {
                    grid.ClearSelection();
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex);
            }
        }

        /// <summary>
        /// After each bind the last column fills the remaining width and every column keeps at
        /// least 50 pixels, matching the history grid's hand-made columns.
        /// </summary>
        private void DataGridView_Autosize(object? sender, DataGridViewBindingCompleteEventArgs e)
        {
            try
            {
                if (sender is DataGridView grid && grid.ColumnCount > 0)
                {
                    grid.Columns[grid.ColumnCount - 1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                    foreach (var column in grid.Columns)
                    {
                        ((DataGridViewColumn)column).MinimumWidth = 50;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex);
            }
        }

        /// <summary>
        /// Maps model notifications to visibility: loading flags show or hide each progress bar
        /// together with its translucent overlay, and IsEmpty shows the empty-history link. In
        /// select mode, a change of SelectedRevision enables the select button, captions it with
        /// the revision id and focuses it, or disables it when the selection is cleared.
        /// </summary>
        private void Model_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (sender is not HistoryFormModel model)
                {
                    return;
                }
                switch (e.PropertyName)
                {
                    case nameof(HistoryFormModel.IsLoadingHistory):
                        progressHistory.Visible = model.IsLoadingHistory;
                        pnlHistoryLoading.Visible = model.IsLoadingHistory;
                        break;
                    case nameof(HistoryFormModel.IsLoadingFiles):
                        progressFiles.Visible = model.IsLoadingFiles;
                        pnlFilesLoading.Visible = model.IsLoadingFiles;
                        break;
                    case nameof(HistoryFormModel.IsEmpty):
                        lblGridEmpty.Visible = model.IsEmpty;
                        break;
                }

                if (model.IsSelectRevisionMode)
                {
                    if (e.PropertyName == nameof(HistoryFormModel.SelectedRevision))
                    {
                        if (model.SelectedRevision == null)
                        {
                            btnSave.Text = "No Selection";
                            btnSave.Enabled = false;
                        }
                        else
                        {
                            // The ampersand makes S the button's keyboard mnemonic.
                            btnSave.Text = "&Select " + model.SelectedRevision.Id;
                            btnSave.Enabled = true;
                            this.ActiveControl = btnSave;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex);
            }
        }

        /// <summary>
        /// Normalises every close that is not an explicit OK to Cancel, so closing by the title bar
        /// can never be read as a selection.
        /// </summary>
        private void HistoryForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                if (DialogResult != DialogResult.OK)
                {
                    DialogResult = DialogResult.Cancel;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex);
            }
        }

        /// <summary>
        /// Escape cancels in select mode but counts as OK in browse mode, where OK is the default
        /// result for closing.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            try
            {
                if (keyData == Keys.Escape)
                {
                    DialogResult = _model.IsSelectRevisionMode ? DialogResult.Cancel : DialogResult.OK;
                    Close();
                    return true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(ProcessCmdKey), null, true);
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Sets OK before closing so HistoryForm_FormClosing keeps it and GetRevision accepts the
        /// selection.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            try
            {
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(btnSave_Click), null, true);
            }
        }

        /// <summary>
        /// Starts the first page of 100 history entries only after the form is visible, so the
        /// loading overlay can show while the fetch runs.
        /// </summary>
        [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<e>")]
        private async void HistoryForm_Shown(object sender, EventArgs e)
        {
            try
            {
                //We should start with enough to fill the view, and load more as they scroll, so always call 100
                if (gridHistory.VirtualMode)
                {
                    var envelope = await _model.LoadHistory(100);
                    if (envelope.IsSuccessful)
                    {
                        // In virtual mode the grid learns its size only from RowCount, so it must
                        // be set from the loaded history or no rows appear.
                        gridHistory.RowCount = _model.History.Count;
                    }
                }
                else
                {
                    await _model.LoadHistory(100);
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(HistoryForm_Shown), null, true);
            }
        }

        [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<e>")]
        private void lblEmpty_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                StartCommit.Invoke(this, new EventArgs());
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(lblEmpty_LinkClicked), null, true);
            }
        }

        /// <summary>
        /// Double-clicking a file asks the model to diff that file between the selected revision
        /// and the previous one; with no previous revision, a null id is passed. Cancellation
        /// exceptions are excluded from logging by the filter.
        /// </summary>
        private async void gridFiles_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            try
            {
                if (_model.SelectedRevision == null || _model.SelectedFile == null)
                {
                    return;
                }
                await _model.Diff(_model.SelectedFile, _model.SelectedRevision.Id, _model.PreviousRevision?.Id);
            }
            catch (Exception ex) when (!ex.IsCancellation())
            {
                ExceptionHandler.Log(ex, nameof(gridFiles_CellDoubleClick), null, true);
            }
        }

        /// <summary>
        /// Grid data errors are only warned about, so the grid's default error dialog does not
        /// appear.
        /// </summary>
        private void gridHistory_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            ExceptionHandler.Warn(e.Exception, "gridHistory_DataError");
        }

        private void gridFiles_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            ExceptionHandler.Warn(e.Exception, "gridFiles_DataError");
        }

        //From SO https://stackoverflow.com/a/46164416
        private Point? _tabClickStartPosition;

        /// <summary>
        /// The first left-button move records a start point, and a tab drag starts once the pointer
        /// has moved more than 20 pixels from it. Squared distances are compared, so with offsets
        /// 15 and 15 the sum is 450, which is above 400 and starts the drag; 10 and 10 gives 200
        /// and does not. Releasing the button resets the start point.
        /// </summary>
        private void tabs_MouseMove(object sender, MouseEventArgs e)
        {
            //Drag and drop
            if (e.Button == MouseButtons.Left)
            {
                if (sender is not TabControl tab)
                {
                    _tabClickStartPosition = null;
                    return;
                }
                if (_tabClickStartPosition == null)
                {
                    _tabClickStartPosition = e.Location;
                }
                else
                {
                    int dragOffsetX = _tabClickStartPosition.Value.X - e.X;
                    int dragOffsetY = _tabClickStartPosition.Value.Y - e.Y;
                    int dragDistanceTreshold = 20;

                    // Distance between two points.
                    // Pythagoras theorem without Sqrt for maximum performance
                    int dist =
                         (dragOffsetX * dragOffsetX) +
                         (dragOffsetY * dragOffsetY);

                    if (dist > (dragDistanceTreshold * dragDistanceTreshold))
                    {
                        tab.DoDragDrop(tab.SelectedTab, DragDropEffects.Move);
                        _tabClickStartPosition = null;
                    }
                }

            }
            else
            {
                _tabClickStartPosition = null;
            }
        }

        /// <summary>
        /// Turning off the default cursors lets tabs_QueryContinueDrag set its own move cursor
        /// while dragging.
        /// </summary>
        private void tabs_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            e.UseDefaultCursors = false;
        }

        /// <summary>
        /// While the left button stays down the drag goes on. Releasing it anywhere cancels the
        /// drag-and-drop itself and instead pops the dragged tab out into a floating window at the
        /// pointer.
        /// </summary>
        private void tabs_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            if (sender is not TabControl tab)
            {
                return;
            }
            if (MouseButtons == MouseButtons.Left)
            {
                e.Action = DragAction.Continue;
                Cursor = Cursors.SizeAll;
            }
            else
            {
                _tabClickStartPosition = null;
                e.Action = DragAction.Cancel;
                PopOpenTabInNewWindow(tab);
                Cursor = Cursors.Default;
            }
        }

        private void btnOpenInNewWindow_Click(object sender, EventArgs e)
        {
            PopOpenTabInNewWindow(tabs);
        }

        /// <summary>
        /// Moves the currently selected tab page into a new tool window at the mouse position. The
        /// new tab control's strip is shrunk to one pixel with flat fixed-size buttons, so only the
        /// page content is visible. Closing the floating window returns the page to its original
        /// control, and closing this form closes every floating window it opened. If that empties
        /// the original control, the files pane's right side collapses until a page is added back.
        /// </summary>
        private void PopOpenTabInNewWindow(TabControl tcOrig)
        {
            var form = new Form()
            {
                Size = new Size(600, 600),
                StartPosition = FormStartPosition.Manual,
                Location = MousePosition,
                FormBorderStyle = FormBorderStyle.SizableToolWindow,
                Text = tcOrig.SelectedTab!.Text,
                Icon = this.Icon,
            };
            var tc = new TabControl()
            {
                Dock = DockStyle.Fill,
                Appearance = TabAppearance.FlatButtons,
                ItemSize = new Size(0, 1),
                SizeMode = TabSizeMode.Fixed
            };
            form.Controls.Add(tc);
            form.ApplyTheme();
            // The return only happens while the original control still exists, so a page is not
            // added to a disposed control when the whole form is closing.
            form.FormClosing += (object? sender, FormClosingEventArgs e) =>
            {
                if (tcOrig != null && !tcOrig.IsDisposed && tc.SelectedTab != null)
                {
                    tcOrig.TabPages.Add(tc.SelectedTab);//Send tab back to original tabcontrol (because it was dropped/clicked to open in new window)
                }
            };
            FormClosing += (object? sender, FormClosingEventArgs e) =>
            {
                try
                {
                    if (form?.IsDisposed == false)
                    {
                        form.Close();
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Log(ex, "FormClosing");
                }
            };
            form.Show(this);
            // Moved in once the window is shown: a page moved into a window not yet shown stays blank under Mono.
            tc.TabPages.Add(tcOrig.SelectedTab);//Move original tab into new container

            // The ControlAdded handler is attached here each time the tab control is emptied and
            // stays subscribed, reopening the pane whenever the count is above zero.
            if (tcOrig.TabCount == 0)
            {
                splitFiles.Panel2Collapsed = true;
                splitFiles.Panel2.Hide();

                tcOrig.ControlAdded += (object? sender, ControlEventArgs e) =>
                {
                    try
                    {
                        if (tcOrig.TabCount > 0)
                        {
                            splitFiles.Panel2Collapsed = false;
                            splitFiles.Panel2.Show();
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Log(ex, "PopOpenTabInNewWindow.ControlAdded");
                    }
                };
            }
        }

        /// <summary>
        /// Returns null when no revision is selected; otherwise fetches the script of the first
        /// primary file in Files at the selected revision id. First throws if Files holds no
        /// primary entry.
        /// </summary>
        internal async Task<Revision?> GetSelection()
        {
            return _model.SelectedRevision == null ? null : new Revision(_model.SelectedRevision,
                     await _model.GetScriptAtRevision(_model.Files.First(x => x.IsPrimary()), _model.SelectedRevision!.Id));
        }

        /// <summary>
        /// Lock <see cref="DataGridView"/> updates (make it stop jumping)
        /// <br/>
        /// Pass in <see cref="DataGridView.Handle"/> to lock, to unlocl, pass <see cref="IntPtr.Zero"/>
        /// </summary>
        /// <remarks>https://stackoverflow.com/a/12713781</remarks>
        [DllImport("user32.dll")]//SO said not to use SuppressUnmanagedCodeSecurityAttribute or UnmanagedFunctionPointer
        internal static extern bool LockWindowUpdate(IntPtr hWndLock);

        /// <summary>
        /// Supplies virtual-mode cell values from the model's History and drives incremental
        /// loading. Messages are flattened onto one line, so "Fix bug\nAdd test" shows as "Fix bug
        /// / Add test" with tabs as four spaces. Once everything is loaded, RowCount is synced to
        /// History. Otherwise, a request for the last row triggers another 100-entry load, but only
        /// when that row is near the scrolled view.
        /// </summary>
        private async void gridHistory_CellValueNeeded_(object? sender, DataGridViewCellValueEventArgs e)
        {
            if (sender is not DataGridView grid)
            {
                return;
            }
            try
            {
                // Rows past the loaded history get a null value instead of an out-of-range index.
                HistoryFormModel.LogEntry? entry = _model.History.Count > e.RowIndex ? _model.History[e.RowIndex] : null;
                if (entry != null && grid.Columns.Count > e.ColumnIndex)
                {
                    e.Value = grid.Columns[e.ColumnIndex].Name switch
                    {
                        "Id" => entry.Id,
                        "Date" => entry.Date,
                        "Author" => entry.Author,
                        "Message" => entry.Message?.Trim().Replace("\n", " / ").Replace("\t", "    "),
                        _ => null
                    };
                }
                else
                {
                    e.Value = null;
                }
                if (_model.IsEverythingLoaded)
                {
                    if (grid.RowCount != _model.History.Count)
                    {
                        grid.RowCount = _model.History.Count;
                    }
                }
                else
                {
                    // Only the request for the current last row can start a load, and the
                    // near-view check stops column auto-sizing, which can ask for every row, from
                    // loading pages early. For example, at offset 1760 with 22-pixel rows and 10
                    // rows shown, the limit is 80 + 20 = 100, so row 99 of 100 loads more.
                    if (e.RowIndex == grid.RowCount - 1)
                    {
                        // The first shown row comes from the scrolled pixels: Mono leaves
                        // FirstDisplayedScrollingRowIndex at 0 while scrolling.
                        if (e.RowIndex <= grid.VerticalScrollingOffset / grid.RowTemplate.Height + (grid.DisplayedRowCount(true) * 2))
                        {
                            //This loads twice as many rows as have been scrolled, so we're never showing a 'loading' icon,
                            // assuming they scroll at a one-page-down at a time speed but not faster.
                            var loadResult = await _model.LoadHistory(100);
                            if (loadResult.IsSuccessful)
                            {
                                grid.RowCount = _model.History.Count;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // After any failure the handler unsubscribes itself, so later cells stay empty and
                // no more history pages load.
                ExceptionHandler.Log(ex, "Scroll", null, true);
                grid.CellValueNeeded -= gridHistory_CellValueNeeded_;
            }
        }
    }
}
