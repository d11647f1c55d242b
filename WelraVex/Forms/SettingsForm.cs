/*
 * Builds the dialog that links a database connection to a Git, Subversion or plain folder
 * repository, with every field two-way bound to a SettingsFormModel created in the constructor
 * from either a passed-in ConnectionInfo or the one loaded for the database. Saving, exporting,
 * importing, clearing credentials and removing the connection are all delegated to the model; the
 * form only locks and unlocks controls around these awaits and sets DialogResult from their
 * outcome. A stopwatch started at construction supplies the elapsed setup time for the cancel and
 * save telemetry. The Search tab lazily indexes labelled controls from this form and a fresh
 * GlobalSettingsForm, then fuzzy-matches typed text against them.
 */
using System.Diagnostics;
using WelraVex.Database;

namespace WelraVex.Forms {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows.Forms;
	using Extensions;
	using FuzzySharp;
	using FuzzySharp.SimilarityRatio;
	using FuzzySharp.SimilarityRatio.Scorer.StrategySensitive;
	using VCS;
	using Utils.Toasts;
	using Telemetry;

	/// <summary>
	/// Form for connecting a database to a VCS repository.
	/// </summary>
	internal partial class SettingsForm : Form {
		private readonly SettingsFormModel _model;
		private readonly Notification _notification;
		private readonly Stopwatch _userSetupTimer;
		private readonly DatabaseContext _dbCtx;
		/// <summary>
		/// Control that held focus before ToggleButtons(false); restored and reset to null by
		/// ToggleButtons(true).
		/// </summary>
		private Control hadFocus;
		/// <summary>
		/// When loaded is null the model starts from ConnectionInfo.Load for the database; the
		/// import path passes an already loaded connection instead.
		/// </summary>
		public SettingsForm( DatabaseContext dbCtx, ConnectionInfo loaded = null ) {
			try {
				// A null context throws here, so the catch below logs it and runs the cancel path.
				_dbCtx = dbCtx.ThrowIfNull( nameof( dbCtx ) );
				// Created before InitializeComponent; NotifyOfEvents is called only after the
				// theme is applied.
				_notification = new Notification(this);
				InitializeComponent();

				lblEdition.Font = new System.Drawing.Font( lblEdition.Font, System.Drawing.FontStyle.Regular );
				lblEdition.ForeColor = System.Drawing.SystemColors.ControlText;

				this.ApplyTheme();
				_notification.NotifyOfEvents();
				Telemetry.Log( Telemetry.Type.ConnSettingsOpen, new OperationStartProperties( VersionControlSystem.VCS_Type.Unknown, _dbCtx ) );


				// Started just before the model is built; its Elapsed value is reported when the
				// user cancels or saves.
				_userSetupTimer = Stopwatch.StartNew();
				_model = new SettingsFormModel( _dbCtx, loaded ?? ConnectionInfo.Load( dbCtx ) );
				BindModel();

				// Since we list only loadable connections, we must be loaded to show this button.
				btnRemoveConnection.Enabled = _model.IsLoaded;
				btnConnectionExport.Enabled = _model.IsLoaded;

			}
			catch( Exception ex ) {
				// Any failure during construction is logged and the dialog closes as cancelled
				// rather than showing half-bound controls.
				ExceptionHandler.Log( ex, nameof(SettingsForm) + ".Constructor" );
				btnCancel_Click( null, null );
			}
		}

