/*
 * Runs the manifest client and the download service against a fake HTTP handler, so every request
 * and response stays in memory. The manifest tests check the requested address, the parsed record
 * and the cases that must be refused. The download test feeds a 200,000-byte installer and checks
 * hashing, progress reports and what reaches disk. Each test instance gets its own temporary
 * folder, which is deleted on disposal.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Qingyi.Core.Tests;

public sealed class UpdateClientTests : IDisposable
{
    /// <summary>
    /// The manifest address and the installer base share one HTTPS origin, and the base ends in a
    /// slash, which the policy tests require for acceptance.
    /// </summary>
    private static readonly UpdateEndpointPolicy Policy = UpdateEndpointPolicy.CreateHttps(
        new Uri("https://updates.example.test/manifest.json"),
        new Uri("https://updates.example.test/releases/"));

    /// <summary>
    /// The installer name is escaped, so the manifest carries a percent-encoded path, and the
    /// client has to accept it when it checks the address.
    /// </summary>
    private static readonly string InstallerUrl =
        "https://updates.example.test/releases/" + Uri.EscapeDataString("轻译-1.2.3-安装包.exe");

    private static readonly byte[] Installer = Encoding.UTF8.GetBytes(new string('x', 200_000));

    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// An empty downloadUrl falls back to the in-policy installer address, so a test can change
    /// only the schema or only the address.
    /// </summary>
    private static string ManifestJson(int schema = 1, string downloadUrl = "") => $$"""
        {"schemaVersion": {{schema}}, "latestVersion": "1.2.3", "minimumVersion": "1.1.0",
         "mandatory": true, "title": "轻译 1.2.3", "releaseNotes": ["修复取词"],
         "downloadUrl": "{{(downloadUrl == "" ? InstallerUrl : downloadUrl)}}", "sha256": "ab12",
         "size": 5, "publishedAt": "2026-12-01T08:00:00+00:00"}
        """;

    [Fact]
    public async Task GetAsyncReadsTheManifestFromThePolicyUri()
    {
        var handler = new FakeHttpHandler(_ => FakeHttpHandler.Json(ManifestJson()));

        var manifest = await new UpdateManifestClient(new HttpClient(handler), Policy)
            .GetAsync(CancellationToken.None);

        Assert.Equal(Policy.ManifestUri, Assert.Single(handler.Requests).RequestUri);
        Assert.Equal(
            new UpdateManifest(1, "1.2.3", "1.1.0", true, "轻译 1.2.3", manifest.ReleaseNotes, InstallerUrl,
                "ab12", 5, new DateTimeOffset(2026, 12, 1, 8, 0, 0, TimeSpan.Zero)),
            manifest);
        Assert.Equal(["修复取词"], manifest.ReleaseNotes);
    }

    [Theory]
    [InlineData(2, "")]
    [InlineData(1, "https://evil.example.test/releases/x.exe")]
    [InlineData(1, "https://updates.example.test/releases/other.exe")]
    [InlineData(1, "redirected")]
    public async Task GetAsyncRefusesOtherSchemasAndOffPolicyAddresses(int schema, string downloadUrl)
    {
        // The redirected case keeps the in-policy download address but reports a final request URI
        // on another host, as a followed redirect would, so the refusal has to come from that
        // final address.
        var handler = new FakeHttpHandler(request =>
        {
            var response = FakeHttpHandler.Json(
                ManifestJson(schema, downloadUrl == "redirected" ? "" : downloadUrl));
            if (downloadUrl == "redirected")
            {
                response.RequestMessage = new HttpRequestMessage(
                    HttpMethod.Get, "https://elsewhere.example.test/manifest.json");
            }

            return response;
        });

        await Assert.ThrowsAsync<InvalidDataException>(
            () => new UpdateManifestClient(new HttpClient(handler), Policy).GetAsync(CancellationToken.None));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task DownloadAsyncVerifiesSizeAndHashBeforeWritingTheTarget(bool hashMatches)
    {
        var handler = new FakeHttpHandler(_ => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(Installer),
        });
        // Sixty-four zeros have the length of a SHA-256 hex digest but do not match this payload,
        // and the size is set correctly, so only the hash check can fail.
        var hash = hashMatches ? Convert.ToHexStringLower(SHA256.HashData(Installer)) : new string('0', 64);
        var manifest = UpdatePolicyTests.Manifest() with
        {
            DownloadUrl = InstallerUrl,
            Sha256 = hash,
            Size = Installer.Length,
        };
        var target = Path.Combine(_folder, "setup.exe");
        var reports = new List<UpdateDownloadProgress>();
        var download = new UpdateDownloadService(new HttpClient(handler), Policy)
            .DownloadAsync(manifest, target, new ListProgress(reports), CancellationToken.None);

        if (hashMatches)
        {
            Assert.Equal(target, await download);
            Assert.Equal(Installer, File.ReadAllBytes(target));
            Assert.Equal(Installer.Length, reports[^1].BytesReceived);
            Assert.All(reports, report => Assert.Equal(Installer.Length, report.TotalBytes));
        }
        else
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => download);
            // Nothing may remain in the folder after a mismatch, not even a partial or temporary
            // file.
            Assert.Empty(Directory.GetFiles(_folder));
        }
    }

    private sealed class ListProgress(List<UpdateDownloadProgress> reports) : IProgress<UpdateDownloadProgress>
    {
        public void Report(UpdateDownloadProgress value) => reports.Add(value);
    }
}
