/*
 * Saves three kinds of settings to PostgreSQL through Npgsql and returns what was saved. The VAT
 * save runs in one transaction. It checks that the user has an active admin group, resolves the
 * target branches, upserts a single VAT row and copies the label and rate onto branch rows, then
 * commits. The tailoring field and tailoring person saves each run on their own connection. They
 * check the input and permissions first, then write one row and build the result from that row or
 * from the request.
 */
using System.Data;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    public async Task<VatSettings> SaveVatSettingsAsync(VatSettingsSaveRequest x, CancellationToken ct)
    {
        // The rate is rounded to two places with decimal.Round's default banker's rounding, so
        // 15.456 becomes 15.46. A missing rate falls back to VatSettings.DefaultRate.
        var rate = null != x.Rate ? decimal.Round(x.Rate.Value, 2) : VatSettings.DefaultRate;
        var defaultSelected = x.DefaultSelected ?? true;
        // When IsCustom is not supplied, it is derived from the rate. Any rate more than 0.001
        // away from the default counts as custom.
        var isCustom = x.IsCustom ?? (Math.Abs(rate - VatSettings.DefaultRate) > 0.001m);
        // The generated label uses the 0.## format, so a rate of 15 gives "VAT 15%" and 15.46
        // gives "VAT 15.46%".
        var label = string.IsNullOrWhiteSpace(x.Label) ? $"VAT {rate:0.##}%" : x.Label!.Trim();

        await using var c = new NpgsqlConnection(_connectionString);
        await using var tx = await BeginTransaction(c, ct);
        await using (var cmd = new NpgsqlCommand("""
            SELECT count(*) FROM pritezo.user_groups g
            JOIN pritezo.user_memberships m ON m.group_no=g.group_no
            WHERE m.user_no=:U AND g.role_key IN('super_admin','admin') AND g.status='ACTIVE' AND m.status='ACTIVE';
            """, c, tx))
        {
            cmd.Parameters.Add("U", NpgsqlDbType.Bigint).Value = x.UserNo;
            // A zero count means the user has no active membership in an active super_admin or
            // admin group. The method stops before anything is written.
            if (Convert.ToInt32(await cmd.ExecuteScalarAsync(ct)) == 0)
                throw new InvalidOperationException(SettingsReadMessage);
        }
        List<SettingsBranchDto> branches;
        if (x.BranchNos is { Length: > 0 })
        {
            var nos = x.BranchNos;
            // is_default marks the returned row with the smallest branch_no.
            await using (var cmd = new NpgsqlCommand($"""
            SELECT branch_no,branch_code,branch_name,tax_number,cr_number,city,address_1,address_2,
              phone,age_7bint,status,branch_no=min(branch_no) over() AS is_default
            FROM pritezo.branches WHERE branch_no IN({PgIdList(nos, c)}) ORDER BY branch_no;
            """, c, tx))
            await using (var r = await cmd.ExecuteReaderAsync(ct))
                branches = await ReadBranches(r, ct);
            // IN returns each branch only once, so duplicate numbers also fail this check. For
            // example, [3,3] yields one row against a length of 2 and throws.
            if (branches.Count != nos.Length)
                throw new InvalidOperationException("VAT_BRANCH_NOT_FOUND");
        }
        else
            branches = await ListBranches(c, tx, ct);
        var effectiveFrom = x.EffectiveFrom ?? DateOnly.FromDateTime(DateTime.UtcNow);
        // Changes count as editable only when the effective date is strictly after today's UTC
        // date. An omitted date becomes today, so it is never editable.
        var canChange = effectiveFrom > DateOnly.FromDateTime(DateTime.UtcNow);
        // A non-positive VatSettingsNo is saved as row 1.
        var s = new VatSettings(x.VatSettingsNo > 0 ? x.VatSettingsNo : 1, label, rate, true, defaultSelected,
            isCustom, x.UpdatedBy ?? x.UserNo, effectiveFrom, DateTime.UtcNow,
            [.. branches], true, canChange,
            canChange
                ? "تستطيع تعديل نسبة الضريبة الجديدة في التاريخ المستقبلي والإبقاء على التاريخ الحالي مكتوبا، شرط ألا يحوي من المستندات أو الموظفين أو الفئات أو الأصناف الحالية، وسيحتفظ المستند القديم بنسبته القديمة كما هو محفوظ حالياً."
                : VatChangeMessage);
        // The upsert keys on vat_settings_no. On conflict it overwrites the row, clears
        // effective_to and refreshes updated_at.
        await using var e = new NpgsqlCommand("""
            INSERT INTO pritezo.vat_settings(vat_settings_no,label,rate,is_active,default_selected,is_custom,updated_by,effective_from,effective_to,scope,branch_nos)
            VALUES(:N,:L,:R,true,:D,:C,:U,:E,NULL,'ALL','{}')
            ON CONFLICT(vat_settings_no) DO UPDATE SET label=:L,rate=:R,default_selected=:D,is_custom=:C,updated_by=:U,effective_from=:E,effective_to=NULL,updated_at=now();
            """, c, tx);
        e.Parameters.Add("N", NpgsqlDbType.Bigint).Value = s.VatSettingsNo;
        e.Parameters.Add("L", NpgsqlDbType.Varchar).Value = s.Label;
        e.Parameters.Add("R", NpgsqlDbType.Numeric).Value = s.Rate;
        e.Parameters.Add("D", NpgsqlDbType.Boolean).Value = s.DefaultSelected;
        e.Parameters.Add("C", NpgsqlDbType.Boolean).Value = s.IsCustom;
        e.Parameters.Add("U", NpgsqlDbType.Bigint).Value = s.UpdatedBy;
        e.Parameters.Add("E", NpgsqlDbType.Date).Value = s.EffectiveFrom;
        await e.ExecuteNonQueryAsync(ct);
        // Without a branch list, the filter is the literal true, so every branch row gets the new
        // label and rate.
        var branchFilter = x.BranchNos is { Length: > 0 } ? $"branch_no IN({PgIdList(x.BranchNos, c)})" : "true";
        await using (var cmd = new NpgsqlCommand(
            $"UPDATE pritezo.branches SET vat_label=:L,vat_rate=:R,updated_at=now() WHERE {branchFilter};", c, tx))
        {
            cmd.Parameters.Add("L", NpgsqlDbType.Varchar).Value = s.Label;
            cmd.Parameters.Add("R", NpgsqlDbType.Numeric).Value = s.Rate;
            await cmd.ExecuteNonQueryAsync(ct);
        }
        // All three writes become visible together at this commit. An exception earlier leaves the
        // transaction uncommitted.
        await tx.CommitAsync(ct);
        return s;
    }
    public async Task<TailoringFieldDefinition> SaveTailoringFieldAsync(TailoringFieldSaveRequest x,CancellationToken ct)
    {
        // The key comes from FieldKey, or from Label when FieldKey is null. The unit tries Unit,
        // then MeasurementUnit, then defaults to "cm", and is trimmed.
        var key=Normalize(x.FieldKey ?? x.Label); var unit=(x.Unit ?? x.MeasurementUnit ?? "cm").Trim();
        // The label is limited to 150 characters after trimming and the unit to 60. An empty
        // normalized key is rejected.
        if(key.Length==0||string.IsNullOrWhiteSpace(x.Label)||x.Label.Trim().Length>150||unit.Length>60)
            throw new InvalidOperationException("TAILORING_PERSON_INVALID");
        var kind=VettedPgCatalogGateway.NormalizeKind(x.Kind);
        await using var c=new NpgsqlConnection(_connectionString);await c.OpenAsync(ct);
        await RequireAdminAsync(c,x.UserNo,ct);
        // The upsert keys on field_key, and on update it also copies the unit into
        // measurement_unit. RETURNING hands back the stored row, so the result reflects the
        // database rather than the request.
        await using var cmd=new NpgsqlCommand("""
INSERT INTO pritezo.tailoring_field_settings(field_key,label,unit,field_kind,options,required,sort_order,active)
VALUES(:K,:L,:U,:T,:O,:R,:S,:A)
ON CONFLICT(field_key) DO UPDATE SET label=:L,unit=:U,field_kind=:T,options=:O,required=:R,sort_order=:S,active=:A,
 measurement_unit=:U,updated_at=now()
RETURNING field_key,label,unit,field_kind,options,required,sort_order,active
""",c);
        cmd.Parameters.Add("K",NpgsqlDbType.Varchar).Value=key;
        cmd.Parameters.Add("L",NpgsqlDbType.Varchar).Value=x.Label.Trim();
        cmd.Parameters.Add("U",NpgsqlDbType.Varchar).Value=unit;
        cmd.Parameters.Add("T",NpgsqlDbType.Varchar).Value=kind;
        cmd.Parameters.Add("O",NpgsqlDbType.Varchar).Value=VettedPgCatalogGateway.NormOptions(x.Options);
        cmd.Parameters.Add("R",NpgsqlDbType.Boolean).Value=x.Required;
        cmd.Parameters.Add("S",NpgsqlDbType.Integer).Value=x.SortOrder;
        cmd.Parameters.Add("A",NpgsqlDbType.Boolean).Value=x.Active;
        await using var r=await cmd.ExecuteReaderAsync(ct);await r.ReadAsync(ct);
        // options may be NULL in the row and is mapped to null.
        return new(r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),r.IsDBNull(4)?null:r.GetString(4),
            r.GetBoolean(5),r.GetInt32(6),r.GetBoolean(7));
    }
    public async Task<TailoringPerson> SaveTailoringPersonAsync(TailoringPersonSaveRequest request,CancellationToken ct)
    {
        // MeasurementUnit must be exactly "cm" or "inch", compared case-sensitively and without
        // trimming. RelationName length is checked before it is trimmed.
        if(request.CustomerNo<=0||string.IsNullOrWhiteSpace(request.PersonName)||request.PersonName.Trim().Length>150
           ||(request.RelationName?.Length??0)>60||(request.MeasurementUnit!="cm"&&request.MeasurementUnit!="inch"))
            throw new InvalidOperationException("TAILORING_PERSON_INVALID");
        await using var c=new NpgsqlConnection(_connectionString);
        // The connection must be open before the customer check and both validators, which run
        // before any write.
        await c.OpenAsync(ct); await RequireTailoringCustomerAsync(c,request.UserNo,request.CustomerNo,ct);
        await ValidateTailoringMeasurementsAsync(c,request.Measurements,ct);
        await ValidateTailoringSpecificationsAsync(c,request.Specifications,ct);
        await using var cmd=c.CreateCommand();
        // A null PersonNo inserts a new person. Otherwise the update matches both customer_no and
        // person_no, so a person belonging to another customer is not touched.
        cmd.CommandText=request.PersonNo is null
            ? "INSERT INTO pritezo.tailoring_people(customer_no,person_name,relation_name,measurement_unit,measurements,specifications)\nVALUES(:C,:N,:R,:U,:M,:D) RETURNING person_no"
            : "UPDATE pritezo.tailoring_people SET person_name=:N,relation_name=:R,\n    measurement_unit=:U,measurements=:M,specifications=:D,updated_at=now()\n WHERE customer_no=:C AND person_no=:P RETURNING person_no";
        cmd.Parameters.Add("C",NpgsqlDbType.Bigint).Value=request.CustomerNo;
        cmd.Parameters.Add("N",NpgsqlDbType.Varchar).Value=request.PersonName.Trim();
        cmd.Parameters.Add("R",NpgsqlDbType.Varchar).Value=(object?)request.RelationName?.Trim()??DBNull.Value;
        cmd.Parameters.Add("U",NpgsqlDbType.Varchar).Value=request.MeasurementUnit;
        cmd.Parameters.Add("M",NpgsqlDbType.Jsonb).Value=JsonSerializer.Serialize(request.Measurements);
        // Null specifications are stored as an empty JSON object.
        cmd.Parameters.Add("D",NpgsqlDbType.Jsonb).Value=JsonSerializer.Serialize(request.Specifications??new Dictionary<string,string>());
        if(request.PersonNo is not null) cmd.Parameters.Add("P",NpgsqlDbType.Bigint).Value=request.PersonNo.Value;
        // An update that matches no row returns null from ExecuteScalarAsync, which raises
        // TAILORING_PERSON_NOT_FOUND.
        var id=await cmd.ExecuteScalarAsync(ct)??throw new InvalidOperationException("TAILORING_PERSON_NOT_FOUND");
        // The result carries request.Specifications as given, so it can be null even though an
        // empty object was stored.
        return new(Convert.ToInt64(id),request.CustomerNo,request.PersonName.Trim(),request.RelationName?.Trim(),request.MeasurementUnit,
            request.Measurements,request.Specifications);
    }
}
