/*
 * Immutable request and response shapes for auto-parts data: grouped lookup lists, a save request
 * for one lookup entry, and an item's optional classification links with alternate item numbers.
 */
namespace DalviVex.Api.Contracts;

public sealed record AutoPartsSetup(
    IReadOnlyList<AutoPartsLookup> Brands,
    IReadOnlyList<AutoPartsLookup> Models,
    IReadOnlyList<AutoPartsLookup> Origins,
    IReadOnlyList<AutoPartsLookup> Qualities);

/// <summary>
/// Kind is a plain string with no shown validation; No, Name and BrandNo are nullable, so any of
/// them may be omitted.
/// </summary>
public sealed record AutoPartsLookupSaveRequest(
    long UserNo,
    string Kind,
    long? No,
    string? Name,
    long? BrandNo);

public sealed record AutoPartsItemDetail(
    long ItemNo,
    long? BrandNo,
    long? ModelNo,
    long? OriginNo,
    long? QualityNo,
    IReadOnlyList<long> AlternateItemNos);

/// <summary>
/// AlternateItemNos is nullable here, unlike in AutoPartsItemDetail.
/// </summary>
public sealed record AutoPartsItemSaveRequest(
    long UserNo,
    long ItemNo,
    long? BrandNo,
    long? ModelNo,
    long? OriginNo,
    long? QualityNo,
    IReadOnlyList<long>? AlternateItemNos);
