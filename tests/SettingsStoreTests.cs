/*
 * Checks that SettingsStore round-trips every field through a file while storing only the
 * protected key, and that an unreadable file or key makes Load return default settings. Each test
 * gets its own temporary folder, which xUnit's per-test instance and Dispose remove afterwards.
 */
using System.Security.Cryptography;

namespace Qingyi.Core.Tests;

public sealed class SettingsStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    private string SettingsPath => Path.Combine(_folder, "settings.json");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void SaveThenLoadGivesBackEveryFieldAndStoresOnlyTheProtectedKey()
    {
        var settings = new AppSettings(
            "https://example.test/v1", "sk-plain", "model-x", "English", "Ctrl+Shift+T",
            true, true, true, true,
            new DateTimeOffset(2026, 12, 1, 8, 0, 0, TimeSpan.Zero), "1.2.3",
            new DateTimeOffset(2026, 12, 2, 8, 0, 0, TimeSpan.Zero));
        var store = new SettingsStore(SettingsPath, new ReversingProtector());

        store.Save(settings);
        // Saving twice checks that overwriting an existing file works and leaves no other file in
        // the folder.
        store.Save(settings);

        Assert.Equal(settings, store.Load());
        var raw = File.ReadAllText(SettingsPath);
        // ReversingProtector turns sk-plain into nialp-ks, so the file must hold only the reversed
        // form.
        Assert.Contains("nialp-ks", raw);
        Assert.DoesNotContain("sk-plain", raw);
        Assert.Equal([SettingsPath], Directory.GetFiles(_folder));
    }

    [Theory]
    [InlineData("missing")]
    [InlineData("not json")]
    [InlineData("format")]
    [InlineData("cryptographic")]
    public void LoadFallsBackToDefaults(string fault)
    {
        Exception? unprotectFault = fault switch
        {
            "format" => new FormatException(),
            "cryptographic" => new CryptographicException(),
            _ => null,
        };
        new SettingsStore(SettingsPath, new ReversingProtector())
            .Save(new AppSettings(ApiKey: "sk-plain", Model: "other"));
        if (fault == "missing")
        {
            File.Delete(SettingsPath);
        }
        else if (fault == "not json")
        {
            File.WriteAllText(SettingsPath, "{ not json");
        }

        // All settings fall back, not just the key, so the saved model "other" is lost too.
        var loaded = new SettingsStore(SettingsPath, new ReversingProtector(unprotectFault)).Load();

        Assert.Equal(new AppSettings(), loaded);
    }

    private sealed class ReversingProtector(Exception? unprotectFault = null) : ISecretProtector
    {
        /// <summary>
        /// Reversal is its own inverse, so Unprotect reuses Protect unless a fault is set.
        /// </summary>
        public string Protect(string value) => new(value.Reverse().ToArray());

        public string Unprotect(string value) =>
            unprotectFault is null ? Protect(value) : throw unprotectFault;
    }
}
