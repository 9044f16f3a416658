/*
 * Declares immutable positional records that carry lookup rows and save requests; each compares by
 * value and holds no behavior.
 */
namespace DalviVex.Api.Contracts;

public sealed record SimpleMasterRow(long No, string Name, bool IsDefault);

/// <summary>
/// When callers leave out IsDefault it is false, and No is nullable, so a request may carry no row
/// number.
/// </summary>
public sealed record SimpleMasterSaveRequest(long UserNo, long? No, string Name, bool IsDefault = false);

/// <summary>
/// The nullable numeric members, such as OpeningBalance or AssignedUserNo, may hold null, unlike
/// PartyType and UserNo.
/// </summary>
public sealed record PartySaveRequest(
    long UserNo,
    long? No,
    int PartyType,
    string Name,
    string Phone,
    string Mobile,
    string Email,
    string Address,
    string Note,
    long? ActivityNo,
    long? CustomerGroupNo,
    decimal? OpeningBalance,
    decimal? CreditLimit,
    int? CreditSaleState,
    string TaxNo,
    string CommercialRegister,
    string City,
    string Zone,
    string Street,
    string Building,
    string PostCode,
    string UnitNo,
    long? AssignedUserNo);
