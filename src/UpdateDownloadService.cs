/*
 * Downloads the installer a manifest names into a dot-prefixed temporary file beside the target,
 * hashing and counting the bytes as they stream and reporting progress per chunk. The installer
 * URI is checked against the endpoint policy both before the request and after any redirects. The
 * file is moved onto the target path only when the byte count equals the manifest size and the
 * SHA-256 matches; on any failure the partial file is removed.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace Qingyi.Core;

/// <summary>按端点策略下载安装包，校验大小和 SHA-256 后再放到目标路径。</summary>
public sealed class UpdateDownloadService : IUpdateDownloadService
{
    private readonly HttpClient _client;
    private readonly UpdateEndpointPolicy _policy;

    public UpdateDownloadService(HttpClient client, UpdateEndpointPolicy policy)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
    }

    public async Task<string> DownloadAsync(
        UpdateManifest manifest,
        string targetPath,
        IProgress<UpdateDownloadProgress> progress,
        CancellationToken cancellationToken)
    {
        var uri = _policy.ValidateInstallerUri(
            manifest.DownloadUrl,
            manifest.LatestVersion,
            nameof(manifest.DownloadUrl));
        using var response = await _client.GetAsync(
            uri,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        // Checks the URI the response actually came from, so a redirect to a disallowed address
        // fails before any bytes are read.
        _policy.ValidateInstallerUri(
            response.RequestMessage?.RequestUri ?? uri,
            manifest.LatestVersion,
            "downloadResponseUri");
        response.EnsureSuccessStatusCode();

        var fullPath = Path.GetFullPath(targetPath);
        // A target /tmp/setup.exe gives /tmp/.setup.exe.<32 hex digits>.tmp, in the same folder so
        // that the final move is a rename.
        var tmpPath = Path.Combine(
            Path.GetDirectoryName(fullPath)!,
            "." + Path.GetFileName(fullPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var stopwatch = Stopwatch.StartNew();
            long received = 0;
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = new FileStream(tmpPath, FileMode.CreateNew, FileAccess.Write))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    hash.AppendData(buffer, 0, read);
                    received += read;
                    // Math.Max keeps the rate finite when the first chunk arrives within a
                    // millisecond.
                    progress.Report(new UpdateDownloadProgress(
                        received,
                        manifest.Size,
                        received / Math.Max(stopwatch.Elapsed.TotalSeconds, 0.001)));
                }
            }

            if (received != manifest.Size)
            {
                throw new InvalidDataException(
                    $"Update installer has {received} bytes; the manifest says {manifest.Size}.");
            }

            // ToHexString yields uppercase, so the comparison ignores case and accepts a lowercase
            // manifest hash.
            if (!string.Equals(
                    Convert.ToHexString(hash.GetHashAndReset()),
                    manifest.Sha256,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Update installer SHA-256 does not match the manifest.");
            }

            File.Move(tmpPath, fullPath, overwrite: true);
            return targetPath;
        }
        finally
        {
            // After a successful move the temporary file is gone and File.Delete on a missing path
            // does nothing; after a failure it removes the partial download.
            File.Delete(tmpPath);
        }
    }
}
