/*
 * A campaign recipient that must have a Phone and a Source.
 */
namespace DalviVex.Api.Contracts;

public sealed record WhatsAppCampaignRecipient(
    long? CustomerNo,
    string? Name,
    string Phone,
    string Source,
    string? Segment,
    DateTime? LastSaleDate);
