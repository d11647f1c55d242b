/*
 * Turns GitHub's 401, 403 and 404 refusals into advice for the user. Handle404 and Handle403 share
 * HandleRefusal, which for GitHub cloud URLs asks GetRepoAccessRestriction why access failed and
 * maps the answer to a suggestion. Other hosts and unmatched answers are reported unresolved. Each
 * suggestion's option logs a telemetry click when chosen, and returns Retry when the operation can
 * be run again.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.VCS;

namespace WelraVex.Troubleshooting {
	partial class GitHubTroubleshooter {
		static Task<TroubleshootingResolution> Handle404(Uri uri, GitAuth auth) => HandleRefusal(uri, true);

		static Task<TroubleshootingResolution> Handle403(Uri uri, GitAuth auth) => HandleRefusal(uri, false);

		/// <summary>
		/// GitHub answers 404 (<paramref name="notFound"/>) both for a missing repository and for one the account may
		/// not see, and 403 for one it may not write to, so its API is asked which it is.
		/// </summary>
		static async Task<TroubleshootingResolution> HandleRefusal(Uri uri, bool notFound) {
			if (!IsGitHubCloud(uri)) {
				return Resolution.Unresolved.Report();
			}
			var (owner, repo) = ParseRepoParts(uri);
			// The when guards tie each answer to one status code. A ProbableMistype or
			// UserNoAccessOr404 on a 403, or a ReadOnlyAccess on a 404, falls to default and is
			// reported unresolved.
			switch (await GetRepoAccessRestriction(uri).ConfigureAwait(false)) {
				case RepoAccessRestriction.OrgDeniedAppAccess:
					return OrgAccessSuggestion(uri, owner);
				case RepoAccessRestriction.ProbableMistype when notFound:
					return Resolution.Suggestion.Report($"Your GitHub account '{owner}' has no repository named '{repo}'. Please check the repository URL for a typo.");
				case RepoAccessRestriction.UserNoAccessOr404 when notFound:
					return Resolution.Suggestion.Report(SignInAgainOption(uri), $"GitHub reports that '{owner}/{repo}' does not exist or that the signed-in account cannot see it. Please check the repository URL, ask its owner for access, or sign in with another account.");
				case RepoAccessRestriction.ReadOnlyAccess when !notFound:
					return Resolution.Suggestion.Report($"The signed-in GitHub account can read '{owner}/{repo}' but not write to it. Please ask the repository's owner for write access.");
				case RepoAccessRestriction.InvalidCredentials:
					return SignInAgainSuggestion(uri);
				default:
					return Resolution.Unresolved.Report();
			}
		}

		/// <summary>
		/// A 401 means the credentials sent were refused; no API call can tell more than that.
		/// </summary>
		static Task<TroubleshootingResolution> Handle401(Uri uri, GitAuth auth) {
			return Task.FromResult(IsGitHubCloud(uri) ? SignInAgainSuggestion(uri) : Resolution.Unresolved.Report());
		}

		static TroubleshootingResolution SignInAgainSuggestion(Uri uri) {
			// The username only feeds the message. With no stored credentials or an empty name,
			// the quoted name is left out of the text.
			var user = CredentialStore.Load(uri.AbsoluteUri)?.Username;
			return Resolution.Suggestion.Report(SignInAgainOption(uri), $"GitHub refused the stored credentials{(string.IsNullOrEmpty(user) ? "" : " of '" + user + "'")}. They may have expired or been revoked.");
		}

		static TroubleshootingResolution.Option SignInAgainOption(Uri uri) {
			return new TroubleshootingResolution.Option("Sign in again", "Forget the stored GitHub credentials and sign in when the operation is retried", () => {
				Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.TsSuggestionClick, "GitHub sign in again");
				// Clearing before returning Retry lets the operation run again without the stored
				// credentials GitHub refused.
				CredentialStore.ClearCredentials(uri.AbsoluteUri);
				return DialogResult.Retry;
			});
		}

		static TroubleshootingResolution OrgAccessSuggestion(Uri uri, string owner) {
			return Resolution.Suggestion.Report(new TroubleshootingResolution.Option("Grant organization access", $"Approve or request WelraVex's access to '{owner}' on GitHub", () => {
				Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.TsSuggestionClick, "GitHub organization access");
				// When PromptForOrgAccess returns false, the option gives None instead of Retry,
				// so the operation is not run again.
				return PromptForOrgAccess(uri) ? DialogResult.Retry : DialogResult.None;
			}), $"The GitHub organization '{owner}' has not approved WelraVex's access to its repositories.");
		}
	}
}
