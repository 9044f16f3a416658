/*
 * Data shapes for campaign setup: a selection flag, a default representative number, and lists of
 * number-name pairs.
 */
namespace DalviVex.Api.Contracts;

/// <summary>
/// One number-name pair, used for both the region and the representative lists.
/// </summary>
public sealed record WhatsAppCampaignLookup(long No, string Name);

public sealed record WhatsAppCampaignSetup(
    bool CanSelectRepresentative,
    long DefaultRepresentativeNo,
    IReadOnlyList<WhatsAppCampaignLookup> Regions,
    IReadOnlyList<WhatsAppCampaignLookup> Representatives);
