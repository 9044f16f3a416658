/*
 * Closes a user's open sales and receipt movement into a HARAKA closing row, posts journal entries
 * for sales returns, and queues a WhatsApp media message about an existing closing.
 * CloseAgentMovementAsync does all its work in one read-committed transaction: it checks the
 * caller, validates the target user, locks HARAKA, gets totals from LoadClosingSummaryAsync,
 * inserts the closing row, resets the warehouse order counter and commits, rolling back on any
 * exception. Each closing covers only invoices and vouchers numbered above the highest LSALE and
 * LSANAD already stored for that user. InsertReturnAccountingAsync joins the caller's transaction,
 * while QueueAgentClosingWhatsAppAsync writes on its own connection without one.
 */
using System.Text;
using System.Data;
using System.Globalization;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    /// <summary>
    /// Writes one journal entry for a return: a header, then lines credit the settlement account
    /// with total, debit the return account with net, debit a tax account with tax when tax is
    /// positive, and move cost between two fixed accounts. Example: net 100, tax 15, total 115,
    /// cost 60 gives credit 115, debit 100, debit 15, credit 60, debit 60. Any exception
    /// propagates, so the caller's transaction decides whether partial rows survive.
    /// </summary>
    private static async Task InsertReturnAccountingAsync(NpgsqlConnection cn, NpgsqlTransaction tx, long no, string invoiceNo, long act, long userNo, int type, long? customer, decimal net, decimal tax, decimal total, decimal cost, CancellationToken ct)
    {
        // The allocated key becomes K_NO and is shared by every journal line below; y is stored as
        // K_NO_YEAR. The note's wording depends only on whether type is 3.
        var (key,y)=await AllocateAccountingEntryAsync(cn,tx,act,ct);var note="مردود المبيعات "+(type==3?"النقدية":"الآجلة")+" برقم : "+invoiceNo;
        // The header must exist before the lines reference its key; REF_NO links it back to the
        // return number passed as no.
        await using(var c=cn.CreateCommand())
        {c.Transaction=tx;c.CommandText="INSERT INTO PARENT_KAID(K_NO,DT,NOTES,K_M,STATE_TRANFER,TYPE_KAID,K_NO_YEAR,REF_KAID_NO,REF_NO,ACT_NO) VALUES(:K,TRUNC(CURRENT_TIMESTAMP),:N,1,1,2,:Y,2,:R,:A)";c.Parameters.Add("K",NpgsqlDbType.Bigint).Value=key;c.Parameters.Add("N",NpgsqlDbType.Varchar).Value=note;c.Parameters.Add("Y",NpgsqlDbType.Bigint).Value=y;c.Parameters.Add("R",NpgsqlDbType.Bigint).Value=no;c.Parameters.Add("A",NpgsqlDbType.Bigint).Value=act;await c.ExecuteNonQueryAsync(ct);}
        long returnAccount;
        // The return account comes from the F_NO=2 setup row with CASH_STATE 1 for type 3 and 2
        // for every other type. No row throws; a row with a null MADIN yields 0 through COALESCE
        // instead.
        await using(var c=cn.CreateCommand())
        {c.Transaction=tx;c.CommandText="SELECT COALESCE(MADIN,0) FROM INIT_FWATIR_SALE_BUY WHERE F_NO=2 AND CASH_STATE=:S LIMIT 1";c.Parameters.Add("S",NpgsqlDbType.Integer).Value=type==3?1:2;object? value=await c.ExecuteScalarAsync(ct);if(value is null or DBNull)throw new InvalidOperationException("RETURN_ACCOUNT_SETUP_MISSING");returnAccount=Convert.ToInt64(value.ToString());}
        long settlementAccount;
        // Type 4 settles against the customer number itself, used directly as the account, so it
        // is mandatory there.
        if(type==4){if(customer==null)throw new InvalidOperationException("CUSTOMER_REQUIRED_FOR_CREDIT_RETURN");settlementAccount=customer.Value;}
        else
        {
            // Every type other than 4 settles through the user's HISAB_NO; a locked, deleted or
            // unknown user, or an account of 0, ends in USER_CASH_ACCOUNT_MISSING.
            await using var c=cn.CreateCommand();c.Transaction=tx;c.CommandText="SELECT COALESCE(HISAB_NO,0) FROM USERS WHERE US_NO=:U AND COALESCE(US_LOCK,0)=0 AND COALESCE(US_DELETE,0)=0";
            c.Parameters.Add("U",NpgsqlDbType.Bigint).Value=userNo;
            settlementAccount=Convert.ToInt64((await c.ExecuteScalarAsync(ct))?.ToString()??"0");
            if(settlementAccount<=0)throw new InvalidOperationException("USER_CASH_ACCOUNT_MISSING");
        }
        // Local helper that fixes the connection, transaction, entry key and token; order is the
        // line's position within the entry.
        Task Ned(long account,decimal debit,decimal credit,int order)=>WriteJournalLineAsync(cn,tx,key,account,debit,credit,order,ct);
        await Ned(settlementAccount,0,total,1);
        await Ned(returnAccount,net,0,2);
        // The tax account is looked up by ID_NO 1 for type 3 and 2 otherwise, and only when there
        // is tax to post.
        if(tax>0)
        {
            await using var c=cn.CreateCommand();c.Transaction=tx;c.CommandText="SELECT ACC_NO FROM INIT_TEX WHERE ID_NO=:I";
            c.Parameters.Add("I",NpgsqlDbType.Integer).Value=type==3?1:2;
            await Ned(Convert.ToInt64(await c.ExecuteScalarAsync(ct)),tax,0,3);
        }
        // The two cost lines are written for every return, including when cost is 0.
        await Ned(40300100001,0,cost,4);
        await Ned(10200200003,cost,0,5);
    }
    /// <summary>
    /// A null selectedUserNo closes the caller's own movement; a different target is accepted only
    /// when the caller has the MANAGER or STATE_JARD flag.
    /// </summary>
    public async Task<AgentClosingResponse> CloseAgentMovementAsync(long userNo, long? selectedUserNo, CancellationToken cancellationToken)
    {
        await using var connection=new NpgsqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction=connection.BeginTransaction(IsolationLevel.ReadCommitted);
        try
        {
            var targetUserNo=selectedUserNo??userNo;
            await using(var user=connection.CreateCommand())
            {
                user.Transaction=transaction;
                // FOR UPDATE holds the caller's user row until commit or rollback. Only the
                // caller's flags are checked, not the target's.
                user.CommandText="SELECT CASE WHEN COALESCE(MANAGER,0)=1 OR COALESCE(STATE_JARD,0)=1 THEN 1 ELSE 0 END FROM USERS WHERE US_NO=:U AND COALESCE(US_LOCK,0)=0 AND COALESCE(US_DELETE,0)=0 FOR UPDATE";
                user.Parameters.Add("U",NpgsqlDbType.Bigint).Value=userNo;
                var value=await user.ExecuteScalarAsync(cancellationToken);
                if(value is null)throw new InvalidOperationException("ACTIVE_USER_NOT_FOUND");
                var isManager=Convert.ToInt64(value.ToString())==1;
                if(targetUserNo!=userNo && !isManager)throw new InvalidOperationException("AGENT_CLOSING_NOT_ALLOWED");
            }
            // The target is checked separately because the caller query validates only userNo.
            await using(var validateTarget=connection.CreateCommand())
            {
                validateTarget.Transaction=transaction;
                validateTarget.CommandText="SELECT COUNT(*) FROM USERS WHERE US_NO=:U AND COALESCE(US_LOCK,0)=0 AND COALESCE(US_DELETE,0)=0";
                validateTarget.Parameters.Add("U",NpgsqlDbType.Bigint).Value=targetUserNo;
                if(Convert.ToInt32((await validateTarget.ExecuteScalarAsync(cancellationToken))?.ToString())==0)throw new InvalidOperationException("ACTIVE_USER_NOT_FOUND");
            }
            long targetWarehouseNo;
            await using(var wh=connection.CreateCommand())
            {
                wh.Transaction=transaction;
                // The target's F_POX picks the warehouse whose order counter is reset; a null
                // value gives warehouse 0.
                wh.CommandText="SELECT COALESCE(F_POX,0) FROM USERS WHERE US_NO=:U";
                wh.Parameters.Add("U",NpgsqlDbType.Bigint).Value=targetUserNo;
                targetWarehouseNo=Convert.ToInt64((await wh.ExecuteScalarAsync(cancellationToken))?.ToString());
            }
            // The exclusive lock lasts until the transaction ends, so two closings run one after
            // the other and each sees the other's HARAKA row when computing MAX(IDNO)+1, the
            // per-user IDNO_USER and the lower bounds.
            await using(var lockTable=connection.CreateCommand()){lockTable.Transaction=transaction;lockTable.CommandText="LOCK TABLE HARAKA IN EXCLUSIVE MODE";await lockTable.ExecuteNonQueryAsync(cancellationToken);}
            var summary=await LoadClosingSummaryAsync(connection,transaction,targetUserNo,cancellationToken);
            // CanClose is recomputed here without the STATE_JARD flag used inside the summary:
            // there must be at least one sale or receipt after the previous closing. Example:
            // ToRecord 0 and ToReceipt 0 throws NO_AGENT_MOVEMENT_TO_CLOSE.
            summary=summary with{CanClose=summary.ToRecord>0 || summary.ToReceipt>0};
            if(!summary.CanClose)throw new InvalidOperationException("NO_AGENT_MOVEMENT_TO_CLOSE");
            await using var maxCommand=connection.CreateCommand();maxCommand.Transaction=transaction;
            // IDNO numbers closings across all users, while IDNO_USER in the insert numbers them
            // per user.
            maxCommand.CommandText="SELECT COALESCE(MAX(IDNO),0)+1 FROM HARAKA";
            var closingNo=Convert.ToInt64((await maxCommand.ExecuteScalarAsync(cancellationToken))?.ToString());
            await using var insert=connection.CreateCommand();insert.Transaction=transaction;
            // FSALE/LSALE and FSANAD/LSANAD store the covered ranges; the next summary starts
            // after the stored maximums.
            insert.CommandText="""
INSERT INTO HARAKA(IDNO,IDNO_USER,SALE_CREDIT,RETURN_SALE_CREDIT,SALE_CASH,HAJZ_CASH,SANAD_IN,RETURN_SALE_CASH,FSALE,LSALE,FSANAD,LSANAD,US_NO,DT)
VALUES(:L,(SELECT COALESCE(MAX(IDNO_USER),0)+1 FROM HARAKA WHERE US_NO=:U),:SC,:RC,:SN,:H,:SI,:RN,:F,:T,:SF,:ST,:U,TRUNC(CURRENT_TIMESTAMP))
""";
            insert.Parameters.Add("L",NpgsqlDbType.Bigint).Value=closingNo;
            insert.Parameters.Add("U",NpgsqlDbType.Bigint).Value=targetUserNo;
            insert.Parameters.Add("F",NpgsqlDbType.Bigint).Value=summary.FromRecord;
            insert.Parameters.Add("T",NpgsqlDbType.Bigint).Value=summary.ToRecord;
            insert.Parameters.Add("SC",NpgsqlDbType.Numeric).Value=summary.CreditSales;
            insert.Parameters.Add("RC",NpgsqlDbType.Numeric).Value=summary.CreditReturns;
            insert.Parameters.Add("SN",NpgsqlDbType.Numeric).Value=summary.CashSales;
            insert.Parameters.Add("H",NpgsqlDbType.Numeric).Value=summary.Reservations;
            insert.Parameters.Add("SI",NpgsqlDbType.Numeric).Value=summary.NetReceipts;
            insert.Parameters.Add("RN",NpgsqlDbType.Numeric).Value=summary.CashReturns;
            insert.Parameters.Add("SF",NpgsqlDbType.Bigint).Value=summary.FromReceipt;
            insert.Parameters.Add("ST",NpgsqlDbType.Bigint).Value=summary.ToReceipt;
            await insert.ExecuteNonQueryAsync(cancellationToken);
            // Creates the counter table if needed and sets the warehouse's CURRENT_NO to 0 before
            // commit, so the reset is committed or rolled back together with the closing.
            await using(var reset=connection.CreateCommand()){reset.Transaction=transaction;reset.CommandText="CREATE TABLE IF NOT EXISTS RESTAURANT_ORDER_COUNTERS (WAREHOUSE_NO BIGINT PRIMARY KEY, CURRENT_NO BIGINT NOT NULL DEFAULT 0, RESET_AT TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP); INSERT INTO RESTAURANT_ORDER_COUNTERS(WAREHOUSE_NO,CURRENT_NO,RESET_AT) VALUES(:P,0,CURRENT_TIMESTAMP) ON CONFLICT (WAREHOUSE_NO) DO UPDATE SET CURRENT_NO=0,RESET_AT=CURRENT_TIMESTAMP";reset.Parameters.Add("P",NpgsqlDbType.Bigint).Value=targetWarehouseNo;await reset.ExecuteNonQueryAsync(cancellationToken);}await transaction.CommitAsync(cancellationToken);
            // The returned date comes from the application clock, while the stored DT comes from
            // the database.
            return new AgentClosingResponse(closingNo,DateTime.Today,summary);
        }
        catch{await transaction.RollbackAsync(cancellationToken);throw;}
    }

    /// <summary>
    /// Returns the number of outbox rows inserted: 0 when the closing user has no phone or the
    /// formatter yields a blank recipient. An unknown closing throws.
    /// </summary>
    public async Task<int> QueueAgentClosingWhatsAppAsync(long userNo, long closingNo, string mediaPath, CancellationToken ct)
    {
        var details=await GetAgentClosingDetailsAsync(userNo,closingNo,ct)??throw new InvalidOperationException("AGENT_CLOSING_NOT_FOUND");

        await using var cn=new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);

        await using(var phoneCommand=cn.CreateCommand())
        {
            // The phone belongs to the user who owns the closing, not necessarily the caller;
            // locked users still qualify and deleted ones do not.
            phoneCommand.CommandText="SELECT TO_CHAR(PHONE) FROM USERS WHERE US_NO=:U AND COALESCE(US_DELETE,0)=0";
            phoneCommand.Parameters.Add("U",NpgsqlDbType.Bigint).Value=details.UserNo;
            var rawPhone=(await phoneCommand.ExecuteScalarAsync(ct))?.ToString();
            if(string.IsNullOrWhiteSpace(rawPhone))return 0;

            var recipient=WhatsAppPhoneNumberFormatter.NormalizeRecipient(rawPhone);
            if(string.IsNullOrWhiteSpace(recipient))return 0;

            await using var insert=cn.CreateCommand();
            // Only queues a NEW row for configuration 1, with the media path flagged as local; no
            // message is sent here.
            insert.CommandText="""
INSERT INTO WA_OUTBOX(CFG_ID,PHONE_E164,MSG_TYPE,TEXT_BODY,MEDIA_URL,
    MEDIA_CAPTION,MEDIA_IS_LOCAL,STATUS,CREATED_AT)
VALUES(1,:PHONE,'media',NULL,:MEDIA,:CAPTION,1,'NEW',CURRENT_TIMESTAMP)
""";
            insert.Parameters.Add("PHONE",NpgsqlDbType.Varchar).Value=recipient;
            insert.Parameters.Add("MEDIA",NpgsqlDbType.Varchar).Value=mediaPath;
            // The invariant culture keeps the yyyy/MM/dd date in Latin digits whatever the thread
            // culture is.
            insert.Parameters.Add("CAPTION",NpgsqlDbType.Varchar).Value=
                $"تم إقفال يومية المندوب {details.UserName} رقم {details.ClosingNo} بتاريخ {details.Date.ToString("yyyy/MM/dd",CultureInfo.InvariantCulture)}\r\n"+
                $"{details.GuidanceTitle}\r\n{details.GuidanceMessage}";
            return await insert.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// Sums the user's invoices and receipt vouchers numbered after their last closing. Its
    /// CanClose also requires the STATE_JARD flag.
    /// </summary>
    private static async Task<AgentClosingSummary> LoadClosingSummaryAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long userNo,
        CancellationToken cancellationToken)
    {
        long lastSale; long lastReceipt; bool allowed;
        await using(var setup=connection.CreateCommand())
        {
            setup.Transaction=transaction;
            // With no earlier closing both bounds are 0, so every matching invoice and voucher is
            // counted. A missing user gives a flag of 0.
            setup.CommandText="SELECT COALESCE((SELECT MAX(LSALE) FROM HARAKA WHERE US_NO=:U),0),"
                +"COALESCE((SELECT MAX(LSANAD) FROM HARAKA WHERE US_NO=:U),0),"
                +"COALESCE((SELECT STATE_JARD FROM USERS WHERE US_NO=:U),0) FROM DUAL";
            setup.Parameters.Add("U",NpgsqlDbType.Bigint).Value=userNo;
            await using var reader=await setup.ExecuteReaderAsync(CommandBehavior.SingleRow,cancellationToken);
            await reader.ReadAsync(cancellationToken);
            lastSale=Convert.ToInt64(reader.GetValue(0).ToString()); lastReceipt=Convert.ToInt64(reader.GetValue(1).ToString()); allowed=Convert.ToInt64(reader.GetValue(2).ToString())==1;
        }
        long from=0;
        await using var command=connection.CreateCommand();
        command.Transaction=transaction;
        command.CommandText="""
SELECT COALESCE(MIN(FS_NO),0),COALESCE(MAX(FS_NO),0),
       COUNT(CASE WHEN TYPE_OP IN(1,2) THEN 1 END),COUNT(CASE WHEN TYPE_OP IN(3,4) THEN 1 END),
       COALESCE(SUM(CASE WHEN TYPE_OP=1 THEN DOC_TOTAL ELSE 0 END),0),
       COALESCE(SUM(CASE WHEN TYPE_OP=2 THEN DOC_TOTAL ELSE 0 END),0),
       COALESCE(SUM(CASE WHEN TYPE_OP=3 THEN DOC_TOTAL ELSE 0 END),0),
       COALESCE(SUM(CASE WHEN TYPE_OP=4 THEN DOC_TOTAL ELSE 0 END),0),
       COALESCE(SUM(CASE WHEN TYPE_OP=9 AND TW_NO IS NOT NULL AND P_NO IS NOT NULL THEN DOC_TOTAL ELSE 0 END),0),
       COALESCE(SUM(CASE WHEN TYPE_OP=1 THEN GREATEST(DOC_TOTAL-COALESCE(NETWORK,0),0) ELSE 0 END),0),
       COALESCE(SUM(CASE WHEN TYPE_OP=1 THEN LEAST(GREATEST(COALESCE(NETWORK,0),0),DOC_TOTAL) ELSE 0 END),0),
       COUNT(CASE WHEN TYPE_OP=1 AND GREATEST(DOC_TOTAL-COALESCE(NETWORK,0),0)>0 THEN 1 END),
       COUNT(CASE WHEN TYPE_OP=1 AND COALESCE(NETWORK,0)>0 THEN 1 END)
  FROM (
    SELECT F.*,
           COALESCE(NULLIF(COALESCE(F.AMOUNT,0)+COALESCE(F.NETTAX,0),0),
               COALESCE((SELECT ROUND(SUM(COALESCE(D.COST_BEFOR,0)*COALESCE(D.TOTAL,0)*(1+COALESCE(D.TEXPERCENT,0)/100)),2)
                  FROM TAFASIL_SALE D WHERE D.FS_NO=F.FS_NO),0)) DOC_TOTAL
      FROM FWATIR_SALE F
     WHERE COALESCE(F.US_NO,F.USER_NO)=:U AND F.TYPE_OP IN(1,2,3,4,9)
       AND COALESCE(F.F_DELETE,1)=1 AND F.FS_NO>:LAST
  ) X
""";
        command.Parameters.Add("LAST",NpgsqlDbType.Bigint).Value=lastSale;
        command.Parameters.Add("U",NpgsqlDbType.Bigint).Value=userNo;
        await using var result=await command.ExecuteReaderAsync(CommandBehavior.SingleRow,cancellationToken);
        await result.ReadAsync(cancellationToken);
        // from and to are the lowest and highest invoice numbers after the bound, both 0 when
        // nothing qualifies.
        from=Convert.ToInt64(result.GetValue(0).ToString());
        var to=Convert.ToInt64(result.GetValue(1).ToString()); var saleCount=Convert.ToInt32(result.GetValue(2).ToString()); var returnCount=Convert.ToInt32(result.GetValue(3).ToString());
        var cashSales=Convert.ToDecimal(result.GetValue(4).ToString()); var creditSales=Convert.ToDecimal(result.GetValue(5).ToString()); var cashReturns=Convert.ToDecimal(result.GetValue(6).ToString()); var creditReturns=Convert.ToDecimal(result.GetValue(7).ToString()); var reservations=Convert.ToDecimal(result.GetValue(8).ToString());
        var cashCollected=Convert.ToDecimal(result.GetValue(9).ToString()); var networkSales=Convert.ToDecimal(result.GetValue(10).ToString());
        var cashPaymentCount=Convert.ToInt32(result.GetValue(11).ToString()); var networkPaymentCount=Convert.ToInt32(result.GetValue(12).ToString());
        // The reader is disposed explicitly because the connection must have no open reader when
        // the receipts command runs.
        await result.DisposeAsync();
        await using(var receipts=connection.CreateCommand())
        {
            receipts.Transaction=transaction;
            // A type 1 voucher debiting the user's account adds COST and a type 2 voucher
            // crediting it subtracts COST; for example 500 in and 120 out give 380. Vouchers with
            // the account on the other side still widen the number range but add 0.
            receipts.CommandText="""
SELECT COALESCE(MIN(S_NO),0),COALESCE(MAX(S_NO),0),COALESCE(SUM(CASE WHEN S_TYPE=1 AND MADIN IN(SELECT HISAB_NO FROM USERS WHERE US_NO=:U) THEN COALESCE(COST,0) WHEN S_TYPE=2 AND DAIN IN(SELECT HISAB_NO FROM USERS WHERE US_NO=:U) THEN -COALESCE(COST,0) ELSE 0 END),0) FROM SANAD WHERE S_DELETE=1 AND S_TYPE IN(1,2) AND S_NO>:LAST AND (MADIN IN(SELECT HISAB_NO FROM USERS WHERE US_NO=:U) OR DAIN IN(SELECT HISAB_NO FROM USERS WHERE US_NO=:U))
""";
            receipts.Parameters.Add("U",NpgsqlDbType.Bigint).Value=userNo;
            receipts.Parameters.Add("LAST",NpgsqlDbType.Bigint).Value=lastReceipt;
            await using var reader=await receipts.ExecuteReaderAsync(CommandBehavior.SingleRow,cancellationToken);
            await reader.ReadAsync(cancellationToken);
            var fromReceipt=Convert.ToInt64(reader.GetValue(0).ToString());
            var toReceipt=Convert.ToInt64(reader.GetValue(1).ToString());
            var netReceipts=Convert.ToDecimal(reader.GetValue(2).ToString());
            // cash adds cash and credit sales, credit adds both kinds of returns, and the net
            // passed on is their difference: sales 300+200 and returns 50 give 500, 50 and 450.
            var cash=cashSales+creditSales; var credit=cashReturns+creditReturns;
            return new AgentClosingSummary(from,to,saleCount,returnCount,cashSales,creditSales,cashReturns,creditReturns,reservations,netReceipts,fromReceipt,toReceipt,cash,credit,cash-credit,allowed && (to>0 || toReceipt>0))
            {
                CashCollected=cashCollected,
                NetworkSales=networkSales,
                CashPaymentCount=cashPaymentCount,
                NetworkPaymentCount=networkPaymentCount
            };
        }
    }
}