		#region Helper Methods
		/// <summary>
		/// Binds every control to the model, so the order of calls matters only where a later
		/// binding depends on an earlier one, such as cmbRootDirectory's Enabled following
		/// IncludeRootDirectoryInPath.
		/// </summary>
		private void BindModel() {
			// OnPropertyChanged pushes each keystroke into the model immediately, so derived
			// properties such as WillBeText and IsSaveEnabled update while typing.
			this.txtServer.DataBindings.Add( "Text", _model, "Server", false, DataSourceUpdateMode.OnPropertyChanged );
			this.txtDatabase.DataBindings.Add( "Text", _model, "Database", false, DataSourceUpdateMode.OnPropertyChanged );
			this.lblEdition.DataBindings.Add( "Text", _model, "ServerEdition", false, DataSourceUpdateMode.OnPropertyChanged );

			this._model.BindComboBox( this.cmbPath, () => this._model.VersionControlUrl, this._model.VersionControlUrls );

			this.cmbPath.DataBindings.Add( "Placeholder", this._model, "PathPlaceholder", false, DataSourceUpdateMode.OnPropertyChanged );
			this.lblWillBe.DataBindings.Add( "Text", this._model, "WillBeText", false, DataSourceUpdateMode.OnPropertyChanged );

			this._model.BindRadioButtonToModel( this.rdoGit, "Type", () => _model.Type, VersionControlSystem.VCS_Type.Git );
			this._model.BindRadioButtonToModel( this.rdoSubversion, "Type", () => _model.Type, VersionControlSystem.VCS_Type.Subversion );
			this._model.BindRadioButtonToModel( this.rdoFolder, "Type", () => _model.Type, VersionControlSystem.VCS_Type.Folder );

			// The final lambda turns free text into a TextPreset whose Name and Args are both that
			// text, so a typed command is stored the same way as a chosen preset.
			_model.BindComboBox( this.cmbFolderAfterSaveCommand, () => _model.ExecuteAfterCommit, _model.AfterSavePresets, "Args", "Args", null, s => new TextPreset() {
				Name = s,
				Args = s
			} );
			// The folder options panel and advanced panel have no fixed visibility of their own;
			// the model's Type and IsAdvancedShown decide it.
			this._model.BindVisibleToModel(this.pnlRepoOptionsFolder, () => this._model.Type, VersionControlSystem.VCS_Type.Folder );
			this._model.BindVisibleToModel(this.panelAdvanced, () => this._model.IsAdvancedShown, true);

			this.chkAdvanced.DataBindings.Add("Text", _model, "AdvancedButtonText", false, DataSourceUpdateMode.OnPropertyChanged);
			this.chkAdvanced.DataBindings.Add("Checked", _model, "IsAdvancedShown", false, DataSourceUpdateMode.OnPropertyChanged);

			this.chkIncludeRootDirectoryInPath.DataBindings.Add( "Checked", _model, "IncludeRootDirectoryInPath", false, DataSourceUpdateMode.OnPropertyChanged );
			this._model.BindEnabledToModel(this.cmbRootDirectory, () => _model.IncludeRootDirectoryInPath, true );
			this._model.BindComboBox( this.cmbRootDirectory, () => _model.RootDirectory, _model.RootDirectories );

			this._model.AddBoundListViewItem( lstScriptingOptions, "Include server name and instance name in path", () => _model.IncludeServerNameInPath, "Check this if you want to separate SQL saved from multiple servers into the same repo." );

			this._model.AddBoundListViewItem( lstScriptingOptions, "Include database name in path", () => _model.IncludeDatabaseNameInPath, "Check this if you want to be able to save multiple different databases in the same repo." );

			this._model.AddBoundListViewItem( lstScriptingOptions, "Put schema name in file name instead of path", () => _model.PutSchemaInFileName, "When checked, the schema will be a folder in the path hierarchy (e.g. /AdventureWorks/dbo/Tables/Suppliers.sql)\r\nWhen unchecked, the schema will be prepended to the file name (e.g. /AdventureWorks/Tables/dbo.Suppliers.sql)" );

			this._model.AddBoundListViewItem( lstScriptingOptions, "Pluralize folder names", () => _model.PathPluralizeFolderName, "If checked, folder names will be pluralized (e.g. /AdventureWorks/Tables/Suppliers.sql)" );

			this._model.AddBoundListViewItem( lstScriptingOptions, "Combine functions into a single folder", () => _model.PathCombineFunctions, "If checked, both scalar- and table-valued functions will be saved to a single Function folder" );

			this._model.AddBoundListViewItem( lstScriptingOptions, "Nest user-defined types under a single Type(s) folder", () => _model.PathTypesFolder, "If checked, a Type(s) folder will contain subfolders for user-defined data and table types" );

			this._model.AddBoundListViewItem( lstScriptingOptions, "Put both kinds of user-defined types in UDDT folder", () => _model.PathTypesBothInDataTypeFolder, "For compatibility with some legacy software, place table types in data type folder" );

			this._model.AddBoundListViewItem( lstScriptingOptions, "Procedure folder variant: \"Stored Procedure\"", () => _model.PathVariantFolderNameForProcedures, "If checked, stored procedures will be saved to a folder named \"Stored Procedure\" instead of \"Procedure\"" );

			this._model.AddBoundListViewItem( lstScriptingOptions, "SqlAssembly folder variant: \"Assembly\"", () => _model.PathVariantFolderNameForAssemblies, "If checked, assemblies will be saved to a folder named \"Assembly\" instead of \"SqlAssembly\"" );

			this._model.AddBoundListViewItem( lstScriptingOptions, "DdlTrigger folder variant: \"Database Trigger\"", () => _model.PathVariantFolderNameForDdlTriggers, "If checked, DDL Triggers will be saved to a folder named \"Database Trigger\" instead of \"DdlTrigger\"" );

			this._model.AddBoundListViewItem( lstScriptingOptions, "Prepend script with header comment", () => _model.IncludeScriptHeader, "If checked, a header comment will be added to the top of each script file with information about the object. Improves deleted item detection performance." );

			// Run after all rows are added so the single column fits the longest option label.
			lstScriptingOptions.AutoResizeColumn(0, ColumnHeaderAutoResizeStyle.ColumnContent);

			this._model.BindVisibleToModel( txtBranch, () => _model.Type, VersionControlSystem.VCS_Type.Git );
			this._model.BindVisibleToModel( lblBranch, () => _model.Type, VersionControlSystem.VCS_Type.Git );
			txtBranch.DataBindings.Add( "Text", _model, "Branch", false, DataSourceUpdateMode.OnPropertyChanged );
			chkGitAuthorAutodetect.DataBindings.Add( "Checked", _model, "AuthorAutodetect", false, DataSourceUpdateMode.OnPropertyChanged );
			txtGitAuthorEmail.DataBindings.Add( "Text", _model, "AuthorEmail", false, DataSourceUpdateMode.OnPropertyChanged );
			txtGitAuthorName.DataBindings.Add( "Text", _model, "AuthorName", false, DataSourceUpdateMode.OnPropertyChanged );
			// The author name and email controls are enabled only while autodetect is off, i.e.
			// when AuthorAutodetect equals false.
			this._model.BindEnabledToModel(txtGitAuthorEmail, () => _model.AuthorAutodetect, false );
			this._model.BindEnabledToModel( txtGitAuthorName, () => _model.AuthorAutodetect, false );
			this._model.BindEnabledToModel( lblGitAuthorEmail, () => _model.AuthorAutodetect, false );
			this._model.BindEnabledToModel( lblGitAuthorName, () => _model.AuthorAutodetect, false );

			chkCommandAutoclose.DataBindings.Add("Checked", _model, "AutoCloseCommandWindow", false, DataSourceUpdateMode.OnPropertyChanged);
			// The list box shows the model's collection directly, so list indexes and
			// CustomCommands indexes match, which the remove and edit handlers rely on.
			lstCustomCommands.DataSource = _model.CustomCommands;

			// Uses the default update mode; the button only reads IsSaveEnabled.
			this.btnSave.DataBindings.Add("Enabled", this._model, "IsSaveEnabled");
		}

