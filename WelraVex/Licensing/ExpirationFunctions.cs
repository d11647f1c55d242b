/*
 * Builds the trial banner text from the shared LicenseModel.Instance. A running trial gets a
 * day-count message, and an expired trial gets a notice for about a week after it ends. Any other
 * case returns null.
 */
using System;

namespace WelraVex.Licensing
{
  internal static class ExpirationFunctions
  {
    internal static string LicenseExpirationText()
    {
      if (LicenseModel.Instance.Type != LicenseType.Trial) { return null; }

      if (LicenseModel.Instance.IsExpiredTrial)
      {
        // EndDate falls one second before midnight, so on the day after the trial ends this span
        // is one second, well below 7.
        var numDays = DateTime.Now.Date - LicenseModel.Instance.TrialInfo.EndDate;
        if (numDays.TotalDays < 7)
        {
          return $"Your trial license has expired and has automatically reverted to a free license.{Environment.NewLine}Please visit https://www.vendor.example/buy/ to purchase a license.";
        }
      }
      else
      {
        return $"You are on day {LicenseModel.Instance.TrialInfo.DayOfTrial} of your {LicenseModel.Instance.TrialInfo.Length}-day trial.{Environment.NewLine}Please visit https://www.vendor.example/buy/ to purchase a license.";
      }

      return null;
    }
  }
}
