/*
 * Builds and holds the current licence state, and decides whether the full feature set may be
 * used. Reload tries the sources in order: a key file, an existing stored licence, an optional
 * automatic trial start, and finally a Free licence. It registers the result with telemetry and
 * stores it in the static Instance that every other check reads. IsProperlyLicensed is the gate
 * for callers. It reloads, checks trial clock drift against the database server, and shows a trial
 * or purchase prompt before reloading and deciding again. ShowImportLicenseKeyDialog copies a
 * chosen key file into the settings folder, then reloads to see whether it took effect.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Forms;
using RSA;
using WelraVex.Telemetry;
using static WelraVex.Common;

namespace WelraVex.Licensing
{
    internal record LicenseModel
    {
        /// <summary>
        /// Positional constructor; the eight parameters match the order used by Deconstruct, which
        /// leaves out TrialInfo.
        /// </summary>
        public LicenseModel(
            LicenseType Type,
            string Quantity,
            DateTime IssueDate,
            DateTime UpgradeCutoffDate,
            DateTime SupportCutoffDate,
            bool IsMonthlySubscription,
            string Key = null,
            LicenseHolder Holder = null)
        {
            this.Type = Type;
            this.Quantity = Quantity;
            this.IssueDate = IssueDate;
            this.UpgradeCutoffDate = UpgradeCutoffDate;
            this.SupportCutoffDate = SupportCutoffDate;
            this.IsMonthlySubscription = IsMonthlySubscription;
            this.Key = Key;
            this.Holder = Holder;
        }

        /// <summary>
        /// Maps a trial onto a licence. An active trial becomes type Trial and an inactive one
        /// becomes Free, each with quantity "1" and upgrade and support cutoffs of
        /// DateTime.MaxValue, so those dates never limit a trial. TrialInfo is kept so the
        /// trial-state properties can read it later.
        /// </summary>
        public LicenseModel(Trial trialInfo) : this(
            trialInfo.IsActive ? LicenseType.Trial : LicenseType.Free,
            "1",
            trialInfo.StartDate,
            DateTime.MaxValue,
            DateTime.MaxValue,
            false,
            trialInfo.Key,
            new LicenseHolder(trialInfo.IsActive ? "Trial user" : "Free user", null, null))
        {
            TrialInfo = trialInfo;
        }

        /// <summary>
        /// Runs Reload once when the type is first used. Reload also assigns Instance itself, and
        /// the initializer then assigns the value Reload returns.
        /// </summary>
        public static LicenseModel Instance { get; private set; } = Reload();

        public LicenseType Type { get; init; }
        public string Quantity { get; init; }
        public DateTime IssueDate { get; init; }
        public DateTime UpgradeCutoffDate { get; init; }
        public DateTime SupportCutoffDate { get; init; }
        public bool IsMonthlySubscription { get; init; }
        public string Key { get; init; }
        public LicenseHolder Holder { get; init; }
        public Trial TrialInfo { get; init; }
        /// <summary>
        /// Paid types unlock the full version only while this build's date falls inside their
        /// upgrade window. Trials unlock it only while active, and Free or unknown types never do.
        /// </summary>
        public bool IsFullVersionLicensed => Type switch
        {
            LicenseType.Free => false,
            LicenseType.Trial => IsActiveTrial,
            LicenseType.Professional => ReleaseIsWithinUpgradeWindow,
            LicenseType.Team => ReleaseIsWithinUpgradeWindow,
            LicenseType.Business => ReleaseIsWithinUpgradeWindow,
            LicenseType.Enterprise => ReleaseIsWithinUpgradeWindow,
            _ => false,
        };
        public bool IsPaidLicense => Type == LicenseType.Business || Type == LicenseType.Professional || Type == LicenseType.Team || Type == LicenseType.Enterprise;
        /// <summary>
        /// With no TrialInfo, both IsActiveTrial and IsExpiredTrial are false, so a licence that is
        /// not a trial is neither active nor expired.
        /// </summary>
        public bool IsActiveTrial => TrialInfo?.IsActive ?? false;
        public bool IsExpiredTrial => TrialInfo?.IsActive == false;
        /// <summary>
        /// True only when someone has committed at least once. If a trial record exists, that last
        /// commit must also fall after the trial's end date, so use during the trial does not
        /// count.
        /// </summary>
        public bool IsActivelyUsingFree => (Type == LicenseType.Free || (Type == LicenseType.Trial && TrialInfo?.IsActive == false)) && Settings.CurrentSettings.LastCommit != null && (TrialInfo is null || Settings.CurrentSettings.LastCommit > TrialInfo.EndDate);
        /// <summary>
        /// Compares the full DateTime values against the current Instance.
        /// ReleaseIsWithinUpgradeWindow below compares dates only.
        /// </summary>
        public static bool UpgradeAllowed(DateTime upgradeReleaseDate) => upgradeReleaseDate <= Instance.UpgradeCutoffDate;
        /// <summary>
        /// Drops the time parts, so a build made any time on the cutoff day still counts as inside
        /// the window.
        /// </summary>
        private bool ReleaseIsWithinUpgradeWindow => Build.BuildDate.Date <= UpgradeCutoffDate.Date;
        // This will return the 'Free' license if a user's trial has expired.
        public string LicenseDescription => IsExpiredTrial ?
            "Free" :
            Type.ToString();

        /// <summary>
        /// Paid types report their own name. Anything else is described from its trial state. An
        /// active Keyfile trial gives "KeyfileTrial". An expired Auto trial gives "Free" if the
        /// last commit is after the trial end, otherwise "AutoTrialExpired". A null LastCommit
        /// makes the lifted comparison false. With no trial, the result is "Free" once a commit
        /// exists, else "Unlicensed".
        /// </summary>
        public string TelemetryDescription => Type switch
        {
            LicenseType.Professional => Type.ToString(),
            LicenseType.Team => Type.ToString(),
            LicenseType.Business => Type.ToString(),
            LicenseType.Enterprise => Type.ToString(),
            _ => IsActiveTrial ? $"{TrialInfo?.Type ?? TrialType.None}Trial" :
                IsExpiredTrial ? (Settings.CurrentSettings.LastCommit > TrialInfo?.EndDate ? "Free" : $"{TrialInfo?.Type ?? TrialType.None}TrialExpired") :
                Settings.CurrentSettings.LastCommit != null ? "Free" :
                "Unlicensed"
        };
        /// <summary>
        /// Appends the licence description as a fourth dot-separated part after major.minor.build.
        /// </summary>
        public string TelemetryVersion => $"{Common.ProductVersionComponents.Major}.{Common.ProductVersionComponents.Minor}.{Common.ProductVersionComponents.Build}.{TelemetryDescription}";

        /// <summary>
        /// A key-file paid licence carries its reference in Key. A key-file trial is recognised
        /// through its trial type, because the trial constructor passes the trial's own key.
        /// </summary>
        public bool IsKeyFile => Key != null || TrialInfo?.Type == TrialType.Keyfile;

        public void Deconstruct(out LicenseType Type, out string Quantity, out DateTime IssueDate, out DateTime UpgradeCutoffDate, out DateTime SupportCutoffDate, out bool IsMonthlySubscription, out string Key, out LicenseHolder Holder)
        {
            Type = this.Type;
            Quantity = this.Quantity;
            IssueDate = this.IssueDate;
            UpgradeCutoffDate = this.UpgradeCutoffDate;
            SupportCutoffDate = this.SupportCutoffDate;
            IsMonthlySubscription = this.IsMonthlySubscription;
            Key = this.Key;
            Holder = this.Holder;
        }

        /// <summary>
        /// With allowIfExpressEdition set, an Express server edition passes at once, before any
        /// reload or prompt. The local helper throws if the context or its ServerEdition is null.
        /// </summary>
        public static bool IsProperlyLicensed(DatabaseContext dbCtx, IWin32Window parentWindow = null, bool allowIfExpressEdition = true)
        {
            bool IsExpressEdition(DatabaseContext e) => e.ThrowIfNull(nameof(dbCtx)).ServerEdition.ThrowIfNull(nameof(DatabaseContext.ServerEdition)).IndexOf("express", StringComparison.OrdinalIgnoreCase) > -1;
            if (allowIfExpressEdition && IsExpressEdition(dbCtx)) return true;
            // Passing true lets Reload start an automatic trial when no key file or stored licence
            // is found.
            Reload(true);

            if (Instance.IsActiveTrial && Instance.TrialInfo?.Type == TrialType.Auto)
            {
                // Measures drift between the database server's UTC clock and the local one, in
                // days. For example, a shift of 3 is only logged, while a shift of -10 has an
                // absolute value above 7, so it forces the start-trial prompt.
                var shift = (dbCtx.GetServerTimeUtc() - DateTimeOffset.UtcNow).TotalDays;
                if (Math.Abs(shift) > 1)
                {
                    WelraVex.Telemetry.Telemetry.Log(WelraVex.Telemetry.Telemetry.Type.LicenseValidateFailAutoTrial, $"Shift: {shift}");
                }
                if (Math.Abs(shift) > 7)
                {
                    new TrialPromptForm(TrialPromptForm.PromptMode.StartTrial).ShowDialogWithinSsms(null);
                    Reload();
                    // After the forced prompt, an automatic trial that is still in place is
                    // refused outright, even if it would otherwise count as active.
                    if (Instance.TrialInfo?.Type == TrialType.Auto) return false;
                }
            }

            if (Instance.IsFullVersionLicensed) return true;

            // The prompt opens in start-trial mode unless the current licence is an expired trial,
            // in which case it asks for a purchase instead.
            var mode = TrialPromptForm.PromptMode.StartTrial;

            if (Instance.IsExpiredTrial)
            {
                mode = TrialPromptForm.PromptMode.TrialExpiredPurchasePro;
            }

            new TrialPromptForm(mode).ShowDialogWithinSsms(parentWindow);
            // The prompt may have changed the stored licence, so the answer is taken from a fresh
            // reload rather than the state before the dialog.
            Reload();

            return Instance.IsFullVersionLicensed;
        }

        /// <summary>
        /// The Free() fallback argument is built on every call because it is evaluated eagerly.
        /// Instance is set only inside the lambda, so if the body throws, this method does not
        /// replace the previous Instance.
        /// </summary>
        public static LicenseModel Reload(bool allowAutoTrialStart = false) =>
            FluentException.CatchAll(() =>
            {
                // The first non-null source wins. An automatic trial starts only when
                // allowAutoTrialStart is set, and Free() guarantees a non-null result.
                var LicenseData = FromKeyFile() ??
                    PaddleLicense.LoadExisting() ??
                    (allowAutoTrialStart ? PaddleLicense.StartNew() : null) ??
                    Free();

                var license = WelraVex.Telemetry.Telemetry.RegisterLicenseInfo(LicenseData);

                Instance = license;
                return license;
            }, Free(), false, true, true);

        private static LicenseModel FromKeyFile()
        {
            var fileData = KeyfileFunctions.GetKeyfileData(false);
            // A key file without a Reference counts as absent, so Reload moves on to the next
            // source.
            if (fileData?.Reference == null) return null;

            return fileData.License switch
            {
                KeyFile.LicenseType.Trial => new LicenseModel(new Trial(TrialType.Keyfile, fileData.LicenseDate.LocalDateTime.Date, (fileData.EndDate?.LocalDateTime.Date - fileData.LicenseDate.LocalDateTime.Date)?.Days.WithMaximumOf(90) ?? 30, fileData.Reference)),
                KeyFile.LicenseType.Professional => new LicenseModel(LicenseType.Professional, fileData.Quantity, fileData.LicenseDate.LocalDateTime.Date, fileData.EndDate?.LocalDateTime.Date ?? DateTime.MaxValue, fileData.SupportEndDate?.LocalDateTime.Date ?? fileData.EndDate?.LocalDateTime.Date ?? DateTime.MaxValue, fileData.IsMonthly(), fileData.Reference, new LicenseHolder(fileData.Name, fileData.Email, fileData.Company)),
                KeyFile.LicenseType.Team => new LicenseModel(LicenseType.Team, fileData.Quantity, fileData.LicenseDate.LocalDateTime.Date, fileData.EndDate?.LocalDateTime.Date ?? DateTime.MaxValue, fileData.SupportEndDate?.LocalDateTime.Date ?? fileData.EndDate?.LocalDateTime.Date ?? DateTime.MaxValue, fileData.IsMonthly(), fileData.Reference, new LicenseHolder(fileData.Name, fileData.Email, fileData.Company)),
                KeyFile.LicenseType.Business => new LicenseModel(LicenseType.Business, fileData.Quantity, fileData.LicenseDate.LocalDateTime.Date, fileData.EndDate?.LocalDateTime.Date ?? DateTime.MaxValue, fileData.SupportEndDate?.LocalDateTime.Date ?? fileData.EndDate?.LocalDateTime.Date ?? DateTime.MaxValue, fileData.IsMonthly(), fileData.Reference, new LicenseHolder(fileData.Name, fileData.Email, fileData.Company)),
                KeyFile.LicenseType.Enterprise => new LicenseModel(LicenseType.Enterprise, fileData.Quantity, fileData.LicenseDate.LocalDateTime.Date, fileData.EndDate?.LocalDateTime.Date ?? DateTime.MaxValue, fileData.SupportEndDate?.LocalDateTime.Date ?? fileData.EndDate?.LocalDateTime.Date ?? DateTime.MaxValue, fileData.IsMonthly(), fileData.Reference, new LicenseHolder(fileData.Name, fileData.Email, fileData.Company)),
                _ => throw new InvalidOperationException("Error loading license: Type not recognized"),
            };
        }

        /// <summary>
        /// The issue date of DateTime.MinValue marks that no purchase exists. The MaxValue cutoffs
        /// never restrict anything, since Free is never full-version anyway.
        /// </summary>
        private static LicenseModel Free() => new LicenseModel(
            LicenseType.Free,
            "1",
            DateTime.MinValue,
            DateTime.MaxValue,
            DateTime.MaxValue,
            false,
            null,
            new LicenseHolder("Free user", null, null));

        internal static bool ShowImportLicenseKeyDialog()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog() { Title = "Locate WelraVex License Key", Filter = "License keys|welravex.vkf" };

            if (openFileDialog.ShowDialog() != DialogResult.OK)
            {
                WelraVex.Telemetry.Telemetry.Log(WelraVex.Telemetry.Telemetry.Type.PromptLicenseButtonCancel, (IProperties)null);
                return false;
            }

            WelraVex.Telemetry.Telemetry.Log(WelraVex.Telemetry.Telemetry.Type.PromptLicenseButtonOK, (IProperties)null);

            try
            {
                var stopwatch = Stopwatch.StartNew();

                // The settings folder may not exist yet. The copy overwrites any earlier key file
                // with the fixed name that the key-file loader reads.
                System.IO.Directory.CreateDirectory(Common.SettingsDir);
                System.IO.File.Copy(openFileDialog.FileName, System.IO.Path.Combine(WelraVex.Common.SettingsDir, "welravex.vkf"), true);
                // The copy alone changes nothing; the key file counts as imported only if the
                // reloaded Instance reports it came from a key file.
                LicenseModel.Reload();

                // If a key file exists but another source wins or parsing fails, this check is
                // false and the failure branch below runs.
                if (LicenseModel.Instance.IsKeyFile)
                {
                    var msg = "Successfully imported " + LicenseModel.Instance.LicenseDescription + " license.";

                    if (LicenseModel.Instance.Type == LicenseType.Professional)
                    {
                        msg += "  Thank you for purchasing WelraVex Professional!";
                        WelraVex.Telemetry.Telemetry.Log(WelraVex.Telemetry.Telemetry.Type.LicenseActivateSuccessPro, new LicenseProperties(stopwatch.Elapsed));
                    }
                    else if (LicenseModel.Instance.Type == LicenseType.Team)
                    {
                        msg += "  Thank you for purchasing WelraVex Team!";
                        WelraVex.Telemetry.Telemetry.Log(WelraVex.Telemetry.Telemetry.Type.LicenseActivateSuccessTeam, new LicenseProperties(stopwatch.Elapsed));
                    }
                    else if (LicenseModel.Instance.Type == LicenseType.Business)
                    {
                        msg += "  Thank you for purchasing WelraVex Business!";
                        WelraVex.Telemetry.Telemetry.Log(WelraVex.Telemetry.Telemetry.Type.LicenseActivateSuccessBusiness, new LicenseProperties(stopwatch.Elapsed));
                    }
                    else if (LicenseModel.Instance.Type == LicenseType.Enterprise)
                    {
                        msg += "  Thank you for purchasing WelraVex Enterprise!";
                        WelraVex.Telemetry.Telemetry.Log(WelraVex.Telemetry.Telemetry.Type.LicenseActivateSuccessEnterprise, new LicenseProperties(stopwatch.Elapsed));
                    }
                    else if (LicenseModel.Instance.IsActiveTrial)
                    {
                        msg += "  This trial license is valid until " + LicenseModel.Instance.TrialInfo.EndDate.ToShortDateString();
                        WelraVex.Telemetry.Telemetry.Log(WelraVex.Telemetry.Telemetry.Type.LicenseActivateSuccessTrial, new LicenseProperties(stopwatch.Elapsed));
                    }
                    else if (LicenseModel.Instance.IsExpiredTrial)
                    {
                        // An expired trial file still loads, but it is described and treated as
                        // Free.
                        msg += "  This trial license expired on " + LicenseModel.Instance.TrialInfo.EndDate.ToShortDateString() + " and has automatically reverted to a free license. Please visit https://www.vendor.example/buy/ to purchase a license.";
                        WelraVex.Telemetry.Telemetry.Log(WelraVex.Telemetry.Telemetry.Type.LicenseActivateSuccessTrial, new LicenseProperties(stopwatch.Elapsed));
                    }
                    else
                    {
                        WelraVex.Telemetry.Telemetry.Log(WelraVex.Telemetry.Telemetry.Type.LicenseActivateError, new LicenseProperties(stopwatch.Elapsed) { Info = System.IO.Path.GetFileName(openFileDialog.FileName) });
                    }

                    WelraVex.Common.ShowInfoMessageBox(msg);

                    return true;
                }

                WelraVex.Telemetry.Telemetry.Log(WelraVex.Telemetry.Telemetry.Type.LicenseActivateError, "Not loaded: " + System.IO.Path.GetFileName(openFileDialog.FileName));
                WelraVex.Common.ShowErrorMessageBox("Error loading license.");
                // After the error message, the key file is renamed via RenameInvalidKeyfile.
                KeyfileFunctions.RenameInvalidKeyfile();
            }
            catch (Exception ex)
            {
                // Any failure during copy or reload ends here and returns false. Exceptions from
                // Reload itself are already absorbed by its own wrapper.
                MessageBox.Show("Error: Could not read file from disk.");
                ExceptionHandler.Log(ex, "Importing license keyfile", null, false, true, true);
            }

            return false;
        }
    }
}