		/// <summary>
		/// Disables or restores a fixed set of controls around long operations, remembering each
		/// control's prior Enabled state in its Tag.
		/// </summary>
		private void ToggleButtons( bool enabled ) {
			try {
				var buttons = new List<Control> {
					this.btnSave,
					this.chkAdvanced,
					this.cmbPath,
					this.btnConnectionExport,
					this.btnConnectionImport
				};

				if( !enabled ) {
					// Focus moves to Cancel first so the control being disabled does not keep
					// focus.
					hadFocus = this.ActiveControl;
					this.btnCancel.Focus();
					foreach( var button in buttons ) {
						button.Tag = button.Enabled;
						button.Enabled = false;
					}
				}
				else {
					foreach( var button in buttons ) {
						try {
							// Only controls recorded as enabled are turned back on, so a control
							// disabled before the operation stays disabled.
							if( (bool)button.Tag ) {
								button.Enabled = true;
							}
						}
						catch( System.InvalidCastException ) { }
					}

					( hadFocus ?? this.cmbPath ).Focus();
					hadFocus = null;

					// Reassigned so Enter triggers OK again once the controls are back.
					this.AcceptButton = this.btnSave;
				}
			}
			catch( Exception ex ) {
				ExceptionHandler.Log( ex, nameof(SettingsForm) + ".ToggleButtons" );
			}
		}

