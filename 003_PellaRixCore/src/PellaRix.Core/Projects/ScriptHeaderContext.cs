using System;
using System.Globalization;

namespace PellaRix.Core.Projects;

/// <summary>
/// Everything a generated script says about itself, gathered in one place
/// so that every script carries the same header.
/// </summary>
/// <remarks>
/// A script that can only be traced back to its origin by guesswork is a
/// script somebody will be afraid to run. So the header is filled in once,
/// here, from the connection a comparison was made against.
///
/// The application version is passed <em>in</em>; whichever layer already
/// knows the version has it.
/// </remarks>
/// <param name="SourceServer">The origin server — the truth of the compare.</param>
/// <param name="SourceDatabase">The origin schema.</param>
/// <param name="TargetServer">The destination server the script would be applied to.</param>
/// <param name="TargetDatabase">The destination schema.</param>
/// <param name="Project">The project name; empty when the compare was ad hoc.</param>
/// <param name="User">The operator's OS user name.</param>
/// <param name="AppName">The application name.</param>
/// <param name="AppVersion">The application version.</param>
/// <param name="TimeStamp">
/// When the script was generated, in <c>yyyy-MM-dd HH:mm:ss</c>. Supplied by
/// the caller rather than read from the clock inside this record.
/// </param>
public sealed record ScriptHeaderContext(
    string SourceServer = "",
    string SourceDatabase = "",
    string TargetServer = "",
    string TargetDatabase = "",
    string Project = "",
    string User = "",
    string AppName = "Dravonix MySQL Studio",
    string AppVersion = "",
    string TimeStamp = "")
{
    /// <summary>
    /// Returns the context with the two values that are allowed to be
    /// unknown filled in: the clock and the operating-system user.
    /// </summary>
    /// <remarks>
    /// Kept apart from the constructor so that a test constructs an explicit
    /// context and asserts on exact text, while the application passes
    /// through here once and stops being able to forget the time or the
    /// name.
    /// </remarks>
    public ScriptHeaderContext Complete(DateTimeOffset now) => this with
    {
        TimeStamp = string.IsNullOrEmpty(TimeStamp)
            ? now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            : TimeStamp,
        User = string.IsNullOrEmpty(User) ? Environment.UserName : User,
    };
}
