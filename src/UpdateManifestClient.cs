/*
 * Fetches the update manifest from the policy's manifest URI and checks the final response URI
 * against the policy. It then parses the JSON and accepts only schema version 1 with a download
 * URL the policy also allows, so a bad manifest fails before any download starts.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Qingyi.Core;

/// <summary>按端点策略读取并校验更新 manifest。</summary>
public sealed class UpdateManifestClient : IUpdateManifestClient
{
    /// <summary>
    /// Web defaults match camelCase JSON names to the record's properties without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _client;
    private readonly UpdateEndpointPolicy _policy;

    public UpdateManifestClient(HttpClient client, UpdateEndpointPolicy policy)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
    }

    public async Task<UpdateManifest> GetAsync(CancellationToken cancellationToken)
    {
        using var response = await _client.GetAsync(_policy.ManifestUri, cancellationToken);
        // Validated before the status check, so a redirect elsewhere fails even when it ends in a
        // success.
        _policy.ValidateManifestUri(
            response.RequestMessage?.RequestUri ?? _policy.ManifestUri,
            "manifestResponseUri");
        response.EnsureSuccessStatusCode();
        var manifest = await response.Content.ReadFromJsonAsync<UpdateManifest>(
                JsonOptions,
                cancellationToken)
            ?? throw new InvalidDataException("Update manifest is empty.");
        if (manifest.SchemaVersion != 1)
        {
            throw new InvalidDataException(
                $"Update manifest schema version {manifest.SchemaVersion} is not supported.");
        }

        _policy.ValidateInstallerUri(
            manifest.DownloadUrl,
            manifest.LatestVersion,
            nameof(manifest.DownloadUrl));
        return manifest;
    }
}