		#endregion

		#region Events
		private void btnCancel_Click(object sender, EventArgs e)
		{
			try {
				Telemetry.Log( Telemetry.Type.ConnSettingsCancel, new ConnectionSetupProperties(_userSetupTimer.Elapsed, GetSelectedType(), _dbCtx ) );
				this.Close();
				this.DialogResult = DialogResult.Cancel;
			}
			catch( Exception ex ) {
				ExceptionHandler.Log( ex, nameof(SettingsForm) + ".btnCancel_Click" );
			}
		}

		/// <summary>
		/// Save resolves to null on failure; any non-null result closes the dialog with OK.
		/// </summary>
		private async void btnSave_Click(object sender, EventArgs e) {
			try {
				ToggleButtons( false );

				// The whole form is disabled while awaiting so no other input reaches it; the
				// finally block re-enables it even when Save throws.
				this.Enabled = false;
				var saved = await _model.Save(this) != null;
				this.Enabled = true;

				if( saved ) {
					Telemetry.Log( Telemetry.Type.ConnSettingsSaveSuccess, new ConnectionSetupProperties( _userSetupTimer.Elapsed, GetSelectedType(), _dbCtx ) );
					this.DialogResult = DialogResult.OK;
					this.Close();
				}
				else {
					// A failed save leaves the dialog open for correction and logs with Info set
					// to "conn".
					Telemetry.Log( Telemetry.Type.ConnSettingsSaveFail, new ConnectionSetupProperties( _userSetupTimer.Elapsed, GetSelectedType(), _dbCtx ) { Info = "conn" } );
				}
			}
			catch( Exception ex ) {
				ExceptionHandler.Log( ex, nameof(SettingsForm) + ".btnSave_Click" );
			}
			finally
			{
				this.Enabled = true;
				ToggleButtons(true);
			}
		}

		private VersionControlSystem.VCS_Type GetSelectedType() {
			return _model.Type;
		}

		/// <summary>
		/// Test that the given path is an absolute URI.
		/// </summary>
		private static bool ValidRepoPath( string path, VersionControlSystem.VCS_Type type, ConnectionInfo.Protocol_Type protocol ) {
			if(!Uri.TryCreate( path, UriKind.Absolute, out var dontCare )) {
				return false;
			}

			return true;
		}

		private ConnectionInfo.Protocol_Type GetSelectedProtocol() {
			return ConnectionInfo.Protocol_Type.HTTPS;
		}

		/// <summary>
		/// Hooks the after-save command combo's drop-down events to the shared extension handlers,
		/// each wrapped so a failure is only logged.
		/// </summary>
		private void SettingsForm_Load(object sender, EventArgs e) {
			try {
				cmbFolderAfterSaveCommand.DropDown += (a, b) => {
					try {
						ComboBoxExtensions.ComboBoxDropDownHandler( (ComboBox)a, _model.AfterSavePresets, string.Empty );
					} catch( Exception ex ) {
						ExceptionHandler.Log( ex, "DropDown" );
					}
				};
				cmbFolderAfterSaveCommand.DropDownClosed += (h, i) => {
					try {
						ComboBoxExtensions.ComboBoxDropDownClosedHandler( (ComboBox)h );
					} catch( Exception ex ) {
						ExceptionHandler.Log( ex, "DropDownClosed" );
					}
				};
				var t = new ToolTip();
				t.SetToolTip( cmbFolderAfterSaveCommand, "Variables: %dbpath %rootdir %message" );
				Notify.ShowIfAvailable( Logic.TriggerEventType.DbConnectSettingsOpen );
			} catch( Exception ex ) {
				ExceptionHandler.Log( ex, nameof(SettingsForm) + "_Load" );
			}
		}

