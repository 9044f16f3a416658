/*
 * Immutable records carrying the inputs for saving a drug item, recording a package scan against a
 * purchase, and saving warehouse settings with credentials.
 */
using Npgsql;

namespace DalviVex.Api.Data
{
    /// <summary>
    /// As records, two instances are equal when all eleven fields match.
    /// </summary>
    public sealed record PharmacyItemSave(long UserNo, long ItemNo, string DrugName, string Strength,
        string DosageForm, string Manufacturer, string RegistrationNo, string TraceMode,
        string Gtin, string Barcode, bool Active);

    public sealed record PharmacyPackageReceive(long UserNo, long PurchaseNo, string Scan);

    public sealed record PharmacySettingsSave(long UserNo, long WarehouseNo, string Gln,
        string Username, string Password, string Environment, bool SendEnabled);
}
