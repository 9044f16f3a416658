using System;
using System.Collections.Generic;

namespace DalviVex.Api.Contracts;

/// <summary>
/// Carries the WhatsApp provider configuration shown on the settings page,
/// including whether a sender password is already stored.
/// </summary>
public sealed record WhatsAppSettings(
    long? ConfigId,
    string CompanyCode,
    string Sender,
    string UserName,
    string Password,
    string SenderPhone,
    string DefaultRecipientPhone,
    bool Enabled,
    bool PasswordConfigured,
    string ManagementPhone,
    bool NotifyManagement,
    bool NotifyActor,
    IReadOnlyDictionary<string, string> ManagementRules);

/// <summary>
/// Request body for saving the WhatsApp provider settings from the app.
/// </summary>
public sealed record WhatsAppSettingsSaveRequest(
    long UserNo,
    string CompanyCode,
    string Sender,
    string UserName,
    string Password,
    string SenderPhone,
    string DefaultRecipientPhone,
    bool Enabled,
    string ManagementPhone = null,
    bool NotifyManagement = false,
    bool NotifyActor = true,
    long? ConfigId = null,
    IReadOnlyDictionary<string, string> ManagementRules = null,
    string? BaseUrl = null);

/// <summary>
/// Request body for sending a customer account statement over WhatsApp.
/// </summary>
public sealed record AccountStatementWhatsAppRequest(
    long UserNo,
    long AccountNo,
    DateTime From,
    DateTime To,
    long? ActivityNo,
    string Phone);
