// Does the desktop program's part with the library's real classes, against the stand-ins in stubs/:
// settings, the selected text, its translation, the spare-part look-up and the update check.
using Qingyi.Core;
using Qingyi.Stubs;

// Runs one pass of the desktop flow from four arguments: it grabs the selection through the
// clipboard action, translates it, looks up a matching part, then checks for an update and, when
// one is due, downloads and verifies it, and finally saves the settings. Settings travel as an
// immutable record that each step rebuilds with `with`, and they are written only once, at the
// end, so changes made along the way persist only if the run reaches that save.
if (args.Length != 4)
{
    // Exit code 2 marks wrong usage, 1 a failed text grab and 0 a full run.
    Console.Error.WriteLine("usage: dotnet run --project example -- <base url> <api key> <settings file> <selected text>");
    return 2;
}

// The trailing slash is dropped because later code appends paths that begin with a slash.
var baseUrl = args[0].TrimEnd('/');
using var http = new HttpClient();
var store = new SettingsStore(args[2], new Base64SecretProtector());
var settings = store.Load() with { ApiBaseUrl = baseUrl, ApiKey = args[1], BeijiantongLookupEnabled = true };

var clipboard = new InMemoryClipboard();
// Seeds the clipboard so the restore printed below can be seen.
clipboard.SetText("剪贴板原有内容");
var selection = await new ClipboardTextAction(clipboard, new SelectionCopySender(clipboard, args[3]))
    .TryGetTextAsync(CancellationToken.None);
Console.WriteLine(selection.Success ? $"取词：{selection.Text}" : selection.Message);
Console.WriteLine($"剪贴板已恢复：{clipboard.ReadTextAfterCopy()}");
if (!selection.Success)
{
    return 1;
}

try
{
    var translation = await new OpenAICompatibleProvider(http, settings)
        .TranslateAsync(new TranslationRequest(selection.Text, settings.TargetLanguage), CancellationToken.None);
    Console.WriteLine($"译文：{translation.Text}");
    // The connection is marked verified only after a translation succeeds, and CanEnableService,
    // printed next, depends on this flag.
    settings = settings with { ConnectionVerified = true };
}
catch (TranslationException exception)
{
    Console.WriteLine(exception.Message);
}

Console.WriteLine($"CanEnableService：{settings.CanEnableService}");

if (settings.BeijiantongLookupEnabled)
{
    try
    {
        var part = await new BeijiantongLookupProvider(http, baseUrl)
            .SearchBestAsync(selection.Text, CancellationToken.None);
        Console.WriteLine(part is null
            ? "备件通：没有匹配的备件"
            : $"备件通：{part.Name}，{part.Brand} {part.Model}，" +
              $"{part.PriceMin}-{part.PriceMax} {part.Currency}，{part.DetailUrl}");
    }
    catch (PartLookupException exception)
    {
        Console.WriteLine(exception.Message);
    }
}

var now = DateTimeOffset.UtcNow;
if (UpdateCheckSchedule.ShouldCheckAutomatically(settings, now))
{
    var policy = UpdateEndpointPolicy.CreateLoopbackHttp(
        new Uri(baseUrl + "/updates/manifest.json"),
        new Uri(baseUrl + "/updates/"));
    var manifest = await new UpdateManifestClient(http, policy).GetAsync(CancellationToken.None);
    var decision = UpdatePolicy.Evaluate(new Version(1, 0, 0), manifest);
    settings = UpdateCheckSchedule.RecordSuccessfulCheck(settings, now);
    Console.WriteLine($"更新检查：{decision.Kind} {decision.LatestVersion}");
    if (UpdateCheckSchedule.ShouldPrompt(decision, settings, now, manual: false))
    {
        // The installer is named after the last segment of its URL, unescaped, so
        // .../updates/setup%201.exe is saved as setup 1.exe in the temp folder.
        var target = Path.Combine(
            Path.GetTempPath(),
            Uri.UnescapeDataString(new Uri(manifest.DownloadUrl).Segments[^1]));
        var path = await new UpdateDownloadService(http, policy)
            .DownloadAsync(manifest, target, new ConsoleProgress(), CancellationToken.None);
        Console.WriteLine($"安装包已下载并校验：{path}");
        // Only optional updates are deferred, because DeferOptional throws for a mandatory one.
        if (decision.Kind is UpdateDecisionKind.Optional)
        {
            settings = UpdateCheckSchedule.DeferOptional(settings, decision, now);
            Console.WriteLine($"可选更新已推迟到 {settings.DismissedUntilUtc:u}");
        }
    }
}
else
{
    Console.WriteLine($"更新检查：跳过（上次检查 {settings.LastUpdateCheckUtc:u}）");
}

store.Save(settings);
Console.WriteLine("设置已保存");
return 0;

internal sealed class ConsoleProgress : IProgress<UpdateDownloadProgress>
{
    public void Report(UpdateDownloadProgress value) =>
        Console.WriteLine($"下载：{value.BytesReceived}/{value.TotalBytes} 字节，{value.BytesPerSecond:F0} 字节/秒");
}
