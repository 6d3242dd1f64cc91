namespace QuaveNex.Services;

/// <summary>The licensing/trial state, with the trial end and the whole days left when in a trial.</summary>
public sealed record ProStatus(ProState State, LicenseInfo? License, DateTime? TrialEndsUtc, int DaysLeft)
{
    /// <summary>False once the trial has ended without a license: new copies are no longer taken.</summary>
    public bool TakingCopies => State != ProState.MonitoringOnly;
}
