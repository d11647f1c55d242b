using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Windows.Forms;
using Newtonsoft.Json;
using static WelraVex.Extensions.Extensions;
using static WelraVex.Troubleshooting.TroubleshootingExtensions;

namespace WelraVex.Troubleshooting {
	/// <summary>
	/// Starts the knowledge-base search as soon as the troubleshooter is built, so the lookup can
	/// run before Execute is called; Execute only hands back the task already in flight.
	/// </summary>
	internal class KbSearchTroubleshooter : IModule<State, TroubleshootingResolution> {
		#pragma warning disable CA2213 // Disposable fields should be disposed
		readonly CancellationTokenSource _cancelSearch = new CancellationTokenSource();
		#pragma warning restore CA2213 // Disposable fields should be disposed
		readonly Task<TroubleshootingResolution> _searchProcess;

		public KbSearchTroubleshooter(State input) {
			// Uses the troubleshooter's own token, so the search can be stopped by the caller's
			// token via Execute or by the finalizer.
			_searchProcess = GetSuggestion(input, _cancelSearch.Token);
		}

		public Task<TroubleshootingResolution> Execute(State input, CancellationToken cancellationToken) {
			// Links the caller's cancellation to the private source; every Execute call adds
			// another registration to the same search.
			cancellationToken.Register(() => _cancelSearch.Cancel());
			return _searchProcess;
		}

		~KbSearchTroubleshooter() {
			// Kill search process if it's still running
			_cancelSearch.Cancel();
		}

