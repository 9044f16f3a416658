/*
 * Saves a quote as one transaction. It checks that the user is active and not locked, then locks
 * the RATE table. It then either reuses that user's existing quote, clearing its lines, or takes
 * the next FS_NO and a yearly number prefixed with R. Each request line is matched to its item and
 * barcode to fetch the name, pack factor, VAT rate and cost. Totals are computed from those rows,
 * and the header is updated or inserted before the lines are written in request order. Any failure
 * rolls everything back and rethrows.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;
namespace DalviVex.Api.Data;
public sealed partial class OracleSalesGateway:IOracleSalesGateway
{
/// <summary>
/// Empty line lists are rejected before any connection is opened. Returns the quote id, its display
/// number and the three totals computed here.
/// </summary>
private async Task<QuotePostResponse>PostQuoteLockedAsync(QuoteDraftRequest request,CancellationToken cancellationToken)
{
if(request.Lines.Count==0)throw new InvalidOperationException("QUOTE_LINES_REQUIRED");
await using var connection=new NpgsqlConnection(this._connectionString);
await((DbConnection)connection).OpenAsync(cancellationToken);
await using var transaction=connection.BeginTransaction(IsolationLevel.ReadCommitted);
try{
// actNo is replaced by the user's ACT_NO, which itself defaults to 1 when null. No row means the
// user is missing, locked or deleted.
var actNo=1L;
await using(var userCommand=connection.CreateCommand()){
userCommand.Transaction=transaction;userCommand.CommandText="SELECT COALESCE(ACT_NO,1) FROM USERS WHERE US_NO=:U AND COALESCE(US_LOCK,0)=0 AND COALESCE(US_DELETE,0)=0";
userCommand.Parameters.Add("U",NpgsqlDbType.Bigint).Value=request.UserNo;
var actObject=await((DbCommand)userCommand).ExecuteScalarAsync(cancellationToken);
if(actObject==null)throw new InvalidOperationException("ACTIVE_USER_NOT_FOUND");
actNo=Convert.ToInt64(actObject.ToString());
}
// The exclusive table lock is held until commit or rollback, so concurrent posts wait here and the
// MAX-based numbering below cannot hand out the same numbers twice.
await using(var lockCommand=connection.CreateCommand()){lockCommand.Transaction=transaction;lockCommand.CommandText="LOCK TABLE RATE IN EXCLUSIVE MODE";await lockCommand.ExecuteNonQueryAsync(cancellationToken);}
long quoteNo;
string quoteNumber;
if(request.QuoteNo is>0){
quoteNo=request.QuoteNo.Value;
// Only a quote of the same user whose F_DELETE is 1 or null is found. A null P_NO is reported as R
// followed by the id.
await using var existing=connection.CreateCommand();existing.Transaction=transaction;existing.CommandText="SELECT COALESCE(P_NO,'R'||FS_NO) FROM RATE WHERE FS_NO=:F AND US_NO=:U AND COALESCE(F_DELETE,1)=1";
existing.Parameters.Add("F",NpgsqlDbType.Bigint).Value=quoteNo;existing.Parameters.Add("U",NpgsqlDbType.Bigint).Value=request.UserNo;
var existingNumberObject=await existing.ExecuteScalarAsync(cancellationToken);
if((existingNumberObject?.ToString())==null)throw new InvalidOperationException("QUOTE_NOT_FOUND");
quoteNumber=existingNumberObject!.ToString()!;
// Old lines are removed so the request's lines fully replace them below.
await using var deleteLines=connection.CreateCommand();deleteLines.Transaction=transaction;deleteLines.CommandText="DELETE FROM ITEM_RATE WHERE FS_NO=:F";deleteLines.Parameters.Add("F",NpgsqlDbType.Bigint).Value=quoteNo;await deleteLines.ExecuteNonQueryAsync(cancellationToken);
}else{
await using var nextQuote=connection.CreateCommand();nextQuote.Transaction=transaction;nextQuote.CommandText="SELECT COALESCE(MAX(FS_NO),0)+1 FROM RATE";quoteNo=Convert.ToInt64((await nextQuote.ExecuteScalarAsync(cancellationToken))?.ToString());
// Only P_NO values made of R plus digits and dated in the current year count, so numbering
// restarts at R1 each year; for example, R7 as the highest gives R8.
await using var nextNumber=connection.CreateCommand();nextNumber.Transaction=transaction;nextNumber.CommandText="SELECT 'R'||(COALESCE(MAX(CASE WHEN REGEXP_LIKE(P_NO,'^R[0-9]+$') THEN TO_NUMBER(SUBSTR(P_NO,2)) END),0)+1) FROM RATE WHERE EXTRACT(YEAR FROM FS_DATE)=EXTRACT(YEAR FROM CURRENT_TIMESTAMP)";
quoteNumber=(await nextNumber.ExecuteScalarAsync(cancellationToken))?.ToString()??$"R{quoteNo}";
}
var enriched=new List<(QuoteLineRequest Line,string Name,decimal Factor,decimal VatRate,decimal CostBefore)>();
foreach(var line in request.Lines){
await using var itemCommand=connection.CreateCommand();itemCommand.Transaction=transaction;itemCommand.CommandText="SELECT I.IT_NAME,COALESCE(B.TOTAL,1),COALESCE(I.TEXPERCENT,0),COALESCE(I.T_COST,0) FROM ITEMS I JOIN BAR_ITEMS B ON B.IT_NO=I.IT_NO WHERE I.IT_NO=:I AND UPPER(B.BAR_NO)=UPPER(:B)";
itemCommand.Parameters.Add("I",NpgsqlDbType.Bigint).Value=line.ItemNo;itemCommand.Parameters.Add("B",NpgsqlDbType.Varchar).Value=line.Barcode;itemCommand.Parameters.Add("A",NpgsqlDbType.Bigint).Value=actNo;
await using var reader=await itemCommand.ExecuteReaderAsync(CommandBehavior.SingleRow,cancellationToken);
if(!await reader.ReadAsync(cancellationToken))throw new InvalidOperationException("QUOTE_ITEM_NOT_FOUND");
// A missing item and barcode pair fails the whole save. Factor falls back to 1, and VAT rate and
// cost fall back to 0.
enriched.Add((line,reader.GetValue(0).ToString()!,Convert.ToDecimal(reader.GetValue(1).ToString()),Convert.ToDecimal(reader.GetValue(2).ToString()),Convert.ToDecimal(reader.GetValue(3).ToString())));
}
decimal gross=0,tax=0;
foreach(var item in enriched){
var rowGross=Math.Round(item.Line.Quantity*item.Line.UnitPrice,2);gross+=rowGross;
// Each row's gross is rounded to cents first, and tax adds the row with its VAT taken out. For
// example, 2 x 57.50 = 115.00 at 15 percent adds 100; with a zero rate the whole row is added.
var rowTax=item.VatRate==0?rowGross:rowGross*100/(100+item.VatRate);tax+=rowTax;
}
// net is gross minus that sum, 15 in the example. AMOUNT receives tax and NETTAX receives net.
tax=Math.Round(tax,4);var net=Math.Round(gross-tax,4);
await using(var header=connection.CreateCommand()){
header.Transaction=transaction;
header.CommandText=request.QuoteNo is>0
?"UPDATE RATE SET FS_DATE=TRUNC(CURRENT_TIMESTAMP),T_NO=:T,CUST_NAME=:N,TYPE_OP=:OP,TIME=TO_CHAR(CURRENT_TIMESTAMP,'HH24:MI:SS'),MOBILNO=:M,VATID=:V,NOTES=:NO,AMOUNT=:A,NETTAX=:X,ACT_NO=:ACT WHERE FS_NO=:F"
:"INSERT INTO RATE(FS_NO,FS_DATE,T_NO,CUST_NAME,TYPE_OP,TIME,USER_NO,F_DELETE,P_NO,US_NO,ACT_NO,MOBILNO,VATID,NOTES,AMOUNT,NETTAX) VALUES(:F,TRUNC(CURRENT_TIMESTAMP),:T,:N,:OP,TO_CHAR(CURRENT_TIMESTAMP,'HH24:MI:SS'),:U,1,:P,:U,:ACT,:M,:V,:NO,:A,:X)";
header.Parameters.Add("F",NpgsqlDbType.Bigint).Value=quoteNo;
header.Parameters.Add("T",NpgsqlDbType.Bigint).Value=(object?)request.CustomerNo??DBNull.Value;
header.Parameters.Add("N",NpgsqlDbType.Varchar).Value=request.CustomerName??"";
header.Parameters.Add("OP",NpgsqlDbType.Integer).Value=request.Mode==SaleMode.Retail?1:2;
// Owner and P_NO are set only on insert, so an update keeps the quote's original number and user.
if(request.QuoteNo is not>0){header.Parameters.Add("U",NpgsqlDbType.Bigint).Value=request.UserNo;header.Parameters.Add("P",NpgsqlDbType.Varchar).Value=quoteNumber;}
header.Parameters.Add("ACT",NpgsqlDbType.Bigint).Value=actNo;
header.Parameters.Add("M",NpgsqlDbType.Varchar).Value=request.MobileNo??"";
header.Parameters.Add("V",NpgsqlDbType.Varchar).Value=request.TaxNumber??"";
header.Parameters.Add("NO",NpgsqlDbType.Varchar).Value=request.Notes??"";
header.Parameters.Add("A",NpgsqlDbType.Numeric).Value=tax;
header.Parameters.Add("X",NpgsqlDbType.Numeric).Value=net;
await header.ExecuteNonQueryAsync(cancellationToken);
}
for(var i=0;i<enriched.Count;i++){
var item=enriched[i];var line=item.Line;
// Quantity is stored in base units: 2 packs of a barcode with factor 12 become 24, while ADAD
// keeps the 2 as entered.
var realQuantity=Math.Round(line.Quantity*item.Factor,6);
// Unit price per base unit with VAT removed; for example, 23 with factor 1 at 15 percent gives 20.
var costBefore=item.VatRate==0?line.UnitPrice/item.Factor:line.UnitPrice/item.Factor*100/(100+item.VatRate);
await using var command=connection.CreateCommand();command.Transaction=transaction;command.CommandText="INSERT INTO ITEM_RATE(FS_NO,IT_NO,IT_NAME,TOTAL,COST_BEFOR,M,T_COST,P_COST,BARCODE,ADAD,ACT_NO,TEXPERCENT,TXT) VALUES(:F,:I,:N,:Q,:P,:S,:C,:C,:B,:AD,:A,:T,:TXT)";
command.Parameters.Add("F",NpgsqlDbType.Bigint).Value=quoteNo;
command.Parameters.Add("I",NpgsqlDbType.Bigint).Value=line.ItemNo;
command.Parameters.Add("N",NpgsqlDbType.Varchar).Value=item.Name;
command.Parameters.Add("Q",NpgsqlDbType.Numeric).Value=realQuantity;
command.Parameters.Add("P",NpgsqlDbType.Numeric).Value=Math.Round(costBefore,4);
// Line sequence M follows request order, starting at 1.
command.Parameters.Add("S",NpgsqlDbType.Integer).Value=i+1;
// The item's own cost fills both T_COST and P_COST through the shared C parameter.
command.Parameters.Add("C",NpgsqlDbType.Numeric).Value=item.CostBefore;
command.Parameters.Add("B",NpgsqlDbType.Varchar).Value=line.Barcode;
command.Parameters.Add("AD",NpgsqlDbType.Numeric).Value=line.Quantity;
command.Parameters.Add("A",NpgsqlDbType.Bigint).Value=actNo;
command.Parameters.Add("T",NpgsqlDbType.Numeric).Value=item.VatRate;
command.Parameters.Add("TXT",NpgsqlDbType.Numeric).Value=line.UnitPrice;
await command.ExecuteNonQueryAsync(cancellationToken);
}
// Commit happens only after every line is written. Any exception above rolls the transaction back
// and is rethrown unchanged.
await((DbTransaction)transaction).CommitAsync(cancellationToken);
return new QuotePostResponse(quoteNo,quoteNumber,tax,net,gross);
}catch(Exception){await((DbTransaction)transaction).RollbackAsync(cancellationToken);throw;}
}
}
