/*
 * Derives a trial's end time, day number and active state from its start date and length.
 */
using System;

namespace WelraVex.Licensing
{
  internal record Trial(TrialType Type, DateTime StartDate, int Length, string Key = null)
  {
    private bool IsValid => StartDate <= DateTime.Now;
    private bool IsExpired => DateTime.Now > EndDate;

    public bool IsActive => IsValid && !IsExpired;

    public DateTime EndDate => StartDate.AddDays(Length).AddSeconds(-1);

    /// <summary>
    /// The start day counts as day 1, so ten hours in gives 0 whole days plus 1.
    /// </summary>
    public int DayOfTrial => (DateTime.Now - StartDate).Days + 1;
  }
}