		private void btnClearCredentials_Click( object sender, EventArgs e ) {
			try {
				this._model.ClearCredentials(this);
			}
			catch( Exception ex ) {
				ExceptionHandler.Log( ex, "btnClearCredentials_Click" );
			}
		}
		/// <summary>
		/// Removes the connection through the model and closes without setting DialogResult, which
		/// a modal dialog reports as Cancel.
		/// </summary>
		private void btnRemoveConnection_Click( object sender, EventArgs e ) {
			try {
				this._model.RemoveConnection();
				this.btnRemoveConnection.Enabled = false;
				Close();
			}
			catch( Exception ex ) {
				ExceptionHandler.Log( ex, "btnRemoveConnection_Click" );
			}
		}

		/// <summary>
		/// After the add dialog closes, the last list item is selected whether or not a command was
		/// added; with three commands the index becomes 2, and with an empty list it becomes -1,
		/// which clears the selection.
		/// </summary>
		private void btnCommandAdd_Click( object sender, EventArgs e ) {
			try {
				var f = new CustomCommandForm();
				if( f.ShowDialog( this ) == DialogResult.OK ) {
					this._model.CustomCommands.Add( f.Command );
				}
				lstCustomCommands.Select();
				lstCustomCommands.SelectedIndex = lstCustomCommands.Items.Count - 1;
			}
			catch( Exception ex ) {
				ExceptionHandler.Log( ex, "btnCommandAdd_Click" );
			}
		}

		private void btnCommandRemove_Click( object sender, EventArgs e ) {
			try {
				// Acts only when exactly one row is selected and removes the model entry at that
				// row's index.
				if( lstCustomCommands.SelectedIndices.Count == 1 ) {
					_model.CustomCommands.Remove( _model.CustomCommands[ lstCustomCommands.SelectedIndices[ 0 ] ] );
				}
			}
			catch( Exception ex ) {
				ExceptionHandler.Log( ex, "btnCommandRemove_Click" );
			}
		}

		/// <summary>
		/// Also wired to the list's DoubleClick, so it returns early when the double-click selected
		/// nothing.
		/// </summary>
		private void btnCommandEdit_Click( object sender, EventArgs e ) {
			try {
				if( lstCustomCommands.SelectedIndex == -1 ) {
					return;
				}
				var f = new CustomCommandForm( (ConnectionInfo.CustomCommand)this.lstCustomCommands.SelectedItem );
				if( f.ShowDialog( this ) == DialogResult.OK ) {
					// The index is read before the replace and reset so the same row can be
					// reselected afterwards.
					var index = lstCustomCommands.SelectedIndex;
					this._model.CustomCommands[ index ] = f.Command;
					// Mono's ListBox ignores the replacement: a reset shows the new item, and the
					// edited item stays selected.
					this._model.CustomCommands.ResetBindings();
					lstCustomCommands.SelectedIndex = index;
				}
			}
			catch( Exception ex ) {
				ExceptionHandler.Log( ex, "btnCommandEdit_Click" );
			}
		}

		/// <summary>
		/// Logs each tab change by page name; the Search tab also sizes its last column to fill the
		/// remaining width and builds the search index.
		/// </summary>
		private void advTabPanel_Selected( object sender, TabControlEventArgs e ) {
			try {
				Telemetry.Log( Telemetry.Type.ConSettingsAdvTab, e.TabPage.Name );
				if( e.TabPage == advTabSearch ) {
					this.lstSearchResults.Columns[3].Width = AUTOSIZE_TO_FILL_REMAINING_SPACE_IF_RIGHTMOST_COLUMN_MAGIC_NUMBER;
					ControlSearch_BuildIndex();
				}
			}
			catch( Exception ex ) {
				ExceptionHandler.Log( ex, "advTabPanel_Selected" );
			}
		}

