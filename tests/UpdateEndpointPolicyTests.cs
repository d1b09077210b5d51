/*
 * Checks which pairs of manifest address and installer base each policy factory accepts. In these
 * rows the HTTPS factory accepts only default-port HTTPS on a single host, with a slash-terminated
 * base and no query. The loopback factory accepts only plain HTTP to 127.0.0.1.
 */
namespace Qingyi.Core.Tests;

public sealed class UpdateEndpointPolicyTests
{
    [Theory]
    [InlineData(false, "https://updates.example.test/manifest.json", "https://updates.example.test/releases/", true)]
    [InlineData(false, "http://updates.example.test/manifest.json", "http://updates.example.test/releases/", false)]
    [InlineData(false, "https://updates.example.test:8443/manifest.json", "https://updates.example.test:8443/releases/", false)]
    [InlineData(false, "https://updates.example.test/manifest.json", "https://cdn.example.test/releases/", false)]
    [InlineData(false, "https://updates.example.test/manifest.json", "https://updates.example.test/releases", false)]
    [InlineData(false, "https://updates.example.test/manifest.json?v=2", "https://updates.example.test/releases/", false)]
    [InlineData(true, "http://127.0.0.1:5080/updates/manifest.json", "http://127.0.0.1:5080/updates/", true)]
    [InlineData(true, "http://updates.example.test/manifest.json", "http://updates.example.test/updates/", false)]
    [InlineData(true, "https://127.0.0.1:5080/manifest.json", "https://127.0.0.1:5080/updates/", false)]
    public void PolicyAcceptsOnlyItsTransportOnOneOrigin(
        bool loopback, string manifest, string installerBase, bool accepted)
    {
        // Record.Exception turns a throw into a value, so accepted and refused rows go through the
        // same assertions.
        var exception = Record.Exception(() => loopback
            ? UpdateEndpointPolicy.CreateLoopbackHttp(new Uri(manifest), new Uri(installerBase))
            : UpdateEndpointPolicy.CreateHttps(new Uri(manifest), new Uri(installerBase)));

        Assert.Equal(accepted, exception is null);
        // A refusal passes only as InvalidDataException, and any other exception type fails the
        // row even when accepted is false.
        Assert.True(accepted || exception is InvalidDataException);
    }
}
