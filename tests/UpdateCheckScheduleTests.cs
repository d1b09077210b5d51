/*
 * Checks the interval for automatic update checks and when an optional update that was put off may
 * be offered again.
 */
namespace Qingyi.Core.Tests;

public sealed class UpdateCheckScheduleTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 18, 4, 0, 0, TimeSpan.Zero);

    [Fact]
    public void CheckIsDueWhenNeverCheckedOr24HoursAfterTheLast()
    {
        var settings = new AppSettings();
        Assert.True(UpdateCheckSchedule.ShouldCheckAutomatically(settings, Now));

        settings = UpdateCheckSchedule.RecordSuccessfulCheck(settings, Now);
        // After a recorded check, 23 hours later is not due and exactly 24 hours later is.
        Assert.False(UpdateCheckSchedule.ShouldCheckAutomatically(settings, Now.AddHours(23)));
        Assert.True(UpdateCheckSchedule.ShouldCheckAutomatically(settings, Now.AddHours(24)));
    }

    [Fact]
    public void DeferredOptionalUpdateWaitsUnlessManualOrMandatory()
    {
        var optional = UpdatePolicy.Evaluate(new Version(1, 2, 0), UpdatePolicyTests.Manifest());
        var mandatory = UpdatePolicy.Evaluate(new Version(1, 2, 0), UpdatePolicyTests.Manifest(mandatory: true));

        var settings = UpdateCheckSchedule.DeferOptional(new AppSettings(), optional, Now);

        // Deferred at Now, the optional update stays quiet at 23 hours unless the check is manual
        // and returns at 24 hours. A mandatory update is offered regardless, and deferring one
        // throws.
        Assert.False(UpdateCheckSchedule.ShouldPrompt(optional, settings, Now.AddHours(23), manual: false));
        Assert.True(UpdateCheckSchedule.ShouldPrompt(optional, settings, Now.AddHours(23), manual: true));
        Assert.True(UpdateCheckSchedule.ShouldPrompt(optional, settings, Now.AddHours(24), manual: false));
        Assert.True(UpdateCheckSchedule.ShouldPrompt(mandatory, settings, Now.AddHours(1), manual: false));
        Assert.Throws<InvalidOperationException>(
            () => UpdateCheckSchedule.DeferOptional(settings, mandatory, Now));
    }
}
