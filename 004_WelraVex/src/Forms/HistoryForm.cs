/*
 * Shows a project's change history: a virtual-mode grid of revisions, a data-bound grid of the
 * files changed in the selected revision, and Script and Diff tabs, all driven by a
 * HistoryFormModel. Show opens a modeless browser owned by a progress window and reports the
 * outcome to that window when the form closes. GetRevision opens the form as a modal picker and
 * returns the primary file's script at the chosen revision. The constructor wires data bindings
 * and grid events, and model PropertyChanged notifications drive the loading overlays, the
 * empty-history label and the select button. History is loaded in pages of 100: the first page
 * when the form is shown, further pages as the grid asks for its last row. Tabs can be dragged or
 * popped into separate windows, and they return when those windows close.
 */
using LibGit2Sharp;
using System;
using System.Windows.Forms;
using System.Threading.Tasks;
using WelraVex.VCS;
using WelraVex.Database;
using System.Threading;
using System.ComponentModel;
using System.Linq;
using WelraVex.Utils;
using WelraVex.Extensions;
using System.Drawing;

namespace WelraVex.Forms
{
	public partial class HistoryForm : Form
	{
		/// <summary>
		/// Holds all history, file and selection state. It is assigned after the cancellation
		/// callback is registered, and that callback does not read it.
		/// </summary>
		private readonly HistoryFormModel _model;
		/// <summary>
		/// Built in code and added to the Diff tab. Its Old and New sides are bound to different
		/// model properties depending on the mode.
		/// </summary>
		private DiffPlex.WindowsForms.Controls.DiffViewer _diffView;
		/// <summary>
		/// Mouse position where a left-button drag over the tabs began. It is null when no press is
		/// being tracked.
		/// </summary>
		private Point? _tabClickStartPosition;

		/// <summary>
		/// Raised by the empty-history link. Both entry points subscribe a handler that closes the
		/// form and then runs their startCommit action.
		/// </summary>
		private event EventHandler StartCommit;

		/// <summary>
		/// Pairs a revision Id with the script text read at that revision.
		/// </summary>
		internal record Revision(string Id, string Script)
		{
			public Revision(HistoryFormModel.LogEntry log, string script) : this(log.Id, script)
			{
			}
		}

		/// <summary>
		/// The progress window is created first. Its cancellation token is passed to the model, and
		/// it owns the history form. Exceptions thrown while building the form are logged unless
		/// routine, and are not rethrown.
		/// </summary>
		internal static void Show(ConnectionInfo connection, HistoryFormModel.ContextType context, Action startCommit, DBObject obj = null)
		{
			Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.HistoryOpen, "Show");
			var progressWindow = new CommitProgressForm("Read History", out var cancellationToken);
			var progress = new Progress<CommitProgressForm.ProgressLog>(progressWindow.LogMessage);
			progressWindow.Show();

