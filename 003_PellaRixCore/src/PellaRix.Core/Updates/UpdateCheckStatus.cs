namespace PellaRix.Core.Updates;

/// <summary>
/// Outcome of one update probe. This only describes what the update check found,
/// never something that blocks the app.
/// </summary>
public enum UpdateCheckStatus
{
    /// <summary>The check was switched off — the probe was never executed at all.</summary>
    Disabled,

    /// <summary>The running binary is at least as new as the newest published release.</summary>
    UpToDate,

    /// <summary>A newer release is available.</summary>
    UpdateAvailable,

    /// <summary>No answer was reached: offline, timeout, endpoint failure - anything.</summary>
    Unknown,
}
