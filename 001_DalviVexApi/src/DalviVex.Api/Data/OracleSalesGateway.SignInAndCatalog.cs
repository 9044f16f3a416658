/*
 * Signs a user in and loads what a sales client needs afterwards: the user's sale rights, the
 * customers and priced products they may sell, their permitted screens and the network payment
 * methods. Sign-in goes through the session store first and only then reads the user row. The
 * catalog reads the user's activity and warehouse first, then uses them to filter customers and to
 * compute per-barcode prices and stock. Each public method opens and disposes its own connection,
 * so the calls share no connection. The private helper reserves accounting entry numbers inside a
 * transaction supplied by the caller.
 */
using Npgsql;
using System.Data;

using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<LoginResponse?> AuthenticateAsync(string userName, string password, CancellationToken cancellationToken)
    {
        // The session store is initialized on every call, before any login attempt.
        await _accountSessions.InitializeAsync(cancellationToken);
        AccountSessionStore.Session? session = await _accountSessions.LoginAsync(userName, password, cancellationToken);
        // A failed login returns null before any database work is done.
        if (session == null) return null;
        await using Npgsql.NpgsqlConnection connection = new Npgsql.NpgsqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await using Npgsql.NpgsqlCommand command = connection.CreateCommand();
        // One row per user. Deleted or locked users produce no row, so the method returns null
        // even though LoginAsync has already issued a session. Each COALESCE supplies the default
        // a missing setting takes, for example a maximum discount of 100 and discounts allowed.
        // The two sale flags are 1 only when a PR_USERS row for the named window grants
        // W_INSERT=1.
        command.CommandText =
            """
            SELECT U.US_NO,
                   U.US_NAME,
                   COALESCE(U.MANAGER, 0) MANAGER,
                   COALESCE(U.ACT_NO, 1) ACT_NO,
                   COALESCE(U.F_POX, 0) F_POX,
                   COALESCE(U.ALLOWCHANGEPRICE, 0) ALLOWCHANGEPRICE,
                   CASE WHEN EXISTS (
                       SELECT 1 FROM APP_WINDOW W JOIN PR_USERS P ON P.WIN_NO = W.WIN_NO
                        WHERE P.US_NO = U.US_NO
                          AND UPPER(W.W_NAMEE) = 'FWATIR_DALVIVEX'
                          AND COALESCE(P.W_INSERT, 0) = 1
                   ) THEN 1 ELSE 0 END CAN_RETAIL_SALE,
                   CASE WHEN EXISTS (
                       SELECT 1 FROM APP_WINDOW W JOIN PR_USERS P ON P.WIN_NO = W.WIN_NO
                        WHERE P.US_NO = U.US_NO
                          AND UPPER(W.W_NAMEE) = 'FWATIR_SALE_POINT2'
                          AND COALESCE(P.W_INSERT, 0) = 1
                   ) THEN 1 ELSE 0 END CAN_WHOLESALE_SALE,
                   COALESCE(U.ALLOW_DISCOUNT,1),COALESCE(U.MAX_DISCOUNT_PERCENT,100),
                   U.DISCOUNT_VALID_FROM,U.DISCOUNT_VALID_TO
              FROM USERS U
             WHERE U.US_NO = :P_USER_NO
               AND COALESCE(U.US_DELETE, 0) = 0
               AND COALESCE(U.US_LOCK, 0) = 0
            """;
        // The session's user number is used, not the typed user name, so the user row always
        // matches the authenticated account.
        command.Parameters.Add("P_USER_NO", NpgsqlTypes.NpgsqlDbType.Bigint).Value = session.UserNo;
        await using Npgsql.NpgsqlDataReader reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return null;
        // Values are read through ToString and Convert, so the code does not depend on which
        // numeric CLR type the provider returns for each column.
        long userNo = Convert.ToInt64(reader.GetValue(0).ToString());
        string displayName = reader.GetString(1);
        long manager = Convert.ToInt64(reader.GetValue(2).ToString());
        // The ACT_NO column, which defaults to 1, is passed on as the company number. F_POX, which
        // defaults to 0, is passed on as the warehouse.
        long companyNo = Convert.ToInt64(reader.GetValue(3).ToString());
        long warehouseNo = Convert.ToInt64(reader.GetValue(4).ToString());
        bool allowPriceChange = Convert.ToInt64(reader.GetValue(5).ToString()) == 1;
        bool canRetailSale=Convert.ToInt64(reader.GetValue(6).ToString())==1;
        // Discount dates stay null when the column is null, so an open-ended range is passed
        // through unchanged.
        bool canWholesaleSale=Convert.ToInt64(reader.GetValue(7).ToString())==1;bool discount=Convert.ToInt64(reader.GetValue(8).ToString())==1;decimal max=Convert.ToDecimal(reader.GetValue(9).ToString());DateTime? discountValidFrom=reader.IsDBNull(10)?null:reader.GetDateTime(10);DateTime? discountValidTo=reader.IsDBNull(11)?null:reader.GetDateTime(11);
        return new LoginResponse(userNo, displayName, manager, companyNo, warehouseNo, allowPriceChange, canRetailSale, canWholesaleSale, discount, max, discountValidFrom, discountValidTo, session.Token);
    }

    public async Task<CatalogResponse> GetCatalogAsync(long userNo, CancellationToken cancellationToken)
    {
        await using Npgsql.NpgsqlConnection connection = new Npgsql.NpgsqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        // The image schema is ensured before the product query, because that query reads
        // I.ITEM_IMAGE.
        await EnsureItemImageSchemaAsync(connection, cancellationToken);
        long activityNo;
        long warehouseNo;
        bool allowAllCustomers;
        bool warehouseAllowsNegativeStock;
        await using (Npgsql.NpgsqlCommand userCommand = connection.CreateCommand())
        {
            // The LEFT JOIN keeps users whose F_POX has no POX row. For those users SALE_NO_SUPPLY
            // falls back to 0, which forbids negative stock unless the item's category allows it.
            userCommand.CommandText =
                """
                SELECT COALESCE(U.ACT_NO,1), COALESCE(U.F_POX,0), COALESCE(U.ALLOW_ALL_CUSTOMERS,0), COALESCE(P.SALE_NO_SUPPLY,0) FROM USERS U LEFT JOIN POX P ON P.P_NO=U.F_POX WHERE U.US_NO=:P_USER_NO AND COALESCE(U.US_LOCK,0)=0 AND COALESCE(U.US_DELETE,0)=0
                """;
            userCommand.Parameters.Add("P_USER_NO", NpgsqlTypes.NpgsqlDbType.Bigint).Value = userNo;
            await using Npgsql.NpgsqlDataReader reader = await userCommand.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
            // A missing, locked or deleted user stops the whole catalog load with an exception
            // rather than returning an empty catalog.
            if (!await reader.ReadAsync(cancellationToken))
                throw new InvalidOperationException("ACTIVE_USER_NOT_FOUND");
            activityNo = Convert.ToInt64(reader.GetValue(0).ToString());
            warehouseNo = Convert.ToInt64(reader.GetValue(1).ToString());
            allowAllCustomers = Convert.ToInt64(reader.GetValue(2).ToString()) == 1;
            warehouseAllowsNegativeStock = Convert.ToInt64(reader.GetValue(3).ToString()) == 1;
        }
        var customers = new List<CustomerItem>();
        await using (Npgsql.NpgsqlCommand userCommand = connection.CreateCommand())
        {
            // The balance is the sum of MADIN minus the sum of DAIN over the account's CHILD_KAID
            // lines. Example: lines of 500 and 0 against 0 and 200 give 300. SUM is null when no
            // lines exist, and only then is OPENBALANCE used; it is not added when lines exist. An
            // account with a null ACT_NO matches any activity. A customer is visible when the user
            // may see all customers, owns the account, or has an active, open-ended
            // SALES_REP_GROUP row for the account's CG_NO.
            userCommand.CommandText =
                """
                SELECT T.T_NO, T.T_NAME,
                       COALESCE((SELECT SUM(COALESCE(C.MADIN,0))-SUM(COALESCE(C.DAIN,0)) FROM CHILD_KAID C WHERE C.HISAB_NO=T.T_NO), COALESCE(T.OPENBALANCE,0)) BALANCE,
                       COALESCE(T.MAXCREDIT,0),
                       COALESCE(NULLIF(TRIM(T.JAWAL),''),NULLIF(TRIM(T.PHONE),''),''), COALESCE(GETVATID(T.T_NO),'')
                  FROM TYPE_ACCOUNT T
                 WHERE T.TYPE_NO=3 AND COALESCE(T.ACT_NO,:P_ACT_NO)=:P_ACT_NO
                   AND T.T_NAME IS NOT NULL
                   AND (:P_ALLOW_ALL=1 OR T.USER_NO=:P_USER_NO OR EXISTS (
                       SELECT 1 FROM SALES_REP_GROUP S
                        WHERE S.US_NO=:P_USER_NO AND S.CG_NO=T.CG_NO
                          AND COALESCE(S.ACTIVE_STATE,0)=1
                          AND S.DATE_TO IS NULL
                          AND COALESCE(S.ACT_NO,:P_ACT_NO)=:P_ACT_NO))
                 ORDER BY T.T_NAME
                """;
            userCommand.Parameters.Add("P_ACT_NO", NpgsqlTypes.NpgsqlDbType.Bigint).Value = activityNo;
            userCommand.Parameters.Add("P_ALLOW_ALL", NpgsqlTypes.NpgsqlDbType.Integer).Value = allowAllCustomers ? 1 : 0;
            userCommand.Parameters.Add("P_USER_NO", NpgsqlTypes.NpgsqlDbType.Bigint).Value = userNo;
            await using (Npgsql.NpgsqlDataReader customerReader = await userCommand.ExecuteReaderAsync(cancellationToken))
                while (await customerReader.ReadAsync(cancellationToken))
                    customers.Add(new CustomerItem(Convert.ToInt64(customerReader.GetValue(0).ToString()), customerReader.GetString(1), Convert.ToDecimal(customerReader.GetValue(2).ToString()), Convert.ToDecimal(customerReader.GetValue(3).ToString()), customerReader.IsDBNull(4) ? string.Empty : customerReader.GetString(4), customerReader.IsDBNull(5) ? string.Empty : customerReader.GetString(5)));
        }
        var products = new List<ProductItem>();
        string businessActivity;
        await using (Npgsql.NpgsqlCommand userCommand = connection.CreateCommand())
        {
            // LIMIT 1 without ORDER BY takes whichever TYPE_REPORT row the database returns first.
            // A missing row or a null value yields "retail".
            userCommand.CommandText = "SELECT COALESCE(BUSINESS_ACTIVITY,'retail') FROM TYPE_REPORT LIMIT 1";
            businessActivity = (await userCommand.ExecuteScalarAsync(cancellationToken))?.ToString()?.ToLowerInvariant() ?? "retail";
        }
        await using (Npgsql.NpgsqlCommand userCommand = connection.CreateCommand())
        {
            // LAST_COUNT takes the highest qualifying TYPE_OP=0 invoice for this warehouse, or 0
            // when there is none. OPENING sums its RASID_BOOK per item. MOVEMENT adds signed line
            // totals from later invoices; the first matching WHEN decides, so a type 9 invoice
            // whose T_POX is this warehouse adds even if F_POX also matches. Example: a count of
            // 10, then +4 in and −3 out, gives 11. Stock is keyed by IT_NO only, so every barcode
            // row of an item shows the same figure. Prices are per barcode: PRICE_1 × TOTAL × (100
            // + VAT)/100. Example: 2.50 × 12 × 115/100 = 34.50. VAT applies only when DEFAULT_VAT
            // has a positive DEF. The inner JOIN on BAR_ITEMS drops items that have no barcode.
            // The last purchase price comes from the newest matching TYPE_OP 5 or 6 line, compared
            // by barcode without regard to case, or 0 when no such line exists.
            userCommand.CommandText =
                """
                WITH LAST_COUNT AS (
                    SELECT COALESCE(MAX(F.FS_NO),0) FS_NO FROM FWATIR_SALE F
                     WHERE F.TYPE_OP=0 AND COALESCE(F.RASID_OK,0)=1 AND COALESCE(F.F_DELETE,1)=1 AND F.T_POX=:P_WAREHOUSE
                ), OPENING AS MATERIALIZED (
                    SELECT D.IT_NO,SUM(COALESCE(D.RASID_BOOK,0)) QTY
                      FROM TAFASIL_SALE D CROSS JOIN LAST_COUNT L WHERE D.FS_NO=L.FS_NO GROUP BY D.IT_NO
                ), MOVEMENT AS MATERIALIZED (
                    SELECT D.IT_NO,SUM(CASE
                        WHEN F.TYPE_OP IN (3,4,5,6) AND F.T_POX=:P_WAREHOUSE THEN COALESCE(D.TOTAL,0)
                        WHEN F.TYPE_OP IN(9,11) AND F.T_POX=:P_WAREHOUSE THEN COALESCE(D.TOTAL,0)
                        WHEN F.TYPE_OP IN (1,2,7,8) AND F.F_POX=:P_WAREHOUSE THEN -COALESCE(D.TOTAL,0)
                        WHEN F.TYPE_OP IN(9,10) AND F.F_POX=:P_WAREHOUSE THEN -COALESCE(D.TOTAL,0) ELSE 0 END) QTY
                      FROM FWATIR_SALE F JOIN TAFASIL_SALE D ON D.FS_NO=F.FS_NO CROSS JOIN LAST_COUNT L
                     WHERE COALESCE(F.F_DELETE,1)=1 AND F.FS_NO>L.FS_NO GROUP BY D.IT_NO
                )
                SELECT I.IT_NO, B.BAR_NO, I.IT_NAME,
                       COALESCE(A.AL_NAME,COALESCE(B.UNITS,'وحدة')), COALESCE(B.TOTAL,1),
                       ROUND(COALESCE(B.PRICE_1,0)*COALESCE(B.TOTAL,1)*(100+CASE WHEN COALESCE((SELECT MAX(DEF) FROM DEFAULT_VAT),0)>0 THEN COALESCE(I.TEXPERCENT,0) ELSE 0 END)/100,2),
                       ROUND(COALESCE(B.PRICE_LOW,COALESCE(B.PRICE_1,0))*COALESCE(B.TOTAL,1)*(100+CASE WHEN COALESCE((SELECT MAX(DEF) FROM DEFAULT_VAT),0)>0 THEN COALESCE(I.TEXPERCENT,0) ELSE 0 END)/100,2),
                       COALESCE(O.QTY,0)+COALESCE(MV.QTY,0) AVAILABLE,
                       CASE WHEN COALESCE((SELECT MAX(DEF) FROM DEFAULT_VAT),0)>0 THEN COALESCE(I.TEXPERCENT,0) ELSE 0 END, COALESCE(I.DISABLE_EDIT,0),
                       COALESCE(I.TA_NO,0), COALESCE(T.TA_NAME,'بدون قسم'),
                       CASE WHEN :P_ALLOW_NEGATIVE=1 OR COALESCE(T.T_TYPE,0)<>0 THEN 1 ELSE 0 END,
                       ROUND(COALESCE(I.T_COST,0)*COALESCE(B.TOTAL,1),4),
                       CASE WHEN I.ITEM_IMAGE IS NULL THEN 0 ELSE 1 END,
                       COALESCE((
                           SELECT COALESCE(D.COST_BEFOR_ADAD,D.COSTBFDIS,
                                          D.COST_BEFOR*COALESCE(B.TOTAL,1))
                             FROM TAFASIL_SALE D
                             JOIN FWATIR_SALE PF ON PF.FS_NO=D.FS_NO
                            WHERE D.IT_NO=I.IT_NO
                              AND UPPER(COALESCE(D.BARCODE,''))=UPPER(COALESCE(B.BAR_NO,''))
                              AND PF.TYPE_OP IN(5,6)
                              AND COALESCE(PF.F_DELETE,1)=1
                            ORDER BY COALESCE(PF.FS_DATETIME,PF.FS_DATE) DESC,
                                     PF.FS_NO DESC,COALESCE(D.M,0) DESC
                            LIMIT 1
                       ),0) LAST_PURCHASE_PRICE,
                       COALESCE(I.TOBACCO_FEE,0) TOBACCO_FEE
                  FROM ITEMS I
                  JOIN BAR_ITEMS B ON B.IT_NO=I.IT_NO
                  LEFT JOIN ALWAHDA A ON TO_CHAR(A.AL_NO)=B.UNITS
                  LEFT JOIN TASNIF T ON T.TA_NO=I.TA_NO
                  LEFT JOIN OPENING O ON O.IT_NO=I.IT_NO
                  LEFT JOIN MOVEMENT MV ON MV.IT_NO=I.IT_NO
                 WHERE I.IT_NAME IS NOT NULL
                   AND COALESCE(I.STATEADDED,1)=1
                   AND ((:P_SHISHA=1 AND COALESCE(I.BUSINESS_ACTIVITY,'')='shisha')
                     OR (:P_SHISHA=0 AND COALESCE(I.BUSINESS_ACTIVITY,'')<>'shisha'))
                 ORDER BY I.IT_NAME
                """;
            userCommand.Parameters.Add("P_WAREHOUSE", NpgsqlTypes.NpgsqlDbType.Bigint).Value = warehouseNo;
            userCommand.Parameters.Add("P_ACT_NO", NpgsqlTypes.NpgsqlDbType.Bigint).Value = activityNo;
            userCommand.Parameters.Add("P_ALLOW_NEGATIVE", NpgsqlTypes.NpgsqlDbType.Integer).Value = warehouseAllowsNegativeStock ? 1 : 0;
            // Only the exact lowercase value "shisha" switches the catalog to the shisha items.
            // Any other setting lists every item except those.
            userCommand.Parameters.Add("P_SHISHA", NpgsqlTypes.NpgsqlDbType.Integer).Value = businessActivity == "shisha" ? 1 : 0;
            await using (Npgsql.NpgsqlDataReader productReader = await userCommand.ExecuteReaderAsync(cancellationToken))
                while (await productReader.ReadAsync(cancellationToken))
                    products.Add(new ProductItem(Convert.ToInt64(productReader.GetValue(0).ToString()), productReader.IsDBNull(1) ? string.Empty : productReader.GetString(1), productReader.GetString(2), productReader.IsDBNull(3) ? "وحدة" : productReader.GetString(3), Convert.ToDecimal(productReader.GetValue(4).ToString()), Convert.ToDecimal(productReader.GetValue(5).ToString()), Convert.ToDecimal(productReader.GetValue(6).ToString()), Convert.ToDecimal(productReader.GetValue(7).ToString()), Convert.ToDecimal(productReader.GetValue(8).ToString()), Convert.ToInt64(productReader.GetValue(9).ToString()) != 0, Convert.ToInt64(productReader.GetValue(10).ToString()), productReader.GetValue(11).ToString()!, Convert.ToInt64(productReader.GetValue(12).ToString()) != 0, Convert.ToDecimal(productReader.GetValue(13).ToString()), Convert.ToInt32(productReader.GetValue(14).ToString()) == 1, Convert.ToDecimal(productReader.GetValue(15).ToString()), Convert.ToDecimal(productReader.GetValue(16).ToString())));
        }
        return new CatalogResponse(customers, products);
    }

    public async Task<IReadOnlyList<NavigationGroup>> GetNavigationAsync(long userNo, CancellationToken cancellationToken)
    {
        await using Npgsql.NpgsqlConnection connection = new Npgsql.NpgsqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        var groups=new List<NavigationGroup>();
        await using(Npgsql.NpgsqlCommand command=connection.CreateCommand())
        {
            // Only screens with W_VIEW=1 are returned. The ORDER BY on AD_NO keeps each form's
            // rows contiguous, and the grouping loop below depends on that.
            command.CommandText="""
SELECT A.AD_NO,A.AD_NAME,COALESCE(A.AD_NAME_E,''),W.WIN_NO,W.W_NO,
       W.W_NAMEA,W.W_NAMEE,COALESCE(P.W_VIEW,0),COALESCE(P.W_QUERY,0),
       COALESCE(P.W_INSERT,0),COALESCE(P.W_UPDATE,0),COALESCE(P.W_DELETE,0)
  FROM AD_FORM A
  JOIN APP_WINDOW W ON W.AD_NO=A.AD_NO
  JOIN PR_USERS P ON P.AD_NO=A.AD_NO AND P.WIN_NO=W.WIN_NO
 WHERE P.US_NO=:U AND COALESCE(P.W_VIEW,0)=1
 ORDER BY A.AD_NO,W.W_NO
""";
            command.Parameters.Add("U",NpgsqlTypes.NpgsqlDbType.Bigint).Value=userNo;
            await using Npgsql.NpgsqlDataReader reader=await command.ExecuteReaderAsync(cancellationToken);
            // -1 marks "no group started yet". A real AD_NO of -1 would therefore never be flushed
            // inside the loop.
            long currentNo=-1;string title="",english="";
            var screens=new List<NavigationScreen>();
            while(await reader.ReadAsync(cancellationToken))
            {
                long no=Convert.ToInt64(reader.GetValue(0).ToString());
                // A change of AD_NO closes the previous group. A fresh list is then started
                // because the finished group keeps the old list.
                if(currentNo!=-1&&currentNo!=no)
                {
                    groups.Add(new NavigationGroup(currentNo,title,english,screens));
                    screens=new List<NavigationScreen>();
                }
                // The title fields are overwritten on every row, so each group takes its names
                // from its last row. Because they come from AD_FORM, they are the same across the
                // group.
                currentNo=no;title=reader.GetValue(1).ToString()!;english=reader.GetValue(2).ToString()!;
                screens.Add(new NavigationScreen(Convert.ToInt64(reader.GetValue(3).ToString()),Convert.ToInt32(reader.GetValue(4).ToString()),reader.GetValue(5).ToString()!,reader.GetValue(6).ToString()!,new NavigationPermission(Convert.ToInt32(reader.GetValue(7).ToString())==1,Convert.ToInt32(reader.GetValue(8).ToString())==1,Convert.ToInt32(reader.GetValue(9).ToString())==1,Convert.ToInt32(reader.GetValue(10).ToString())==1,Convert.ToInt32(reader.GetValue(11).ToString())==1)));
            }
            // This flushes the final group. With no rows the result is an empty list. Example:
            // AD_NO rows 1,1,2 give two groups, holding two screens and one screen.
            if(currentNo!=-1) groups.Add(new NavigationGroup(currentNo,title,english,screens));
        }
        return groups;
    }

    /// <summary>
    /// Returns network payment methods in IN_NO order. A null IN_NAME arrives as DBNull, whose
    /// ToString gives an empty string.
    /// </summary>
    public async Task<IReadOnlyList<DalviVex.Api.Contracts.NetworkPaymentMethod>> GetNetworkPaymentMethodsAsync(CancellationToken cancellationToken){var result=new List<DalviVex.Api.Contracts.NetworkPaymentMethod>();await using NpgsqlConnection connection=new(_connectionString);await connection.OpenAsync(cancellationToken);await using NpgsqlCommand command=connection.CreateCommand();command.CommandText="SELECT IN_NO,IN_NAME FROM INIT_NETWORK ORDER BY IN_NO";await using NpgsqlDataReader reader=await command.ExecuteReaderAsync(cancellationToken);while(await reader.ReadAsync(cancellationToken))result.Add(new(Convert.ToInt64(reader.GetValue(0).ToString()),reader.GetValue(1).ToString()??string.Empty));return result;}

    /// <summary>
    /// Returns the next value of the parent_kaid_k_no sequence and the next yearly number for the
    /// activity. Both are reserved within the caller's open transaction.
    /// </summary>
    private static async Task<(long, long)> AllocateAccountingEntryAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, long activityNo, CancellationToken cancellationToken)
    {
        await using (NpgsqlCommand parentLock = connection.CreateCommand())
        {
            parentLock.Transaction = transaction;
            // SHARE ROW EXCLUSIVE conflicts with itself, so a concurrent caller waits here until
            // this transaction commits or rolls back. Without the lock, two callers could read the
            // same MAX(K_NO_YEAR) and get duplicate yearly numbers.
            parentLock.CommandText = "LOCK TABLE PARENT_KAID IN SHARE ROW EXCLUSIVE MODE";
            await parentLock.ExecuteNonQueryAsync(cancellationToken);
        }
        await using (NpgsqlCommand childLock = connection.CreateCommand())
        {
            childLock.Transaction = transaction;
            childLock.CommandText = "LOCK TABLE CHILD_KAID IN SHARE ROW EXCLUSIVE MODE";
            await childLock.ExecuteNonQueryAsync(cancellationToken);
        }
        await using NpgsqlCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // The yearly number counts only this activity's entries dated in the current calendar
        // year. Example: a yearly maximum of 41 gives 42, and the first entry of a year gets 1.
        // The nextval value is consumed even if the transaction rolls back.
        command.CommandText = "SELECT nextval('parent_kaid_k_no'),(SELECT COALESCE(MAX(K_NO_YEAR),0)+1 FROM PARENT_KAID WHERE ACT_NO=:A AND DT>=TRUNC(CURRENT_TIMESTAMP,'YYYY') AND DT<ADD_MONTHS(TRUNC(CURRENT_TIMESTAMP,'YYYY'),12)) FROM DUAL";
        command.Parameters.Add("A", NpgsqlTypes.NpgsqlDbType.Bigint).Value = activityNo;
        await using NpgsqlDataReader reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
        await reader.ReadAsync(cancellationToken);
        return (Convert.ToInt64(reader.GetValue(0).ToString()), Convert.ToInt64(reader.GetValue(1).ToString()));
    }
}