		async Task<TroubleshootingResolution> GetSuggestion(State input, CancellationToken cancellationToken) {
			try {
				// Some collections starts with multiple exceptions, where the message from the last is unhelpful and the message
				// from earlier exceptions is more exact.  Mixed support for both this collection and single exceptions.
				var searched = input.BaseException;
				Response[] results = null;
				// Walks the exceptions from last to first and stops at the first one whose search
				// gives a non-empty array; a null result also ends the loop, so a failed request
				// is not retried with earlier exceptions.
				foreach (var ex in input.Exceptions.Reverse()) {
					// Only allow searches to run for 5 seconds.
					results = await Task.Run(() => SearchVariants(ex.Message, cancellationToken), new CancellationTokenSource(5000).Token);
					// True for null as well as for a non-empty array, so both end the loop; only
					// an empty array moves on to the next exception.
					if (results?.Length != 0) {
						searched = ex;
						break;
					}
				}
				// Null means the request failed or every variant was skipped by cancellation, so
				// the user is offered a manual documentation search instead.
				if (results == null) {
					return SearchSuggestion(input.ErrorMessage);
				}
				if (results.Length == 0) {
					Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.TsKbResultEmpty, searched.Message);
					// KB misses are logged for the documentation, not shown: the error dialog is open already.
					ExceptionHandler.Log(new InvalidDataException($"No KB results for {searched}", input.TopLevelException), "KbSearchTroubleshooter.Execute.NoResults", alertUser: false);
					return Resolution.Unresolved.Report("No results found in WelraVex online documentation");
				}
				// More than one article is still shown, using the first with content, but it is
				// logged so the ambiguous message can be looked into.
				if (results.Length > 1) {
					Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.TsKbResultMultiple, searched.Message);
					ExceptionHandler.Log(new InvalidDataException($"Multiple KB results for {searched}", input.TopLevelException), "KbSearchTroubleshooter.Execute.NoResults", alertUser: false);
				}
				// Takes the first response that has content; if every entry lacks content, kb
				// stays null.
				var kb = results.Select(x => x.content).FirstOrDefault(x => x != null);
				if (kb == null) {
					Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.TsKbResultEmpty, "KB content deserialized to null");
					ExceptionHandler.Log(new InvalidDataException("KB content deserialized to null", input.TopLevelException), "KbSearchTroubleshooter.Execute", alertUser: false);
					return Resolution.Unresolved.Report();
				}
				// The service marks articles with the sentinel texts "disabled" and "webonly" in
				// place of real content, so these are checked before rendering.
				if (kb.IsKbDisabled()) {
					Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.TsKbResultDisabled);
					return Resolution.Unresolved.Report();
				}
				if (kb.IsKbWebOnly()) {
					Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.TsKbResultWebOnly);
					return SearchSuggestion(input.ErrorMessage);
				}
				return Resolution.Success.Report(kb.ToDialogText());
			}
			catch (Exception ex) {
				ExceptionHandler.Log(ex, "KbSearchTroubleshooter.Execute");
				// Any failure, including the 5-second task cancellation, falls back to offering a
				// documentation search rather than reporting the error as unresolved.
				return SearchSuggestion(input.ErrorMessage);
			}
		}

		TroubleshootingResolution SearchSuggestion(string errorMessage) {
			return Resolution.Suggestion.Report(new TroubleshootingResolution.Option("Search documentation", "Find more information about this in WelraVex's online documentation", () => {
				Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.TsKbClick);
				// Quoted parts are stripped so instance-specific names in the message do not
				// narrow the search.
				Common.OpenUrl(("https://www.welravex.com/help/search/" + Uri.EscapeDataString(StripQuotedText(errorMessage)) + "/").AppendGaTracking("Troubleshooter", "SearchDocs"));
				// None tells the dialog to stay open after the browser is launched.
				return DialogResult.None;
			}));
		}

		public bool IsSupported(State input) {
			return !String.IsNullOrEmpty(input.ErrorMessage);
		}

		string StripQuotedText(string query) {
			// Remove quoted words to provide wildcard support
			query = query.RegexReplace("\".*?\"", string.Empty);
			query = query.RegexReplace("'.*?'", string.Empty);
			return query.Trim();
		}

		Response[] SearchVariants(string query, CancellationToken cancellationToken) {
			var list = new List<string>();
			// Start with a less restrictive search by removing quotes
			list.Add(StripQuotedText(query));
			// Some errors are not user comprehensible.  Starting with the more user friendly wording by searching for the exact message
			if (!query.Any(x => new [] { '\\', '/', ':' }.Contains(x))) {
				list.Add(query);
			}
			// Still no results?  Search by each sentence to remove less applicable text
			list.AddRange(StripQuotedText(query).Split(new [] { '.' }, StringSplitOptions.RemoveEmptyEntries));
			Response[] results = null;
			// Stops at the first variant that returns at least one article; a null from a failed
			// request also lets the next variant be tried.
			for (int i = 0; i < list.Count && (results == null || results.Length == 0); i++) {
				if (cancellationToken.IsCancellationRequested) {
					break;
				}
				results = RetrieveArticle(list[i]);
			}
			return results;
		}

		Response[] RetrieveArticle(string query) {
			try {
				// WebClient doesn't support setting a timeout
				var req = (HttpWebRequest)WebRequest.Create(Common.WebBaseUrl + "/troubleshooter-kb/" + Uri.EscapeDataString(query));
				req.UseDefaultCredentials = true;
				req.Proxy = Settings.GetUpdateProxy();
				Settings.SetProxyCredentials(req);
				// Five seconds per request; across several variants the whole search is still
				// limited by the 5-second token on Task.Run.
				req.Timeout = 5000;
				using var resp = (HttpWebResponse)req.GetResponse();
				if (resp.StatusCode != HttpStatusCode.OK) {
					Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.TsKbFail, resp.StatusCode.ToString());
					return null;
				}
				// The body must be a JSON array of objects with a content.rendered field.
				return JsonConvert.DeserializeObject<Response[]>(new StreamReader(resp.GetResponseStream(), Encoding.UTF8).ReadToEnd());
			}
			catch (WebException e) when (e.Status == WebExceptionStatus.Timeout) {
				Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.TsKbFail, "Timeout");
				return null;
			}
			catch (Exception e) {
				ExceptionHandler.Log(e, "KbSearchTroubleshooter.RetrieveArticle", alertUser: true);
				return null;
			}
		}

		class Response {
			public Content content { get; set; }

			public class Content {
				public string rendered { get; set; }

				internal string ToDialogText() {
					if (rendered == null) {
						return null;
					}
					// not starting with a 'a' or not containing a space before an attribute so it only removes the non-anchor tags
					return Regex.Replace(WebUtility.HtmlDecode(rendered), @"</?[^>]*(?<!</a)(?<!<a[^>]*)>", String.Empty);
				}

				internal bool IsKbDisabled() {
					return rendered == "disabled";
				}

				internal bool IsKbWebOnly() {
					return rendered == "webonly";
				}
			}
		}
	}
}
