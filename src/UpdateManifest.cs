using System.Collections.Generic;

namespace Qingyi.Core;

/// <summary>自动更新 manifest（schema=1）。</summary>
public sealed record UpdateManifest(
    int SchemaVersion,
    string LatestVersion,
    string MinimumVersion,
    bool Mandatory,
    string Title,
    IReadOnlyList<string> ReleaseNotes,
    string DownloadUrl,
    string Sha256,
    long Size,
    DateTimeOffset PublishedAt);
