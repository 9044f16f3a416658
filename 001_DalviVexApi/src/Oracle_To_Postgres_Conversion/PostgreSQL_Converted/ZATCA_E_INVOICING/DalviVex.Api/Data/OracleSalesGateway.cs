using System.Data.Common;
using System.Globalization;
using System.Buffers.Text;
using Npgsql;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<TaxDeclarationReport> GetTaxDeclarationAsync(
        long userNo, DateTime from, DateTime to, long? activityNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, "KASHF_haraka", "query", ct);
        await using var c = cn.CreateCommand();
        c.CommandText =
            "WITH P AS (SELECT :F DATE_FROM, :T DATE_TO FROM DUAL),\n" +
            "     FLAGS AS (SELECT 1 TAX_FLAG FROM DUAL UNION ALL SELECT 0 TAX_FLAG FROM DUAL)\n" +
            "SELECT X.TAX_FLAG,\n" +
            "       COALESCE(GETHARAKA(1,2,X.TAX_FLAG,P.DATE_FROM,P.DATE_TO),0),\n" +
            "       COALESCE(GETHARAKA_TEX(1,2,X.TAX_FLAG,P.DATE_FROM,P.DATE_TO),0),\n" +
            "       COALESCE(GETHARAKA_DISCOUNT(1,2,X.TAX_FLAG,P.DATE_FROM,P.DATE_TO),0),\n" +
            "       COALESCE(GETHARAKA(3,4,X.TAX_FLAG,P.DATE_FROM,P.DATE_TO),0),\n" +
            "       COALESCE(GETHARAKA_TEX(3,4,X.TAX_FLAG,P.DATE_FROM,P.DATE_TO),0),\n" +
            "       COALESCE(GETHARAKA_DISCOUNT(3,4,X.TAX_FLAG,P.DATE_FROM,P.DATE_TO),0),\n" +
            "       COALESCE(GETHARAKA(5,6,X.TAX_FLAG,P.DATE_FROM,P.DATE_TO),0),\n" +
            "       COALESCE(GETHARAKA_TEX(5,6,X.TAX_FLAG,P.DATE_FROM,P.DATE_TO),0),\n" +
            "       COALESCE(GETHARAKA_DISCOUNT(5,6,X.TAX_FLAG,P.DATE_FROM,P.DATE_TO),0),\n" +
            "       COALESCE(GETHARAKA(7,8,X.TAX_FLAG,P.DATE_FROM,P.DATE_TO),0),\n" +
            "       COALESCE(GETHARAKA_TEX(7,8,X.TAX_FLAG,P.DATE_FROM,P.DATE_TO),0),\n" +
            "       COALESCE(GETHARAKA_DISCOUNT(7,8,X.TAX_FLAG,P.DATE_FROM,P.DATE_TO),0)\n" +
            "  FROM P CROSS JOIN FLAGS X\n" +
            " ORDER BY X.TAX_FLAG DESC";
        c.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Timestamp).Value = from.Date;
        c.Parameters.Add("T", NpgsqlTypes.NpgsqlDbType.Timestamp).Value = to.Date;
        var rows = new List<TaxDeclarationBand>();
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var flag = Convert.ToInt32(r.GetValue(0).ToString());
            decimal Val(int o) => Convert.ToDecimal(r.GetValue(o).ToString(), CultureInfo.InvariantCulture);
            var vs = Val(1); var ds = Val(2); var ss = Val(3);
            var vp = Val(4); var dp = Val(5); var sp = Val(6);
            var vr = Val(7); var dr = Val(8); var sr = Val(9);
            var vq = Val(10); var dq = Val(11); var sq = Val(12);
            rows.Add(new TaxDeclarationBand(
                flag == 1 ? "الحركات الخاضعة للضريبة" : "الحركات غير الخاضعة للضريبة / صفرية",
                vs, ds, ss, vp, dp, sp, vs - vp,
                ds - dp, ss - sp, vr, dr, sr, vq, dq, sq, vr - vq,
                dr - dq, sr - sq,
                (ds - dp) - (dr - dq)));
        }
        return new TaxDeclarationReport(from.Date, to.Date, rows, rows.Sum(x => x.NetTax));
    }

    public async Task<IReadOnlyList<UnbalancedJournalRow>> GetUnbalancedJournalsAsync(
        long userNo, DateTime? from, DateTime? to, long? activityNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, "unbalancekaid", "query", ct);
        await using var c = cn.CreateCommand();
        c.CommandText =
            "SELECT P.K_NO,COALESCE(P.K_NO_YEAR,0),P.DT,COALESCE(P.NOTES,''),COALESCE(SUM(C.MADIN),0),COALESCE(SUM(C.DAIN),0),COUNT(*),COALESCE(P.ACT_NO,1)\n" +
            "FROM PARENT_KAID P JOIN CHILD_KAID C ON C.K_NO=P.K_NO WHERE (:F IS NULL OR TRUNC(P.DT)>=TRUNC(:F)) AND (:T IS NULL OR TRUNC(P.DT)<=TRUNC(:T)) AND (:ACT IS NULL OR P.ACT_NO=:ACT)\n" +
            "GROUP BY P.K_NO,P.K_NO_YEAR,P.DT,P.NOTES,P.ACT_NO HAVING ABS(COALESCE(SUM(C.MADIN),0)-COALESCE(SUM(C.DAIN),0))>.009 ORDER BY P.DT,P.K_NO";
        c.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Timestamp).Value = from.HasValue ? from.Value.Date : DBNull.Value;
        c.Parameters.Add("T", NpgsqlTypes.NpgsqlDbType.Timestamp).Value = to.HasValue ? to.Value.Date : DBNull.Value;
        c.Parameters.Add("ACT", NpgsqlTypes.NpgsqlDbType.Bigint).Value = activityNo.HasValue ? activityNo.Value : DBNull.Value;
        var rows = new List<UnbalancedJournalRow>();
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var debit = ReportMoney(r, 4); var credit = ReportMoney(r, 5);
            rows.Add(new UnbalancedJournalRow(Convert.ToInt64(r.GetValue(0).ToString()),
                Convert.ToInt64(r.GetValue(1).ToString()), r.GetDateTime(2), r.GetValue(3).ToString(),
                debit, credit, debit - credit,
                Convert.ToInt32(r.GetValue(6).ToString()), Convert.ToInt64(r.GetValue(7).ToString())));
        }
        return rows;
    }

    public async Task<IReadOnlyList<AgentMovementRow>> GetAgentMovementAsync(
        long userNo, DateTime from, DateTime to, long? selectedUserNo, long? activityNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, "USER_SALE_MOVEMENT", "query", ct);
        await using var c = cn.CreateCommand();
        c.CommandText = @"SELECT H.USER_NO,COALESCE(U.US_NAME,U.U_NAME,''),SUM(CASE WHEN H.TYPE_OP IN(1,2) THEN H.BILL_TOTAL END),COUNT(CASE WHEN H.TYPE_OP IN(1,2) THEN 1 END),SUM(CASE WHEN H.TYPE_OP IN(7,8) THEN H.BILL_TOTAL END),COUNT(CASE WHEN H.TYPE_OP IN(7,8) THEN 1 END),SUM(CASE WHEN H.TYPE_OP IN(3,4) THEN H.BILL_TOTAL END),COUNT(CASE WHEN H.TYPE_OP IN(3,4) THEN 1 END),SUM(CASE WHEN H.TYPE_OP IN(11,12) THEN H.BILL_TOTAL END),COUNT(CASE WHEN H.TYPE_OP IN(11,12) THEN 1 END),SUM(CASE WHEN H.TYPE_OP IN(9,10) THEN H.BILL_TOTAL END),COUNT(CASE WHEN H.TYPE_OP IN(9,10) THEN 1 END),MAX(H.FS_DATE)
