/*
 * Decides when to run an automatic update check and whether to show an update prompt. The two
 * Should methods only read settings. RecordSuccessfulCheck and DeferOptional return changed copies
 * through with-expressions, so callers must persist the returned value. Deferral matching relies
 * on FormatVersion giving the same string when deferring and when prompting.
 */
namespace Qingyi.Core;

public static class UpdateCheckSchedule
{
    public static readonly TimeSpan AutomaticCheckInterval = TimeSpan.FromHours(24);
    public static readonly TimeSpan OptionalDeferralInterval = TimeSpan.FromHours(24);

    public static bool ShouldCheckAutomatically(AppSettings settings, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // With no recorded check, a check is due at once. For example, with a last check at 10:00
        // UTC, 09:59 the next day returns false and 10:00 returns true.
        return !settings.LastUpdateCheckUtc.HasValue ||
               now >= settings.LastUpdateCheckUtc.Value + AutomaticCheckInterval;
    }

    public static bool ShouldPrompt(
        UpdateDecision decision,
        AppSettings settings,
        DateTimeOffset now,
        bool manual)
    {
        ArgumentNullException.ThrowIfNull(decision);
        ArgumentNullException.ThrowIfNull(settings);

        if (decision.Kind is UpdateDecisionKind.None)
        {
            return false;
        }

        if (decision.Kind is UpdateDecisionKind.Mandatory || manual)
        {
            return true;
        }

        // An optional update is hidden only while the dismissed version string matches and the
        // deferral has not expired. A newer version or a lapsed window prompts again.
        return !(decision.Kind is UpdateDecisionKind.Optional &&
                 string.Equals(
                     settings.DismissedUpdateVersion,
                     FormatVersion(decision.LatestVersion),
                     StringComparison.Ordinal) &&
                 settings.DismissedUntilUtc.HasValue &&
                 now < settings.DismissedUntilUtc.Value);
    }

    public static AppSettings RecordSuccessfulCheck(
        AppSettings settings,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(settings);

        return settings with { LastUpdateCheckUtc = now.ToUniversalTime() };
    }

    public static AppSettings DeferOptional(
        AppSettings settings,
        UpdateDecision decision,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(decision);

        if (decision.Kind is not UpdateDecisionKind.Optional)
        {
            throw new InvalidOperationException("Only optional updates can be deferred.");
        }

        return settings with
        {
            DismissedUpdateVersion = FormatVersion(decision.LatestVersion),
            DismissedUntilUtc = now.ToUniversalTime().Add(OptionalDeferralInterval),
        };
    }

    private static string FormatVersion(Version version)
    {
        // Build is -1 when only major.minor was set, so clamping makes 1.2 and 1.2.0 both format
        // as "1.2.0". Revision is dropped.
        var build = Math.Max(version.Build, 0);
        return new Version(version.Major, version.Minor, build).ToString(3);
    }
}
