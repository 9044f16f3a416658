/*
 * Declares one immutable positional record that holds a party's fields as a single flat row.
 */
namespace DalviVex.Api.Contracts;

/// <summary>
/// Each parameter becomes an init-only property, and equality compares every field; the nullable
/// types mark the fields that may be left empty.
/// </summary>
public sealed record PartyRow(
    long No, string Name, int PartyType, string? Phone, string? Mobile, string? Email, string? Address, string? Note,
    long ActivityNo, long? CustomerGroupNo, decimal OpeningBalance, decimal CreditLimit, int? CreditSaleState,
    string? TaxNo, string? CommercialRegister, string? City, string? Zone, string? Street, string? Building,
    string? PostCode, string? UnitNo, long? AssignedUserNo);
