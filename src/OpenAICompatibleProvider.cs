/*
 * Translates one text per call by posting a non-streaming chat completions request and reading the
 * first choice's message content. The system prompt states the target language and the text goes
 * in as the user message. Base URL, model and key come from the settings given at construction.
 * Network errors, time-outs, failure statuses and malformed replies become a TranslationException
 * with a Chinese message, while a cancellation through the caller's own token passes through
 * unchanged.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Qingyi.Core;

/// <summary>通过 OpenAI 兼容的 chat completions 接口翻译文本。</summary>
public sealed class OpenAICompatibleProvider : AIProvider
{
    private const string MalformedReplyMessage = "AI 服务返回的数据格式异常。";

    private readonly HttpClient _client;
    private readonly AppSettings _settings;

    public OpenAICompatibleProvider(HttpClient client, AppSettings settings)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public async Task<TranslationResult> TranslateAsync(
        TranslationRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        using var message = new HttpRequestMessage(
            HttpMethod.Post,
            _settings.ApiBaseUrl.TrimEnd('/') + "/chat/completions")
        {
            Content = JsonContent.Create(new
            {
                model = _settings.Model,
                messages = new[]
                {
                    new { role = "system", content = BuildSystemPrompt(request.TargetLanguage) },
                    new { role = "user", content = request.Text },
                },
                stream = false,
            }),
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _settings.ApiKey);

        HttpResponseMessage response;
        try
        {
            response = await _client.SendAsync(message, cancellationToken);
        }
        catch (OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation the caller did not ask for comes from HttpClient's own Timeout, so it
            // is reported as a time-out.
            throw new TranslationException("AI 服务响应超时，请稍后重试。");
        }
        catch (HttpRequestException exception)
        {
            throw new TranslationException(
                "暂时无法连接 AI 服务，请检查网络和接口地址。",
                exception);
        }

        using (response)
        {
            // Rejected keys and rate limits are tested before the general status check so they get
            // their own messages; any other failure status shows its code, such as （500）.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                throw new TranslationException("API Key 被拒绝，请检查后重试。");
            }

            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                throw new TranslationException("AI 服务请求过于频繁，请稍后再试。");
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new TranslationException(
                    $"AI 服务请求失败（{(int)response.StatusCode}）。");
            }

            try
            {
                await using var stream =
                    await response.Content.ReadAsStreamAsync(cancellationToken);
                using var document = await JsonDocument.ParseAsync(
                    stream,
                    cancellationToken: cancellationToken);
                var content = document.RootElement
                    .GetProperty("choices")[0]
                    .GetProperty("message")
                    .GetProperty("content")
                    .GetString();
                // A JSON null content is thrown here, and because TranslationException is not in
                // the filter below it leaves unwrapped.
                return new TranslationResult(
                    content?.Trim() ?? throw new TranslationException(MalformedReplyMessage));
            }
            catch (Exception exception) when (exception is JsonException
                or InvalidOperationException
                or KeyNotFoundException
                or IndexOutOfRangeException)
            {
                // Maps the JsonElement failures: JsonException for unparsable text,
                // KeyNotFoundException for a missing property, InvalidOperationException for an
                // element of the wrong kind, and IndexOutOfRangeException for an empty choices
                // array.
                throw new TranslationException(MalformedReplyMessage, exception);
            }
        }
    }

    private static string BuildSystemPrompt(string targetLanguage)
    {
        var target = targetLanguage == "自动"
            ? "如果文本是中文，翻译成英文；其他语言一律翻译成简体中文"
            : "翻译成" + targetLanguage;
        return $"你是翻译助手。请把用户发来的文本{target}。只输出译文，不要解释或添加其他内容。";
    }
}
