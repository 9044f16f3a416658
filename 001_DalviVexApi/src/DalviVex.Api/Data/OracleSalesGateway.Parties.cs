/*
 * Creates, updates and deletes party records of types 2 and 3 in PostgreSQL, and loads the lookups
 * used to set one up; type 3 gets extra checks and region handling. Save and delete each open
 * their own connection and ReadCommitted transaction, and roll back and rethrow on any exception.
 * A save writes a TYPE_ACCOUNT row plus a matching ACC_TREE account under a parent read from
 * INIT_TYPE_ACCOUNT, then re-reads the saved party through SearchPartiesAsync after commit. A
 * delete removes the ACC_TREE account only when it has no child accounts or CHILD_KAID rows, then
 * removes the TYPE_ACCOUNT row.
 */
using System.Data;
using DalviVex.Api.Contracts;
using Npgsql;
using NpgsqlTypes;
namespace DalviVex.Api.Data;
public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    /// <summary>
    /// All checks run before any connection is opened, and each failure throws
    /// InvalidOperationException with a code string; a No that is null or not positive means a new
    /// party.
    /// </summary>
    public async Task<PartyRow> SavePartyAsync(PartySaveRequest x,CancellationToken ct)
    {
        if((x.PartyType!=2 && x.PartyType!=3) || string.IsNullOrWhiteSpace(x.Name)) throw new InvalidOperationException("INVALID_PARTY");
        if (x.PartyType == 3 && (x.CustomerGroupNo is null or <= 0)) throw new InvalidOperationException("CUSTOMER_REGION_REQUIRED");
        if (x.PartyType == 3 && string.IsNullOrWhiteSpace(x.Mobile) && string.IsNullOrWhiteSpace(x.Phone) && string.IsNullOrWhiteSpace(x.Email)) throw new InvalidOperationException("CUSTOMER_CONTACT_REQUIRED");
        var tax = x.TaxNo?.Trim();
        // A supplied tax number, after trimming, must be exactly 15 digits that start and end with
        // 3, for example "300000000000003"; a blank one is allowed.
        if (x.PartyType == 3 && !string.IsNullOrEmpty(tax) && !System.Text.RegularExpressions.Regex.IsMatch(tax, "^3[0-9]{13}3$")) throw new InvalidOperationException("CUSTOMER_TAX_NUMBER_INVALID");
        // Only type 3 needs a credit sale state of 1 or 2; for other types the value is ignored
        // and stored as null.
        if (x.PartyType == 3 && x.CreditSaleState is not (1 or 2)) throw new InvalidOperationException("CUSTOMER_CREDIT_SALE_STATE_REQUIRED");
        await using var cn=new NpgsqlConnection(_connectionString);
        await cn.OpenAsync(ct);
        await using var tx=cn.BeginTransaction(IsolationLevel.ReadCommitted);
        try{
            var isNew=x.No is null or <=0;
            var storedName=x.Name.Trim();
            await using var pc=cn.CreateCommand();
            pc.Transaction=tx;
            pc.CommandText="SELECT PARENT_ACC FROM INIT_TYPE_ACCOUNT WHERE I_NO=:I";
            // INIT_TYPE_ACCOUNT row 1 holds the parent account for type 3 and row 2 for every
            // other type; a missing row throws PARTY_PARENT_NOT_CONFIGURED.
            pc.Parameters.Add("I",NpgsqlDbType.Integer).Value=x.PartyType==3?1:2;
            var parent=Convert.ToInt64((await pc.ExecuteScalarAsync(ct))?.ToString()??throw new InvalidOperationException("PARTY_PARENT_NOT_CONFIGURED"));
            if (x.PartyType == 3)
            {
                await using var gc = cn.CreateCommand(); gc.Transaction = tx;
                gc.CommandText = "SELECT COUNT(*) FROM CUTOMER_GROUP WHERE CG_NO=:CG";
                gc.Parameters.Add("CG", NpgsqlDbType.Bigint).Value = x.CustomerGroupNo!.Value;
                // The region must match exactly one CUTOMER_GROUP row, so a missing or duplicated
                // group number is rejected.
                if (Convert.ToInt32(await gc.ExecuteScalarAsync(ct)) != 1) throw new InvalidOperationException("CUSTOMER_REGION_NOT_FOUND");
            }
            long no;
            long? typeSequence=null;
            long? customerSequence=null;
            if(!isNew)no = x.No!.Value;
            else
            {
                // Both tables are locked in exclusive mode until the transaction ends, so two
                // concurrent new saves cannot read the same MAX values below and compute the same
                // numbers.
                await using(var lc=cn.CreateCommand()){lc.Transaction=tx;lc.CommandText="LOCK TABLE ACC_TREE IN EXCLUSIVE MODE";await lc.ExecuteNonQueryAsync(ct);} await using(var lc=cn.CreateCommand()){lc.Transaction=tx;lc.CommandText="LOCK TABLE TYPE_ACCOUNT IN EXCLUSIVE MODE";await lc.ExecuteNonQueryAsync(ct);}
                await using(var mc=cn.CreateCommand()){
                mc.Transaction=tx;
                mc.CommandText="SELECT COALESCE(MAX(ACC_NO),0) FROM ACC_TREE WHERE PARENT_ACC=:P";mc.Parameters.Add("P",NpgsqlDbType.Bigint).Value=parent;
                var max=Convert.ToInt64((await mc.ExecuteScalarAsync(ct))?.ToString());
                // The next number follows the highest existing child of the parent; for the first
                // child it is built by padding the parent by its digit count, e.g. parent 2 gives
                // 201, 123 gives 123001, 123456 gives 12345600001, and any other length throws.
                if(max>0)no=max+1;else no=parent.ToString().Length switch{1=>Convert.ToInt64($"{parent}01"),3=>Convert.ToInt64($"{parent}001"),6=>Convert.ToInt64($"{parent}00001"),_=>throw new InvalidOperationException("PARTY_PARENT_LEVEL_INVALID")};
                }
                // typeSequence is numbered separately within each party type.
                await using(var sc=cn.CreateCommand()){sc.Transaction=tx;sc.CommandText="SELECT COALESCE(MAX(T_NO_TYPE),0)+1 FROM TYPE_ACCOUNT WHERE TYPE_NO=:T";sc.Parameters.Add("T",NpgsqlDbType.Integer).Value=x.PartyType;typeSequence=Convert.ToInt64((await sc.ExecuteScalarAsync(ct))?.ToString());}
                if (x.PartyType == 3)
                {
                    await using (var sc = cn.CreateCommand())
                    {
                        sc.Transaction = tx;
                        // customerSequence is one counter shared by all type 3 rows.
                        sc.CommandText = "SELECT COALESCE(MAX(CUSTNO),0)+1 FROM TYPE_ACCOUNT WHERE TYPE_NO=3";
                        customerSequence = Convert.ToInt64((await sc.ExecuteScalarAsync(ct))?.ToString());
                    }
                    await using (var rc = cn.CreateCommand())
                    {
                        rc.Transaction = tx;
                        rc.CommandText = "SELECT COALESCE(CG_NAME,'') FROM CUTOMER_GROUP WHERE CG_NO=:CG LIMIT 1";
                        rc.Parameters.Add("CG", NpgsqlDbType.Bigint).Value = x.CustomerGroupNo!.Value;
                        var regionName = (await rc.ExecuteScalarAsync(ct))?.ToString()?.Trim();
                        if (string.IsNullOrWhiteSpace(regionName)) throw new InvalidOperationException("CUSTOMER_REGION_NOT_FOUND");
                        // New customers get "-region" appended unless the name already ends with
                        // it, e.g. "Ali" in region "North" becomes "Ali-North"; existing parties
                        // skip this block and keep the trimmed name as sent.
                        if (!storedName.EndsWith("-" + regionName, StringComparison.Ordinal)) storedName += "-" + regionName;
                    }
                }
            }
            await using var c=cn.CreateCommand();c.Transaction=tx;
            // On a T_NO conflict the update does not set TYPE_NO, PARENT_ACC, T_NO_TYPE or CUSTNO,
            // so the null sequences passed for an existing party leave the stored ones unchanged.
            c.CommandText="INSERT INTO TYPE_ACCOUNT(T_NO,T_NAME,TYPE_NO,PHONE,JAWAL,EMAIL,ADDRESS,NOTE,ACT_NO,CG_NO,OPENBALANCE,MAXCREDIT,STATESALE,ADMIN,SEJEL_CUST,CITY,ZONE,STREET,BUILDING,POSTCODE,UNITNO,USER_NO,PARENT_ACC,T_NO_TYPE,CUSTNO) VALUES(:NO,:NAME,:TYPE,:PHONE,:MOBILE,:EMAIL,:ADDRESS,:NOTE,:ACT,:CG,:OPENING,:CREDIT,:CREDIT_STATE,:TAX,:CR,:CITY,:ZONE,:STREET,:BUILDING,:POST,:UNIT,:ASSIGNED,:PARENT,:TYPE_SEQUENCE,:CUSTOMER_SEQUENCE) ON CONFLICT(T_NO) DO UPDATE SET T_NAME=EXCLUDED.T_NAME,PHONE=EXCLUDED.PHONE,JAWAL=EXCLUDED.JAWAL,EMAIL=EXCLUDED.EMAIL,ADDRESS=EXCLUDED.ADDRESS,NOTE=EXCLUDED.NOTE,ACT_NO=EXCLUDED.ACT_NO,CG_NO=EXCLUDED.CG_NO,OPENBALANCE=EXCLUDED.OPENBALANCE,MAXCREDIT=EXCLUDED.MAXCREDIT,STATESALE=EXCLUDED.STATESALE,ADMIN=EXCLUDED.ADMIN,SEJEL_CUST=EXCLUDED.SEJEL_CUST,CITY=EXCLUDED.CITY,ZONE=EXCLUDED.ZONE,STREET=EXCLUDED.STREET,BUILDING=EXCLUDED.BUILDING,POSTCODE=EXCLUDED.POSTCODE,UNITNO=EXCLUDED.UNITNO,USER_NO=EXCLUDED.USER_NO";
            // Missing values default to activity 1, opening balance 0 and credit limit 0; group
            // and credit state are written only for type 3.
            AddParameter("NO",NpgsqlDbType.Bigint,no,c);AddParameter("NAME",NpgsqlDbType.Varchar,storedName,c);AddParameter("TYPE",NpgsqlDbType.Integer,x.PartyType,c);AddParameter("PHONE",NpgsqlDbType.Varchar,x.Phone,c);AddParameter("MOBILE",NpgsqlDbType.Varchar,x.Mobile,c);AddParameter("EMAIL",NpgsqlDbType.Varchar,x.Email,c);AddParameter("ADDRESS",NpgsqlDbType.Varchar,x.Address,c);AddParameter("NOTE",NpgsqlDbType.Varchar,x.Note,c);AddParameter("ACT",NpgsqlDbType.Bigint,x.ActivityNo??1,c);AddParameter("CG",NpgsqlDbType.Bigint,x.PartyType==3?x.CustomerGroupNo:null,c);AddParameter("OPENING",NpgsqlDbType.Numeric,x.OpeningBalance??0,c);AddParameter("CREDIT",NpgsqlDbType.Numeric,x.CreditLimit??0,c);AddParameter("CREDIT_STATE",NpgsqlDbType.Integer,x.PartyType==3?x.CreditSaleState:null,c);
            // The assigned user falls back to the calling user when AssignedUserNo is null.
            AddParameter("TAX",NpgsqlDbType.Varchar,x.TaxNo,c);AddParameter("CR",NpgsqlDbType.Varchar,x.CommercialRegister,c);AddParameter("CITY",NpgsqlDbType.Varchar,x.City,c);AddParameter("ZONE",NpgsqlDbType.Varchar,x.Zone,c);AddParameter("STREET",NpgsqlDbType.Varchar,x.Street,c);AddParameter("BUILDING",NpgsqlDbType.Varchar,x.Building,c);AddParameter("POST",NpgsqlDbType.Varchar,x.PostCode,c);AddParameter("UNIT",NpgsqlDbType.Varchar,x.UnitNo,c);AddParameter("ASSIGNED",NpgsqlDbType.Bigint,x.AssignedUserNo??x.UserNo,c);AddParameter("PARENT",NpgsqlDbType.Bigint,parent,c);AddParameter("TYPE_SEQUENCE",NpgsqlDbType.Bigint,typeSequence,c);AddParameter("CUSTOMER_SEQUENCE",NpgsqlDbType.Bigint,customerSequence,c);
            await c.ExecuteNonQueryAsync(ct);
            // A type 3 party numbered 1 or named "cash customer" in any case gets no ACC_TREE
            // insert or update.
            var defaultCashCustomer = x.PartyType == 3 && (no == 1L || storedName.Equals("cash customer", StringComparison.OrdinalIgnoreCase));
            if(!defaultCashCustomer){
                await using var ac=cn.CreateCommand();ac.Transaction=tx;
                // An existing party updates only the account that has both this number and the
                // configured parent; if no row matches, nothing changes and no error is raised.
                ac.CommandText=isNew ? "INSERT INTO ACC_TREE(ACC_NO,ACC_NAME,PARENT_ACC,ACT_NO) VALUES(:NO,:NAME,:PARENT,:ACT)" : "UPDATE ACC_TREE SET ACC_NAME=:NAME,ACT_NO=:ACT WHERE ACC_NO=:NO AND PARENT_ACC=:PARENT";
                ac.Parameters.Add("NO",NpgsqlDbType.Bigint).Value=no;
                ac.Parameters.Add("NAME",NpgsqlDbType.Varchar).Value=storedName;
                ac.Parameters.Add("PARENT",NpgsqlDbType.Bigint).Value=parent;
                ac.Parameters.Add("ACT",NpgsqlDbType.Bigint).Value=x.ActivityNo??1;
                await ac.ExecuteNonQueryAsync(ct);
            }
            await tx.CommitAsync(ct);
            // The saved row is fetched again by searching for its number as text; Single throws
            // unless exactly one result has that number.
            return (await SearchPartiesAsync(x.UserNo,x.PartyType,no.ToString(),ct)).Single(y=>y.No==no);
        }catch{await tx.RollbackAsync(ct);throw;}
    }
    public async Task DeletePartyAsync(long userNo,long partyNo,int partyType,CancellationToken ct)
    {
        await using var cn=new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct);
        await using var tx=cn.BeginTransaction(IsolationLevel.ReadCommitted);
        try{
            long parent;
            await using(var pc=cn.CreateCommand()){ pc.Transaction=tx;
            pc.CommandText="SELECT PARENT_ACC FROM INIT_TYPE_ACCOUNT WHERE I_NO=:I";
            pc.Parameters.Add("I",NpgsqlDbType.Integer).Value=partyType==3?1:2;
            parent=Convert.ToInt64((await pc.ExecuteScalarAsync(ct))?.ToString()??throw new InvalidOperationException("PARTY_PARENT_NOT_CONFIGURED"));
            }
            // Type 3 party number 1 skips the account checks and the ACC_TREE delete, so only its
            // TYPE_ACCOUNT row is removed.
            var defaultCash = partyType == 3 && partyNo == 1L;
            if(!defaultCash){
                await using(var pc=cn.CreateCommand()){ pc.Transaction=tx;
                // The count adds accounts whose parent is this party to CHILD_KAID rows whose
                // HISAB_NO is this party; any total above zero blocks the delete.
                pc.CommandText="SELECT (SELECT COUNT(*) FROM ACC_TREE WHERE PARENT_ACC=:N)+(SELECT COUNT(*) FROM CHILD_KAID WHERE HISAB_NO=:N) FROM DUAL";
                pc.Parameters.Add("N",NpgsqlDbType.Bigint).Value=partyNo;
                if(Convert.ToInt32(await pc.ExecuteScalarAsync(ct))>0)throw new InvalidOperationException("PARTY_ACCOUNT_HAS_CHILDREN_OR_ENTRIES");
                }
                await using(var pc=cn.CreateCommand()){ pc.Transaction=tx;
                // The account is removed only under the parent configured for this party type.
                pc.CommandText="DELETE FROM ACC_TREE WHERE ACC_NO=:N AND PARENT_ACC=:P";
                pc.Parameters.Add("N",NpgsqlDbType.Bigint).Value=partyNo; pc.Parameters.Add("P",NpgsqlDbType.Bigint).Value=parent;
                await pc.ExecuteNonQueryAsync(ct);
                }
            }
            await using(var pc=cn.CreateCommand()){ pc.Transaction=tx;
            pc.CommandText="DELETE FROM TYPE_ACCOUNT WHERE T_NO=:N AND TYPE_NO=:T";
            pc.Parameters.Add("N",NpgsqlDbType.Bigint).Value=partyNo;pc.Parameters.Add("T",NpgsqlDbType.Integer).Value=partyType;
            var deleted=await pc.ExecuteNonQueryAsync(ct);
            // Zero deleted rows means no party with this number and type, and the throw rolls back
            // the ACC_TREE delete done earlier.
            if(deleted==0)throw new InvalidOperationException("PARTY_NOT_FOUND");
            }
            await tx.CommitAsync(ct);
        }
        catch{await tx.RollbackAsync(ct);throw;}
    }
    /// <summary>
    /// Reads without a transaction; rejects any party type other than 2 or 3 before connecting.
    /// </summary>
    public async Task<PartyBalanceSetup> GetPartyBalanceSetupAsync(long userNo,int partyType,CancellationToken ct)
    {
        if(partyType!=2 && partyType!=3) throw new InvalidOperationException("INVALID_PARTY_TYPE");
        await using var cn=new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct);
        // The user sees all rows when MANAGER or STATE_JARD is 1; an unknown user number throws
        // UnauthorizedAccessException.
        bool all=false; await using(var u=cn.CreateCommand()){u.CommandText="SELECT CASE WHEN COALESCE(MANAGER,0)=1 OR COALESCE(STATE_JARD,0)=1 THEN 1 ELSE 0 END FROM USERS WHERE US_NO=:U";u.Parameters.Add("U",NpgsqlDbType.Bigint).Value=userNo;var v=(await u.ExecuteScalarAsync(ct))?.ToString()??throw new UnauthorizedAccessException("USER_NOT_FOUND");all=Convert.ToInt32(v)==1;}
        var reps=new List<MasterLookup>(); var regions=new List<MasterLookup>();
        // For type 2 both lists are returned empty.
        if(partyType==3){
            // Sales reps are users not marked deleted, either all of them or only the caller; the
            // name falls back from U_NAME to US_NAME to the user number as text.
            await using(var u=cn.CreateCommand()){u.CommandText="SELECT U.US_NO,COALESCE(U.U_NAME,COALESCE(U.US_NAME,TO_CHAR(U.US_NO))) FROM USERS U WHERE COALESCE(U.US_DELETE,0)=0 AND (:ALL_ROWS=1 OR U.US_NO=:U) ORDER BY COALESCE(U.U_NAME,U.US_NAME)";u.Parameters.Add("ALL_ROWS",NpgsqlDbType.Integer).Value=all?1:0;u.Parameters.Add("U",NpgsqlDbType.Bigint).Value=userNo;await using var r=await u.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))reps.Add(new(Convert.ToInt64(r.GetValue(0).ToString()),r.GetValue(1).ToString()!,null));}
            // Without full access, only regions linked to the caller by an active SALES_REP_GROUP
            // row with no DATE_TO are listed.
            await using(var u=cn.CreateCommand()){u.CommandText="SELECT G.CG_NO,COALESCE(G.CG_NAME,TO_CHAR(G.CG_NO)) FROM CUTOMER_GROUP G WHERE :ALL_ROWS=1 OR EXISTS(SELECT 1 FROM SALES_REP_GROUP S WHERE S.US_NO=:U AND S.CG_NO=G.CG_NO AND COALESCE(S.ACTIVE_STATE,0)=1 AND S.DATE_TO IS NULL) ORDER BY G.CG_NAME";u.Parameters.Add("ALL_ROWS",NpgsqlDbType.Integer).Value=all?1:0;u.Parameters.Add("U",NpgsqlDbType.Bigint).Value=userNo;await using var r=await u.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))regions.Add(new(Convert.ToInt64(r.GetValue(0).ToString()),r.GetValue(1).ToString()!,null));}
        }
        // The access flag is returned with the lists.
        return new(reps,regions,all);
    }
}
