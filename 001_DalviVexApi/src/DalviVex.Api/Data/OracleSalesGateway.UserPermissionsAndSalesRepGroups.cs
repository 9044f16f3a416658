/*
 * Manages user administration and sales-rep assignment in a PostgreSQL database through Npgsql:
 * setting a user's branch, changing passwords, reading and saving per-window permissions,
 * reassigning customer groups to sales reps, and loading invoice-register lookups. Each public
 * method opens its own connection and first calls RequireFormPermissionAsync for the acting user,
 * so a denied actor stops before any data is touched. The two save methods run inside a
 * transaction and roll back and rethrow on any exception. Permission reads and writes both filter
 * windows by the business activity stored in TYPE_REPORT, so windows outside that activity are
 * neither shown nor accepted.
 */
using System.Data.Common;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
	/// <summary>
	/// The actor needs update rights on the grant form, and the branch number is written into the
	/// target user's INV_TYPE column; an unknown userNo updates nothing and raises no error.
	/// </summary>
	public async Task SetUserBranchAsync(long actor, long userNo, int branchNo, CancellationToken ct)
	{
		await using NpgsqlConnection cnAuth = new NpgsqlConnection(_connectionString);
		await cnAuth.OpenAsync(ct);
		await RequireFormPermissionAsync(cnAuth, actor, "grant", "update", ct);
		await using NpgsqlCommand c = cnAuth.CreateCommand();
		c.CommandText = "UPDATE USERS SET INV_TYPE=:B WHERE US_NO=:U";
		c.Parameters.Add("B", NpgsqlDbType.Integer).Value = branchNo;
		c.Parameters.Add("U", NpgsqlDbType.Bigint).Value = userNo;
		await c.ExecuteNonQueryAsync(ct);
	}

	public async Task ChangePasswordAsync(PasswordChangeRequest x, CancellationToken ct)
	{
		await using NpgsqlConnection cn = new NpgsqlConnection(_connectionString);
		await cn.OpenAsync(ct);
		// A user changing their own password skips the form check, while changing someone else's
		// needs update rights on change_password; verifying and storing the password is left to
		// _accountSessions.
		if (x.ActorUserNo != x.UserNo)
			await RequireFormPermissionAsync(cn, x.ActorUserNo, "change_password", "update", ct);
		await _accountSessions.ChangeForActorAsync(x.UserNo, x.ActorUserNo, x.CurrentPassword, x.NewPassword, ct);
	}

	public async Task<IReadOnlyList<UserPermissionRow>> GetUserPermissionsAsync(long actor, long userNo, CancellationToken ct)
	{
		await using NpgsqlConnection cn = new NpgsqlConnection(_connectionString);
		await cn.OpenAsync(ct);
		await RequireFormPermissionAsync(cn, actor, "grant", "query", ct);
		// The activity is read once and used below to hide windows that do not belong to the
		// installed business type.
		string activity = await ReadPermissionActivityAsync(cn, ct);
		List<UserPermissionRow> rows = new List<UserPermissionRow>();
		await using NpgsqlCommand c = cn.CreateCommand();
		// The inner join lists every window of every form, and the LEFT JOIN to PR_USERS keeps
		// windows the user has no grant for, which COALESCE reports with all five flags at 0.
		c.CommandText =
			"SELECT A.AD_NO,COALESCE(A.AD_NAME,''),W.WIN_NO,COALESCE(W.W_NO,0),COALESCE(W.W_NAMEA,''),COALESCE(W.W_NAMEE,''),COALESCE(P.W_VIEW,0),COALESCE(P.W_QUERY,0),COALESCE(P.W_INSERT,0),COALESCE(P.W_UPDATE,0),COALESCE(P.W_DELETE,0) " +
			"FROM AD_FORM A JOIN APP_WINDOW W ON W.AD_NO=A.AD_NO LEFT JOIN PR_USERS P ON P.AD_NO=A.AD_NO AND P.WIN_NO=W.WIN_NO AND P.US_NO=:U " +
			"ORDER BY A.AD_NO,W.W_NO";
		c.Parameters.Add("U", NpgsqlDbType.Bigint).Value = userNo;
		await using NpgsqlDataReader r = await c.ExecuteReaderAsync(ct);
		while (await r.ReadAsync(ct))
		{
			// Column 5 is W_NAMEE, the English window name, which doubles as the form key that
			// PermissionFormVisible checks.
			string form = r.GetValue(5).ToString()!;
			if (PermissionFormVisible(activity, form))
				rows.Add(new UserPermissionRow(
					Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString()!,
					Convert.ToInt64(r.GetValue(2).ToString()), Convert.ToInt32(r.GetValue(3).ToString()),
					r.GetValue(4).ToString()!, form,
					ReadFlag(r, 6), ReadFlag(r, 7), ReadFlag(r, 8), ReadFlag(r, 9), ReadFlag(r, 10)));
		}
		return rows;
	}

	public async Task SaveUserPermissionsAsync(UserPermissionsSaveRequest x, CancellationToken ct)
	{
		await using NpgsqlConnection cn = new NpgsqlConnection(_connectionString);
		await cn.OpenAsync(ct);
		await using NpgsqlTransaction tx = cn.BeginTransaction();
		try
		{
			await RequireFormPermissionAsync(cn, x.ActorUserNo, "grant", "update", ct, tx);
			string activity = await ReadPermissionActivityAsync(cn, ct, tx);
			// The visible set holds every window whose English name passes the activity filter; it
			// decides both what may be saved and what gets cleared.
			HashSet<long> visible = new HashSet<long>();
			await using (NpgsqlCommand windows = cn.CreateCommand())
			{
				windows.Transaction = tx;
				windows.CommandText = "SELECT WIN_NO,COALESCE(W_NAMEE,'') FROM APP_WINDOW";
				await using NpgsqlDataReader r = await windows.ExecuteReaderAsync(ct);
				while (await r.ReadAsync(ct))
					if (PermissionFormVisible(activity, r.GetString(1)))
						visible.Add(r.GetInt64(0));
			}
			// One row naming a hidden window rejects the whole request before anything is deleted,
			// for example a salon_tasks row when the activity is retail.
			if (x.Permissions.Any(p => !visible.Contains(p.WindowNo)))
				throw new InvalidOperationException("ACTIVITY_PERMISSION_NOT_AVAILABLE");

			// تفريغ بند محدود على الصلاحيات التابعة لنشاط المستخدم الحالي فقط.
			await using (NpgsqlCommand visibleClear = cn.CreateCommand())
			{
				visibleClear.Transaction = tx;
				// Only visible windows are cleared, so grants on windows hidden by the current
				// activity survive the save untouched.
				visibleClear.CommandText = "DELETE FROM PR_USERS WHERE US_NO=:U AND WIN_NO=ANY(:W)";
				visibleClear.Parameters.Add("U", NpgsqlDbType.Bigint).Value = x.UserNo;
				visibleClear.Parameters.Add("W", NpgsqlDbType.Array | NpgsqlDbType.Bigint).Value = visible.ToArray();
				await visibleClear.ExecuteNonQueryAsync(ct);
			}
			// Rows with every flag false are skipped; since the delete already removed them, such
			// windows end with no PR_USERS row, which the read reports as all zeros.
			foreach (UserPermissionRow p in x.Permissions.Where(v => v.View || v.Query || v.Insert || v.Update || v.Delete))
			{
				await using NpgsqlCommand ins = cn.CreateCommand();
				ins.Transaction = tx;
				ins.CommandText = "INSERT INTO PR_USERS(US_NO,AD_NO,WIN_NO,W_VIEW,W_QUERY,W_INSERT,W_UPDATE,W_DELETE) VALUES(:U,:A,:W,:V,:Q,:I,:E,:D)";
				ins.Parameters.Add("U", NpgsqlDbType.Bigint).Value = x.UserNo;
				ins.Parameters.Add("A", NpgsqlDbType.Bigint).Value = p.GroupNo;
				ins.Parameters.Add("W", NpgsqlDbType.Bigint).Value = p.WindowNo;
				ins.Parameters.Add("V", NpgsqlDbType.Integer).Value = p.View ? 1 : 0;
				ins.Parameters.Add("Q", NpgsqlDbType.Integer).Value = p.Query ? 1 : 0;
				ins.Parameters.Add("I", NpgsqlDbType.Integer).Value = p.Insert ? 1 : 0;
				ins.Parameters.Add("E", NpgsqlDbType.Integer).Value = p.Update ? 1 : 0;
				ins.Parameters.Add("D", NpgsqlDbType.Integer).Value = p.Delete ? 1 : 0;
				await ins.ExecuteNonQueryAsync(ct);
			}
			await tx.CommitAsync(ct);
		}
		catch { await tx.RollbackAsync(ct); throw; }
	}

	/// <summary>
	/// Form names are lowercased here, while the activity arrives already lowercased from
	/// ReadPermissionActivityAsync. For example "Auto_Parts_Stock" is visible only when the
	/// activity is auto_parts, and any form matching none of these rules is visible for every
	/// activity.
	/// </summary>
	private static bool PermissionFormVisible(string activity, string form)
	{
		form = form.ToLowerInvariant();
		if (form is "salon_technicians" or "salon_tasks" or "salon_reports" or "fwatir_sale_salon")
			return activity == "salon";
		if (form is "fwatir_sale_touch" or "fwatir_sale_pointtouch" or "restaurant_kitchen_printers")
			return activity is "restaurant" or "shisha";
		if (form == "fwatir_sale_point2")
			return activity == "retail";
		if (form.StartsWith("auto_parts_", StringComparison.Ordinal))
			return activity == "auto_parts";
		return true;
	}

	private static async Task<string> ReadPermissionActivityAsync(NpgsqlConnection cn, CancellationToken ct, NpgsqlTransaction? tx = null)
	{
		await using NpgsqlCommand command = cn.CreateCommand();
		command.Transaction = tx;
		// Only one TYPE_REPORT row is read; a null column or an empty table both yield "retail".
		command.CommandText = "SELECT COALESCE(BUSINESS_ACTIVITY,'retail') FROM TYPE_REPORT LIMIT 1";
		string activity = (await command.ExecuteScalarAsync(ct))?.ToString() ?? "retail";
		return activity.ToLowerInvariant();
	}

	public async Task<SalesRepGroupSetup> GetSalesRepGroupsAsync(long actor, CancellationToken ct)
	{
		await using NpgsqlConnection cn = new NpgsqlConnection(_connectionString);
		await cn.OpenAsync(ct);
		await RequireFormPermissionAsync(cn, actor, "sales_rep_group", "query", ct);
		List<MasterLookup> users = new List<MasterLookup>();
		await using (NpgsqlCommand u = cn.CreateCommand())
		{
			// Deleted users are excluded, and the display name falls back to US_NAME when U_NAME
			// is null.
			u.CommandText = "SELECT US_NO,COALESCE(U_NAME,US_NAME) FROM USERS WHERE COALESCE(US_DELETE,0)=0 ORDER BY U_NAME";
			await using NpgsqlDataReader r = await u.ExecuteReaderAsync(ct);
			while (await r.ReadAsync(ct))
				users.Add(new MasterLookup(Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString()!, null));
		}
		List<SalesRepRegionRow> groups = new List<SalesRepRegionRow>();
		await using (NpgsqlCommand s = cn.CreateCommand())
		{
			// Each customer group appears once, joined to its open active assignment with the
			// highest SRG_NO; a group with none gets a null rep number and the name "-".
			s.CommandText =
				"SELECT G.CG_NO,COALESCE(G.CG_NAME,TO_CHAR(G.CG_NO)),S.US_NO,COALESCE(U.U_NAME,COALESCE(U.US_NAME,'-')) " +
				"FROM CUTOMER_GROUP G LEFT JOIN SALES_REP_GROUP S ON S.SRG_NO=(SELECT MAX(X.SRG_NO) FROM SALES_REP_GROUP X WHERE X.CG_NO=G.CG_NO AND COALESCE(X.ACTIVE_STATE,0)=1 AND X.DATE_TO IS NULL) " +
				"LEFT JOIN USERS U ON U.US_NO=S.US_NO ORDER BY G.CG_NAME,G.CG_NO";
			await using NpgsqlDataReader r = await s.ExecuteReaderAsync(ct);
			while (await r.ReadAsync(ct))
				groups.Add(new SalesRepRegionRow(Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString()!,
					r.IsDBNull(2) ? null : Convert.ToInt64(r.GetValue(2).ToString()),
					r.IsDBNull(3) ? "-" : r.GetValue(3).ToString()!));
		}
		return new SalesRepGroupSetup(users, groups);
	}

	public async Task<SalesRepGroupSetup> SaveSalesRepGroupsAsync(SalesRepGroupsSaveRequest x, CancellationToken ct)
	{
		// The rep is validated before any connection is opened.
		if (x.UserNo <= 0)
			throw new InvalidOperationException("SALES_REP_REQUIRED");
		// Non-positive and duplicate group numbers are dropped; an empty selection unassigns the
		// rep from every group they currently hold.
		HashSet<long> selected = x.GroupNos.Where(v => v > 0).Distinct().ToHashSet();
		await using NpgsqlConnection cn = new NpgsqlConnection(_connectionString);
		await cn.OpenAsync(ct);
		// Serializable isolation plus the exclusive table lock below make concurrent saves wait
		// for each other instead of reading the same current assignments.
		await using NpgsqlTransaction tx = cn.BeginTransaction(System.Data.IsolationLevel.Serializable);
		try
		{
			await RequireFormPermissionAsync(cn, x.ActorUserNo, "sales_rep_group", "update", ct, tx);
			await using (NpgsqlCommand l = cn.CreateCommand())
			{
				l.Transaction = tx;
				l.CommandText = "LOCK TABLE SALES_REP_GROUP IN EXCLUSIVE MODE";
				await l.ExecuteNonQueryAsync(ct);
			}
			Dictionary<long, long> current = new Dictionary<long, long>();
			await using (NpgsqlCommand g = cn.CreateCommand())
			{
				g.Transaction = tx;
				// When a group has several open rows, MAX keeps the highest user number as its
				// current rep.
				g.CommandText = "SELECT CG_NO,MAX(US_NO) FROM SALES_REP_GROUP WHERE COALESCE(ACTIVE_STATE,0)=1 AND DATE_TO IS NULL GROUP BY CG_NO";
				await using NpgsqlDataReader r = await g.ExecuteReaderAsync(ct);
				while (await r.ReadAsync(ct))
					current[Convert.ToInt64(r.GetValue(0).ToString())] = Convert.ToInt64(r.GetValue(1).ToString());
			}
			// Groups the rep holds but did not select are closed; ToList fixes the set before the
			// awaited updates run.
			foreach (KeyValuePair<long, long> old in current.Where(v => v.Value == x.UserNo && !selected.Contains(v.Key)).ToList())
				await CloseSalesRepGroupAsync(cn, tx, old.Key, null, ct);
			foreach (long groupNo in selected)
			{
				// A group already held by this rep is left as it is, keeping its original
				// DATE_FROM.
				if (current.TryGetValue(groupNo, out long prior) && prior == x.UserNo)
					continue;
				// Any open assignment of the group is closed whoever holds it, so the new rep
				// replaces the previous one.
				await CloseSalesRepGroupAsync(cn, tx, groupNo, null, ct);
				await using NpgsqlCommand ins = cn.CreateCommand();
				ins.Transaction = tx;
				// Selecting from USERS makes the insert produce no row when the rep does not
				// exist; the zero count then throws and rolls back every close and insert already
				// done.
				ins.CommandText =
					"INSERT INTO SALES_REP_GROUP(SRG_NO,US_NO,CG_NO,DATE_FROM,DATE_TO,ACTIVE_STATE,ACT_NO,CREATED_BY,CREATED_DATE,NOTE) " +
					"SELECT nextval('sales_rep_group_seq'),:U,:G,TRUNC(CURRENT_TIMESTAMP),NULL,1,COALESCE(ACT_NO,1),:CREATOR,CURRENT_TIMESTAMP,'إسناد من النظام' FROM USERS WHERE US_NO=:U";
				ins.Parameters.Add("U", NpgsqlDbType.Bigint).Value = x.UserNo;
				ins.Parameters.Add("G", NpgsqlDbType.Bigint).Value = groupNo;
				ins.Parameters.Add("CREATOR", NpgsqlDbType.Bigint).Value = x.ActorUserNo;
				int inserted = await ins.ExecuteNonQueryAsync(ct);
				if (inserted == 0)
					throw new InvalidOperationException("SALES_REP_NOT_FOUND");
			}
			await tx.CommitAsync(ct);
		}
		catch { await tx.RollbackAsync(ct); throw; }
		// The re-read opens a new connection and runs its own query permission check after the
		// commit has already taken effect.
		return await GetSalesRepGroupsAsync(x.ActorUserNo, ct);
	}

	/// <summary>
	/// Sets DATE_TO to yesterday and deactivates the row; a null userNo closes any open row of the
	/// group, and every call here passes null.
	/// </summary>
	private static async Task CloseSalesRepGroupAsync(NpgsqlConnection cn, NpgsqlTransaction tx, long groupNo, long? userNo, CancellationToken ct)
	{
		await using NpgsqlCommand c = cn.CreateCommand();
		c.Transaction = tx;
		c.CommandText = "UPDATE SALES_REP_GROUP SET DATE_TO=CURRENT_DATE-1,ACTIVE_STATE=0 WHERE CG_NO=:G AND ACTIVE_STATE=1 AND DATE_TO IS NULL" + (userNo is null ? "" : " AND US_NO=:U");
		c.Parameters.Add("G", NpgsqlDbType.Bigint).Value = groupNo;
		if (userNo is not null)
			c.Parameters.Add("U", NpgsqlDbType.Bigint).Value = userNo.Value;
		await c.ExecuteNonQueryAsync(ct);
	}

	public async Task<InvoiceRegisterSetup> GetInvoiceRegisterSetupAsync(long userNo, string direction, CancellationToken ct)
	{
		// Any direction other than "incoming", compared case-insensitively, is treated as
		// outgoing, which uses the kashf_foatir form and account type 3.
		bool incoming = direction.Equals("incoming", StringComparison.OrdinalIgnoreCase);
		await using NpgsqlConnection cn = new NpgsqlConnection(_connectionString);
		await cn.OpenAsync(ct);
		await RequireFormPermissionAsync(cn, userNo, incoming ? "kashf_foatir_buy" : "kashf_foatir", "query", ct);
		// Only the constant 2 or 3 is interpolated into the SQL, never caller text.
		List<MasterLookup> parties = await ReadAsync($"SELECT T_NO,COALESCE(T_NAME,TO_CHAR(T_NO)) FROM TYPE_ACCOUNT WHERE TYPE_NO={(incoming ? 2 : 3)} ORDER BY T_NAME");
		// Locked and deleted users are both excluded from the invoice-register user list.
		List<MasterLookup> users = await ReadAsync("SELECT US_NO,COALESCE(U_NAME,COALESCE(US_NAME,TO_CHAR(US_NO))) FROM USERS WHERE COALESCE(US_LOCK,0)=0 AND COALESCE(US_DELETE,0)=0 ORDER BY U_NAME");
		return new InvoiceRegisterSetup(parties, users);

		// Shares cn and ct with the enclosing method; the two queries run one after another, each
		// reader disposed before the next command starts.
		async Task<List<MasterLookup>> ReadAsync(string sql)
		{
			List<MasterLookup> list = new List<MasterLookup>();
			await using NpgsqlCommand c = cn.CreateCommand();
			c.CommandText = sql;
			await using NpgsqlDataReader r = await c.ExecuteReaderAsync(ct);
			while (await r.ReadAsync(ct))
				list.Add(new MasterLookup(Convert.ToInt64(r.GetValue(0).ToString()), r.GetValue(1).ToString()!, null));
			return list;
		}
	}

	/// <summary>
	/// The value goes through its string form, and only exactly 1 counts as true, so 2 reads as
	/// false and non-numeric text throws FormatException.
	/// </summary>
	private static bool ReadFlag(NpgsqlDataReader r, int i) => Convert.ToInt32(r.GetValue(i).ToString()) == 1;
}
