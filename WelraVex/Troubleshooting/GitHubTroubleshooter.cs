/*
 * Works out why a GitHub remote operation failed and helps the user recover. The HTTP status code
 * in the error message picks a handler. GetRepoAccessRestriction uses the GitHub API with stored
 * credentials to classify the user's access to the repository. PromptForOrgAccess shows a task
 * dialog with links for granting organization access, or a plain message box where task dialogs
 * are unavailable. Both prompts return true only when the user chooses Retry.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Octokit;
using Ookii.Dialogs.WinForms;
using WelraVex.Extensions;
using WelraVex.Telemetry;
using WelraVex.Utils;
using WelraVex.VCS;
using static WelraVex.Troubleshooting.TroubleshootingExtensions;

namespace WelraVex.Troubleshooting {
	partial class GitHubTroubleshooter : IModule<State, TroubleshootingResolution> {
		/// <summary>
		/// Results of GetRepoAccessRestriction; Unknown means no stored credentials were found for
		/// the URI.
		/// </summary>
		public enum RepoAccessRestriction {
			Unknown,
			None,
			InvalidCredentials,
			OrgDeniedAppAccess,
			UserDeniedAppAccess,
			ReadOnlyAccess,
			UserNoAccessOr404,
			ProbableMistype
		}

		/// <summary>
		/// Checks are made in the order 404, 403, 401, so a message containing both "404" and "401"
		/// is handled as a 404.
		/// </summary>
		public async Task<TroubleshootingResolution> Execute(State input, CancellationToken cancellationToken) {
			// Without a remote URI no handler can run, so the state is reported as unresolved.
			if (input.Info?.VCS?.Uri == null) {
				return Resolution.Unresolved.Report();
			}
			else if (input.ErrorMessage.Contains("404")) {
				return await Handle404(input.Info.VCS.Uri, input.Info?.GitAuth).ConfigureAwait(false);
			}
			else if (input.ErrorMessage.Contains("403")) {
				return await Handle403(input.Info.VCS.Uri, input.Info?.GitAuth).ConfigureAwait(false);
			}
			else if (input.ErrorMessage.Contains("401")) {
				return await Handle401(input.Info.VCS.Uri, input.Info?.GitAuth).ConfigureAwait(false);
			}
			// Messages with none of the three codes fall through to unresolved.
			return Resolution.Unresolved.Report();
		}

		public bool IsSupported(State input) {
			return false;
		}

		static async Task<GitHubClient> GetApiClient(Uri uri) {
			// Credentials are looked up by the URI's full absolute string, so the same repository
			// under a different URL form has its own entry.
			var creds = CredentialStore.Load(uri.AbsoluteUri);
			if (creds == null) {
				return null;
			}
			// The stored password is passed to Octokit as a token credential.
			return new GitHubClient(new ProductHeaderValue("WelraVex", Common.ProductVersion)) {
				Credentials = new Credentials(creds.Password.ToInsecureString()),
			};
		}

		public static bool IsGitHubCloud(Uri uri) {
			// Null or relative URIs give false, and any host ending in "github.com", such as
			// "api.github.com", gives true.
			return uri?.IsAbsoluteUri == true && uri.Host.EndsWith("github.com", StringComparison.OrdinalIgnoreCase);
		}

		public static async Task<RepoAccessRestriction> GetRepoAccessRestriction(Uri uri) {
			// Stays null if the user lookups throw, which sends a later NotFoundException to
			// UserNoAccessOr404 rather than ProbableMistype.
			bool? ownerIsCurrentUser = null;
			GitHubClient api;
			try {
				api = await GetApiClient(uri).ConfigureAwait(false);
				if (api == null) {
					return RepoAccessRestriction.Unknown;
				}
				var repoParts = ParseRepoParts(uri);
				var userTask = api.User.Current();
				var userOwnerTask = api.User.Get(repoParts.owner);
				// Both user requests run at once; the awaits that follow only unwrap results that
				// are already complete.
				await Task.WhenAll(userTask, userOwnerTask).ConfigureAwait(false);
				var user = await userTask.ConfigureAwait(false);
				var userOwner = await userOwnerTask.ConfigureAwait(false);
				ownerIsCurrentUser = user.Login.Equals(userOwner.Login, StringComparison.OrdinalIgnoreCase);
				var repo = await api.Repository.Get(repoParts.owner, repoParts.repo).ConfigureAwait(false);
				// Any account that cannot push is classed as read-only, even if it can see the
				// repository.
				var hasAccess = repo.Permissions.Push;
				if (!hasAccess) {
					return RepoAccessRestriction.ReadOnlyAccess;
				}
				return RepoAccessRestriction.None;
			}
			catch (NotFoundException) {
				// For example, if the current user is "alice" and the URL is
				// github.com/alice/proj, then a 404 on proj means the name is probably mistyped,
				// since alice could see her own repository.
				if (ownerIsCurrentUser == true) {
					// Repo must have a typo
					return RepoAccessRestriction.ProbableMistype;
				}
				return RepoAccessRestriction.UserNoAccessOr404;
			}
			catch (ForbiddenException e) {
				// Only Forbidden errors without the organization-restriction wording are logged,
				// but every ForbiddenException is still classed as OrgDeniedAppAccess.
				if (!e.Message.Contains("organization has enabled OAuth App access restrictions")) {
					ExceptionHandler.Log(e);
				}
				return RepoAccessRestriction.OrgDeniedAppAccess;
			}
			catch (AuthorizationException) {
				return RepoAccessRestriction.InvalidCredentials;
			}
		}

		/// <summary>
		/// On .NET Framework this attribute lets the catch around ShowDialog also handle
		/// corrupted-state exceptions.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		public static bool PromptForOrgAccess(Uri uri) {
			// Only github.com hosts have the organization approval pages this dialog links to.
			if (!IsGitHubCloud(uri)) {
				return false;
			}
			Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.GitHub404DialogOpen);
			var repoParts = ParseRepoParts(uri);
			// Without task dialog support, the message box gives the same steps as plain text.
			if (!TaskDialog.OSSupportsTaskDialogs) {
				Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ErrDlgTaskDialogNotSupported, nameof(PromptForOrgAccess));
				return MessageOrganizationApproval(repoParts);
			}
			using (var dialog = new TaskDialog {
				EnableHyperlinks = true,
				WindowTitle = "Organization access required",
				MainInstruction = "Please grant WelraVex access to '" + repoParts.owner + "'",
				Content = "The organization '" + repoParts.owner + "' has enabled OAuth App access restrictions.  Please click on the appropriate option below to get access:",
				RaiseTimerEvent = true,
				Footer = "Need help? <a href=\"action:contactsupport\">Click here</a> to contact support",
				FooterIcon = TaskDialogIcon.Information,
				ButtonStyle = TaskDialogButtonStyle.CommandLinksNoIcon,
				ExpandFooterArea = false,
				ExpandedControlText = "More information",
				ExpandedInformation = @"GitHub enables OAuth App access restrictions for organization accounts by default.  This means that new OAuth applications such as WelraVex must be approved by both the user and the organization before they are allowed to access the organization's repositories.  You approved access to your account -- thank you!  Now all that remains is to approve access to the organization.  If you are not an administrator in your GitHub organization, you can send them an approval request though GitHub.  It'd also be good to contact them directly and let them know to look out for an email from GitHub requiring their attention.

Since these access controls can be difficult to find on the GitHub website, here are direct links to the appropriate GitHub settings pages:
    1) Approve WelraVex: <a href=""https://github.com/orgs/" + repoParts.owner + @"/policies/applications/YOUR_GITHUB_APP_ID"">https://github.com/orgs/" + repoParts.owner + @"/policies/applications/YOUR_GITHUB_APP_ID</a>
    2) Request approval: <a href=""https://github.com/settings/connections/applications/YOUR_GITHUB_CLIENT_ID"">https://github.com/settings/connections/applications/YOUR_GITHUB_CLIENT_ID</a>

More information:
    - <a href=""https://docs.github.com/en/organizations/restricting-access-to-your-organizations-data/about-oauth-app-access-restrictions"">GitHub Docs: About OAuth App Access Restrictions</a>
    - <a href=""https://docs.github.com/en/organizations/restricting-access-to-your-organizations-data/approving-oauth-apps-for-your-organization"">GitHub Docs: Approving OAuth Apps for your Organization</a>",
			}) {
				// The Cancel button is added first and is not the default, so pressing Enter opens
				// the admin approval link instead.
				dialog.Buttons.Add(new TaskDialogButton {
					ButtonType = ButtonType.Cancel,
					Default = false,
				});
				dialog.Buttons.Add(new TaskDialogActionButton(() => {
					var url = "https://github.com/orgs/" + repoParts.owner + "/policies/applications/YOUR_GITHUB_APP_ID";
					Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ErrDlgLink, url);
					Common.OpenUrl(url);
					// Returning None tells the ButtonClicked handler to keep the dialog open after
					// the browser is launched.
					return Task.FromResult(DialogResult.None);
				}, "GitHub admins: Approve organization access", "Opens a new browser window. Click the 'Grant access' button.\nIf you see 'Page not found', click the 'Non-admins' button to request access from your administrator.") {
					Default = true,
				});
				dialog.Buttons.Add(new TaskDialogActionButton(() => {
					var url = "https://github.com/settings/connections/applications/YOUR_GITHUB_CLIENT_ID";
					Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ErrDlgLink, url);
					Common.OpenUrl(url);
					return Task.FromResult(DialogResult.None);
				}, "Non-admins: Generate organization access request", "Opens a new browser window. Click the 'Request' button underneath Organization Access.\nIf you see 'Access request pending' or a red X, contact your GitHub organization administrator."));
				dialog.Buttons.Add(new TaskDialogButton(ButtonType.Retry));
				dialog.ButtonClicked += async (sender, e) => {
					try {
						if (e.Item is TaskDialogActionButton button) {
							// The operations return completed tasks, so this await finishes at
							// once and e.Cancel is set before the event handler returns; an
							// operation that truly awaited would set it too late.
							var res = await button.Operation();
							if (res == DialogResult.None) {
								e.Cancel = true;
							}
						}
					}
					catch (Exception ex) {
						ExceptionHandler.Log(ex, "GitHubTroubleshooter.PromptForOrgAccess.ButtonClicked", alertUser: true);
					}
				};
				dialog.HyperlinkClicked += (sender, e) => {
					try {
						// Only https links are opened, with tracking parameters added; other hrefs
						// are ignored unless they are the contact-support action.
						if (e.Href.StartsWith("https://")) {
							Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ErrDlgLink, e.Href);
							Common.OpenUrl(e.Href.AppendGaTracking(nameof(PromptForOrgAccess), "Click"));
						}
						else if (e.Href == "action:contactsupport") {
							Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ErrDlgContactSupport);
							ContactSupportTroubleshooter.OpenWebContactForm("Organization access not granted");
						}
					}
					catch (Exception ex) {
						ExceptionHandler.Log(ex, "GitHubTroubleshooter.PromptForOrgAccess.HyperlinkClicked", alertUser: true);
					}
				};
				dialog.HelpRequested += (sender, e) => {
					Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ErrDlgHelpRequested);
				};
				TaskDialogButton result;
				try {
					// If the dialog itself fails, the user still gets the message-box instructions
					// and can retry.
					result = dialog.ShowDialog();
				}
				catch (Exception e) {
					ExceptionHandler.Log(e, "GitHubTroubleshooter.PromptForOrgAccess.ShowDialog", alertUser: true);
					return MessageOrganizationApproval(repoParts);
				}
				// Closing the dialog by Cancel or by the window's close box gives false; only
				// Retry gives true.
				return result.ButtonType == ButtonType.Retry;
			}
		}

		static bool IsRepo(Uri uri, Repository repo) {
			return repo.CloneUrl.EndsWith(uri.AbsolutePath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
				|| repo.HtmlUrl.EndsWith(uri.AbsolutePath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
		}

		static (string owner, string repo) ParseRepoParts(Uri uri) {
			if (uri.Segments.Length < 3) {
				return (null, null);
			}
			var owner = uri.Segments[1].Trim('/');
			// Removes only a trailing ".git" from the segment.
			var repo = uri.Segments[2].Trim('/');
			if (repo.EndsWith(".git", StringComparison.Ordinal)) {
				repo = repo.Substring(0, repo.Length - 4);
			}
			return (owner, repo);
		}

		internal static bool MessageOrganizationApproval((string owner, string repo) repoParts) {
			#pragma warning disable Telemetry002
			// Returns true only when the user picks Retry, matching the meaning of the task
			// dialog's result.
			return MessageBox.Show("Please grant WelraVex access to organization '" + repoParts.owner + "':\r\n\r\nStep 1: Request organization access by opening your GitHub account settings in a browser and navigating to Applications -> Authorized OAuth Apps -> WelraVex and clicking the Request button underneath Organization Access\r\n\r\nStep 2: Grant WelraVex access by opening your organization's GitHub account settings in a browser and navigating to Third-party Access, then clicking Review next to WelraVex, then Grant Access.", "Organization access required", MessageBoxButtons.RetryCancel, MessageBoxIcon.Information) == DialogResult.Retry;
			#pragma warning restore Telemetry002
		}
	}
}
