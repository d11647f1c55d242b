namespace WelraVex.Licensing
{
  /// <summary>
  /// Edition the add-in runs as. Free is what remains without a key or once a trial has ended.
  /// </summary>
  public enum LicenseType
  {
    Free,
    Trial,
    Professional,
    Team,
    Business,
    Enterprise
  }

  /// <summary>
  /// How a trial was obtained: started automatically, from an imported key file, or from the
  /// billing service's limited trial. None stands in when there is no trial record.
  /// </summary>
  public enum TrialType
  {
    None,
    Auto,
    Keyfile,
    LimitedTrial
  }
}
