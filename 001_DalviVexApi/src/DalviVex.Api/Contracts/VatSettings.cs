/*
 * The settings record reports the VAT rate, an enabled flag and an item count; the per-user save
 * request also carries a price policy string.
 */
namespace DalviVex.Api.Contracts;

public sealed record VatSettings(decimal Rate, bool Enabled, long ItemCount);

public sealed record VatSettingsSaveRequest(
    long UserNo,
    decimal Rate,
    bool Enabled,
    string PricePolicy);
