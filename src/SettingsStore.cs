using System.Text.Json;

namespace Qingyi.Core;

public sealed class SettingsStore : ISettingsStore
{
    private readonly string _path;
    private readonly ISecretProtector _protector;
    private readonly ISettingsFileOperations _fileOperations;

    public SettingsStore(string path, ISecretProtector protector)
        : this(path, protector, new SystemSettingsFileOperations())
    {
    }

    public SettingsStore(
        string path,
        ISecretProtector protector,
        ISettingsFileOperations fileOperations)
    {
        _path = path ?? throw new ArgumentNullException(nameof(path));
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
        _fileOperations = fileOperations
            ?? throw new ArgumentNullException(nameof(fileOperations));
    }

    public AppSettings Load()
    {
        if (!_fileOperations.FileExists(_path))
        {
            return new AppSettings(
                "https://api.deepseek.com",
                "",
                "deepseek-v4-flash",
                "自动",
                "Ctrl+Alt+Z",
                false,
                false,
                false,
                false,
                null,
                "",
                null);
        }
        try
        {
            var raw = _fileOperations.ReadAllText(_path);
            var data = JsonSerializer.Deserialize<PersistedSettings>(raw);
            if (data is null)
            {
                return new AppSettings(
                    "https://api.deepseek.com",
                    "",
                    "deepseek-v4-flash",
                    "自动",
                    "Ctrl+Alt+Z",
                    false,
                    false,
                    false,
                    false,
                    null,
                    "",
                    null);
            }
            string apiKey;
            try
            {
                apiKey = string.IsNullOrEmpty(data.ApiKeyCiphertext) ? string.Empty : _protector.Unprotect(data.ApiKeyCiphertext);
            }
            catch (FormatException)
            {
                // Corrupt base64 in the persisted ciphertext. Do not let the
                // exception propagate; fall back to defaults, matching the
                // deserialization path above.
                return new AppSettings(
                    "https://api.deepseek.com",
                    "",
                    "deepseek-v4-flash",
                    "自动",
                    "Ctrl+Alt+Z",
                    false,
                    false,
                    false,
                    false,
                    null,
                    "",
                    null);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // The ciphertext was produced under a key we no longer hold
                // (profile migration, password reset, account change).
                // Same recovery policy as the FormatException branch: do not
                // let the exception escape Load().
                return new AppSettings(
                    "https://api.deepseek.com",
                    "",
                    "deepseek-v4-flash",
                    "自动",
                    "Ctrl+Alt+Z",
                    false,
                    false,
                    false,
                    false,
                    null,
                    "",
                    null);
            }
            return new AppSettings(
                data.ApiBaseUrl,
                apiKey,
                data.Model,
                data.TargetLanguage,
                data.Hotkey,
                data.StartWithWindows,
                data.ConnectionVerified,
                data.AutoSelectionButtonEnabled,
                data.BeijiantongLookupEnabled,
                data.LastUpdateCheckUtc,
                data.DismissedUpdateVersion ?? string.Empty,
                data.DismissedUntilUtc);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AppSettings(
                "https://api.deepseek.com",
                "",
                "deepseek-v4-flash",
                "自动",
                "Ctrl+Alt+Z",
                false,
                false,
                false,
                false,
                null,
                "",
                null);
        }
    }

    public void Save(AppSettings settings)
    {
        var data = new PersistedSettings(
            settings.ApiBaseUrl,
            _protector.Protect(settings.ApiKey),
            settings.Model,
            settings.TargetLanguage,
            settings.Hotkey,
            settings.StartWithWindows,
            settings.ConnectionVerified,
            settings.AutoSelectionButtonEnabled,
            settings.BeijiantongLookupEnabled,
            settings.LastUpdateCheckUtc,
            settings.DismissedUpdateVersion,
            settings.DismissedUntilUtc);
        var raw = JsonSerializer.Serialize(data);

        // Durable-rename pattern:
        //   1. Write raw to a unique .tmp file next to the destination, fsync the file
        //      bytes to disk (so the rename never exposes an in-flight write).
        //   2. If the destination already exists, ReplaceFile it atomically with the
        //      .tmp. Otherwise fall back to MoveFile (which is atomic within a volume
        //      on NTFS but throws if dest exists, hence the branch).
        //
        // No directory fsync: per NTFS semantics, File.Replace and File.Move are
        // atomic and durable without explicit directory fsync.
        //
        // Cleanup: if anything throws, the .tmp is removed in the finally block so
        // we don't accumulate stale temp files. Best-effort delete; if THAT also
        // throws we swallow it rather than mask the primary failure.
        var fullPath = Path.GetFullPath(_path);
        var dir = Path.GetDirectoryName(fullPath)!;
        var tmpPath = Path.Combine(dir, "." + Path.GetFileName(_path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        _fileOperations.CreateDirectory(dir);
        try
        {
            _fileOperations.WriteAllTextAndFlush(tmpPath, raw);
            if (_fileOperations.FileExists(_path))
            {
                _fileOperations.ReplaceFile(tmpPath, _path);
            }
            else
            {
                _fileOperations.MoveFile(tmpPath, _path);
            }
        }
        finally
        {
            try { _fileOperations.DeleteFile(tmpPath); }
            catch (IOException) { /* best-effort cleanup */ }
            catch (UnauthorizedAccessException) { /* best-effort cleanup */ }
        }
    }

    private sealed record PersistedSettings(
        string ApiBaseUrl,
        string ApiKeyCiphertext,
        string Model,
        string TargetLanguage,
        string Hotkey,
        bool StartWithWindows,
        bool ConnectionVerified,
        bool AutoSelectionButtonEnabled,
        bool BeijiantongLookupEnabled,
        DateTimeOffset? LastUpdateCheckUtc = null,
        string? DismissedUpdateVersion = null,
        DateTimeOffset? DismissedUntilUtc = null);
}

internal sealed class SystemSettingsFileOperations : ISettingsFileOperations
{
    private static readonly System.Text.Encoding Utf8WithoutBom =
        new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    public bool FileExists(string path) => File.Exists(path);

    public string ReadAllText(string path) => File.ReadAllText(path);

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public void WriteAllTextAndFlush(string path, string contents)
    {
        var bytes = Utf8WithoutBom.GetBytes(contents);
        using var stream = new FileStream(
            path,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 4096,
            options: FileOptions.WriteThrough);
        stream.Write(bytes);
        stream.Flush(flushToDisk: true);
    }

    public void ReplaceFile(string sourceFileName, string destinationFileName)
        => File.Replace(sourceFileName, destinationFileName, destinationBackupFileName: null);

    public void MoveFile(string sourceFileName, string destinationFileName)
        => File.Move(sourceFileName, destinationFileName);

    public void DeleteFile(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
