/*
 * Builds the tax expense setup from two lookup lists, work types and customers, which LookupsAsync
 * loads concurrently.
 */
using Npgsql;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<TaxExpenseSetup> GetTaxExpenseSetupAsync(long userNo, CancellationToken ct)
    {
        // Deleted rows are left out, and a null name shows as the number. Customers also need
        // SHOW2 and F_ACTIVE to be unset or 1 and a positive T_NO.
        Task<List<MasterLookup>> Tw() => LookupsAsync(userNo, "SELECT TW_NO,COALESCE(TW_NAME,TW_NO::text) FROM FWATIR_TYPE_WORK WHERE COALESCE(F_DEL,1)=1 ORDER BY TW_NO", ct, null);
        Task<List<MasterLookup>> Custs() => LookupsAsync(userNo, "SELECT T_NO,COALESCE(NAME,T_NO::text) FROM FWA_CUST WHERE COALESCE(FDEL,1)=1 AND COALESCE(SHOW2,1)=1 AND COALESCE(F_ACTIVE,1)=1 AND T_NO>0 ORDER BY NAME", ct, null);
        using var la=Tw();using var lb=Custs();await Task.WhenAll(la,lb);return new TaxExpenseSetup(la.Result,lb.Result);
    }
}
