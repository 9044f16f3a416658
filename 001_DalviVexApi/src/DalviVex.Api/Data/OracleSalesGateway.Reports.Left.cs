/*
 * Serves warehouse inquiries and stock postings over PostgreSQL through Npgsql. Read paths go
 * through QueryFormAsync, which is given a form name, the user, the "query" permission and a
 * lambda that fills and runs the command it is handed. Write paths open their own connection,
 * check the form permission with RequireFormPermissionAsync, and send the request lines as one
 * jsonb document to a single database function; that function's bigint result becomes the response
 * number. Stock counts move in three steps: they are posted or edited under "gard_mahzan", listed
 * as pending, then approved. At approval each difference is read again from the pending table
 * before the approval function runs.
 */
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway
{
    /// <summary>
    /// The form name is lowercased first, so "KALA_LIST" is accepted and the lowercase name is what
    /// QueryFormAsync receives. Any name other than the two listed fails with
    /// UNSUPPORTED_INVENTORY_INQUIRY before a connection is opened.
    /// </summary>
    public async Task<global::DalviVex.Api.Contracts.InventoryInquirySetup> GetInventoryInquirySetupAsync(long userNo,string formName,CancellationToken ct)
    { formName = formName.ToLowerInvariant();
        if(!(formName=="kala_list"||formName=="kala_etelaat")) throw new InvalidOperationException("UNSUPPORTED_INVENTORY_INQUIRY");
        return await QueryFormAsync(
            formName,
            userNo,"query",ct,"");
    }

    /// <summary>
    /// Only the kala_etelaat form is accepted here, in any letter case.
    /// </summary>
    public async Task<IReadOnlyList<global::DalviVex.Api.Contracts.InventoryInquiryRow>> GetInventoryInquiryAsync(long userNo,string formName,long? warehouseNo,long? activityNo,long? categoryNo,string? query,DateTime? fromDate,DateTime? asOfDate,string mode,int? limit,CancellationToken ct)
    { formName=formName.ToLowerInvariant(); if(formName!="kala_etelaat") throw new InvalidOperationException("UNSUPPORTED_INVENTORY_INQUIRY");
        // A null mode falls back to "stock". "stock" adds nothing to the SQL. "price" and "both"
        // add the M_FSM price column. "cips" keeps only items that have a CIPS number.
        string[] allowed=["stock","price","cips","both"];
        mode=(mode??"stock").ToLowerInvariant();
        if(!allowed.Contains(mode)) throw new InvalidOperationException("INVALID_INQUIRY_FIELD");
        // Inside the lambda, each warehouse number from ReadAccessibleWarehouseNosAsync is checked
        // with RequireWarehouseAccessAsync, and only then is the warehouse argument required.
        return await QueryFormAsync(
            formName,
            userNo,"query",ct,async c=>{ long?[] wh=await ReadAccessibleWarehouseNosAsync(c,userNo,ct); foreach(long id in wh) await RequireWarehouseAccessAsync(c,userNo,id,ct);
            // The base query keeps items with MATREK 2 that have a POX_ED row for the warehouse
            // with CALC 1. The two literal zeros fill fixed column positions. When no price is
            // asked for, a typed NULL keeps the column count and type unchanged for
            // ReadInquiryRows. The category and activity filters apply only for values above zero.
            // The trimmed search text is matched as a substring of the item number text, and,
            // ignoring case, of the CIPS number and the name. Only the limit is concatenated: null
            // becomes 500 and the value is clamped to 1..2000, so 5000 gives 2000 and 0 gives 1.
            if(!warehouseNo.HasValue) throw new InvalidOperationException("WAREHOUSE_REQUIRED"); string sql="SELECT I.IT_NO,COALESCE(I.CIPS_NO,''),I.IT_NAME,COALESCE(I.ACTIVE,''),COALESCE(I.MoVJUDI,0),0,0,COALESCE(I.M_AV,0),"+
            (mode=="price"||mode=="both"?"COALESCE(TC.M_FSM,0)":"CAST(NULL AS DOUBLE PRECISION)")+
            " FROM ITEMS I LEFT JOIN TASNIF_CALAA TC ON TC.IT_NO=I.IT_NO WHERE COALESCE(I.MATREK,0)=2 AND EXISTS(SELECT 1 FROM POX_ED P WHERE P.IT_NO=I.IT_NO AND P.POX_NO=:W AND COALESCE(P.CALC,0)=1)"; c.Parameters.Add("W",NpgsqlDbType.Bigint).Value=warehouseNo.Value; if(categoryNo.HasValue && categoryNo.Value>0){sql+=" AND I.TASNIF=:T"; c.Parameters.Add("T",NpgsqlDbType.Bigint).Value=categoryNo.Value;} if(activityNo.HasValue && activityNo.Value>0){sql+=" AND EXISTS(SELECT 1 FROM POX WHERE POX_NO=:A AND EXISTS(SELECT 1 FROM ANBAR_POX AP JOIN ANBAR A ON A.AN_NO=AP.POX_NO WHERE AP.POX_NO=:W AND A.MV=:A))"; c.Parameters.Add("A",NpgsqlDbType.Bigint).Value=activityNo.Value;} if(!string.IsNullOrWhiteSpace(query)){sql+=" AND (TO_CHAR(I.IT_NO) LIKE '%'||:Q||'%' OR UPPER(COALESCE(I.CIPS_NO,'')) LIKE '%'||UPPER(:Q)||'%' OR UPPER(I.IT_NAME) LIKE '%'||UPPER(:Q)||'%')"; c.Parameters.Add("Q",NpgsqlDbType.Varchar).Value=query.Trim();} if(mode=="cips") sql+=" AND COALESCE(I.CIPS_NO,'')<>''"; sql+=" ORDER BY I.IT_NAME LIMIT "+Math.Clamp(limit??500,1,2000);
        // CommandText is set only here, because the SQL string is built up piece by piece above.
        c.CommandText=sql;
        return await ReadInquiryRows(c,ct);});
    }

    /// <summary>
    /// Returns the movements of one item in one warehouse between from and to, both ends inclusive,
    /// ordered by document date and then document number, after checking warehouse access. Each
    /// value is converted through its text form. F_TYPE passes through NormalizeMovementType. The
    /// party name falls back to the warehouse number as text, the reference to HF_NO, and an empty
    /// barcode to T_POX_BARCODE. Column 7 is always 0 and column 11 is always null.
    /// </summary>
    public async Task<IReadOnlyList<global::DalviVex.Api.Contracts.ItemMovementRow>> GetItemMovementsAsync(long userNo,long itemNo,long warehouseNo,DateTime from,DateTime to,CancellationToken ct)=>await QueryFormAsync("kala_etelaat",userNo,"query",ct,async c=>{await RequireWarehouseAccessAsync(c,userNo,warehouseNo,ct);var rows=new List<global::DalviVex.Api.Contracts.ItemMovementRow>();c.CommandText="SELECT D.ANBAR_DF_NO,D.M,H.DF_DATE,CAST(H.F_TYPE AS INTEGER),D.T_POX_H::BIGINT,COALESCE(P.P_NAME,TO_CHAR(D.T_POX_H::BIGINT)),COALESCE(H.REF_NO,H.HF_NO),CAST(0 AS BIGINT),COALESCE(NULLIF(D.BARCODE,''),TO_CHAR(D.T_POX_BARCODE)),D.ADAD,D.SANAD,CAST(NULL AS TEXT),COALESCE(H.WHO,''),D.A_AVAL,D.A_DOVOM FROM ANBAR_DF_ED D JOIN ANBAR_DF_HD H ON H.DF_NO=D.ANBAR_DF_NO LEFT JOIN POX P ON P.P_NO=D.T_POX_H::BIGINT WHERE D.IT_NO=:I AND D.T_POX_H::BIGINT=:W AND H.DF_DATE>=:F AND H.DF_DATE<=:T ORDER BY H.DF_DATE,D.ANBAR_DF_NO";c.Parameters.Add("I",NpgsqlDbType.Bigint).Value=itemNo;c.Parameters.Add("W",NpgsqlDbType.Bigint).Value=warehouseNo;c.Parameters.Add("F",NpgsqlDbType.TimestampTZ).Value=from;c.Parameters.Add("T",NpgsqlDbType.TimestampTZ).Value=to;await using var r=await c.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))rows.Add(new(Convert.ToInt64(r.GetValue(0).ToString()),Convert.ToInt32(r.GetValue(1).ToString()),Convert.ToDateTime(r.GetValue(2)),NormalizeMovementType(Convert.ToInt32(r.GetValue(3).ToString())),Convert.ToInt64(r.GetValue(4).ToString()),r.GetValue(5).ToString()!,r.GetValue(6).ToString(),Convert.ToInt64(r.GetValue(7).ToString()),r.GetValue(8).ToString()!,Convert.ToDecimal(r.GetValue(9).ToString()),Convert.ToDecimal(r.GetValue(10).ToString()),r.IsDBNull(11)?null:r.GetValue(11).ToString(),r.GetValue(12).ToString()!,Convert.ToDecimal(r.GetValue(13).ToString()),Convert.ToDecimal(r.GetValue(14).ToString())));return rows;});

    public async Task<WarehouseTransferResponse> PostWarehouseTransferAsync(WarehouseTransferRequest x,CancellationToken ct)
    {
        // A transfer into the same warehouse is refused before any connection is opened.
        if (x.SourceWarehouseNo == x.DestinationWarehouseNo) throw new InvalidOperationException("WAREHOUSE_TRANSFER_SAME_WAREHOUSE");
        await using var cn = new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await RequireFormPermissionAsync(cn, x.UserNo, "warehouse_srv", "add", ct);
        await using var cmd = cn.CreateCommand();
        cmd.CommandText = """SELECT WAREHOUSE_TRANSFER_POST(:DF_NUMBER,:NDN,:SRC,:DST,:USERS,:IP,:ITEMS)""";
        // A blank dispatch or delivery-note number is sent as SQL NULL; any other value is
        // trimmed.
        cmd.Parameters.Add("DF_NUMBER", NpgsqlDbType.Varchar).Value = string.IsNullOrWhiteSpace(x.DispatchNumber) ? DBNull.Value : x.DispatchNumber.Trim();
        cmd.Parameters.Add("NDN", NpgsqlDbType.Varchar).Value = string.IsNullOrWhiteSpace(x.DeliveryNoteNumber) ? DBNull.Value : x.DeliveryNoteNumber.Trim();
        cmd.Parameters.Add("SRC", NpgsqlDbType.Bigint).Value = x.SourceWarehouseNo;
        cmd.Parameters.Add("DST", NpgsqlDbType.Bigint).Value = x.DestinationWarehouseNo;
        cmd.Parameters.Add("USERS", NpgsqlDbType.Bigint).Value = x.UserNo;
        cmd.Parameters.Add("IP", NpgsqlDbType.Varchar).Value = x.IpAddress;
        // Items are serialised with the default System.Text.Json options, so property names keep
        // their C# casing. The result is parsed into a JsonDocument for the jsonb parameter.
        var js = System.Text.Json.JsonSerializer.Serialize(x.Items);
        cmd.Parameters.Add("ITEMS", NpgsqlDbType.Jsonb).Value = System.Text.Json.JsonDocument.Parse(js);
        // Anything other than a boxed long (null, DBNull, another numeric type) fails with
        // WAREHOUSE_TRANSFER_FAILED. The response repeats the trimmed dispatch number, so "  "
        // comes back as "" while null stays null.
        if (await cmd.ExecuteScalarAsync(ct) is not long dispatch) throw new InvalidOperationException("WAREHOUSE_TRANSFER_FAILED");
        return new WarehouseTransferResponse(dispatch, x.DispatchNumber?.Trim());
    }

    public async Task<StockCountResponse> PostStockCountAsync(StockCountRequest x,CancellationToken ct)
    {
        // The permission is checked before the items are looked at. Any line that already carries
        // an approver or an approval time fails the whole request, because approval is the
        // separate step in ApproveStockBalanceAsync.
        await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);await RequireFormPermissionAsync(cn,x.UserNo,"gard_mahzan","add",ct);if(x.Items.Any(i=>i.ApprovedByUserNo is not null||i.ApprovedAt is not null))throw new InvalidOperationException("STOCK_COUNT_AUTO_APPROVE_FORBIDDEN");await using var cmd=cn.CreateCommand();
        // CountDate.Date drops the time of day, to match the date parameter.
        cmd.CommandText="""SELECT STOCK_COUNT_POST(:W,:D,:LINES,:U,:I)""";cmd.Parameters.Add("W",NpgsqlDbType.Bigint).Value=x.WarehouseNo;cmd.Parameters.Add("D",NpgsqlDbType.Date).Value=x.CountDate.Date;cmd.Parameters.Add("U",NpgsqlDbType.Bigint).Value=x.UserNo;cmd.Parameters.Add("I",NpgsqlDbType.Varchar).Value=x.IpAddress;
        // The JSON uses camel-case names (notes, then items with itemNo, barcode, name and so on).
        // The approval fields of the lines are left out.
        var lines=System.Text.Json.JsonSerializer.Serialize(new{notes=x.Notes,items=x.Items.Select(i=>new{itemNo=i.ItemNo,barcode=i.Barcode,name=i.ItemName,barcodeUnit=i.BarcodeUnit,factor=i.Factor,quantity=i.Quantity,packages=i.Packages}) });cmd.Parameters.Add("LINES",NpgsqlDbType.Jsonb).Value=System.Text.Json.JsonDocument.Parse(lines);
        if(await cmd.ExecuteScalarAsync(ct) is not long number)throw new InvalidOperationException("STOCK_COUNT_POST_FAILED");return new StockCountResponse(number);
    }

    /// <summary>
    /// Works like PostStockCountAsync but needs the "edit" permission and passes the count number
    /// as the first argument. It builds the same JSON shape.
    /// </summary>
    public async Task<StockCountResponse> UpdateStockCountAsync(long countNo,StockCountRequest x,CancellationToken ct)
    {await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);await RequireFormPermissionAsync(cn,x.UserNo,"gard_mahzan","edit",ct);if(x.Items.Any(i=>i.ApprovedByUserNo is not null||i.ApprovedAt is not null))throw new InvalidOperationException("STOCK_COUNT_AUTO_APPROVE_FORBIDDEN");await using var c=cn.CreateCommand();c.CommandText="SELECT STOCK_COUNT_UPDATE(:G,:W,:D,:LINES,:U,:I)";c.Parameters.Add("G",NpgsqlDbType.Bigint).Value=countNo;c.Parameters.Add("W",NpgsqlDbType.Bigint).Value=x.WarehouseNo;c.Parameters.Add("D",NpgsqlDbType.Date).Value=x.CountDate.Date;c.Parameters.Add("U",NpgsqlDbType.Bigint).Value=x.UserNo;c.Parameters.Add("I",NpgsqlDbType.Varchar).Value=x.IpAddress;
        var json=System.Text.Json.JsonSerializer.Serialize(new{notes=x.Notes,items=x.Items.Select(i=>new{itemNo=i.ItemNo,barcode=i.Barcode,name=i.ItemName,barcodeUnit=i.BarcodeUnit,factor=i.Factor,quantity=i.Quantity,packages=i.Packages})});c.Parameters.Add("LINES",NpgsqlDbType.Jsonb).Value=System.Text.Json.JsonDocument.Parse(json);
        if(await c.ExecuteScalarAsync(ct) is not long number)throw new InvalidOperationException("STOCK_COUNT_UPDATE_FAILED");return new StockCountResponse(number);
    }

    /// <summary>
    /// Needs the "Approve" permission and access to the warehouse. It lists rows with COMPLETE_HARD
    /// 0 for that warehouse, ordered by BALANCE_DATE and then M. PRICE may be null.
    /// </summary>
    public async Task<PendingStockCount> GetPendingStockCountAsync(long userNo,long warehouseNo,CancellationToken ct)
    {
        await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);await RequireFormPermissionAsync(cn,userNo,"gard_mahzan","Approve",ct);await RequireWarehouseAccessAsync(cn,userNo,warehouseNo,ct);
        await using var cmd=cn.CreateCommand();cmd.CommandText="""SELECT DIFF_NO,IT_NO,M,BARCODE,PRICE,NCOPE,NAME,COLLECT_DATE,ADAD,SANAD,T_NESBI,NESBI,ANBAR FROM BALANCE_TAFASIL_PENDING WHERE T_POX=:W AND COMPLETE_HARD=0 ORDER BY BALANCE_DATE,M""";
        cmd.Parameters.Add("W",NpgsqlDbType.Bigint).Value=warehouseNo;var rows=new List<StockCountPendingLine>();await using var r=await cmd.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))rows.Add(new(Convert.ToInt64(r.GetValue(0).ToString()),Convert.ToInt64(r.GetValue(1).ToString()),Convert.ToInt32(r.GetValue(2).ToString()),r.GetValue(3).ToString()!,r.IsDBNull(4)?null:Convert.ToDecimal(r.GetValue(4).ToString()),Convert.ToInt64(r.GetValue(5).ToString()),r.GetValue(6).ToString()!,Convert.ToDateTime(r.GetValue(7)),Convert.ToDecimal(r.GetValue(8).ToString()),Convert.ToDecimal(r.GetValue(9).ToString()),Convert.ToInt64(r.GetValue(10).ToString()),r.GetValue(11).ToString()!,r.GetValue(12).ToString()!));return new(warehouseNo,rows);
    }

    public async Task<ApproveStockBalanceResponse> ApproveStockBalanceAsync(ApproveStockBalanceRequest x,CancellationToken ct)
    {
        // The permission and the warehouse access are checked before any line is read.
        await using var cn=new NpgsqlConnection(_connectionString);await cn.OpenAsync(ct);await RequireFormPermissionAsync(cn,x.UserNo,"gard_mahzan","Approve",ct);await RequireWarehouseAccessAsync(cn,x.UserNo,x.WarehouseNo,ct);
        var lines=new List<StockBalanceApprovalLine>();
        // Lines with Approve false are skipped. Each approved difference is read again and must
        // belong to this warehouse and still be pending. Otherwise the whole request fails with
        // PENDING_STOCK_ADJUSTMENT_NOT_FOUND before anything is written.
        foreach(var approved in x.Items.Where(i=>i.Approve))
        {
            // The reader is disposed at the end of each pass. The connection must have no open
            // reader before the next read or the approval command runs.
            await using var read=cn.CreateCommand();read.CommandText="""SELECT DIFF_NO,IT_NO,M,BARCODE,PRICE,NCOPE,COLLECT_DATE,ADAD,SANAD,T_NESBI,NESBI,ANBAR FROM BALANCE_TAFASIL_PENDING WHERE DIFF_NO=:D AND T_POX=:W AND COMPLETE_HARD=0""";read.Parameters.Add("D",NpgsqlDbType.Bigint).Value=approved.DifferenceNumber;read.Parameters.Add("W",NpgsqlDbType.Bigint).Value=x.WarehouseNo;await using var r=await read.ExecuteReaderAsync(ct);
            if(!await r.ReadAsync(ct))throw new InvalidOperationException("PENDING_STOCK_ADJUSTMENT_NOT_FOUND");
            // This query has no NAME column, so every index from 6 on is one lower than in
            // GetPendingStockCountAsync.
            lines.Add(new(Convert.ToInt64(r.GetValue(0).ToString()),Convert.ToInt64(r.GetValue(1).ToString()),Convert.ToInt32(r.GetValue(2).ToString()),r.GetValue(3).ToString()!,r.IsDBNull(4)?null:Convert.ToDecimal(r.GetValue(4).ToString()),Convert.ToInt64(r.GetValue(5).ToString()),Convert.ToDateTime(r.GetValue(6)),Convert.ToDecimal(r.GetValue(7).ToString()),Convert.ToDecimal(r.GetValue(8).ToString()),Convert.ToInt64(r.GetValue(9).ToString()),r.GetValue(10).ToString()!,r.GetValue(11).ToString()!));
        }
        // A request with no approved line, or with no lines at all, fails here.
        if(lines.Count==0)throw new InvalidOperationException("APPROVED_ITEMS_REQUIRED");
        // The JSON is built from the values just read from the database, not from the request.
        // barcodeDate keeps only the date. SYNC carries SynchronizeItems.
        await using var db=cn.CreateCommand();db.CommandText="SELECT STOCK_BALANCE_APPROVE(:W,:USERS,:IP,:LINES,:SYNC)";db.Parameters.Add("W",NpgsqlDbType.Bigint).Value=x.WarehouseNo;db.Parameters.Add("USERS",NpgsqlDbType.Bigint).Value=x.UserNo;db.Parameters.Add("IP",NpgsqlDbType.Varchar).Value=x.IpAddress;var json=System.Text.Json.JsonSerializer.Serialize(new{items=lines.Select(l=>new{diffNo=l.DifferenceNumber,itemNo=l.ItemNo,rowNo=l.RowNumber,warehouseNo=l.WarehouseNo,barcode=l.Barcode,countedAdad=l.CountedQuantity,countedSanad=l.CountedPackages,relationNo=l.RelationNumber,relationName=l.RelationName,barcodeDate=l.BarcodeDate.Date}) });db.Parameters.Add("LINES",NpgsqlDbType.Jsonb).Value=System.Text.Json.JsonDocument.Parse(json);db.Parameters.Add("SYNC",NpgsqlDbType.Boolean).Value=x.SynchronizeItems;
        // A result that is not a long fails with STOCK_BALANCE_FAILED.
        if(await db.ExecuteScalarAsync(ct) is not long number)throw new InvalidOperationException("STOCK_BALANCE_FAILED");return new(number);
    }
}
