/*
 * Produces a trial LicenseModel from the PaddleShim product, reusing an existing trial before
 * requesting a new one. Each product passes through ToTrial, which rejects bad start dates or
 * lengths over 30 days, and then ToLicense; a null at any step yields a null license. Outcomes are
 * reported to telemetry.
 */
using PaddleSDK;
using PaddleSDK.Product;
using System;
using WelraVex.Telemetry;

namespace WelraVex.Licensing
{
  internal static class PaddleLicense
  {
    const int MAX_TRIAL_LENGTH = 30;

    public static LicenseModel LoadExisting()
    {
      var paddleProduct = PaddleShim.LoadExisting();
      return paddleProduct?.ToTrial().ToLicense();
    }

    public static LicenseModel StartNew()
    {
      // Activation is refused when today is more than 180 days past the build date, and null is
      // returned.
      if (DateTime.Now.Date > Build.BuildDate.Date.AddDays(180))
      {
        Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.LicenseActivationFail, $"Out of range: {DateTime.Now.Date} > {Build.BuildDate.Date.AddDays(180)}");
        return default;
      }

      try
      {
        // A loadable existing trial is returned as it is, so a new one is only requested when none
        // loads.
        var loadLicense = LoadExisting();
        if (loadLicense != null)
        {
          return loadLicense;
        }

        var paddleProduct = PaddleShim.StartNew();

        var license = paddleProduct?.ToTrial().ToLicense();

        if (license != null)
        {
          Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.LicenseActivateAutoTrial, license.TrialInfo?.Length.ToString());
        }
        else
        {
          Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.LicenseActivateFailAutoTrial);
        }

        return license;
      }
      catch (PaddleException pe)
      {
        ExceptionHandler.Log(pe, $"{nameof(PaddleLicense)}.{nameof(StartNew)}");
        Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.LicenseActivateFailAutoTrial, pe.Message);
        return default;
      }
    }



    static Trial ToTrial(this PaddleProduct product)
    {
      // An unset or future start date, or a length above 30, makes the product unusable; for
      // example, a 45-day length is logged and rejected.
      if (product.TrialStartDate == default || product.TrialStartDate > DateTime.Now || product.TrialLength > MAX_TRIAL_LENGTH)
      {
        Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.TrialError, $"Length: {product.TrialLength}, Start: {product.TrialStartDate.ToShortDateString()}");
        return null;
      }

      return new Trial(TrialType.LimitedTrial, product.TrialStartDate.Date, product.TrialLength);
    }

    static LicenseModel ToLicense(this Trial trial)
    {
      if (trial != null)
      {
        return new LicenseModel(trial);
      }

      return null;
    }
  }
}
