/*
 * Searches FWATIR_SALE rows with TYPE_OP 9 and returns at most 200, newest first. One connection
 * serves three steps in order: the read-permission check, a lookup of the caller's state flag, and
 * the filtered search, whose rows are mapped to ReservationSearchRow.
 */
using System.Data;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
 /// <summary>
 /// A null or whitespace query or userName turns that filter off. Otherwise the value is trimmed: a
 /// query of " 12 " matches number 5120 or user names containing 12. The from and to bounds compare
 /// dates only and include both ends.
 /// </summary>
 public async Task<IReadOnlyList<ReservationSearchRow>> SearchReservationsAsync(long userNo,string? query,string? userName,DateTime? from,DateTime? to,CancellationToken cancellationToken)
 {
  // The permission check runs on this connection before any data is read.
  await using var connection=new NpgsqlConnection(_connectionString);await connection.OpenAsync(cancellationToken);await RequireReservationReadPermissionAsync(connection,userNo,cancellationToken);
  // Only unlocked, undeleted users qualify, and a missing user throws ACTIVE_USER_NOT_FOUND.
  // STATE_JARD equal to 1 exposes every user's rows. Any other value limits rows to those whose
  // US_NO, or USER_NO when US_NO is null, equals the caller.
  bool canSeeAll;await using(var state=connection.CreateCommand()){state.CommandText="SELECT COALESCE(STATE_JARD,0) FROM USERS WHERE US_NO=:U AND COALESCE(US_LOCK,0)=0 AND COALESCE(US_DELETE,0)=0";state.Parameters.Add("U",NpgsqlDbType.Bigint).Value=userNo;var activeState=await state.ExecuteScalarAsync(cancellationToken)??throw new InvalidOperationException("ACTIVE_USER_NOT_FOUND");canSeeAll=Convert.ToInt64(activeState.ToString())==1;}
  // Columns are read by position, so the reader indexes must follow the SELECT order. A null TW_NO
  // maps to 0, missing names fall back to the number's text, and a null F_DELETE still counts as
  // 1. The total is AMOUNT plus NETTAX rounded to two places, so 100 plus 15.5 gives 115.50.
  var result=new List<ReservationSearchRow>();await using var command=connection.CreateCommand();command.CommandText=@"
  SELECT F.FS_NO,COALESCE(F.TW_NO,0),TRUNC(F.FS_DATE),
         COALESCE(F.US_NO,F.USER_NO) USER_NO,
         COALESCE(U.U_NAME,COALESCE(U.US_NAME,TO_CHAR(COALESCE(F.US_NO,F.USER_NO)))) USER_NAME,
         COALESCE(PF.P_NAME,TO_CHAR(F.F_POX)) SOURCE_NAME,
         COALESCE(PT.P_NAME,TO_CHAR(F.T_POX)) TARGET_NAME,
         ROUND(COALESCE(F.AMOUNT,0)+COALESCE(F.NETTAX,0),2) TOTAL_AMOUNT
    FROM FWATIR_SALE F
    LEFT JOIN USERS U ON U.US_NO=COALESCE(F.US_NO,F.USER_NO)
    LEFT JOIN POX PF ON PF.P_NO=F.F_POX
    LEFT JOIN POX PT ON PT.P_NO=F.T_POX
   WHERE F.TYPE_OP=9 AND COALESCE(F.F_DELETE,1)=1
     AND (:CAN_ALL=1 OR COALESCE(F.US_NO,F.USER_NO)=:ACTOR)
     AND (:FROM_DATE IS NULL OR TRUNC(F.FS_DATE)>=TRUNC(:FROM_DATE))
     AND (:TO_DATE IS NULL OR TRUNC(F.FS_DATE)<=TRUNC(:TO_DATE))
     AND (:USER_NAME IS NULL OR UPPER(COALESCE(U.U_NAME,U.US_NAME)) LIKE '%'||UPPER(:USER_NAME)||'%')
     AND (:Q IS NULL OR TO_CHAR(F.FS_NO) LIKE '%'||:Q||'%'
          OR TO_CHAR(F.TW_NO) LIKE '%'||:Q||'%'
          OR UPPER(COALESCE(U.U_NAME,U.US_NAME)) LIKE '%'||UPPER(:Q)||'%')
   ORDER BY F.FS_DATE DESC,F.FS_NO DESC LIMIT 200";command.Parameters.Add("CAN_ALL",NpgsqlDbType.Integer).Value=canSeeAll?1:0;command.Parameters.Add("ACTOR",NpgsqlDbType.Bigint).Value=userNo;command.Parameters.Add("FROM_DATE",NpgsqlDbType.Timestamp).Value=from.HasValue?from.Value.Date:DBNull.Value;command.Parameters.Add("TO_DATE",NpgsqlDbType.Timestamp).Value=to.HasValue?to.Value.Date:DBNull.Value;command.Parameters.Add("USER_NAME",NpgsqlDbType.Varchar).Value=string.IsNullOrWhiteSpace(userName)?DBNull.Value:userName.Trim();command.Parameters.Add("Q",NpgsqlDbType.Varchar).Value=string.IsNullOrWhiteSpace(query)?DBNull.Value:query.Trim();await using var reader=await command.ExecuteReaderAsync(cancellationToken);while(await reader.ReadAsync(cancellationToken))result.Add(new ReservationSearchRow(Convert.ToInt64(reader.GetValue(0).ToString()),Convert.ToInt64(reader.GetValue(1).ToString()),Convert.ToDateTime(reader.GetValue(2)),Convert.ToInt64(reader.GetValue(3).ToString()),reader.GetValue(4).ToString()??string.Empty,reader.GetValue(5).ToString()??string.Empty,reader.GetValue(6).ToString()??string.Empty,Convert.ToDecimal(reader.GetValue(7).ToString())));
  // The list is empty rather than null when nothing matches.
  return result;
 }
}
