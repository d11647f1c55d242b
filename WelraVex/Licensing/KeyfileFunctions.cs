/*
 * Reads the license keyfile from the settings directory through RSA.KeyFileHandler and turns read
 * failures into an error result, optionally showing a message box and logging with an alert.
 * Format and other failures, except NotSupportedException, move the file aside with an .err
 * suffix, so the next read finds no keyfile. A missing file gives an unregistered result.
 */
using System;
using System.IO;

namespace WelraVex.Licensing
{
  internal static class KeyfileFunctions
  {
    public static RSA.KeyFile GetKeyfileData(bool showError = false)
    {
      var errorText = "";
      Exception ex = null;

      if (File.Exists(keyfilePath))
      {
        try
        {
          return RSA.KeyFileHandler.ProcessKeyfile(keyfilePath);
        }
        catch (Exception invalidKeyfile)
        {
          // NotSupportedException keeps its own message and leaves the file in place, while the
          // other two branches rename it.
          if (invalidKeyfile is NotSupportedException)
          {
            errorText += $"{invalidKeyfile.Message}{Environment.NewLine}{Environment.NewLine}{keyfilePath}{Environment.NewLine}{Environment.NewLine}";
            ExceptionHandler.Log(invalidKeyfile, nameof(GetKeyfileData), alertUser: false);
            ex = invalidKeyfile;
          }
          else if (invalidKeyfile is FormatException)
          {
            errorText += $"License keyfile is corrupted{Environment.NewLine}{Environment.NewLine}{keyfilePath}{Environment.NewLine}{Environment.NewLine}";
            ExceptionHandler.Log(invalidKeyfile, nameof(GetKeyfileData), alertUser: false);
            ex = invalidKeyfile;
            RenameInvalidKeyfile();
          }
          else
          {
            errorText += $"Error reading license key: {invalidKeyfile.Message}{Environment.NewLine}{Environment.NewLine}{keyfilePath}{Environment.NewLine}{Environment.NewLine}";
            ExceptionHandler.Log(invalidKeyfile, nameof(GetKeyfileData), alertUser: false);
            ex = invalidKeyfile;
            RenameInvalidKeyfile();
          }
        }
      }

      // errorText is only filled in the catch, so reaching here without it means no keyfile
      // existed.
      if (!string.IsNullOrEmpty(errorText))
      {
        if (showError)
        {
          Common.ShowErrorMessageBox(errorText);
          if (ex != null)
          {
            ExceptionHandler.Log(ex, $"{nameof(GetKeyfileData)}-Alert", alertUser: true, sendTelemetry: true);
          }
        }

        return RSA.KeyFile.Error();
      }
      else
      {
        return RSA.KeyFile.Unregistered();
      }
    }





    public static void RenameInvalidKeyfile()
    {
      if (File.Exists(keyfilePath))
      {
        // Any existing .err file is deleted first because File.Move throws when the target already
        // exists.
        var newFilename = keyfilePath + ".err";

        if (File.Exists(newFilename))
        {
          File.Delete(newFilename);
        }

        File.Move(keyfilePath, newFilename);
      }
    }

    private static readonly string keyfilePath = Path.Combine(Common.SettingsDir, "welravex.vkf");
  }
}
