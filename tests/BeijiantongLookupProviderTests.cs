/*
 * Drives the parts look-up provider through FakeHttpHandler with canned JSON. It checks the
 * request URL, how the first result is mapped, how nulls and missing results come back, and which
 * failures become PartLookupException messages.
 */
using System.Net;

namespace Qingyi.Core.Tests;

public sealed class BeijiantongLookupProviderTests
{
    /// <summary>
    /// Holds two results so the mapping test can show that only the first is used; the second has
    /// just an id.
    /// </summary>
    private const string OneResult = """
        {"results": [{
            "id": 42, "public_code": "P-42", "standard_name_cn": "离心泵机械密封", "standard_name_en": "Mechanical seal",
            "brand": "Flowserve", "model": "QB-50", "cnooc_material_code": "M-100", "match_score": 98,
            "match_type": "exact", "matched_field": "model", "matched_value": "QB-50",
            "price_range": {"price_min": 120.5, "price_max": 300, "currency": "USD"},
            "lead_time_public": "2周", "public_supply_display_label": "现货"
        }, {"id": 7}]}
        """;

    [Fact]
    public async Task SearchBestAsksTheEscapedTrimmedQueryAndMapsTheFirstResult()
    {
        var handler = new FakeHttpHandler(_ => FakeHttpHandler.Json(OneResult));
        var provider = new BeijiantongLookupProvider(new HttpClient(handler), "https://parts.example.test/");

        var part = await provider.SearchBestAsync("  QB 50&x ", CancellationToken.None);

        // The query is trimmed and escaped, so "  QB 50&x " is sent as q=QB%2050%26x, and the base
        // URL's trailing slash is not doubled.
        Assert.Equal(
            "https://parts.example.test/api/public/search?q=QB%2050%26x",
            Assert.Single(handler.Requests).RequestUri!.AbsoluteUri);
        // Integer 300 becomes 300m, and DetailUrl is the base URL plus items/ and the id.
        Assert.Equal(
            new PartLookupResult(
                42, "P-42", "离心泵机械密封", "Mechanical seal", "Flowserve", "QB-50", "M-100", 98,
                "exact", "model", "QB-50", 120.5m, 300m, "USD", "2周", "现货",
                new Uri("https://parts.example.test/items/42")),
            part);
    }

    [Fact]
    public async Task NullNumbersAreReadAsMissing()
    {
        var body = """{"results": [{"id": 7, "match_score": null, "price_range": {"price_min": null, "price_max": 300}}]}""";
        // Built without a base URL, since only the response body matters here.
        var provider = new BeijiantongLookupProvider(new HttpClient(new FakeHttpHandler(_ => FakeHttpHandler.Json(body))));

        var part = await provider.SearchBestAsync("seal", CancellationToken.None);

        // A null match_score reads as 0 and a null price_min as null, while price_max keeps its
        // value.
        Assert.Equal((0, null, 300m), (part!.MatchScore, part.PriceMin, part.PriceMax));
    }

    [Theory]
    [InlineData(" a ", """{"results": []}""")]
    [InlineData("seal", """{"results": []}""")]
    [InlineData("seal", """{"items": []}""")]
    public async Task ShortQueriesAndNoResultsGiveNull(string query, string body)
    {
        var handler = new FakeHttpHandler(_ => FakeHttpHandler.Json(body));
        var provider = new BeijiantongLookupProvider(new HttpClient(handler));

        Assert.Null(await provider.SearchBestAsync(query, CancellationToken.None));
        // A request goes out only when the trimmed query has at least two characters: " a " trims
        // to one and returns null without a call, and a body with no results array also gives
        // null.
        Assert.Equal(query.Trim().Length >= 2, handler.Requests.Count == 1);
    }

    [Theory]
    [InlineData(HttpStatusCode.TooManyRequests, "{}", "过于频繁")]
    [InlineData(HttpStatusCode.BadGateway, "{}", "（502）")]
    [InlineData(HttpStatusCode.OK, "<html>", "格式异常")]
    public async Task FailuresThrowPartLookupException(HttpStatusCode status, string body, string message)
    {
        var handler = new FakeHttpHandler(_ => FakeHttpHandler.Json(body, status));
        var provider = new BeijiantongLookupProvider(new HttpClient(handler));

        var exception = await Assert.ThrowsAsync<PartLookupException>(
            () => provider.SearchBestAsync("seal", CancellationToken.None));
        Assert.Contains(message, exception.Message);
    }
}
