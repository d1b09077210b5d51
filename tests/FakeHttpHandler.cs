/*
 * Lets a test build an HttpClient around a response function and afterwards assert on the URL,
 * headers and body of each call.
 */
using System.Net;
using System.Text;

namespace Qingyi.Core.Tests;

/// <summary>Answers each request with the response the test gives and keeps what was sent.</summary>
internal sealed class FakeHttpHandler(Func<HttpRequestMessage, HttpResponseMessage> respond)
    : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];

    public List<string> Bodies { get; } = [];

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        Requests.Add(request);
        // Bodies are read during the send because OpenAICompatibleProvider disposes its request
        // message when TranslateAsync returns.
        Bodies.Add(request.Content is null
            ? string.Empty
            : await request.Content.ReadAsStringAsync(cancellationToken));
        var response = respond(request);
        // Gives responses a RequestMessage so the update clients can read the final request URI.
        response.RequestMessage ??= request;
        return response;
    }
}
