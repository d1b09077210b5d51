/*
 * Checks that CanEnableService is true only when the connection is verified, the URL has a scheme,
 * the key is not blank and the model is not empty; each failing row breaks one condition.
 */
namespace Qingyi.Core.Tests;

public sealed class AppSettingsTests
{
    [Theory]
    [InlineData(true, "https://api.example.test", "sk-1", "model", true)]
    [InlineData(false, "https://api.example.test", "sk-1", "model", false)]
    [InlineData(true, "api.example.test", "sk-1", "model", false)]
    [InlineData(true, "https://api.example.test", " ", "model", false)]
    [InlineData(true, "https://api.example.test", "sk-1", "", false)]
    public void CanEnableServiceNeedsVerifiedUrlKeyAndModel(
        bool verified, string url, string key, string model, bool expected)
    {
        var settings = new AppSettings(ApiBaseUrl: url, ApiKey: key, Model: model, ConnectionVerified: verified);

        Assert.Equal(expected, settings.CanEnableService);
    }
}