		private void lstCustomCommands_SelectedIndexChanged( object sender, EventArgs e ) {
			try {
				// Edit and Remove are usable only while a row is selected, index -1 meaning none.
				btnCommandEdit.Enabled = btnCommandRemove.Enabled = lstCustomCommands.SelectedIndex > -1;
			}
			catch( Exception ex ) {
				ExceptionHandler.Log( ex, "lstCustomCommands_SelectedIndexChanged" );
			}
		}
		#endregion

		#region Advanced Search
		/// <summary>
		/// Column width values the ListView treats specially: -1 sizes a column to its content and
		/// -2 lets the rightmost column fill the remaining width.
		/// </summary>
		const int AUTOSIZE_COLUMN_MAGIC_NUMBER = -1;
		const int AUTOSIZE_TO_FILL_REMAINING_SPACE_IF_RIGHTMOST_COLUMN_MAGIC_NUMBER = -2;
		/// <summary>
		/// Stays null until the Search tab is first shown; btnSearch_Click reads it afterwards.
		/// </summary>
		private List<Control> _controlIndex = null;
		/// <summary>
		/// Builds the searchable control list once per form instance from this form and a new
		/// GlobalSettingsForm, keeping only captions short enough to name a setting.
		/// </summary>
		private void ControlSearch_BuildIndex() {
			if( _controlIndex != null )
				return; // Only need to have to build this list once per instance

			_controlIndex = new List<Control>();
			_controlIndex.AddRange( this.Descendants<Control>().ToList());
			_controlIndex.AddRange( (new GlobalSettingsForm()).Descendants<Control>().ToList() );
			// Type patterns also match subclasses, so any control that is not a Label, GroupBox,
			// Button, RadioButton or CheckBox, including text and combo boxes, is dropped.
			_controlIndex.RemoveAll( x => {
				switch( x ) {
					case Label _:
					case GroupBox _:
					case Button _:
					case RadioButton _:
					case CheckBox _:
						return false;
				}
				return true;
			});
			// Exact-type check: plain buttons under 20 characters, such as "Add New" at 7, are
			// dropped, while "Clear Stored Credentials" at 24 stays.
			_controlIndex.RemoveAll( x => x.GetType() == typeof(Button) && x.Text.Length < 20 );
			// Plain labels are kept only at 6 to 20 characters: "Server:" at 7 stays, while a
			// 374-character instruction label is removed.
			_controlIndex.RemoveAll( x => x.GetType() == typeof(Label) && ( ( x.Text.Length > 20 ) || ( x.Text.Length < 6 ) ) );
			_controlIndex.RemoveAll( x => x.Text.IndexOf( "e.g.", StringComparison.OrdinalIgnoreCase ) >= 0 );
			// Removes toggles like "Advanced Options >>" and "Search >>" whose text is a
			// navigation hint rather than a setting name.
			_controlIndex.RemoveAll( x => x.Text.Contains( "<<" ) || x.Text.Contains( ">>" ) );
		}

		/// <summary>
		/// Enter inside the search box runs the search and is consumed, so it does not reach the
		/// form's AcceptButton and save.
		/// </summary>
		protected override bool ProcessCmdKey( ref Message msg, Keys keyData ) {
			try {
				if( this.ActiveControl == this.txtSearch && keyData == Keys.Return ) {
					btnSearch_Click( null, null );
					return true;
				}
			}
			catch( Exception ex ) {
				ExceptionHandler.Log( ex, "ProcessCmdKey" );
			}
			return base.ProcessCmdKey( ref msg, keyData );
		}

