/*
 * Supplies a single menu entry that connects the selected database to version control, or edits an
 * existing connection. GetMenuItems picks the label by whether connection info loads for the
 * current context, and wires the entry's click to item_Click. The click runs the settings dialog
 * and, if the user then agrees, loads the database's objects (or only its jobs) and commits them
 * through the loaded version control system.
 */
using EnvDTE;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using WelraVex.Database;
using WelraVex.Telemetry;
using WelraVex.VCS;


namespace WelraVex.MenuItems {
	public class DatabaseSetupMenuItem : ToolsMenuItemBase, IWinformsMenuHandler {

		/// <summary>
		/// Default label; any exception while setting it is swallowed so construction cannot fail.
		/// </summary>
		public DatabaseSetupMenuItem() {
			try {
				this.Text = "Connect to &Version Control";
			} catch { }
		}

		public ToolStripItem[] GetMenuItems() {
			try {
				using (new Performance("DatabaseSetupMenuItem.GetMenuItems")) {
					this.Text = "Connect to &Version Control";
					// A non-null result means a connection is already stored for this context, so
					// the label switches to "Edit".
					if (ConnectionInfo.Load(Parent.GetDatabaseContext(DatabaseContext.Context_Type.Context)) != null) {
						this.Text = "Edit &Version Control Connection";
					}

					ToolStripMenuItem mi = new ToolStripMenuItem(this.Text);
					mi.Click += this.item_Click;
					mi.Image = Utils.IconProvider.ToScaledImage(Properties.Resources.ms_SourceControlManager);
					return new ToolStripItem[] { mi };
				}
			} catch (Exception ex) {
				// Returns a disabled placeholder item so the menu still renders when label lookup
				// or item creation fails.
				ExceptionHandler.Log(ex, Connect._applicationObject, "DatabaseSetupMenuItem.GetMenuItems", null, false, true, true);
				ToolStripMenuItem mi = new ToolStripMenuItem("Problem connecting; see WelraVex log");
				mi.Enabled = false;
				return new ToolStripItem[] { mi };
			}
		}

		/// <summary>
		/// Exceptions are caught here because an async void handler cannot pass them back to its
		/// caller.
		/// </summary>
		private async void item_Click(object sender, EventArgs e) {
			try {
				await item_Click_Execute();
			} catch (Exception ex) {
				ExceptionHandler.Log(ex, Connect._applicationObject, "DatabaseSetupMenuItem.item_Click", null, true, true, true);
			}
		}

		private async System.Threading.Tasks.Task item_Click_Execute() {
			try {
				DatabaseContext dc = this.Parent.GetDatabaseContext(DatabaseContext.Context_Type.Context);
				// A false result ends the click with nothing committed.
				if (VersionControlSystem.ShowSettingsDialog(dc) == false) {
					return;
				}

				string message = "Commit entire database now?";
				if (Common.IsSqlJob(this.Parent)) {
					message = "Commit jobs now?";
				}

				// For base component "Srv" and database "Db", the prompt reads "Successfully
				// configured version control for [Srv\Db]" followed by the question.
				DialogResult dr = MessageBox.Show(string.Format("Successfully configured version control for [{0}\\{1}]\n{2}", dc.BaseComponentName, dc.DatabaseName, message), "WelraVex", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
				Telemetry.Telemetry.Log(dr == DialogResult.Yes ? Telemetry.Telemetry.Type.DatabaseSetupMenuItem_Commit : Telemetry.Telemetry.Type.DatabaseSetupMenuItem_CommitLater);

				if (dr == DialogResult.Yes) {

					Framework.ObjectContextMenuGroup objectType = Framework.ObjectContextMenuGroup.Top_Group_Separator;
					if (Common.IsSqlJob(this.Parent)) {
						objectType = Framework.ObjectContextMenuGroup.SqlAgent_Group_Separator;
					}

					// get all DBObjects
					List<DBObject> list = await DBObject.LoadAsync(objectType, base.Parent.Connection.ConnectionString, dc);

					// With no objects found, the user is told so and no commit is attempted.
					if (list.Count == 0) {
						Common.ShowInfoMessageBox("No schema objects found in selected database");
						return;
					}

					VersionControlSystem vcs = VersionControlSystem.Load(this.Parent.GetDatabaseContext(DatabaseContext.Context_Type.Context), true);
					// A null system skips the commit without any message.
					if (vcs != null) {
						await vcs.CommitAsync(list, VersionControlSystem.CommitContext_Type.Database);
					}
				}
			} catch (Exception ex) {
				ExceptionHandler.Log(ex, Connect._applicationObject, "DatabaseSetupMenuItem.item_Click", null, true, true, true);
			}
		}

		public override object Clone() {
			return new DatabaseSetupMenuItem();
		}

		/// <summary>
		/// Intentionally empty; clicks are handled by item_Click, attached in GetMenuItems.
		/// </summary>
		protected override void Invoke() {
		}
	}
}
