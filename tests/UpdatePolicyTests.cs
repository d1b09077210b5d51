/*
 * Checks how UpdatePolicy.Evaluate ranks a running version against a manifest's latest and minimum
 * versions and its mandatory flag. It also checks that versions not written with exactly three
 * parts are refused.
 */
namespace Qingyi.Core.Tests;

public sealed class UpdatePolicyTests
{
    /// <summary>
    /// The download test reuses this record and replaces its address, hash and size with a with
    /// expression.
    /// </summary>
    internal static UpdateManifest Manifest(
        string latest = "1.2.3", string minimum = "1.1.0", bool mandatory = false) =>
        new(1, latest, minimum, mandatory, "轻译 " + latest, ["修复"],
            "https://updates.example.test/releases/x.exe", "00", 1, DateTimeOffset.UnixEpoch);

    [Theory]
    [InlineData("1.2.3", false, UpdateDecisionKind.None)]
    [InlineData("1.1.5", false, UpdateDecisionKind.Optional)]
    [InlineData("1.1.5", true, UpdateDecisionKind.Mandatory)]
    [InlineData("1.0.9", false, UpdateDecisionKind.Mandatory)]
    public void EvaluateDecidesByVersionsAndFlag(string current, bool mandatory, UpdateDecisionKind expected)
    {
        // 1.0.9 is below the 1.1.0 minimum, so the update is mandatory even with the flag off,
        // while 1.1.5 sits between the minimum and the latest version.
        var decision = UpdatePolicy.Evaluate(Version.Parse(current), Manifest(mandatory: mandatory));

        Assert.Equal(expected, decision.Kind);
        Assert.Equal(new Version(1, 2, 3), decision.LatestVersion);
    }

    [Theory]
    [InlineData("1.2", "1.1.0")]
    [InlineData("1.2.3", "1.1.0.4")]
    public void EvaluateRefusesVersionsWithoutThreeParts(string latest, string minimum)
    {
        Assert.Throws<InvalidDataException>(
            () => UpdatePolicy.Evaluate(new Version(1, 0, 0), Manifest(latest, minimum)));
    }
}
