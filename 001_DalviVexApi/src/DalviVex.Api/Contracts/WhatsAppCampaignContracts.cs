namespace DalviVex.Api.Contracts;

/// <summary>
/// مرفق حملة واتساب.
/// </summary>
public sealed record WhatsAppCampaignAttachment(string Token, string Caption);

/// <summary>
/// طلب تنفيذ حملة واتساب.
/// </summary>
public sealed record WhatsAppCampaignRequest(
    long UserNo,
    string Message,
    string AttachmentToken,
    IReadOnlyList<string> Phones,
    IReadOnlyList<WhatsAppCampaignAttachment> Attachments,
    long? RegionNo = null,
    long? SelectedUserNo = null);

/// <summary>
/// ملخص قبول الحملة.
/// </summary>
public sealed record WhatsAppCampaignResponse(
    int Requested,
    int Queued,
    int Invalid,
    int Duplicate);
