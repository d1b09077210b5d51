namespace Qingyi.Core.Tests;

public sealed class UpdateEndpointPolicyTests
{
    [Fact]
    public void CreateHttpsAcceptsHttpsOnTheDefaultPort()
    {
        var policy = UpdateEndpointPolicy.CreateHttps(
            new Uri("https://updates.example.test/manifest.json"),
            new Uri("https://updates.example.test/releases/"));

        Assert.Equal(new Uri("https://updates.example.test/releases/"), policy.InstallerBaseUri);
    }

    [Theory]
    [InlineData("http://updates.example.test/manifest.json", "http://updates.example.test/releases/")]
    [InlineData("https://updates.example.test:8443/manifest.json", "https://updates.example.test:8443/releases/")]
    [InlineData("https://updates.example.test/manifest.json", "https://cdn.example.test/releases/")]
    [InlineData("https://updates.example.test/manifest.json", "https://updates.example.test/releases")]
    [InlineData("https://updates.example.test/manifest.json?v=2", "https://updates.example.test/releases/")]
    public void CreateHttpsRefusesOtherEndpoints(string manifest, string installerBase)
    {
        Assert.Throws<InvalidDataException>(
            () => UpdateEndpointPolicy.CreateHttps(new Uri(manifest), new Uri(installerBase)));
    }

    [Theory]
    [InlineData("http://127.0.0.1:5080", true)]
    [InlineData("http://updates.example.test", false)]
    [InlineData("https://127.0.0.1:5080", false)]
    public void CreateLoopbackHttpAcceptsOnlyHttpOnLoopback(string origin, bool accepted)
    {
        var exception = Record.Exception(() => UpdateEndpointPolicy.CreateLoopbackHttp(
            new Uri(origin + "/updates/manifest.json"), new Uri(origin + "/updates/")));

        Assert.Equal(accepted, exception is null);
        Assert.True(accepted || exception is InvalidDataException);
    }
}