		private void btnSearch_Click( object sender, EventArgs e ) {
			try {
				Telemetry.Log( Telemetry.Type.SettingsSearch, txtSearch.Text );
				// The Text selector is applied to the search box as well, so its text is scored
				// against each indexed control's text with partial-ratio matching.
				IEnumerable<FuzzySharp.Extractor.ExtractedResult<Control>> fuzzyResult = FuzzySharp.Process.ExtractTop<Control>( txtSearch, _controlIndex, x => x.Text, ScorerCache.Get<PartialRatioScorer>() );

				lstSearchResults.Items.Clear();
				// This exact phrase yields one canned row in place of the fuzzy results.
				if( txtSearch.Text == "Open the pod bay doors" ) {
					lstSearchResults.Items.Add( new ListViewItem( new[] { "I’m sorry, Dave. I’m afraid I can’t do that." } ) );
					lstSearchResults.Columns[ 0 ].Width = AUTOSIZE_COLUMN_MAGIC_NUMBER;
					lstSearchResults.Columns[ 1 ].Width = AUTOSIZE_COLUMN_MAGIC_NUMBER;
					lstSearchResults.Columns[ 2 ].Width = AUTOSIZE_COLUMN_MAGIC_NUMBER;
					lstSearchResults.Columns[ 3 ].Width = AUTOSIZE_TO_FILL_REMAINING_SPACE_IF_RIGHTMOST_COLUMN_MAGIC_NUMBER;
					return;
				}

				// Each row shows the caption with trailing colons and mnemonic ampersands removed,
				// so "Repository T&ype:" reads "Repository Type", followed by the owning window,
				// tab page and group box; the control itself goes in the row's Tag.
				foreach( var result in fuzzyResult ) {
					lstSearchResults.Items.Add(
						new ListViewItem( new[] {
						result.Value.Text.TrimEnd( ':' ).Replace( "&", "" ),
						result.Value.GetParentOfType<Form>() switch {
							SettingsForm _ => "Connect DB",
							GlobalSettingsForm _ => "Settings",
							_ => null,
						},
						result.Value.GetParentOfType<TabPage>()?.Text,
						result.Value.GetParentOfType<GroupBox>()?.Text
					} ) ).Tag = result.Value;
				}

				lstSearchResults.Columns[ 0 ].Width = AUTOSIZE_COLUMN_MAGIC_NUMBER;
				lstSearchResults.Columns[ 1 ].Width = AUTOSIZE_COLUMN_MAGIC_NUMBER;
				lstSearchResults.Columns[ 2 ].Width = AUTOSIZE_COLUMN_MAGIC_NUMBER;
				lstSearchResults.Columns[ 3 ].Width = AUTOSIZE_TO_FILL_REMAINING_SPACE_IF_RIGHTMOST_COLUMN_MAGIC_NUMBER;
			}
			catch( Exception ex ) {
				ExceptionHandler.Log( ex, "btnSearch_Click" );
			}
		}
		#endregion

		#region Settings Export/Import
		/// <summary>
		/// Controls stay locked while the export dialog and its await run, and the finally block
		/// restores them whether export succeeds or throws.
		/// </summary>
		private async void btnConnectionExport_Click( object sender, EventArgs e ) {
			try {
				ToggleButtons( false );
				await this._model.Export(this);
			}
			catch( Exception ex ) {
				ExceptionHandler.Log( ex, nameof(SettingsForm) + ".btnConnectionExport_Click" );
			}
			finally {
				ToggleButtons( true );
			}
		}
		private void btnConnectionImport_Click( object sender, EventArgs e ) {
			// Import returns null when nothing was loaded, in which case this dialog stays as it
			// is.
			var loaded = _model.Import();
			if( loaded == null ) { return; }
			var newDialog = new SettingsForm( _dbCtx, loaded);
			// When the new dialog closes, its DialogResult is copied to this one and this one
			// closes too, so the caller sees the imported dialog's outcome.
			newDialog.FormClosed += ( a, b ) => {
				DialogResult = newDialog.DialogResult;
				Close();
			};
			this.Hide();
			// This call blocks until the replacement dialog closes; this one stays hidden
			// meanwhile.
			newDialog.ShowDialog( this );
		}
		#endregion

		/// <summary>
		/// Wired to ItemActivate, Click and DoubleClick; it only logs the first selected row's text
		/// and does nothing when no row is selected.
		/// </summary>
		private void lstSearchResults_ItemActivate( object sender, EventArgs e ) {
			try {
				if( lstSearchResults.SelectedItems.Count > 0 ) {
					var selected = lstSearchResults.SelectedItems[ 0 ];
					Telemetry.Log( Telemetry.Type.SettingsSearchResultClick, selected.Text );
				}
			}
			catch( Exception ex ) {
				ExceptionHandler.Log( ex, "lstSearchResults_ItemActivate" );
			}
		}
	}

}
