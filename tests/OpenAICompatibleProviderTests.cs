/*
 * Checks the chat request the provider posts and how each kind of failure becomes a
 * TranslationException message, with FakeHttpHandler capturing the request and scripting the
 * reply.
 */
using System.Net;
using System.Text.Json;

namespace Qingyi.Core.Tests;

public sealed class OpenAICompatibleProviderTests
{
    private static readonly AppSettings Settings =
        new(ApiBaseUrl: "https://ai.example.test/v1/", ApiKey: "sk-test", Model: "model-x");

    [Fact]
    public async Task TranslateAsyncPostsTheChatRequestAndReturnsTheTrimmedContent()
    {
        var handler = new FakeHttpHandler(_ => FakeHttpHandler.Json(
            """{"choices": [{"message": {"role": "assistant", "content": "  mechanical seal \n"}}]}"""));

        var result = await new OpenAICompatibleProvider(new HttpClient(handler), Settings)
            .TranslateAsync(new TranslationRequest("机械密封", "English"), CancellationToken.None);

        // The spaces and the newline around the reply's content are trimmed away.
        Assert.Equal(new TranslationResult("mechanical seal"), result);
        var request = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("https://ai.example.test/v1/chat/completions", request.RequestUri!.AbsoluteUri);
        Assert.Equal("Bearer sk-test", request.Headers.Authorization!.ToString());
        var body = JsonDocument.Parse(handler.Bodies[0]).RootElement;
        Assert.Equal("model-x", body.GetProperty("model").GetString());
        // The system prompt names the target language, since English is not 自动.
        Assert.Contains("English", body.GetProperty("messages")[0].GetProperty("content").GetString());
        Assert.Equal("机械密封", body.GetProperty("messages")[1].GetProperty("content").GetString());
        Assert.False(body.GetProperty("stream").GetBoolean());
    }

    /// <summary>
    /// Rows cover the status mapping and three malformed replies: text that is not JSON, an empty
    /// choices array that throws IndexOutOfRangeException inside the provider, and a null content.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "{}", "API Key 被拒绝")]
    [InlineData(HttpStatusCode.Forbidden, "{}", "API Key 被拒绝")]
    [InlineData(HttpStatusCode.TooManyRequests, "{}", "过于频繁")]
    [InlineData(HttpStatusCode.InternalServerError, "{}", "（500）")]
    [InlineData(HttpStatusCode.OK, "not json", "格式异常")]
    [InlineData(HttpStatusCode.OK, """{"choices": []}""", "格式异常")]
    [InlineData(HttpStatusCode.OK, """{"choices": [{"message": {"content": null}}]}""", "格式异常")]
    public async Task FailuresThrowTranslationException(HttpStatusCode status, string body, string message)
    {
        var handler = new FakeHttpHandler(_ => FakeHttpHandler.Json(body, status));

        var exception = await Assert.ThrowsAsync<TranslationException>(
            () => new OpenAICompatibleProvider(new HttpClient(handler), Settings)
                .TranslateAsync(new TranslationRequest("text", "自动"), CancellationToken.None));
        Assert.Contains(message, exception.Message);
    }
}