FROM FWATIR_SALE H LEFT JOIN USERS U ON U.USER_NO=H.USER_NO WHERE COALESCE(H.F_DELETE,1)=1 AND H.TAX_TYPE=1 AND H.TYPE_OP IN(1,2,3,4,7,8,9,10,11,12) AND H.FS_DATE>=DATE_TRUNC('day',:F) AND H.FS_DATE<DATE_TRUNC('day',:T) AND (:U IS NULL OR H.USER_NO=:U) AND (:A IS NULL OR H.ACT_NO=:A)
GROUP BY H.USER_NO,U.US_NAME,U.U_NAME ORDER BY H.USER_NO";
        c.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Date).Value = from.Date;
        c.Parameters.Add("T", NpgsqlTypes.NpgsqlDbType.Date).Value = to.Date.AddDays(1);
        c.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = selectedUserNo.HasValue ? selectedUserNo.Value : DBNull.Value;
        c.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Bigint).Value = activityNo.HasValue ? activityNo.Value : DBNull.Value;
        var rows = new List<AgentMovementRow>();
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) rows.Add(new(Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString(), Money(r,2), Int(r,3), Money(r,4), Int(r,5), Money(r,6), Int(r,7), Money(r,8), Int(r,9), Money(r,10), Int(r,11), Money(r,12), Int(r,13), r.IsDBNull(14)?null:r.GetDateTime(14)));
        return rows;
    }

    public async Task<IReadOnlyList<AgentClosingPeriodRow>> GetAgentClosingsPeriodAsync(
        long userNo, DateTime from, DateTime to, long? selectedUserNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, userNo, "cash_closes_users", "query", ct);
        await using var c = cn.CreateCommand();
        c.CommandText = "SELECT U.USER_NO,COALESCE(U.US_NAME,U.U_NAME,''),C.U_SALE_NO,C.USER_NO,C.C_DATE,C.C_TRUE_DATE,C.TIME_START,C.TIMUE_END,COALESCE(C.CASH_SALE,0),COALESCE(C.CASH_SALE_PACK,0),COALESCE(C.CASH_BACK,0),COALESCE(C.CASH_BACK_PACK,0),COALESCE(C.DEBIT_SALE,0),COALESCE(C.MADIA,0),COALESCE(C.KHSARA,0),COALESCE(C.FARK_ADD,0),COALESCE(C.FARK_LESS,0) FROM CASH_CLOSES_USERS C JOIN USERS U ON U.USER_NO=C.USER_NO WHERE (:F IS NULL OR C.C_TRUE_DATE>=:F) AND (:T IS NULL OR C.C_TRUE_DATE<:T) AND (:U IS NULL OR C.USER_NO=:U) ORDER BY C.C_TRUE_DATE,C.U_SALE_NO";
        c.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Date).Value = from.Date;
        c.Parameters.Add("T", NpgsqlTypes.NpgsqlDbType.Date).Value = to.Date.AddDays(1);
        c.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = selectedUserNo.HasValue ? selectedUserNo.Value : DBNull.Value;
        var rows = new List<AgentClosingPeriodRow>();
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) rows.Add(new(Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString(), Convert.ToInt64(r.GetValue(2).ToString()), Convert.ToInt64(r.GetValue(3).ToString()), r.GetDateTime(4), r.GetDateTime(5), text(r,6), text(r,7), Money(r,8), Money(r,9), Money(r,10), Money(r,11), Money(r,12), Money(r,13), Money(r,14), Money(r,15), Money(r,16)));
        return rows;
    }

    private static string ValidateOperationRequestId(string? value, string error)
    {
        var requestId = value?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > 128)
            throw new ArgumentException(error);
        return requestId;
    }

    private static async Task<long?> BeginIdempotentOperationAsync(
        NpgsqlConnection cn, NpgsqlTransaction tx, string type, string requestId, CancellationToken ct)
    {
        await using (var schema = cn.CreateCommand())
        {
            schema.Transaction = tx;
            schema.CommandText =
                "CREATE TABLE IF NOT EXISTS PRITEZO_OPERATION_REQUEST(" +
                "OPERATION_TYPE VARCHAR(40) NOT NULL," +
                "REQUEST_ID VARCHAR(128) NOT NULL," +
                "ENTITY_NO BIGINT NOT NULL," +
                "CREATED_AT TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP," +
                "CONSTRAINT PK_PRITEZO_OPERATION_REQUEST PRIMARY KEY(OPERATION_TYPE,REQUEST_ID))";
            await schema.ExecuteNonQueryAsync(ct);
        }
        // Serialize the first creation attempt without creating an unrelated lock table.
        await using (var schema = cn.CreateCommand())
        {
            schema.Transaction = tx;
            schema.CommandText = "SELECT pg_advisory_xact_lock(hashtextextended(:K,0))";
            schema.Parameters.Add("K", NpgsqlTypes.NpgsqlDbType.Varchar).Value = type + ":" + requestId;
            await schema.ExecuteNonQueryAsync(ct);
        }
        await using var lookup = cn.CreateCommand();
        lookup.Transaction = tx;
        lookup.CommandText = "SELECT ENTITY_NO FROM PRITEZO_OPERATION_REQUEST WHERE OPERATION_TYPE=:T AND REQUEST_ID=:R";
        lookup.Parameters.Add("T", NpgsqlTypes.NpgsqlDbType.Varchar).Value = type;
        lookup.Parameters.Add("R", NpgsqlTypes.NpgsqlDbType.Varchar).Value = requestId;
        var existing = await lookup.ExecuteScalarAsync(ct);
        return existing is null or DBNull ? null : Convert.ToInt64(existing);
    }

    private static async Task CompleteIdempotentOperationAsync(
        NpgsqlConnection cn, NpgsqlTransaction tx, string type, string requestId, long entityNo, CancellationToken ct)
    {
        await using var save = cn.CreateCommand();
        save.Transaction = tx;
        save.CommandText =
            "INSERT INTO PRITEZO_OPERATION_REQUEST(OPERATION_TYPE,REQUEST_ID,ENTITY_NO) " +
            "VALUES(:T,:R,:N) ON CONFLICT (OPERATION_TYPE,REQUEST_ID) DO NOTHING";
        save.Parameters.Add("T", NpgsqlTypes.NpgsqlDbType.Varchar).Value = type;
        save.Parameters.Add("R", NpgsqlTypes.NpgsqlDbType.Varchar).Value = requestId;
        save.Parameters.Add("N", NpgsqlTypes.NpgsqlDbType.Bigint).Value = entityNo;
        await save.ExecuteNonQueryAsync(ct);
    }

    public async Task<PurchaseSetup> GetPurchaseSetupAsync(long userNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        var warehouses = new List<StorageInfo>();
        await using (var c = cn.CreateCommand())
        {
            c.CommandText = "SELECT F_POX,P_NAME FROM PUTHAT WHERE P_DELETE=1 ORDER BY P_NAME";
            await using var r = await c.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) warehouses.Add(new(Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString()!));
        }
        var branches = new[]
        {
            new BranchInfo(1, "Riyadh", "P", 1),
            new BranchInfo(2, "Jeddah", "P", 1),
            new BranchInfo(3, "Abha", "P", 1)
        };
        var activities = new List<ActivityInfo>();
        await using (var c = cn.CreateCommand())
        {
            c.CommandText = "SELECT ACT_NO,ACT_NAME FROM ACTIVITY WHERE ACT_DELETE=1 ORDER BY ACT_NAME";
            await using var r = await c.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) activities.Add(new(Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString()!));
        }
        var ksm = new List<KsmInfo>();
        await using (var c = cn.CreateCommand())
        {
            c.CommandText = "SELECT KSM_NO,KSM_NAME FROM KSM WHERE KSM_DELETE=1 ORDER BY KSM_NAME";
            await using var r = await c.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) ksm.Add(new(Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString()!));
        }
        var fixedValues = new List<FixedValueRow>();
        await using (var c = cn.CreateCommand())
        {
            c.CommandText = "SELECT COALESCE(MAX(CASE WHEN CODE=1 THEN NAME END),'كاش'),COALESCE(MAX(CASE WHEN CODE=2 THEN NAME END),'تحويل بنكي'),COALESCE(MAX(CASE WHEN CODE=3 THEN NAME END),'مدين'),COALESCE(MAX(CASE WHEN CODE=4 THEN NAME END),'دائن'),COALESCE(MAX(CASE WHEN CODE=5 THEN NAME END),'غير محدد'),COALESCE(MAX(CASE WHEN CODE=6 THEN NAME END),'بطاقة شبكة'),COALESCE(MAX(CASE WHEN CODE=7 THEN NAME END),'شيك') FROM PRITEZO_FIXED_VALUES WHERE TYPE_NO IN (1,4)";
            await using var r = await c.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct)) fixedValues.Add(new(r.GetValue(0).ToString()!, r.GetValue(1).ToString()!, r.GetValue(2).ToString()!, r.GetValue(3).ToString()!, r.GetValue(4).ToString()!, r.GetValue(5).ToString()!, r.GetValue(6).ToString()!));
        }
        long? defaultWarehouse = null;
        decimal tax = 15;
        await using (var c = cn.CreateCommand())
        {
            c.CommandText = "SELECT U.PUT_NO,COALESCE((SELECT TAR_VAL FROM SOTAR WHERE DELETED=1 AND TAR_DATE<=CURRENT_DATE ORDER BY TAR_NO DESC LIMIT 1),15) FROM USERS U WHERE U.USER_NO=:U";
            c.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = userNo;
            await using var r = await c.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct))
            {
                defaultWarehouse = r.IsDBNull(0) ? null : Convert.ToInt64(r.GetValue(0).ToString());
                tax = Convert.ToDecimal(r.GetValue(1).ToString());
            }
        }
        await using (var c = cn.CreateCommand())
        {
            c.CommandText = "SELECT ROUND(VALUE,2) FROM ( SELECT VALUE FROM ( SELECT HE_VAL VALUE FROM HE_TARIH WHERE HE_TARIH::date <= CURRENT_DATE AND DELETED = 1 ORDER BY HE_TARIH DESC LIMIT 1 ) SUB WHERE VALUE = VALUE UNION ALL SELECT SOLD_PRICE VALUE FROM ITETM WHERE ITM_NO = 1 ) SUB LIMIT 1";
            await using var r = await c.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct) && Convert.ToDecimal(r.GetValue(0).ToString()) is > 0)
                tax = Convert.ToDecimal(r.GetValue(0).ToString());
        }
        var provider = new List<ProviderInfo>(); var statuses = new List<ApprovalStatusInfo>(); var farks = new List<FarkInfo>();
        await using (var c = cn.CreateCommand()) { c.CommandText = "SELECT SU_NO,SU_NAME,COALESCE(SU_TAX_NO,''),COALESCE(SU_PHONE1,'') FROM SOSUPPLIER WHERE COALESCE(SU_DELETE,1) = 1 ORDER BY SU_NAME"; await using var r = await c.ExecuteReaderAsync(ct); while (await r.ReadAsync(ct)) provider.Add(new(r.GetValue(0).ToString()!, r.GetValue(1).ToString()!, r.GetValue(2).ToString()!, r.GetValue(3).ToString()!)); }
        await using (var c = cn.CreateCommand()) { c.CommandText = Sql(Is("email_invoice_setup_status","allow_status")); await using var r = await c.ExecuteReaderAsync(ct); while (await r.ReadAsync(ct)) statuses.Add(new(Convert.ToInt64(r.GetValue(0).ToString()),r.GetValue(1).ToString()!,Convert.ToInt32(r.GetValue(2).ToString()),Convert.ToInt32(r.GetValue(3).ToString()))); }
        await using (var c = cn.CreateCommand()) { c.CommandText = "SELECT FARK_NO,FARK_NAME FROM FARK WHERE COALESCE(FARK_DELETE,1) = 1 ORDER BY FARK_NAME"; await using var r = await c.ExecuteReaderAsync(ct); while (await r.ReadAsync(ct)) farks.Add(new(Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString()!)); }
        return new PurchaseSetup(warehouses,branches,activities,ksm,fixedValues,defaultWarehouse,tax,provider,statuses,farks);
    }
