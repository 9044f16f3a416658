/*
 * Loads one expense document and its lines on a single connection. It first checks the user's
 * query permission on the form, then reads the header from FWATIR_SALE, then the line rows from
 * TAFASIL_SALE, and builds a TaxExpenseDocument from both. Null is returned when no header
 * matches, so the lines query runs only for a found document.
 */
using Npgsql;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<TaxExpenseDocument?> GetTaxExpenseAsync(long no, long userNo, CancellationToken ct)
    {
        await using (var c = new NpgsqlConnection(_connectionString)) {
            await c.OpenAsync(ct);
            await RequireFormPermissionAsync(c, userNo, "fwatir_expenses", "query", ct);
            long workType,box;DateTime date;int typeOp;long? customer,boxOut;string custName,pNo,notes;
            await using (var header = c.CreateCommand()) {
                // Only rows with TYPE_OP 5 or 6, a non-null BOXIN and an F_DELETE that is null or
                // 1 match; any other FS_NO gives null.
                header.CommandText = "SELECT COALESCE(TW_NO,0),FS_DATE,TYPE_OP,T_NO,COALESCE(CUST_NAME,''),BOXIN,BOXOUT,COALESCE(P_NO,''),COALESCE(NOTES,'') FROM FWATIR_SALE WHERE FS_NO=:F AND TYPE_OP IN(5,6) AND BOXIN IS NOT NULL AND COALESCE(F_DELETE,1)=1"; header.Parameters.Add("F",NpgsqlTypes.NpgsqlDbType.Bigint).Value=no;
                await using (var r=await header.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow,ct)) {
                    if(!await r.ReadAsync(ct))return null;
                    // T_NO and BOXOUT become null when the column is null, while a null TW_NO
                    // already arrives as 0 through COALESCE.
                    workType=Convert.ToInt64(r.GetValue(0).ToString());date=r.GetDateTime(1);typeOp=Convert.ToInt32(r.GetValue(2).ToString());customer=r.IsDBNull(3)?null:Convert.ToInt64(r.GetValue(3).ToString());custName=r.GetValue(4).ToString()!;box=Convert.ToInt64(r.GetValue(5).ToString());boxOut=r.IsDBNull(6)?null:Convert.ToInt64(r.GetValue(6).ToString());pNo=r.GetValue(7).ToString()!;notes=r.GetValue(8).ToString()!;
                }
            }
            var lines=new List<TaxExpenseLine>();
            await using (var rows=c.CreateCommand()) {
                // The amount takes COST_BEFOR_ADAD first, then COST_BEFOR, then 0, and a missing
                // name gets a fixed default. Rows with a null M are skipped, and the rest come
                // back in M order.
                rows.CommandText="SELECT COALESCE(IT_NO,0),COALESCE(BARCODE,''),COALESCE(IT_NAME,'مصروف'),COALESCE(COST_BEFOR_ADAD,COALESCE(COST_BEFOR,0)),COALESCE(TEXPERCENT,0) FROM TAFASIL_SALE WHERE FS_NO=:F AND M IS NOT NULL ORDER BY M";rows.Parameters.Add("F",NpgsqlTypes.NpgsqlDbType.Bigint).Value=no;
                await using (var l=await rows.ExecuteReaderAsync(ct)) {
                    while(await l.ReadAsync(ct))lines.Add(new TaxExpenseLine(Convert.ToInt64(l.GetValue(0).ToString()),l.GetValue(1).ToString()!,l.GetValue(2).ToString()!,Convert.ToDecimal(l.GetValue(3).ToString()),Convert.ToDecimal(l.GetValue(4).ToString())));
                    // Returning inside the using blocks still disposes the reader, the command and
                    // the connection.
                    return new TaxExpenseDocument(no,workType,date,typeOp,customer,custName,box,boxOut,pNo,notes,lines);
                }
            } }
    }
}
