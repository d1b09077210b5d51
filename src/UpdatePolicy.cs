/*
 * Turns a current version and a manifest into a None, Optional or Mandatory decision, rejecting
 * malformed manifest versions with InvalidDataException.
 */
using System.IO;

namespace Qingyi.Core;

public enum UpdateDecisionKind
{
    None,
    Optional,
    Mandatory
}

/// <summary>版本策略判定结果。</summary>
public sealed record UpdateDecision(
    UpdateDecisionKind Kind,
    Version CurrentVersion,
    Version LatestVersion,
    UpdateManifest Manifest);

/// <summary>把版本比较策略从文件读取、下载与 UI 流程里分离出来。</summary>
public static class UpdatePolicy
{
    public static UpdateDecision Evaluate(Version current, UpdateManifest manifest)
    {
        var latest = ParseVersion(manifest.LatestVersion, nameof(manifest.LatestVersion));
        var minimum = ParseVersion(manifest.MinimumVersion, nameof(manifest.MinimumVersion));
        // A current version at or above the latest needs nothing, whatever Mandatory or
        // MinimumVersion say.
        if (current >= latest)
        {
            return new UpdateDecision(UpdateDecisionKind.None, current, latest, manifest);
        }

        // For example, current 1.0.0, minimum 1.1.0 and latest 1.2.0 give Mandatory.
        var isMandatory = manifest.Mandatory || current < minimum;
        return new UpdateDecision(
            isMandatory ? UpdateDecisionKind.Mandatory : UpdateDecisionKind.Optional,
            current,
            latest,
            manifest);
    }

    private static Version ParseVersion(string value, string fieldName)
    {
        if (Version.TryParse(value, out var version) && version.Build >= 0 && version.Revision < 0)
        {
            return version;
        }

        throw new InvalidDataException($"Update manifest field '{fieldName}' is not a valid version: '{value}'.");
    }
}
