/*
 * Reads and writes sales records in PostgreSQL through Npgsql, and each method opens its own
 * connection from _connectionString and disposes it on return. Posting a receipt is the only write
 * path: one read-committed transaction locks the user row, checks the customer against that user,
 * locks SANAD to number the receipt, writes a PARENT_KAID header with two balanced journal lines,
 * inserts the SANAD row and commits, rolling back on any exception. The other methods are
 * read-only lookups: cash-account setup, quote and sale searches capped at the 100 highest FS_NO
 * rows, and the user's latest sale.
 */
using System.Data;
using Npgsql;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    /// <summary>
    /// Runs the same user lookup as PostReceiptAsync, without locking, so a client can show the
    /// cash account before posting; it fails with the same USER_CASH_ACCOUNT_MISSING code.
    /// </summary>
    public async Task<ReceiptSetupResponse> GetReceiptSetupAsync(long userNo, CancellationToken cancellationToken)
    {
        await using NpgsqlConnection connection = new(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await using NpgsqlCommand command = connection.CreateCommand();
        // Locked or deleted users match no row; a missing account name falls back to the account
        // number as text, and a null ACT_NO becomes activity 1.
        command.CommandText = "SELECT U.HISAB_NO,COALESCE(T.T_NAME,TO_CHAR(U.HISAB_NO)),COALESCE(U.ACT_NO,1) FROM USERS U LEFT JOIN TYPE_ACCOUNT T ON T.T_NO=U.HISAB_NO WHERE U.US_NO=:U AND COALESCE(U.US_LOCK,0)=0 AND COALESCE(U.US_DELETE,0)=0";
        command.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = userNo;
        await using NpgsqlDataReader reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
        bool exists = await reader.ReadAsync(cancellationToken);
        // A user row whose HISAB_NO is null is treated exactly like a missing user.
        if (!exists || reader.IsDBNull(0)) throw new InvalidOperationException("USER_CASH_ACCOUNT_MISSING");
        return new ReceiptSetupResponse(Convert.ToInt64(reader.GetValue(0).ToString()), reader.GetValue(1).ToString() ?? string.Empty, Convert.ToInt64(reader.GetValue(2).ToString()));
    }

    public async Task<ReceiptResponse> PostReceiptAsync(ReceiptRequest request, CancellationToken cancellationToken)
    {
        // Zero and negative amounts are rejected before any connection is opened.
        if (request.Amount <= 0) throw new InvalidOperationException("INVALID_RECEIPT_AMOUNT");
        await using NpgsqlConnection connection = new(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await using NpgsqlTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
        try
        {
            await using NpgsqlCommand user = connection.CreateCommand(); user.Transaction = transaction;
            // FOR UPDATE OF U holds the user row until commit or rollback, so concurrent receipts
            // for the same user run one after another.
            user.CommandText = "SELECT U.HISAB_NO,COALESCE(T.T_NAME,TO_CHAR(U.HISAB_NO)),COALESCE(U.ACT_NO,1),COALESCE(U.ALLOW_ALL_CUSTOMERS,0) FROM USERS U LEFT JOIN TYPE_ACCOUNT T ON T.T_NO=U.HISAB_NO WHERE U.US_NO=:U AND COALESCE(U.US_LOCK,0)=0 AND COALESCE(U.US_DELETE,0)=0 FOR UPDATE OF U";
            user.Parameters.Add("U", NpgsqlTypes.NpgsqlDbType.Bigint).Value = request.UserNo;
            long cashAccountNo;
            long activityNo;
            bool allowAllCustomers;
            string cashAccountName;
            await using (NpgsqlDataReader reader = await user.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken))
            {
                bool exists = await reader.ReadAsync(cancellationToken);
                if (!exists || reader.IsDBNull(0)) throw new InvalidOperationException("USER_CASH_ACCOUNT_MISSING");
                // Only an ALLOW_ALL_CUSTOMERS value of exactly 1 sets the flag; any other value,
                // or null through COALESCE, leaves it false.
                cashAccountNo = Convert.ToInt64(reader.GetValue(0).ToString()); cashAccountName=reader.GetValue(1).ToString()??string.Empty; activityNo=Convert.ToInt64(reader.GetValue(2).ToString()); allowAllCustomers=Convert.ToInt64(reader.GetValue(3).ToString())==1;
            }
            // The customer must be a TYPE_NO=3 account in the user's activity, where a null ACT_NO
            // matches any activity, and be visible through the allow-all flag, direct ownership by
            // USER_NO, or an active SALES_REP_GROUP link with no DATE_TO.
            user.CommandText = "SELECT T_NAME FROM TYPE_ACCOUNT T WHERE T_NO=:T AND TYPE_NO=3 AND COALESCE(ACT_NO,:A)=:A AND (:ALL_CUSTOMERS=1 OR T.USER_NO=:U OR EXISTS(SELECT 1 FROM SALES_REP_GROUP S WHERE S.US_NO=:U AND S.CG_NO=T.CG_NO AND COALESCE(S.ACTIVE_STATE,0)=1 AND S.DATE_TO IS NULL AND COALESCE(S.ACT_NO,:A)=:A))";
            // The command object is reused for every step, so each step clears the old parameters;
            // named parameters such as A and U are bound once and used at every place they appear.
            user.Parameters.Clear(); user.Parameters.Add("T",NpgsqlTypes.NpgsqlDbType.Bigint).Value=request.CustomerNo;user.Parameters.Add("A",NpgsqlTypes.NpgsqlDbType.Bigint).Value=activityNo;user.Parameters.Add("ALL_CUSTOMERS",NpgsqlTypes.NpgsqlDbType.Integer).Value=allowAllCustomers?1:0;user.Parameters.Add("U",NpgsqlTypes.NpgsqlDbType.Bigint).Value=request.UserNo;
            // ExecuteScalarAsync gives null only when no row matches; a matching row with a null
            // T_NAME returns DBNull, which passes this check and yields an empty name.
            object? customerValue=await user.ExecuteScalarAsync(cancellationToken); if(customerValue is null) throw new InvalidOperationException("RECEIPT_CUSTOMER_NOT_FOUND"); string customerName=customerValue.ToString()??string.Empty;
            // SHARE ROW EXCLUSIVE conflicts with itself and with the lock INSERT takes, so while
            // this transaction lasts no other receipt can read the same MAX(SANAD_NO) or insert
            // into SANAD.
            user.Parameters.Clear();user.CommandText = "LOCK TABLE SANAD IN SHARE ROW EXCLUSIVE MODE";await user.ExecuteNonQueryAsync(cancellationToken);
            // The serial is the highest S_TYPE=1 SANAD_NO plus one: a maximum of 41 gives 42, and
            // an empty table gives 0+1=1. The receipt key comes from the sequence.
            user.CommandText = "SELECT nextval('sanad_s_no'),COALESCE((SELECT MAX(SANAD_NO) FROM SANAD WHERE S_TYPE=1),0)+1 FROM DUAL";user.Parameters.Clear();
            long receiptNo;
            long receiptSerial;
            await using (NpgsqlDataReader reader=await user.ExecuteReaderAsync(CommandBehavior.SingleRow,cancellationToken)){await reader.ReadAsync(cancellationToken);receiptNo=Convert.ToInt64(reader.GetValue(0).ToString());receiptSerial=Convert.ToInt64(reader.GetValue(1).ToString());}
            // A blank or whitespace note is replaced by a default text that names the customer;
            // any other note is stored trimmed.
            string note=string.IsNullOrWhiteSpace(request.Note)?$"قبض من العميل {customerName}":request.Note.Trim();
            (long accountingEntryNo, long accountingEntryId)=await AllocateAccountingEntryAsync(connection,transaction,activityNo,cancellationToken);
            // The journal header note carries the receipt serial, which links the entry to the
            // printed receipt number.
            string accountingNote=$"سند قبض : {receiptSerial}";
            // The header is keyed by the allocated entry number, uses the allocated id for
            // K_NO_YEAR, and points back to the receipt through REF_NO.
            user.CommandText = "INSERT INTO PARENT_KAID(K_NO,DT,NOTES,K_M,STATE_TRANFER,TYPE_KAID,K_NO_YEAR,REF_KAID_NO,REF_NO,ACT_NO) VALUES(:K,TRUNC(CURRENT_TIMESTAMP),:N,1,2,1,:Y,3,:R,:A)";
            user.Parameters.Clear();user.Parameters.Add("K",NpgsqlTypes.NpgsqlDbType.Bigint).Value=accountingEntryNo;user.Parameters.Add("N",NpgsqlTypes.NpgsqlDbType.Varchar).Value=accountingNote;user.Parameters.Add("Y",NpgsqlTypes.NpgsqlDbType.Bigint).Value=accountingEntryId;
            user.Parameters.Add("R",NpgsqlTypes.NpgsqlDbType.Bigint).Value=receiptNo;user.Parameters.Add("A",NpgsqlTypes.NpgsqlDbType.Bigint).Value=activityNo;await user.ExecuteNonQueryAsync(cancellationToken);
            // The local function captures the connection, transaction and entry number, so every
            // journal line joins the same transaction and header.
            Task WriteVoucherLineAsync(long account,decimal debit,decimal credit,int order)=>WriteJournalLineAsync(connection,transaction,accountingEntryNo,account,debit,credit,order,cancellationToken);
            // The customer is credited and the cash account debited by the same rounded amount, so
            // the entry balances. Math.Round uses banker's rounding by default, so 10.125 becomes
            // 10.12.
            await WriteVoucherLineAsync(request.CustomerNo,0,Math.Round(request.Amount,2),1);
            await WriteVoucherLineAsync(cashAccountNo,Math.Round(request.Amount,2),0,2);
            // DAIN takes the customer account and MADIN the cash account, which mirror the two
            // journal lines; the amount is rounded the same way so voucher and entry agree.
            user.CommandText = "INSERT INTO SANAD(S_NO,S_DATE,COST,DAIN,MADIN,NOTE,USER_NO,PAY_STATE,S_TYPE,SANAD_NO,S_DELETE,ACT_NO) VALUES(:S,TRUNC(CURRENT_TIMESTAMP),:C,:D,:M,:N,:U,1,1,:SN,1,:A)";
            user.Parameters.Clear();user.Parameters.Add("S",NpgsqlTypes.NpgsqlDbType.Bigint).Value=receiptNo;user.Parameters.Add("C",NpgsqlTypes.NpgsqlDbType.Numeric).Value=Math.Round(request.Amount,2);
            user.Parameters.Add("D",NpgsqlTypes.NpgsqlDbType.Bigint).Value=request.CustomerNo;user.Parameters.Add("M",NpgsqlTypes.NpgsqlDbType.Bigint).Value=cashAccountNo;user.Parameters.Add("N",NpgsqlTypes.NpgsqlDbType.Varchar).Value=note;user.Parameters.Add("U",NpgsqlTypes.NpgsqlDbType.Bigint).Value=request.UserNo;user.Parameters.Add("SN",NpgsqlTypes.NpgsqlDbType.Bigint).Value=receiptSerial;user.Parameters.Add("A",NpgsqlTypes.NpgsqlDbType.Bigint).Value=activityNo;await user.ExecuteNonQueryAsync(cancellationToken);
            // Committing releases both the user row lock and the SANAD table lock.
            await transaction.CommitAsync(cancellationToken);
            // The amount returned is the rounded value that was stored, not the raw request
            // amount.
            return new ReceiptResponse(receiptNo,receiptSerial,request.CustomerNo,customerName,cashAccountNo,cashAccountName,Math.Round(request.Amount,2),accountingEntryNo,null);
        }
        catch { await transaction.RollbackAsync(cancellationToken); throw; }
    }
    /// <summary>
    /// Lists the user's own RATE rows with TYPE_OP 1 or 2 and a null or 1 F_DELETE. A blank query
    /// binds Q as null and returns every such row; otherwise the trimmed, upper-cased text is
    /// matched as a substring of P_NO, customer name, mobile number, or any line's item name or
    /// barcode. TYPE_OP 1 maps to Retail and 2 to Wholesale, and the total is AMOUNT plus NETTAX
    /// with nulls as zero.
    /// </summary>
    public async Task<IReadOnlyList<QuoteListItem>> SearchQuotesAsync(long userNo,string query,CancellationToken cancellationToken)
    {await using NpgsqlConnection connection=new(_connectionString);await connection.OpenAsync(cancellationToken);var rows=new List<QuoteListItem>();await using NpgsqlCommand command=connection.CreateCommand();command.CommandText="SELECT R.FS_NO,COALESCE(R.P_NO,'R'||R.FS_NO),R.FS_DATE,R.T_NO,COALESCE(R.CUST_NAME,''),R.TYPE_OP,COALESCE(R.AMOUNT,0)+COALESCE(R.NETTAX,0) FROM RATE R WHERE COALESCE(R.F_DELETE,1)=1 AND R.TYPE_OP IN(1,2) AND R.US_NO=:U AND (:Q IS NULL OR UPPER(COALESCE(R.P_NO,'')) LIKE :LIKEQ OR UPPER(COALESCE(R.CUST_NAME,'')) LIKE :LIKEQ OR COALESCE(R.MOBILNO,'') LIKE :LIKEQ OR EXISTS(SELECT 1 FROM ITEM_RATE D WHERE D.FS_NO=R.FS_NO AND (UPPER(D.IT_NAME) LIKE :LIKEQ OR UPPER(D.BARCODE) LIKE :LIKEQ))) ORDER BY R.FS_NO DESC LIMIT 100";command.Parameters.Add("U",NpgsqlTypes.NpgsqlDbType.Bigint).Value=userNo;command.Parameters.Add("Q",NpgsqlTypes.NpgsqlDbType.Varchar).Value=string.IsNullOrWhiteSpace(query)?DBNull.Value:query.Trim().ToUpperInvariant();command.Parameters.Add("LIKEQ",NpgsqlTypes.NpgsqlDbType.Varchar).Value="%"+query?.Trim().ToUpperInvariant()+"%";await using NpgsqlDataReader reader=await command.ExecuteReaderAsync(cancellationToken);while(await reader.ReadAsync(cancellationToken))rows.Add(new QuoteListItem(Convert.ToInt64(reader.GetValue(0).ToString()),reader.GetValue(1).ToString()??"",Convert.ToDateTime(reader.GetValue(2)),reader.IsDBNull(3)?null:Convert.ToInt64(reader.GetValue(3).ToString()),reader.GetValue(4).ToString()??"",Convert.ToInt32(reader.GetValue(5).ToString())==1?SaleMode.Retail:SaleMode.Wholesale,Convert.ToDecimal(reader.GetValue(6).ToString())));return rows;}
    /// <summary>
    /// Users whose STATE_JARD is 1 search every sale, and other users only sales where US_NO, or
    /// USER_NO when US_NO is null, is theirs. The inner join drops sales with no TAFASIL_SALE
    /// lines, and because the WHERE filter runs before GROUP BY, an item-name match lists only the
    /// matching items in the aggregated text.
    /// </summary>
    public async Task<IReadOnlyList<SaleSearchItem>> SearchSalesAsync(long userNo,string query,DateTime? from,DateTime? to,CancellationToken cancellationToken)
    {await using NpgsqlConnection connection=new(_connectionString);await connection.OpenAsync(cancellationToken);var rows=new List<SaleSearchItem>();await using NpgsqlCommand c=connection.CreateCommand();c.CommandText="SELECT F.FS_NO,COALESCE(F.P_NO,TO_CHAR(F.FS_NO)),F.FS_DATE,F.TYPE_OP,F.T_NO,COALESCE(F.CUST_NAME,''),COALESCE(F.AMOUNT,0)+COALESCE(F.NETTAX,0),LEFT(STRING_AGG(D.IT_NAME,', ' ORDER BY D.M),300) FROM FWATIR_SALE F JOIN TAFASIL_SALE D ON D.FS_NO=F.FS_NO WHERE (COALESCE((SELECT MAX(U.STATE_JARD) FROM USERS U WHERE U.US_NO=:U),0)=1 OR COALESCE(F.US_NO,F.USER_NO)=:U) AND F.TYPE_OP IN(1,2) AND COALESCE(F.F_DELETE,1)=1 AND (:DF IS NULL OR F.FS_DATE>=:DF) AND (:DT IS NULL OR F.FS_DATE<:DT+INTERVAL '1 day') AND (:Q IS NULL OR UPPER(COALESCE(F.P_NO,'')) LIKE :LQ OR UPPER(COALESCE(F.CUST_NAME,'')) LIKE :LQ OR TO_CHAR(F.FS_NO) LIKE :LQ OR UPPER(COALESCE(F.MOBILNO,'')) LIKE :LQ OR REPLACE(REPLACE(REPLACE(COALESCE(F.MOBILNO,''),' ',''),'-',''),'+','') LIKE :PHONE OR EXISTS(SELECT 1 FROM TYPE_ACCOUNT T WHERE T.T_NO=F.T_NO AND T.TYPE_NO=3 AND (UPPER(COALESCE(T.JAWAL,'')) LIKE :LQ OR UPPER(COALESCE(T.PHONE,'')) LIKE :LQ OR REPLACE(REPLACE(REPLACE(COALESCE(T.JAWAL,COALESCE(T.PHONE,'')),' ',''),'-',''),'+','') LIKE :PHONE)) OR UPPER(D.IT_NAME) LIKE :LQ OR UPPER(COALESCE(D.BARCODE,'')) LIKE :LQ OR EXISTS(SELECT 1 FROM ITEMS I WHERE I.IT_NO=D.IT_NO AND UPPER(COALESCE(I.CODE_NO,'')) LIKE :LQ)) GROUP BY F.FS_NO,F.P_NO,F.FS_DATE,F.TYPE_OP,F.T_NO,F.CUST_NAME,F.AMOUNT,F.NETTAX ORDER BY F.FS_NO DESC LIMIT 100";
        // The upper bound adds a day to DT, so a DT at midnight of some day includes every sale up
        // to, but not including, the next midnight.
        c.Parameters.Add("U",NpgsqlTypes.NpgsqlDbType.Bigint).Value=userNo;c.Parameters.Add("DF",NpgsqlTypes.NpgsqlDbType.Timestamp).Value=from is null?DBNull.Value:from.Value;c.Parameters.Add("DT",NpgsqlTypes.NpgsqlDbType.Timestamp).Value=to is null?DBNull.Value:to.Value;
        // PHONE strips spaces, dashes and plus signs so numbers match stored values written in any
        // of those formats: "+12 345-67" becomes "%1234567%". The query itself is matched
        // upper-cased, with its spaces kept.
        var q=query?.Trim()??string.Empty;var phone=q.Replace(" ","").Replace("-","").Replace("+","");c.Parameters.Add("Q",NpgsqlTypes.NpgsqlDbType.Varchar).Value=string.IsNullOrWhiteSpace(q)?DBNull.Value:q.ToUpperInvariant();c.Parameters.Add("LQ",NpgsqlTypes.NpgsqlDbType.Varchar).Value="%"+q.ToUpperInvariant()+"%";c.Parameters.Add("PHONE",NpgsqlTypes.NpgsqlDbType.Varchar).Value="%"+phone+"%";
        // Each row is read by position, in the same column order as the SELECT list.
        await using NpgsqlDataReader r=await c.ExecuteReaderAsync(cancellationToken);while(await r.ReadAsync(cancellationToken))rows.Add(new SaleSearchItem(Convert.ToInt64(r.GetValue(0).ToString()),r.GetValue(1).ToString()??"",Convert.ToDateTime(r.GetValue(2)),Convert.ToInt32(r.GetValue(3).ToString()),r.IsDBNull(4)?null:Convert.ToInt64(r.GetValue(4).ToString()),r.GetValue(5).ToString()??"",Convert.ToDecimal(r.GetValue(6).ToString()),r.GetValue(7).ToString()??""));
        return rows;
    }

    /// <summary>
    /// Returns null when the user has no sale; otherwise returns the one with the highest FS_NO.
    /// </summary>
    public async Task<SaleSearchItem?> GetLastSaleForUserAsync(long userNo, CancellationToken cancellationToken)
    {
        await using NpgsqlConnection connection=new(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await using NpgsqlCommand c=connection.CreateCommand();
        // Unlike SearchSalesAsync, this ignores STATE_JARD and uses a subquery instead of a join,
        // so a sale with no detail lines is still returned, with a null item list.
        c.CommandText="SELECT F.FS_NO,COALESCE(F.P_NO,TO_CHAR(F.FS_NO)),F.FS_DATE,F.TYPE_OP,F.T_NO,COALESCE(F.CUST_NAME,''),COALESCE(F.AMOUNT,0)+COALESCE(F.NETTAX,0),LEFT((SELECT STRING_AGG(D.IT_NAME,', ' ORDER BY D.M) FROM TAFASIL_SALE D WHERE D.FS_NO=F.FS_NO),300) FROM FWATIR_SALE F WHERE COALESCE(F.US_NO,F.USER_NO)=:U AND F.TYPE_OP IN(1,2) AND COALESCE(F.F_DELETE,1)=1 ORDER BY F.FS_NO DESC LIMIT 1";
        c.Parameters.Add("U",NpgsqlTypes.NpgsqlDbType.Bigint).Value=userNo;
        await using NpgsqlDataReader r=await c.ExecuteReaderAsync(CommandBehavior.SingleRow,cancellationToken);
        bool found=await r.ReadAsync(cancellationToken);
        if(!found) return null;
        long docNo = Convert.ToInt64(r.GetValue(0).ToString());
        string pNo = r.GetValue(1).ToString() ?? "";
        DateTime fsDate = Convert.ToDateTime(r.GetValue(2));
        int typeOp = Convert.ToInt32(r.GetValue(3).ToString());
        long? custNo = r.IsDBNull(4)?null:Convert.ToInt64(r.GetValue(4).ToString());
        string custName = r.GetValue(5).ToString() ?? "";
        // netTax holds column 6, the AMOUNT plus NETTAX total.
        decimal netTax = Convert.ToDecimal(r.GetValue(6).ToString());
        // A sale with no detail lines yields a null aggregate, read here as an empty string.
        string items = r.IsDBNull(7)?"":r.GetValue(7).ToString()??"";
        return new SaleSearchItem(docNo, pNo, fsDate, typeOp, custNo, custName, netTax, items);
    }
}
