/*
 * Immutable part lookup result; as the lookup provider builds it, absent text is empty, absent
 * integers are zero and absent prices are null.
 */
namespace Qingyi.Core;

public sealed record PartLookupResult(
    int Id,
    string PublicCode,
    string Name,
    string EnglishName,
    string Brand,
    string Model,
    string MaterialCode,
    int MatchScore,
    string MatchType,
    string MatchedField,
    string MatchedValue,
    decimal? PriceMin,
    decimal? PriceMax,
    string Currency,
    string LeadTime,
    string SupplyStatus,
    Uri DetailUrl
);