			try
			{
				var form = new HistoryForm(new HistoryFormModel(connection, context, progressWindow, progress, false, false, cancellationToken, obj));
				// Reports Cancel to the progress window if the token was cancelled, otherwise
				// Complete. This is an async event handler, so its exceptions are caught here.
				form.FormClosed += async (sender, e) =>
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
						ExceptionHandler.Log(ex, nameof(HistoryForm) + "." + nameof(Show) + "." + nameof(form.FormClosed));
					}
				};
				form.StartCommit += (sender, e) =>
				{
					try
					{
						form.Close();
						startCommit.Invoke();
					}
					catch (Exception ex)
					{
						ExceptionHandler.Log(ex, nameof(HistoryForm) + "." + nameof(Show) + "." + nameof(form.StartCommit), needsReport: true);
					}
				};
				// Shown modelessly with the progress window as owner, so Show returns at once.
				form.Show(progressWindow);
			}
			catch (Exception exception)
			{
				if (!exception.IsRoutine())
				{
					foreach (Exception ex in exception.GetAllExceptions())
					{
						ExceptionHandler.Log(ex, nameof(HistoryForm));
					}
				}
			}
		}

		/// <summary>
		/// Any outcome other than OK or a selected revision becomes an OperationCanceledException.
		/// The catch stores that exception in result and then rethrows it, so a returned envelope
		/// is always a success. The finally block reads result to log success, cancel or failure.
		/// </summary>
		internal static async Task<Envelope<Revision>> GetRevision(ConnectionInfo connection, HistoryFormModel.ContextType context, IWin32Window parentWindow, IProgress<CommitProgressForm.ProgressLog> progress, CancellationToken cancellationToken, Action startCommit, DBObject obj = null)
		{
			Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.HistoryOpen, "GetRevision");
			Envelope<Revision> result = Envelope<Revision>.Failure("Unknown error");
			try
			{
				// Compare-with-database mode is requested only for the Item context. The
				// constructor throws NotImplementedException for this mode in any other context.
				var form = new HistoryForm(new HistoryFormModel(connection, context, parentWindow, progress, true, context == HistoryFormModel.ContextType.Item, cancellationToken, obj));
				form.StartCommit += (sender, e) =>
				{
					try
					{
						form.Close();
						startCommit.Invoke();
					}
					catch (Exception ex)
					{
						ExceptionHandler.Log(ex, nameof(HistoryForm) + "." + nameof(GetRevision) + "." + nameof(form.StartCommit), needsReport: true);
					}
				};
				// FormClosing turns every non-OK close into Cancel, so only the select button or
				// an explicit OK gets past this check.
				if (form.ShowDialog(parentWindow) != DialogResult.OK)
				{
					throw new OperationCanceledException();
				}
				Revision revision;
				// Reports a "Fetching selected revision" message to progress while the script is
				// read. Both usings are disposed once GetSelection completes.
				using (var _ = new SteadyProgress(progress, cancellationToken))
				using (_.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Preparing, "Fetching selected revision... {0}")))
				{
					revision = await form.GetSelection();
				}
				if (revision is null)
				{
					throw new OperationCanceledException();
				}
				result = Envelope<Revision>.Success(revision);
			}
			catch (Exception ex)
			{
				result = Envelope<Revision>.Failure(ex);
				if (!ex.IsRoutine())
				{
					foreach (Exception e in ex.GetAllExceptions())
					{
						ExceptionHandler.Log(e, nameof(HistoryForm));
					}
				}
				throw;
			}
			finally
			{
				Telemetry.Telemetry.Log(result.IsSuccessful
					? Telemetry.Telemetry.Type.HistorySuccess
					: result.IsCancellation == true
						? Telemetry.Telemetry.Type.HistoryCancel
						: Telemetry.Telemetry.Type.HistoryFail, result.Error);
			}
			return result;
		}

		private HistoryForm(HistoryFormModel model)
		{
			this.InitializeComponent();
			_diffView = new DiffPlex.WindowsForms.Controls.DiffViewer()
			{
				Margin = new Padding(0),
				Dock = DockStyle.Fill,
				IsSideBySide = false,
				BorderStyle = BorderStyle.FixedSingle,
			};
			this.tabDiff.Controls.Add(_diffView);

			this.ApplyTheme();
			// Pins the pop-out button to the top-right corner of its panel. If the theme leaves
			// its colour at Control, it moves 2 pixels further left.
			this.btnOpenInNewWindow.Left = this.btnOpenInNewWindow.Parent.Width - this.btnOpenInNewWindow.Width;
			this.btnOpenInNewWindow.Top = 0;
			if (this.btnOpenInNewWindow.BackColor == SystemColors.Control)
			{
				this.btnOpenInNewWindow.Left -= 2;
			}

			// An alpha of 178 out of 255 makes each loading overlay about 70% opaque.
			this.pnlHistoryLoading.BackColor = Color.FromArgb(178, this.pnlHistoryLoading.BackColor);
			this.pnlFilesLoading.BackColor = Color.FromArgb(178, this.pnlFilesLoading.BackColor);
			this.DoubleBuffered = true;
			// In select mode the form defaults to Cancel, the select button stays disabled until a
			// revision is chosen, and the Diff tab opens first. In browse mode the form defaults
			// to OK and the Cancel button is hidden.
			if (model.IsSelectRevisionMode)
			{
				this.DialogResult = DialogResult.Cancel;
				this.btnCancel.Visible = true;
				this.Text = "Select a Revision";
				this.btnSave.Enabled = false;
				this.btnSave.Text = "No Selection";
				this.btnSave.AutoSize = true;
				this.tabs.SelectedTab = this.tabDiff;
			}
			else
			{
				this.DialogResult = DialogResult.OK;
				this.btnCancel.Visible = false;
				this.Text = "History of Changes";
			}

			this.gridHistory.DoubleBuffered(true);
			this.gridFiles.DoubleBuffered(true);
			// External cancellation closes the form with Cancel. The callback is posted to the UI
			// thread's synchronization context.
			model.CancellationToken.Register(() =>
			{
				this.DialogResult = DialogResult.Cancel;
				this.Close();
			}, true);

			this._model = model;
			// Shows the formatted script of the selected file at the selected revision.
			this.txtScript.DataBindings.Add("Text", _model, nameof(HistoryFormModel.SelectedRevisionSelectedFileScript_Formatted));
			// In compare mode the diff runs from the selected revision's script (old) to the
			// current database script (new). The files grid is collapsed so the tabs take the
			// whole lower area.
			if (_model.IsCompareWithDbScriptMode)
			{
				if (_model.Context != HistoryFormModel.ContextType.Item)
				{
					throw new NotImplementedException($"{nameof(HistoryFormModel.IsCompareWithDbScriptMode)} is not available for use in {_model.Context} contexts");
				}
				this._diffView.DataBindings.Add(nameof(_diffView.OldText), _model, nameof(HistoryFormModel.SelectedRevisionSelectedFileScript));
				this._diffView.DataBindings.Add(nameof(_diffView.OldTextHeader), _model, nameof(HistoryFormModel.DiffSelectedHeader));
				this._diffView.DataBindings.Add(nameof(_diffView.NewText), _model, nameof(HistoryFormModel.DiffDatabaseScript));
				this._diffView.DataBindings.Add(nameof(_diffView.NewTextHeader), _model, nameof(HistoryFormModel.DiffDatabaseHeader));
				gridFiles.Visible = false;
				splitFiles.Panel1Collapsed = true;
				this.splitFiles.Panel1.Hide();

				// Collapses the whole lower pane when its last tab is popped out. When a tab comes
				// back (count 1), the pane is shown again but the file list stays collapsed.
				tabs.ControlRemoved += (sender, e) =>
				{
					try
					{
						if (this.tabs.Controls.Count == 0)
						{
							this.split.Panel2Collapsed = true;
							this.split.Panel2.Hide();
						}
					}
					catch (Exception ex)
					{
						ExceptionHandler.Warn(ex, "SelectionModeSplitterHideMishap");
					}
				};
				tabs.ControlAdded += (sender, e) =>
				{
					try
					{
						if (sender is TabControl tc && tc.TabCount == 1)
						{
							this.splitFiles.Panel1Collapsed = true;
							this.splitFiles.Panel1.Hide();
							this.split.Panel2Collapsed = false;
							this.split.Panel2.Show();
						}
					}
					catch (Exception ex)
					{
						ExceptionHandler.Warn(ex, "SelectionModeSplitterShowMishap");
					}
				};
			}
			else
			{
				// In browse mode the diff runs from the selected file at the previous revision
				// (old) to the same file at the selected revision (new).
				this._diffView.DataBindings.Add(nameof(_diffView.OldText), _model, nameof(HistoryFormModel.PreviousRevisionSelectedFileScript));
				this._diffView.DataBindings.Add(nameof(_diffView.OldTextHeader), _model, nameof(HistoryFormModel.DiffPreviousHeader));
				this._diffView.DataBindings.Add(nameof(_diffView.NewText), _model, nameof(HistoryFormModel.SelectedRevisionSelectedFileScript));
				this._diffView.DataBindings.Add(nameof(_diffView.NewTextHeader), _model, nameof(HistoryFormModel.DiffSelectedHeader));
			}

			// In virtual mode the grid stores no data. The scroll handler supplies each cell from
			// History, matching on the column Name, and the Message column takes up the remaining
			// width.
			void DatabindHistoryGrid_VirtualMethod()
			{
				gridHistory.VirtualMode = true;
				gridHistory.Columns.Add(new DataGridViewTextBoxColumn()
				{
					Name = "Id",
					HeaderText = "Id",
					MinimumWidth = 50,
				});
				gridHistory.Columns.Add(new DataGridViewTextBoxColumn()
				{
					Name = "Date",
					HeaderText = "Date",
					MinimumWidth = 50,
				});
				gridHistory.Columns.Add(new DataGridViewTextBoxColumn()
				{
					Name = "Author",
					HeaderText = "Author",
					MinimumWidth = 50,
				});
				gridHistory.Columns.Add(new DataGridViewTextBoxColumn()
				{
					Name = "Message",
					HeaderText = "Message",
					MinimumWidth = 50,
					AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill
				});
				gridHistory.CellValueNeeded += scroll;
			}
			void SetHistoryGridEvents()
			{
				gridHistory.SelectionChanged += (sender, e) =>
				{
					try
					{
						if (sender is DataGridView grid)
						{
							// The row index doubles as the History index. A cleared selection sets
							// the index to null.
							_model.SelectedRevisionIndex = grid.SelectedRows.Count != 0
								? grid.SelectedRows[0].Index
								: default(int?);
						}
					}
					catch (Exception ex)
					{
						ExceptionHandler.Log(ex, nameof(DataGridView.SelectionChanged), needsReport: true);
					}
				};
			}
			void DatabindFilesGrid()
			{
				// Each time binding completes, the columns are resized and the selection is
				// cleared.
				gridFiles.DataSource = _model.Files;
				gridFiles.DataBindingComplete += DataGridView_Autosize;
				gridFiles.DataBindingComplete += DataGridView_NoDefaultSelection;
				gridFiles.CellFormatting += (sender, e) =>
				{
					try
					{
						// Colours each row's text by its FileEntry. IndexOutOfRangeException is
						// ignored without logging; other exceptions are logged.
						if (sender is DataGridView grid
							&& grid.Rows[e.RowIndex].DataBoundItem is HistoryFormModel.FileEntry item)
						{
							e.CellStyle.ForeColor = item.GetColor();
						}
					}
					catch (IndexOutOfRangeException)
					{
					}
					catch (Exception ex)
					{
						ExceptionHandler.Log(ex, nameof(DataGridView.CellFormatting));
					}
				};
				gridFiles.SelectionChanged += (sender, e) =>
				{
					try
					{
						// Unlike the history grid, an empty selection leaves SelectedFileIndex
						// unchanged.
						if (sender is DataGridView grid && grid.SelectedRows.Count > 0)
						{
							_model.SelectedFileIndex = grid.SelectedRows[0].Index;
						}
					}
					catch (Exception ex)
					{
						ExceptionHandler.Log(ex, nameof(DataGridView.SelectionChanged));
					}
				};
			}

			DatabindHistoryGrid_VirtualMethod();
			SetHistoryGridEvents();
			DatabindFilesGrid();

			// Subscribed last, after every binding and grid event is in place.
			this._model.PropertyChanged += Model_PropertyChanged;
			return;
		}

		/// <summary>
		/// Leaves no file selected after binding, so none is chosen until the user clicks one.
		/// </summary>
		private void DataGridView_NoDefaultSelection(object sender, DataGridViewBindingCompleteEventArgs e)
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
				ExceptionHandler.Log(ex, nameof(DataGridView_NoDefaultSelection));
			}
		}

		private void DataGridView_Autosize(object sender, DataGridViewBindingCompleteEventArgs e)
		{
			try
			{
				if (sender is DataGridView grid && grid.ColumnCount > 0)
				{
					grid.Columns[grid.ColumnCount - 1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
					foreach (DataGridViewColumn column in grid.Columns)
					{
						column.MinimumWidth = 50;
					}
				}
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, nameof(DataGridView_Autosize));
			}
		}

		/// <summary>
		/// Applies model changes to the view. In select mode the button text shows the chosen Id:
		/// for Id abc it reads "&amp;Select abc" (the &amp; marks S as the shortcut key), and the
		/// button gets focus.
		/// </summary>
		private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			try
			{
				if (!(sender is HistoryFormModel model))
				{
					return;
				}

				switch (e.PropertyName)
				{
					case nameof(HistoryFormModel.IsLoadingHistory):
						{
							this.progressHistory.Visible = model.IsLoadingHistory;
							this.pnlHistoryLoading.Visible = model.IsLoadingHistory;
						}
						break;
					case nameof(HistoryFormModel.IsLoadingFiles):
						{
							this.progressFiles.Visible = model.IsLoadingFiles;
							this.pnlFilesLoading.Visible = model.IsLoadingFiles;
						}
						break;
					case nameof(HistoryFormModel.IsEmpty):
						{
							lblGridEmpty.Visible = model.IsEmpty;
						}
						break;
				}
				if (model.IsSelectRevisionMode && e.PropertyName == nameof(HistoryFormModel.SelectedRevision))
				{
					if (model.SelectedRevision == null)
					{
						this.btnSave.Text = "No Selection";
						this.btnSave.Enabled = false;
					}
					else
					{
						this.btnSave.Text = "&Select " + model.SelectedRevision.Id;
						this.btnSave.Enabled = true;
						ActiveControl = btnSave;
					}
				}
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, nameof(Model_PropertyChanged));
			}
		}

		/// <summary>
		/// A close through the title bar or the owner ends as Cancel unless DialogResult was
		/// already OK.
		/// </summary>
		private void HistoryForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			try
			{
				if (this.DialogResult != DialogResult.OK)
				{
					this.DialogResult = DialogResult.Cancel;
				}
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, nameof(HistoryForm_FormClosing));
			}
		}

		/// <summary>
		/// Escape closes with Cancel in select mode and with OK in browse mode. Returning true
		/// stops further processing of the key.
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
				ExceptionHandler.Log(ex, nameof(ProcessCmdKey), needsReport: true);
			}
			return base.ProcessCmdKey(ref msg, keyData);
		}

		private void btnSave_Click(object sender, EventArgs e)
		{
			try
			{
				this.DialogResult = DialogResult.OK;
				this.Close();
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, nameof(btnSave_Click), needsReport: true);
			}
		}

		/// <summary>
		/// Loads the first 100 entries. In virtual mode RowCount is set only on success, and
		/// setting it makes the grid request cell values.
		/// </summary>
		private async void HistoryForm_Shown(object sender, EventArgs e)
		{
			try
			{
				if (gridHistory.VirtualMode)
				{
					if ((await _model.LoadHistory(100)).IsSuccessful)
					{
						gridHistory.RowCount = _model.History.Count;
					}
				}
				else
				{
					await this._model.LoadHistory(100);
				}
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, nameof(HistoryForm_Shown), needsReport: true);
			}
		}

		private void lblEmpty_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			try
			{
				// Both entry points subscribe before the form is shown, so the event has a handler
				// here.
				this.StartCommit(this, new EventArgs());
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, nameof(lblEmpty_LinkClicked), needsReport: true);
			}
		}

		/// <summary>
		/// Diffs the selected file between the selected and previous revisions. The previous
		/// revision may be null. Cancellation exceptions are not logged.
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
				ExceptionHandler.Log(ex, nameof(gridFiles_CellDoubleClick), needsReport: true);
			}
		}

		/// <summary>
		/// Handling DataError stops the grid from showing its default error dialog. The error is
		/// only recorded as a warning.
		/// </summary>
		private void gridHistory_DataError(object sender, DataGridViewDataErrorEventArgs e)
		{
			ExceptionHandler.Warn(e.Exception, nameof(this.gridHistory_DataError));
		}

		private void gridFiles_DataError(object sender, DataGridViewDataErrorEventArgs e)
		{
			ExceptionHandler.Warn(e.Exception, nameof(this.gridFiles_DataError));
		}

		/// <summary>
		/// The first left-button move records a start point, and a drag of the selected tab begins
		/// once the squared distance exceeds 400 (20 pixels). For example, moving from (10,10) to
		/// (22,26) gives 144+256=400, which is not yet a drag. Moving with any other button resets
		/// the start point.
		/// </summary>
		private void tabs_MouseMove(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				if (sender is TabControl tc)
				{
					if (!this._tabClickStartPosition.HasValue)
					{
						this._tabClickStartPosition = e.Location;
						return;
					}
					var dx = this._tabClickStartPosition.Value.X - e.X;
					var dy = this._tabClickStartPosition.Value.Y - e.Y;
					var dist2 = (dx * dx) + (dy * dy);
					if (dist2 > 400)
					{
						_ = tc.DoDragDrop(tc.SelectedTab, DragDropEffects.Move);
						this._tabClickStartPosition = null;
						return;
					}
					return;
				}
			}
			this._tabClickStartPosition = null;
		}

		private void tabs_GiveFeedback(object sender, GiveFeedbackEventArgs e)
		{
			// Default cursors are turned off so the SizeAll cursor set while dragging stays
			// visible.
			e.UseDefaultCursors = false;
		}

		private void tabs_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
		{
			if (!(sender is TabControl tc))
			{
				return;
			}

			// While the left button is held the drag continues. On release the drag is cancelled
			// and the tab pops out at the mouse, wherever the drop lands.
			if (MouseButtons == MouseButtons.Left)
			{
				e.Action = DragAction.Continue;
				Cursor = Cursors.SizeAll;
			}
			else
			{
				this._tabClickStartPosition = null;
				e.Action = DragAction.Cancel;

				this.PopOpenTabInNewWindow(tc);

				Cursor = Cursors.Default;
			}
		}

		private void btnOpenInNewWindow_Click(object sender, EventArgs e)
		{
			this.PopOpenTabInNewWindow(tabs);
		}

		/// <summary>
		/// Moves the selected page into a tool window at the mouse position. The window's own tab
		/// strip is hidden by giving its headers a fixed 1-pixel height. Closing that window
		/// returns the page to the original control if that control still exists, and closing the
		/// history form closes every such window.
		/// </summary>
		private void PopOpenTabInNewWindow(TabControl tcOrig)
		{
			var frame = new Form()
			{
				Size = new Size(600, 600),
				StartPosition = FormStartPosition.Manual,
				Location = MousePosition,
				FormBorderStyle = FormBorderStyle.SizableToolWindow,
				Text = tcOrig.SelectedTab.Text,
				Icon = this.Icon,
			};
			var tc = new TabControl()
			{
				Dock = DockStyle.Fill,
				Appearance = TabAppearance.FlatButtons,
				ItemSize = new Size(0, 1),
				SizeMode = TabSizeMode.Fixed,
			};
			// Adding the page to the new control's pages removes it from tcOrig, because a control
			// has only one parent.
			tc.TabPages.Add(tcOrig.SelectedTab);
			frame.Controls.Add(tc);
			frame.ApplyTheme();
			frame.FormClosing += (sender, e) =>
			{
				if (tcOrig != null
					&& !tcOrig.IsDisposed
					&& tc.SelectedTab != null)
				{
					tcOrig.TabPages.Add(tc.SelectedTab);
				}
			};
			this.FormClosing += (sender, e) =>
			{
				try
				{
					if (frame?.IsDisposed == false)
					{
						frame.Close();
					}
				}
				catch (Exception ex)
				{
					ExceptionHandler.Log(ex, nameof(FormClosing));
				}
			};
			frame.Show(this);
			// If no tab is left, the right side of the files split collapses. It is shown again
			// once a page is added back.
			if (tcOrig.TabCount == 0)
			{
				this.splitFiles.Panel2Collapsed = true;
				this.splitFiles.Panel2.Hide();
				tcOrig.ControlAdded += (sender, e) =>
				{
					try
					{
						if (tcOrig.TabCount > 0)
						{
							this.splitFiles.Panel2Collapsed = false;
							this.splitFiles.Panel2.Show();
						}
					}
					catch (Exception ex)
					{
						ExceptionHandler.Log(ex, nameof(PopOpenTabInNewWindow) + "." + nameof(TabControl.ControlAdded));
					}
				};
			}
		}

		/// <summary>
		/// Returns null when no revision is selected. Otherwise it reads the primary file's script
		/// at that revision; First throws if no file is primary.
		/// </summary>
		internal async Task<Revision> GetSelection()
		{
			return
				this._model.SelectedRevision is null ? null :
				new Revision(this._model.SelectedRevision, await _model.GetScriptAtRevision(_model.Files.First(x => x.IsPrimary()), _model.SelectedRevision.Id));
		}

		/// <summary>
		/// Fills virtual cells from History, using null past its end or for an unknown column. Once
		/// everything is loaded RowCount only follows History.Count. Otherwise a request for the
		/// last row loads 100 more, unless that row lies beyond two screens past the first
		/// displayed row. For example, with the first displayed row at 85 and 15 rows visible, the
		/// limit is 85+30=115, so a request for row 99 loads the next page.
		/// </summary>
		private async void scroll(object sender, DataGridViewCellValueEventArgs e)
		{
			if (!(sender is DataGridView grid))
			{
				return;
			}
			try
			{
				var item = _model.History.Count > e.RowIndex
					? _model.History[e.RowIndex]
					: null;

				if (item != null
					&& grid.Columns.Count > e.ColumnIndex)
				{
					e.Value = grid.Columns[e.ColumnIndex].Name switch
					{
						"Id" => item.Id,
						"Date" => item.Date,
						"Author" => item.Author,
						"Message" => item.Message,
						_ => null
					} as object;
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
				else if (e.RowIndex == grid.RowCount - 1)
				{
					if (e.RowIndex > grid.FirstDisplayedScrollingRowIndex + (grid.DisplayedRowCount(true) * 2))
					{
						return;
					}
					if ((await _model.LoadHistory(100)).IsSuccessful)
					{
						grid.RowCount = _model.History.Count;
					}
				}
			}
			catch (Exception ex)
			{
				ExceptionHandler.
					Log(ex, nameof(Scroll), needsReport: true);
				// After any failure the handler unsubscribes itself, so the grid stops filling
				// cells from History.
				grid.CellValueNeeded -= scroll;
			}
		}
	}
}
