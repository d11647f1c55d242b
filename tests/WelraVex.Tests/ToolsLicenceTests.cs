/*
 * Drives the settings dialog, the licence dialog and the licence gate through the UI helpers, then
 * checks what they wrote or showed. Each settings test opens GlobalSettingsForm through
 * WithSettingsForm, fills named controls from a callback that runs once the modal form shows, and
 * clicks a button. It then reads back the settings file, the registry key or the Git config.
 * Licence tests seed the billing trial record or a key file, reload LicenseModel, and compare the
 * dialog text or the model's type. The constructor and Dispose run the same cleanup, and tests
 * that change settings save the file first and restore and reload it in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LibGit2Sharp;
using Microsoft.Win32;
using PaddleProduct = PaddleSDK.Product.PaddleProduct;
using WelraVex.Extensions;
using WelraVex.Forms;
using WelraVex.Licensing;
using Xunit;

namespace WelraVex.Tests
{
	/// <summary>
	/// Tools: WelraVex Settings (settings file, Subversion proxy in the registry, global Git config, validation,
	/// Edit, Check Now against the vendor web stand-in), the licence chain (key file, billing trial, free), the licence
	/// dialog with its key import, and the licence gate's trial prompt. They change the add-in's global settings, licence
	/// and update state, so they run alone and put everything back.
	/// </summary>
	[CollectionDefinition(nameof(ToolsLicenceTests), DisableParallelization = true)]
	[Collection(nameof(ToolsLicenceTests))]
	public class ToolsLicenceTests : IDisposable
	{
		private const string PaddleProductId = "YOUR_PADDLE_PRODUCT_ID";
		private const string SvnProxyKey = @"SOFTWARE\Tigris.org\Subversion\Servers\global";
		private static readonly string KeyPath = Path.Combine(Common.SettingsDir, "welravex.vkf");
		private static readonly string SettingsFile = Path.Combine(Common.SettingsDir, "settings.dat");

		/// <summary>
		/// Running the cleanup on construction as well as on disposal clears any trial or key file
		/// left by an earlier test, so each test reads the licence from a known empty state.
		/// </summary>
		public ToolsLicenceTests() => Dispose();

		public void Dispose()
		{
			// Null removes the trial record. Reload comes after both deletions, because reloading
			// earlier would still pick up the old key file.
			PaddleProduct.SetTrialRecordForTests(PaddleProductId, null);
			File.Delete(KeyPath);
			File.Delete(KeyPath + ".err");
			LicenseModel.Reload();
		}

		/// <summary>Opens WelraVex Settings as the Tools command does and runs <paramref name="act"/> on it once it shows.</summary>
		private static void WithSettingsForm(Action<GlobalSettingsForm> act)
		{
			// ShowDialogWithinSsms does not return until the form closes, so the answer is
			// registered before Ui.Run opens it. Every callback passed here must end by clicking
			// OK or Cancel, or the call never returns.
			using (Ui.Answer(act))
				Ui.Run(() => new GlobalSettingsForm().ShowDialogWithinSsms());
		}

		/// <summary>
		/// First throws when no control under root has the name, so a renamed designer control
		/// fails the test here instead of silently skipping an input.
		/// </summary>
		private static T Get<T>(Control root, string name) where T : Control => Ui.Controls<T>(root).First(c => c.Name == name);

		/// <summary>Gives the billing stand-in a trial record that started the given days ago (none for null) and reloads
		/// the licence, as the program does before it reads it.</summary>
		private static void Trial(int? startedDaysAgo, int length = 15)
		{
			// For example, startedDaysAgo 2 with length 15 records a trial that began two days
			// back, which the dialog test reads as day 3 of 15. A negative value puts the start in
			// the future.
			PaddleProduct.SetTrialRecordForTests(PaddleProductId, startedDaysAgo == null ? null : DateTime.Now.AddDays(-startedDaysAgo.Value), length);
			LicenseModel.Reload();
		}

		[Fact]
		public void SettingsSaveToTheSettingsFileRegistryAndGitConfigAndLoadBack()
		{
			// The exact text is kept so finally can restore it. A null Git config marks that the
			// file did not exist and must be deleted rather than rewritten.
			var savedSettings = File.ReadAllText(SettingsFile);
			var gitConfig = Path.Combine(GlobalSettings.GetConfigSearchPaths(ConfigurationLevel.Global).First(), ".gitconfig");
			var savedGitConfig = File.Exists(gitConfig) ? File.ReadAllText(gitConfig) : null;
			try
			{
				WithSettingsForm(f =>
				{
					Get<TextBox>(f, "txtGlobalIgnore").Text = "dbo.Temp*.sql" + Environment.NewLine + "**/Views/";
					Get<ComboBox>(f, "cmbUpdateCheckFrequency").SelectedValue = Settings.UpdateCheckFrequency_Type.Weekly;
					Get<RadioButton>(f, "rdoUpdateProxyManual").Checked = true;
					Get<TextBox>(f, "txtUpdateProxyIP").Text = "10.0.0.5";
					Get<NumericUpDown>(f, "numUpdateProxyPort").Value = 3128;
					Get<RadioButton>(f, "rdoUpdateProxyType5").Checked = true;
					Get<CheckBox>(f, "chkSubversionProxyEnable").Checked = true;
					Get<TextBox>(f, "txtSubversionProxyServerAddress").Text = "svnproxy.example.invalid";
					Get<NumericUpDown>(f, "numSubversionProxyServerPort").Value = 8080;
					Get<TextBox>(f, "txtSubversionProxyUsername").Text = "svnuser";
					Get<TextBox>(f, "txtGitUserInfoName").Text = "Tess Ten";
					Get<TextBox>(f, "txtGitUserInfoEmail").Text = "tess.ten@example.invalid";
					Get<CheckBox>(f, "chkGitProxyEnable").Checked = true;
					Get<TextBox>(f, "txtGitProxyAddress").Text = "gitproxy.example.invalid";
					Get<NumericUpDown>(f, "numGitProxyPort").Value = 8888;
					Get<NumericUpDown>(f, "numMaxSqlConnections").Value = 7;
					Get<CheckBox>(f, "chkUndoQuickNonTable").Checked = true;
					Ui.Click(f, "OK");
				});

				// Reloading from disk, not reading the in-memory settings, proves that OK actually
				// wrote the file.
				Settings.Load();
				var s = Settings.CurrentSettings;
				Assert.Equal(new[] { "dbo.Temp*.sql", "**/Views/" }, s.GlobalIgnore);
				Assert.Equal((Settings.UpdateCheckFrequency_Type.Weekly, Settings.ProxyChoice.Manual, "10.0.0.5", 3128, Settings.ProxyType.SOCKS5, 7, true),
					(s.UpdateCheckFrequency, s.UpdateProxyChoice, s.UpdateProxyIP, s.UpdateProxyPort, s.UpdateProxyType, s.MaxSqlConnections, s.UndoQuick));
				// The password is expected to be null because none was entered. If OK did not
				// create the key, OpenSubKey returns null and the GetValue call fails the test.
				using (var key = Registry.CurrentUser.OpenSubKey(SvnProxyKey))
					Assert.Equal(new[] { "svnproxy.example.invalid", "8080", "svnuser", null },
						new[] { "http-proxy-host", "http-proxy-port", "http-proxy-username", "http-proxy-password" }.Select(v => key.GetValue(v) as string));
				// The Git proxy address and port end up as one URL line in the global config,
				// found through LibGit2Sharp's search path.
				Assert.Contains("proxy = http://gitproxy.example.invalid:8888", File.ReadAllText(gitConfig));

				string[] loaded = null;
				WithSettingsForm(f =>
				{
					// Multi-line text is joined with "|" so the whole round trip compares as one
					// flat string array. The Cancel click then closes this second dialog without
					// saving.
					loaded = new[] { "txtGlobalIgnore", "txtSubversionProxyServerAddress", "txtSubversionProxyUsername", "txtGitUserInfoName", "txtGitUserInfoEmail", "txtGitProxyAddress", "txtUpdateProxyIP" }
						.Select(n => Get<TextBox>(f, n).Text.Replace(Environment.NewLine, "|"))
						.Concat(new[] { Get<NumericUpDown>(f, "numSubversionProxyServerPort").Value.ToString(), Get<NumericUpDown>(f, "numGitProxyPort").Value.ToString(), Get<CheckBox>(f, "chkSubversionProxyEnable").Checked.ToString(), Get<RadioButton>(f, "rdoUpdateProxyType5").Checked.ToString() }).ToArray();
					Ui.Click(f, "Cancel");
				});
				Assert.Equal(new[] { "dbo.Temp*.sql|**/Views/", "svnproxy.example.invalid", "svnuser", "Tess Ten", "tess.ten@example.invalid", "gitproxy.example.invalid", "10.0.0.5", "8080", "8888", "True", "True" }, loaded);
			}
			finally
			{
				// The file is rewritten before Load so memory matches disk. DeleteSubKey with
				// false does not throw when the key is absent.
				File.WriteAllText(SettingsFile, savedSettings);
				Settings.Load();
				Registry.CurrentUser.DeleteSubKey(SvnProxyKey, false);
				if (savedGitConfig == null) File.Delete(gitConfig);
				else File.WriteAllText(gitConfig, savedGitConfig);
			}
		}

		/// <summary>
		/// The first row has an existing executable but arguments without "%2". The second has both
		/// placeholders but an executable that does not exist.
		/// </summary>
		[Theory]
		[InlineData("/bin/true", "\"%1\" -o \"%out\"", "Merge tool arguments must contain \"%1\" and \"%2\"")]
		[InlineData("/nonexistent/merge", "\"%1\" \"%2\"", "Merge tool executable not found")]
		public void AnInvalidMergeToolIsRefusedAndTheDialogStaysOpen(string path, string args, string message)
		{
			var savedSettings = File.ReadAllText(SettingsFile);
			var seen = new List<string>();
			var stillOpen = false;
			try
			{
				// The message box answer records each matching box's text in seen and presses OK.
				// seen.Single later proves exactly one refusal appeared.
				using (Ui.AnswerMessageBox("Merge tool", "OK", seen))
					WithSettingsForm(f =>
					{
						Get<TextBox>(f, "txtMerge").Text = path;
						Get<ComboBox>(f, "cmbMergeArgs").Text = args;
						Ui.Click(f, "OK");
						// BeginInvoke queues the check behind the OK click, so it runs after the
						// refusal has been handled. If the form is still open, Cancel is clicked
						// so the modal call can return.
						f.BeginInvoke(new Action(() =>
						{
							stillOpen = f.Visible && !f.IsDisposed;
							if (stillOpen) Ui.Click(f, "Cancel");
						}));
					});
				// stillOpen would be false if OK had closed the form, which would mean the invalid
				// tool was accepted.
				Assert.Contains(message, seen.Single());
				Assert.True(stillOpen);
			}
			finally
			{
				File.WriteAllText(SettingsFile, savedSettings);
				Settings.Load();
			}
		}

		[Fact]
		public void EditOpensTheSubversionServersFileInNotepad()
		{
			// The servers file is created with a minimal section only when missing, and made
			// records that, so finally deletes only what this test created.
			var servers = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Subversion", "servers");
			var folder = TestEnvironment.NewFolder("notepad");
			var editor = Path.Combine(folder, "editor");
			// The script writes its first argument into a file named opened, which shows which
			// path the Edit button handed to the editor.
			File.WriteAllText(editor, $"#!/bin/sh\necho \"$1\" > '{folder}/opened'\n");
			Fixtures.Run("chmod", $"+x \"{editor}\"");
			var visual = Environment.GetEnvironmentVariable("VISUAL");
			var made = !File.Exists(servers);
			try
			{
				// Environment variables are process-wide, so the old VISUAL value is restored in
				// finally before later tests run.
				Environment.SetEnvironmentVariable("VISUAL", editor);
				Directory.CreateDirectory(Path.GetDirectoryName(servers));
				if (made) File.WriteAllText(servers, "[global]\n");
				WithSettingsForm(f =>
				{
					// Edit is clicked before Cancel, so the dialog closes whether or not the
					// editor has finished.
					Get<TabControl>(f, "tabSettings").SelectedIndex = 3;
					Ui.Click(f, "Edit");
					Ui.Click(f, "Cancel");
				});
				var opened = Path.Combine(folder, "opened");
				// The editor runs as a separate process, so the test polls up to 100 times at 100
				// ms, about ten seconds, for its output file.
				for (var i = 0; i < 100 && !File.Exists(opened); i++)
					Thread.Sleep(100);
				Assert.Equal(servers, File.ReadAllText(opened).Trim());
			}
			finally
			{
				Environment.SetEnvironmentVariable("VISUAL", visual);
				if (made) File.Delete(servers);
			}
		}

		[Theory]
		[InlineData("1.1.0\nFaster commits.", "WelraVex 1.1.0 is available (this is 1.0.0.0).")]
		[InlineData("1.0", "WelraVex is up to date")]
		[InlineData("0.9.5\nAn older release.", "WelraVex is up to date")]
		[InlineData(null, "There has been a problem communicating with the update server.")]
		public void CheckNowTellsWhatTheUpdateServerAnswers(string latestVersion, string expected)
		{
			// The update check reads its version from this file under VendorWebStandIn.Data.
			// Deleting the file makes the check fail.
			var file = Path.Combine(VendorWebStandIn.Data, "latest-version.txt");
			var seen = new List<string>();
			GlobalSettingsForm settings = null;
			try
			{
				if (latestVersion == null) File.Delete(file);
				else File.WriteAllText(file, latestVersion);
				// The message box handler records the text, dismisses the box and queues a close
				// of the settings form. settings is assigned in the form callback before Check Now
				// is clicked, so it is already set when the box appears.
				using (Ui.Answer<Form>(m => { seen.Add(Ui.AllText(m)); Ui.Click(m, "OK"); settings.BeginInvoke(new Action(settings.Close)); }, m => m.GetType().Name == "MessageBoxForm"))
					WithSettingsForm(f =>
					{
						settings = f;
						Get<TabControl>(f, "tabSettings").SelectedIndex = 5;
						Ui.Click(f, "Check Now");
					});
				Assert.Contains(expected, seen.Single());
				// Only the "available" row carries notes. The expected text is the notes line, a
				// blank line, then the download link.
				if (expected.Contains("available"))
					Assert.Contains("Faster commits." + Environment.NewLine + Environment.NewLine + "Download: " + Common.UpdateDownloadUrl, seen.Single());
			}
			finally
			{
				// Back to "up to date", so no other dialog shows an update notice.
				File.WriteAllText(file, "1.0.0");
				// The check runs against the restored file and is awaited, so the add-in's record
				// of the latest version is reset before settings reload.
				Utils.UpdateCheck.CheckForNewUpdate(false).Wait();
				Settings.Load();
			}
		}

		/// <summary>A key file in the vendor's format (base64 of the JSON wrapper); only refusals can be made here.</summary>
		private static string KeyText(string kind)
		{
			string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
			var licence = "{\"Name\":\"Tess Ten\",\"Quantity\":\"1\",\"Product\":\"WelraVex Professional\",\"Reference\":\"T-10\",\"License\":1," +
				"\"LicenseDate\":\"2026-01-01T00:00:00+00:00\",\"EndDate\":\"2027-12-31T00:00:00+00:00\",\"SupportEndDate\":\"2027-12-31T00:00:00+00:00\"}";
			// The fixed seed 10 produces the same signature bytes on every run, so any failure
			// repeats.
			var signature = new byte[512];
			new Random(10).NextBytes(signature);
			// Each kind is refused in a different way. "tampered" has a well-formed wrapper with a
			// signature that cannot match, "newer" asks for a minimum version above this build,
			// "unknown" has an empty licence, and anything else is not base64.
			return kind switch
			{
				"tampered" => B64($"{{\"License\":\"{B64(licence)}\",\"Signature\":\"{B64(Convert.ToBase64String(signature))}\",\"MinVersion\":\"1.0\",\"Version\":\"1.1\"}}"),
				"newer" => B64("{\"MinVersion\":\"9.0\",\"Version\":\"2.0\"}"),
				"unknown" => B64("{\"License\":\"\"}"),
				_ => "not a licence key",
			};
		}

		/// <summary>
		/// setAside says whether the key file should be renamed with the .err suffix. Tampered and
		/// newer keys stay in place, while unreadable ones are moved aside. Every row still yields
		/// the error name and a free licence.
		/// </summary>
		[Theory]
		[InlineData("tampered", false)]
		[InlineData("not base64", true)]
		[InlineData("unknown", true)]
		[InlineData("newer", false)]
		public void KeyFilesThatDoNotVerifyGiveNoLicence(string kind, bool setAside)
		{
			File.WriteAllText(KeyPath, KeyText(kind));
			var data = KeyfileFunctions.GetKeyfileData(false);
			Assert.Equal(("Error reading keyfile", (string)null), (data.Name, data.Reference));
			Assert.Equal((setAside, !setAside), (File.Exists(KeyPath + ".err"), File.Exists(KeyPath)));
			Assert.Equal(LicenseType.Free, LicenseModel.Reload().Type);
		}

		[Fact]
		public void ImportingATamperedKeyInTheLicenseDialogIsRefused()
		{
			// The source sits outside the settings folder. After the refused import, the settings
			// folder holds only the .err copy, as checked below.
			var source = Path.Combine(TestEnvironment.NewFolder("key"), "welravex.vkf");
			File.WriteAllText(source, KeyText("tampered"));
			var seen = new List<string>();
			string shown = null;
			// Three answers are stacked. The licence form clicks Import. The open-file dialog,
			// matched by its title, gets the path typed into its editable combo and Open pressed.
			// The refusal box is then recorded.
			using (Ui.Answer<Form>(d =>
			{
				Ui.Controls<ComboBox>(d).First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = source;
				Ui.Click(d, "Open");
			}, d => d.Text == "Locate WelraVex License Key"))
			using (Ui.AnswerMessageBox("license", "OK", seen))
			using (Ui.Answer<LicenseForm>(f =>
			{
				Ui.Click(f, "Import License Key...");
				// The text is read after the import attempt, so it proves the dialog still shows
				// the free licence.
				shown = Get<TextBox>(f, "txtLicense").Text;
				Ui.Click(f, "OK");
			}))
				Ui.Run(() => new LicenseForm().ShowDialogWithinSsms());
			Assert.Contains("Error loading license.", seen.Single());
			Assert.Equal((false, true), (File.Exists(KeyPath), File.Exists(KeyPath + ".err")));
			Assert.Equal(("WelraVex Free", LicenseType.Free), (shown, LicenseModel.Instance.Type));
		}

		/// <summary>
		/// The rows are no trial, a trial started two days ago (day 3 of 15), and one started
		/// twenty days ago, past its fifteen days.
		/// </summary>
		[Theory]
		[InlineData(null, "WelraVex Free", "", "SQL Server Edition Supported: Express", "Visit https://www.welravex.com/trial/ to begin your free trial")]
		[InlineData(2, "WelraVex Trial", "Trial license expires on ", "SQL Server Editions Supported: All", "You are on day 3 of your 15-day trial.")]
		[InlineData(20, "WelraVex Free", "Trial license expired on ", "SQL Server Edition Supported: Express", "Thank you for trying WelraVex!")]
		public void LicenseDialogShowsTheCurrentLicence(int? trialStartedDaysAgo, string licence, string expiration, string editions, string message)
		{
			Trial(trialStartedDaysAgo);
			string[] shown = null;
			var text = "";
			using (Ui.Answer<LicenseForm>(f =>
			{
				shown = new[] { "txtLicense", "txtExpiration", "txtEditions" }.Select(n => Get<TextBox>(f, n).Text).ToArray();
				text = Ui.AllText(f);
				Ui.Click(f, "OK");
			}))
				Ui.Run(() => new LicenseForm().ShowDialogWithinSsms());
			// The expected end is today plus 15 minus the days elapsed, less one second, so the
			// trial ends on the last moment of its final day. For 2 days ago that is 13 days ahead
			// at 23:59:59. For 20 it is 5 days back, and for null no date follows the empty
			// prefix.
			var end = trialStartedDaysAgo == null ? "" : DateTime.Now.Date.AddDays(15 - trialStartedDaysAgo.Value).AddSeconds(-1).ToShortDateString();
			Assert.Equal(new[] { licence, expiration + end, editions }, shown);
			Assert.Contains(message, text);
		}

		[Theory]
		[InlineData(null, "Start Free Trial", "Purchase")]
		[InlineData(20, "Purchase", "Start Free Trial")]
		public void LicenceGateOffersATrialOrAPurchaseAndStaysShut(int? trialStartedDaysAgo, string offered, string notOffered)
		{
			// The trial prompt is answered with OK so that IsProperlyLicensed can return, and the
			// gate must still report false.
			Trial(trialStartedDaysAgo);
			var buttons = new List<string>();
			var passed = true;
			using (Ui.Answer<TrialPromptForm>(f =>
			{
				// Only visible buttons are counted, which shows whether the trial or the purchase
				// option was offered.
				buttons.AddRange(Ui.Controls<Button>(f).Where(b => b.Visible).Select(b => b.Text.Replace("&", "")));
				Ui.Click(f, "OK");
			}))
				Ui.Run(() => passed = LicenseModel.IsProperlyLicensed(Fixtures.Db("InventoryDb")));
			Assert.False(passed);
			Assert.Contains(offered, buttons);
			Assert.DoesNotContain(notOffered, buttons);
		}

		/// <summary>
		/// The rows are no trial, a trial starting three days in the future, and a 31-day trial
		/// started two days ago. All leave the licence free even with auto-start allowed.
		/// </summary>
		[Theory]
		[InlineData(null, 15)]
		[InlineData(-3, 15)]
		[InlineData(2, 31)]
		public void WithoutAKeyOrAUsableTrialTheLicenceIsFreeAndNoTrialStarts(int? trialStartedDaysAgo, int length)
		{
			Trial(trialStartedDaysAgo, length);
			var licence = LicenseModel.Reload(allowAutoTrialStart: true);
			Assert.Equal((LicenseType.Free, (Trial)null, false), (licence.Type, licence.TrialInfo, licence.IsFullVersionLicensed));
		}

		[Theory]
		[InlineData(-2, true, 3)]
		[InlineData(-14, true, 15)]
		[InlineData(-15, false, 16)]
		[InlineData(2, false, 0)]
		public void TrialRunsFromItsStartDayThroughItsLastDay(int startDay, bool active, int dayOfTrial)
		{
			// A start 14 days back is day 15 of 15 and still active. A start 15 days back is day
			// 16 and over. A start 2 days ahead gives day 0, not yet active.
			var trial = new Trial(TrialType.LimitedTrial, DateTime.Now.Date.AddDays(startDay), 15);
			var licence = new LicenseModel(trial);
			Assert.Equal((active, dayOfTrial), (trial.IsActive, trial.DayOfTrial));
			Assert.Equal((active ? LicenseType.Trial : LicenseType.Free, active), (licence.Type, licence.IsFullVersionLicensed));
		}

		[Theory]
		[InlineData(LicenseType.Professional, 0, true)]
		[InlineData(LicenseType.Team, -1, false)]
		[InlineData(LicenseType.Enterprise, 365, true)]
		[InlineData(LicenseType.Free, 365, false)]
		public void PaidLicencesCountOnlyForBuildsWithinTheirUpgradeWindow(LicenseType type, int cutoffDaysAfterBuild, bool licensed)
		{
			// The licence is issued a year before the build, with an upgrade cutoff offset from
			// the build date. A cutoff on the build day counts, one day before does not, and Free
			// never counts whatever its dates.
			var licence = new LicenseModel(type, "1", Build.BuildDate.Date.AddYears(-1), Build.BuildDate.Date.AddDays(cutoffDaysAfterBuild), DateTime.MaxValue, false, "T-10");
			Assert.Equal(licensed, licence.IsFullVersionLicensed);
		}
	}
}
