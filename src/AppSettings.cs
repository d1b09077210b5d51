/*
 * Immutable user settings with a default for every field. CanEnableService allows the service only
 * after a verified connection with an absolute endpoint URI, a non-blank key and a non-blank
 * model.
 */
namespace Qingyi.Core;

public sealed record AppSettings(
    string ApiBaseUrl = "https://api.deepseek.com",
    string ApiKey = "",
    string Model = "deepseek-v4-flash",
    string TargetLanguage = "自动",
    string Hotkey = "Ctrl+Alt+Z",
    bool StartWithWindows = false,
    bool ConnectionVerified = false,
    bool AutoSelectionButtonEnabled = false,
    bool BeijiantongLookupEnabled = false,
    DateTimeOffset? LastUpdateCheckUtc = null,
    string DismissedUpdateVersion = "",
    DateTimeOffset? DismissedUntilUtc = null
)
{
    /// <summary>
    /// A relative base URL such as "api" fails the absolute-URI check, so this is false.
    /// </summary>
    public bool CanEnableService =>
        ConnectionVerified &&
        Uri.TryCreate(ApiBaseUrl, UriKind.Absolute, out _) &&
        !string.IsNullOrWhiteSpace(ApiKey) &&
        !string.IsNullOrWhiteSpace(Model);
}
