/*
 * Immutable record naming an account, its party type and the phone used for WhatsApp statements.
 */
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Contracts;

public sealed record AccountStatementWhatsAppRecipient(
    long AccountNo,
    string AccountName,
    string PartyType,
    string Phone,
    bool UsedInstitutionFallback);
