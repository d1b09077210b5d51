/*
 * Sends a search request to a remote part-search endpoint and turns its first JSON hit into a
 * PartLookupResult. SearchBestAsync builds the request from the base URI fixed in the constructor.
 * It turns transport, rate-limit, status and JSON failures into PartLookupException with
 * user-facing messages. It returns null for a too-short query or an empty result list. ParseResult
 * reads each field through lenient helpers that give empty strings, zero or null for missing or
 * mistyped values, so a partial record still yields a result.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Qingyi.Core;

public sealed class BeijiantongLookupProvider
{
    public const string DefaultBaseUrl = "https://beijiantong.com";

    private readonly HttpClient _client;
    private readonly Uri _baseUri;

    public BeijiantongLookupProvider(HttpClient client, string baseUrl = DefaultBaseUrl)
    {
        _client = client;
        _baseUri = new Uri(baseUrl.TrimEnd('/') + "/", UriKind.Absolute);
    }

    public async Task<PartLookupResult?> SearchBestAsync(
        string query,
        CancellationToken cancellationToken)
    {
        var cleanQuery = query.Trim();
        // A query shorter than two characters after trimming, such as " a ", returns null without
        // sending anything.
        if (cleanQuery.Length < 2)
        {
            return null;
        }

        var requestUri = new Uri(
            _baseUri,
            "api/public/search?q=" + Uri.EscapeDataString(cleanQuery));
        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
        request.Headers.Accept.Add(
            new MediaTypeWithQualityHeaderValue(
                "application/json"));

        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead lets the status checks run before the body is read; the body is
            // then streamed straight into the parser.
            response = await _client.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
        }
        catch (OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation the caller did not request is reported as a timeout; a cancellation
            // the caller did request propagates unchanged.
            throw new PartLookupException("备件通查询超时，请稍后重试。");
        }
        catch (HttpRequestException exception)
        {
            throw new PartLookupException(
                "暂时无法连接备件通，请检查网络后重试。",
                exception);
        }

        using (response)
        {
            // 429 is tested before the general success check so rate limiting gets its own
            // message.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                throw new PartLookupException("备件通查询过于频繁，请稍后再试。");
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new PartLookupException(
                    $"备件通查询失败（{(int)response.StatusCode}）。");
            }

            try
            {
                await using var stream =
                    await response.Content.ReadAsStreamAsync(cancellationToken);
                using var document = await JsonDocument.ParseAsync(
                    stream,
                    cancellationToken: cancellationToken);
                // A missing, non-array or empty results property means no match and returns null,
                // not an error.
                if (!document.RootElement.TryGetProperty("results", out var results) ||
                    results.ValueKind != JsonValueKind.Array ||
                    results.GetArrayLength() == 0)
                {
                    return null;
                }

                // Only the first entry is parsed; any later hits are ignored.
                return ParseResult(results[0]);
            }
            catch (JsonException exception)
            {
                throw new PartLookupException(
                    "备件通返回的数据格式异常。",
                    exception);
            }
        }
    }

    private PartLookupResult ParseResult(JsonElement item)
    {
        var id = ReadInt(item, "id");
        var cnName = ReadString(item, "standard_name_cn");
        var enName = ReadString(item, "standard_name_en");
        var publicCode = ReadString(item, "public_code");
        // The name falls back from the Chinese name to the English name, then the public code,
        // then a fixed placeholder.
        var name = FirstNonEmpty(cnName, enName, publicCode, "未命名备件");
        decimal? priceMin = null;
        decimal? priceMax = null;
        // CNY is kept when there is no price_range object or it has no non-blank currency.
        var currency = "CNY";

        if (item.TryGetProperty("price_range", out var priceRange) &&
            priceRange.ValueKind == JsonValueKind.Object)
        {
            priceMin = ReadDecimal(priceRange, "price_min");
            priceMax = ReadDecimal(priceRange, "price_max");
            currency = FirstNonEmpty(ReadString(priceRange, "currency"), "CNY");
        }

        // The detail link is items/{id} under the base URI; a missing id reads as 0 and gives
        // items/0.
        return new PartLookupResult(
            id,
            publicCode,
            name,
            enName,
            ReadString(item, "brand"),
            ReadString(item, "model"),
            ReadString(item, "cnooc_material_code"),
            ReadInt(item, "match_score"),
            ReadString(item, "match_type"),
            ReadString(item, "matched_field"),
            ReadString(item, "matched_value"),
            priceMin,
            priceMax,
            currency,
            ReadString(item, "lead_time_public"),
            ReadString(item, "public_supply_display_label"),
            new Uri(_baseUri, $"items/{id}"));
    }

    private static string ReadString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.String)
        {
            return string.Empty;
        }

        // Surrounding whitespace is trimmed, so a whitespace-only value becomes empty.
        return value.GetString()?.Trim() ?? string.Empty;
    }

    private static int ReadInt(JsonElement element, string name)
    {
        // Fractional or out-of-range numbers such as 3.5 or 3000000000 fail TryGetInt32 and read
        // as 0, the same as an absent value.
        if (!element.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt32(out var number))
        {
            return 0;
        }

        return number;
    }

    private static decimal? ReadDecimal(JsonElement element, string name)
    {
        // Null rather than zero keeps a missing price distinct from a zero price.
        if (!element.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.Number ||
            !value.TryGetDecimal(out var number))
        {
            return null;
        }

        return number;
    }

    private static string FirstNonEmpty(params string[] values)
    {
        // First throws if every value is blank, so each caller ends with a non-blank literal.
        return values.First(value => !string.IsNullOrWhiteSpace(value));
    }
}