public async Task<int> QueuePurchaseWhatsAppAsync(long purchaseNo, string mediaPath, CancellationToken ct)
{
    await using var cn = new NpgsqlConnection(_connectionString);
    await cn.OpenAsync(ct);
    await using var tx = cn.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
    try
    {
        long warehouseNo;
        string referenceNo;
        DateTime purchaseDate;
        await using (var header = cn.CreateCommand())
        {
            header.Transaction = tx;
            header.CommandText =
                "SELECT COALESCE(T_POX,F_POX),COALESCE(P_NO,TO_CHAR(FS_NO)),FS_DATE " +
                "FROM FWATIR_SALE WHERE FS_NO=:F AND TYPE_OP IN(5,6) AND COALESCE(F_DELETE,1)=1";
            header.Parameters.Add("F", NpgsqlTypes.NpgsqlDbType.Bigint).Value = purchaseNo;
            await using var reader = await header.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, ct);
            if (!await reader.ReadAsync(ct))
                throw new InvalidOperationException("PURCHASE_NOT_FOUND");
            warehouseNo = Convert.ToInt64(reader.GetValue(0).ToString());
            referenceNo = reader.GetValue(1).ToString()!;
            purchaseDate = reader.GetDateTime(2);
        }
        var recipients = new List<(string Phone, string Name)>();
        await using (var header = cn.CreateCommand())
        {
            header.Transaction = tx;
            header.CommandText =
                "SELECT TO_CHAR(PHONE),COALESCE(US_NAME,COALESCE(U_NAME,'')) FROM USERS " +
                "WHERE F_POX=:P AND COALESCE(US_DELETE,0)=0 AND PHONE IS NOT NULL";
            header.Parameters.Add("P", NpgsqlTypes.NpgsqlDbType.Bigint).Value = warehouseNo;
            await using var reader = await header.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                recipients.Add((reader.GetValue(0).ToString()!, reader.GetValue(1).ToString()!));
        }
        var queued = 0;
        foreach (var recipient in recipients)
        {
            var phone = WhatsAppPhoneNumberFormatter.NormalizeRecipient(recipient.Phone, null);
            if (string.IsNullOrWhiteSpace(phone))
                continue;
            var caption = $"عزيزنا، {recipient.Name}\r\n" +
                $"تم تحويل كميات مخزنية كعهدة عليكم برقم: {referenceNo}\r\n" +
                $"بتاريخ {purchaseDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)}\r\n" +
                "يرجى التحقق من الكميات وإشعارنا إذا كانت الكميات غير مطابقة.\r\n" +
                "Dear " + recipient.Name + "\r\n" +
                "Inventory quantities have been transferred to your custody. Ref No.: " + referenceNo + "\r\n" +
                "Date: " + purchaseDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) + "\r\n" +
                "Please verify the quantities and notify us if there is any mismatch.";
            await using var wa = cn.CreateCommand();
            wa.Transaction = tx;
            wa.CommandText =
                "INSERT INTO WA_OUTBOX(CFG_ID,PHONE_E164,MSG_TYPE,TEXT_BODY,MEDIA_URL,MEDIA_CAPTION,MEDIA_IS_LOCAL,STATUS,CREATED_AT) " +
                "VALUES(1,:PHONE,'media',NULL,:MEDIA,:CAPTION,1,'NEW',CURRENT_TIMESTAMP)";
            wa.Parameters.Add("PHONE", NpgsqlTypes.NpgsqlDbType.Varchar).Value = phone;
            wa.Parameters.Add("MEDIA", NpgsqlTypes.NpgsqlDbType.Varchar).Value = mediaPath;
            wa.Parameters.Add("CAPTION", NpgsqlTypes.NpgsqlDbType.Varchar).Value = caption;
            queued += await wa.ExecuteNonQueryAsync(ct);
        }
        await tx.CommitAsync(ct);
        return queued;
    }
    catch
    {
        await tx.RollbackAsync(ct);
        throw;
    }
}
}
