/*
 * Keeps the current ZATCA setup record in PostgreSQL: it reads the record with a derived
 * onboarding state and readiness checks, saves company data, and archives then resets it. Each
 * public method opens its own connection and first confirms the caller is an active user. Writes
 * run in one transaction and then return a fresh read through GetAsync. GetAsync and
 * ReinitializeAsync act on the most recently updated unit that is not RETIRED or TRANSFERRED, with
 * a missing status counted as DRAFT; SaveAsync picks that unit within the requested environment.
 */
using Npgsql;
using NpgsqlTypes;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Zatca;

public sealed class ZatcaAdministrationService
{
    private readonly string _connectionString;
    /// <summary>
    /// Reads the connection string once, so a missing PostgreSQL:ConnectionString setting fails
    /// when the service is constructed rather than on the first query.
    /// </summary>
    public ZatcaAdministrationService(Microsoft.Extensions.Configuration.IConfiguration configuration) { _connectionString = configuration["PostgreSQL:ConnectionString"] ?? throw new InvalidOperationException("PostgreSQL connection string is not configured."); }

    public async Task<ZatcaSetup> GetAsync(long userNo, CancellationToken ct)
    {
        await using var cn = new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct); await EnsureUserAsync(cn, userNo, ct);
        await using var c = cn.CreateCommand();
        // COALESCE turns null text columns into empty strings, so the reader never meets DBNull
        // there. Column 13 is the latest expiry among active certificates of any kind, column 14
        // says a CSR was ever stored, and column 15 needs an active, unexpired PRODUCTION
        // certificate.
        c.CommandText = """
SELECT e.id,e.environment,e.enabled,e.auto_send,COALESCE(e.common_name,''),COALESCE(e.organization_identifier,''),
       COALESCE(e.organization_unit_name,''),COALESCE(e.organization_name,''),e.country_code,e.invoice_type_flags,
       COALESCE(e.location_address,''),COALESCE(e.industry_business_category,''),COALESCE(e.serial_number,''),
       (SELECT max(valid_to) FROM zatca_certificates z WHERE z.egs_unit_id=e.id AND z.is_active),
       EXISTS(SELECT 1 FROM zatca_certificates z WHERE z.egs_unit_id=e.id AND z.csr_pem IS NOT NULL),
       EXISTS(SELECT 1 FROM zatca_certificates z WHERE z.egs_unit_id=e.id AND z.certificate_kind='PRODUCTION' AND z.is_active AND z.valid_to>now())
  FROM zatca_egs_units e WHERE COALESCE(e.lifecycle_status,'DRAFT') NOT IN('RETIRED','TRANSFERRED') ORDER BY e.updated_at DESC,e.id DESC LIMIT 1
""";
        await using var r = await c.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, ct);
        // There is no empty default: when no unit exists that is not retired or transferred, the
        // call fails with ZATCA_SETUP_NOT_FOUND.
        if (!await r.ReadAsync(ct)) throw new InvalidOperationException("ZATCA_SETUP_NOT_FOUND");
        var id=r.GetInt64(0); string environment=r.GetString(1); bool enabled=r.GetBoolean(2),auto=r.GetBoolean(3);
        string common=r.GetString(4),vat=r.GetString(5),unit=r.GetString(6),org=r.GetString(7),country=r.GetString(8),flags=r.GetString(9),location=r.GetString(10),industry=r.GetString(11),serial=r.GetString(12);
        var expires=r.IsDBNull(13)?(DateTimeOffset?)null:r.GetFieldValue<DateTimeOffset>(13); bool csrReady=r.GetBoolean(14),productionReady=r.GetBoolean(15);
        await r.CloseAsync();
        // A blank stored serial is replaced with a generated one only in the returned object;
        // nothing is written back.
        if (string.IsNullOrWhiteSpace(serial)) serial = BuildSerial(vat);
        var checks=BuildChecks(common,vat,unit,org,country,flags,location,industry,serial,expires);
        // The first nine checks cover company data. CERTIFICATE, the tenth, is left out so the
        // state can move past COMPANY_DATA without a certificate. With the data complete, no
        // active certificate gives CSR_REQUIRED, an expiry at or before now gives
        // CERTIFICATE_EXPIRED, an active production certificate gives PRODUCTION, and anything
        // else gives COMPLIANCE.
        var state = checks.Take(9).All(x=>x.Passed) ? expires is null ? "CSR_REQUIRED" : expires <= DateTimeOffset.UtcNow ? "CERTIFICATE_EXPIRED" : productionReady ? "PRODUCTION" : "COMPLIANCE" : "COMPANY_DATA";
        return new ZatcaSetup(id,userNo,environment,enabled,auto,common,vat,unit,org,country,flags,location,industry,serial,state,expires,csrReady,productionReady,checks);
    }

    /// <summary>
    /// Normalizes and validates the request, refuses when the environment already holds a live
    /// production certificate, then updates or creates the unit in one transaction.
    /// </summary>
    public async Task<ZatcaSetup> SaveAsync(ZatcaSetupSaveRequest x, CancellationToken ct)
    {
        // The serial is filled in before Validate, so a blank serial is generated from the VAT
        // number and passes the required-field check.
        if (string.IsNullOrWhiteSpace(x.SerialNumber)) x=x with { SerialNumber = BuildSerial(x.OrganizationIdentifier.Trim()) };
        else x=x with { SerialNumber = NormalizeSerial(x.SerialNumber) };
        Validate(x);
        await using var cn=new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct); await EnsureUserAsync(cn,x.UserNo,ct);
        // Runs before the transaction. A unit with an active production certificate must go
        // through ReinitializeAsync before its data can change.
        await EnsureEnvironmentUnlockedAsync(cn,x.Environment,ct);
        await using var tx=await cn.BeginTransactionAsync(ct);
        await using var c=cn.CreateCommand(); c.Transaction=tx;
        // The steps run in order. First, enabled and auto_send are switched off on every live unit
        // in all environments. Next, the latest live unit of the requested environment is updated,
        // and a new DRAFT unit is inserted only when that update returned no row. Last, an audit
        // entry is written.
        c.CommandText="""
UPDATE zatca_egs_units SET enabled=false,auto_send=false
 WHERE COALESCE(lifecycle_status,'DRAFT') NOT IN('RETIRED','TRANSFERRED');
WITH selected AS (
  SELECT id FROM zatca_egs_units
   WHERE environment=@environment AND COALESCE(lifecycle_status,'DRAFT') NOT IN('RETIRED','TRANSFERRED')
   ORDER BY updated_at DESC,id DESC LIMIT 1
), updated AS (
  UPDATE zatca_egs_units SET common_name=@common,organization_identifier=@vat,
       organization_unit_name=@unit,organization_name=@org,country_code=@country,invoice_type_flags=@flags,
       location_address=@location,industry_business_category=@industry,serial_number=@serial,
       enabled=false,auto_send=false,updated_at=now()
   WHERE id=(SELECT id FROM selected)
   RETURNING id
)
INSERT INTO zatca_egs_units(environment,common_name,organization_identifier,organization_unit_name,
       organization_name,country_code,invoice_type_flags,location_address,industry_business_category,
       serial_number,enabled,auto_send,lifecycle_status)
SELECT @environment,@common,@vat,@unit,@org,@country,@flags,@location,@industry,@serial,false,false,'DRAFT'
 WHERE NOT EXISTS(SELECT 1 FROM updated);
INSERT INTO zatca_audit_log(user_no,action,entity_type,entity_id,new_values)
VALUES(@user,'SAVE_SETUP','EGS_UNIT','default',jsonb_build_object('environment',@environment,'vat',@vat,'commonName',@common));
""";
        // Environment and country are upper-cased to match the values Validate accepted. Text
        // fields are trimmed, and flags are stored as given.
        c.Parameters.AddWithValue("environment",NpgsqlDbType.Varchar,x.Environment.ToUpperInvariant());
        c.Parameters.AddWithValue("common",NpgsqlDbType.Varchar,x.CommonName.Trim());
        c.Parameters.AddWithValue("vat",NpgsqlDbType.Varchar,x.OrganizationIdentifier.Trim());
        c.Parameters.AddWithValue("unit",NpgsqlDbType.Varchar,x.OrganizationUnitName.Trim());
        c.Parameters.AddWithValue("org",NpgsqlDbType.Varchar,x.OrganizationName.Trim());
        c.Parameters.AddWithValue("country",NpgsqlDbType.Char,x.CountryCode.ToUpperInvariant());
        c.Parameters.AddWithValue("flags",NpgsqlDbType.Varchar,x.InvoiceTypeFlags);
        c.Parameters.AddWithValue("location",NpgsqlDbType.Varchar,x.LocationAddress.Trim());
        c.Parameters.AddWithValue("industry",NpgsqlDbType.Varchar,x.IndustryBusinessCategory.Trim());
        c.Parameters.AddWithValue("serial",NpgsqlDbType.Varchar,x.SerialNumber.Trim());
        c.Parameters.AddWithValue("user",NpgsqlDbType.Bigint,x.UserNo); await c.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct); return await GetAsync(x.UserNo,ct);
    }

    /// <summary>
    /// Archives the current unit's data, certificates and compliance tests, then deactivates its
    /// certificates, deletes its tests and resets the unit to an empty SIMULATION draft.
    /// </summary>
    public async Task<ZatcaSetup> ReinitializeAsync(ZatcaReinitializeRequest x,CancellationToken ct)
    {
        // The trimmed confirmation must equal the fixed phrase exactly; this is checked before any
        // database access.
        if(x.Confirmation.Trim()!="إعادة تهيئة زاتكا") throw new InvalidOperationException("ZATCA_REINITIALIZE_CONFIRMATION_REQUIRED");
        // Besides being active, the user needs view and update rights on the checksend window.
        await using var cn=new NpgsqlConnection(_connectionString); await cn.OpenAsync(ct); await EnsureUserAsync(cn,x.UserNo,ct); await EnsureSetupPermissionAsync(cn,x.UserNo,ct);
        await using var tx=await cn.BeginTransactionAsync(ct); await using var c=cn.CreateCommand(); c.Transaction=tx;
        // Each statement repeats the same latest-live-unit selection instead of sharing one id.
        // The certificate snapshot drops the PEM, CSR and secret_protected columns. If no live
        // unit exists, only the audit row is inserted, and the following GetAsync throws
        // ZATCA_SETUP_NOT_FOUND.
        c.CommandText="""
CREATE TABLE IF NOT EXISTS zatca_onboarding_archives(
  id bigserial PRIMARY KEY,egs_unit_id bigint NOT NULL,environment varchar(16) NOT NULL,
  archived_at timestamp with time zone NOT NULL DEFAULT now(),archived_by numeric NOT NULL,
  setup_snapshot jsonb NOT NULL,certificate_snapshot jsonb NOT NULL,test_snapshot jsonb NOT NULL);
INSERT INTO zatca_onboarding_archives(egs_unit_id,environment,archived_by,setup_snapshot,certificate_snapshot,test_snapshot)
SELECT e.id,e.environment,@user,to_jsonb(e),
       COALESCE((SELECT jsonb_agg(to_jsonb(c)-'certificate_pem'-'secret_protected'-'csr_pem'-'public_key_pem') FROM zatca_certificates c WHERE c.egs_unit_id=e.id),'[]'::jsonb),
       COALESCE((SELECT jsonb_agg(to_jsonb(t)) FROM zatca_compliance_tests t WHERE t.egs_unit_id=e.id),'[]'::jsonb)
FROM zatca_egs_units e WHERE COALESCE(e.lifecycle_status,'DRAFT') NOT IN('RETIRED','TRANSFERRED') ORDER BY e.updated_at DESC,e.id DESC LIMIT 1;
UPDATE zatca_certificates SET is_active=false,revoked_at=COALESCE(revoked_at,now())
 WHERE egs_unit_id=(SELECT id FROM zatca_egs_units WHERE COALESCE(lifecycle_status,'DRAFT') NOT IN('RETIRED','TRANSFERRED') ORDER BY updated_at DESC,id DESC LIMIT 1);
DELETE FROM zatca_compliance_tests WHERE egs_unit_id=(SELECT id FROM zatca_egs_units WHERE COALESCE(lifecycle_status,'DRAFT') NOT IN('RETIRED','TRANSFERRED') ORDER BY updated_at DESC,id DESC LIMIT 1);
UPDATE zatca_egs_units SET environment='SIMULATION',common_name=NULL,organization_identifier=NULL,
       organization_unit_name=NULL,organization_name=NULL,country_code='SA',invoice_type_flags='1100',
       location_address=NULL,industry_business_category=NULL,serial_number=NULL,enabled=false,auto_send=false,
       sending_started_at=NULL,lifecycle_status='DRAFT',updated_at=now()
 WHERE id=(SELECT id FROM zatca_egs_units WHERE COALESCE(lifecycle_status,'DRAFT') NOT IN('RETIRED','TRANSFERRED') ORDER BY updated_at DESC,id DESC LIMIT 1);
INSERT INTO zatca_audit_log(user_no,action,entity_type,entity_id,new_values)
VALUES(@user,'REINITIALIZE','EGS_UNIT','active',jsonb_build_object('previousCycleArchived',true,'secretsDisabled',true));
""";
        c.Parameters.AddWithValue("user",NpgsqlDbType.Bigint,x.UserNo); await c.ExecuteNonQueryAsync(ct);
        // After the reset the company fields read back as empty, so the returned state is
        // COMPANY_DATA.
        await tx.CommitAsync(ct); return await GetAsync(x.UserNo,ct);
    }

    /// <summary>
    /// Returns ten checks in a fixed order. GetAsync relies on CERTIFICATE being last when it takes
    /// the first nine.
    /// </summary>
    private static IReadOnlyList<ZatcaReadinessCheck> BuildChecks(string common,string vat,string unit,string org,string country,string flags,string location,string industry,string serial,DateTimeOffset? expires)
    {
        return [
            Check("COMMON_NAME","اسم جهاز الفوترة",!string.IsNullOrWhiteSpace(common),"أدخل اسماً فريداً للجهاز أو الفرع."),
            Check("VAT_NUMBER","الرقم الضريبي",vat.Length==15 && vat.All(char.IsDigit),"يجب أن يتكون الرقم الضريبي من 15 رقماً."),
            Check("UNIT_NAME","اسم الفرع",!string.IsNullOrWhiteSpace(unit),"أدخل اسم الفرع أو الوحدة التنظيمية."),
            Check("ORGANIZATION","اسم المنشأة",!string.IsNullOrWhiteSpace(org),"أدخل الاسم النظامي للمنشأة."),
            Check("COUNTRY","الدولة",country=="SA","رمز الدولة المطلوب SA."),
            Check("INVOICE_TYPES","أنواع الفواتير",flags.Length==4 && flags.All(x=>x is '0' or '1') && flags[..2].Contains('1'),"استخدم أربعة أرقام مثل 1100."),
            Check("LOCATION","عنوان الجهاز",!string.IsNullOrWhiteSpace(location),"أدخل العنوان الوطني المختصر أو موقع الفرع."),
            Check("INDUSTRY","نشاط المنشأة",!string.IsNullOrWhiteSpace(industry),"أدخل النشاط الذي يصدر منه الجهاز الفواتير."),
            Check("SERIAL","الرقم التسلسلي",IsValidSerial(serial),"الصيغة المطلوبة من زاتكا: 1-اسم المزود|2-الإصدار|3-رقم الجهاز."),
            Check("CERTIFICATE","الشهادة",expires.HasValue && expires.Value>DateTimeOffset.UtcNow,expires is null?"أنشئ CSR ثم اطلب شهادة المطابقة.":"الشهادة غير موجودة أو منتهية.")]; 
    }
    private static ZatcaReadinessCheck Check(string code,string name,bool pass,string failure)=>new(code,name,pass,pass?"مكتمل":failure);

    /// <summary>
    /// Uses the last six digits of the VAT number, left-padded with zeros when there are fewer. For
    /// example, 300123456700003 gives 3-EGS-700003-01 and 123 gives 3-EGS-000123-01. The first two
    /// segments are fixed.
    /// </summary>
    private static string BuildSerial(string vat){ string digits=new string((vat??"").Where(char.IsDigit).ToArray()); string unit=digits.Length<6?digits.PadLeft(6,'0'):digits[^6..]; return $"1-PRITEZO|2-ERP-PG|3-EGS-{unit}-01"; }
    /// <summary>
    /// Requires exactly three |-separated parts that start with 1-, 2- and 3- in that order, each
    /// with text after the prefix, so 1-|2-x|3-y fails.
    /// </summary>
    private static bool IsValidSerial(string value)=>value.Split('|') is {Length:3} parts && parts[0].StartsWith("1-")&&parts[1].StartsWith("2-")&&parts[2].StartsWith("3-")&&parts.All(x=>x.Length>2);
    private static string NormalizeSerial(string value)
    {
        // Trims each part and adds the prefixes back, so " A | 2-B |C " becomes 1-A|2-B|3-C. Input
        // without exactly three parts is returned trimmed and left to the readiness check.
        var parts=value.Trim().Split('|').Select(x=>x.Trim()).ToArray();
        if(parts.Length!=3)return value.Trim();
        return $"1-{parts[0].Replace("1-","")}|2-{parts[1].Replace("2-","")}|3-{parts[2].Replace("3-","")}";
    }
    /// <summary>
    /// Throws an error code for the first rule that fails, checking in this order: environment, VAT
    /// number, country, flags, then the required text fields.
    /// </summary>
    private static void Validate(ZatcaSetupSaveRequest x)
    {
        if(x.Environment.ToUpperInvariant() is not ("SIMULATION"or"SANDBOX"or"PRODUCTION")) throw new InvalidOperationException("ZATCA_ENVIRONMENT_INVALID");
        if(x.OrganizationIdentifier.Trim() is not {Length:15 } || !x.OrganizationIdentifier.Trim().All(char.IsDigit)) throw new InvalidOperationException("ZATCA_VAT_NUMBER_INVALID");
        if(x.CountryCode.ToUpperInvariant()!="SA") throw new InvalidOperationException("ZATCA_COUNTRY_MUST_BE_SA");
        if(x.InvoiceTypeFlags.Length!=4 || x.InvoiceTypeFlags.Any(c=>c is not('0'or'1'))) throw new InvalidOperationException("ZATCA_INVOICE_TYPE_FLAGS_INVALID");
        foreach(var v in new[]{x.CommonName,x.OrganizationUnitName,x.OrganizationName,x.LocationAddress,x.IndustryBusinessCategory,x.SerialNumber}) if(string.IsNullOrWhiteSpace(v))throw new InvalidOperationException("ZATCA_REQUIRED_FIELD_MISSING");
    }
    /// <summary>
    /// A user counts as active when us_lock and us_delete are null or 0; otherwise the call fails
    /// with UnauthorizedAccessException.
    /// </summary>
    private static async Task EnsureUserAsync(NpgsqlConnection cn,long user,CancellationToken ct){await using var c=cn.CreateCommand();c.CommandText="SELECT count(*) FROM users WHERE us_no=@u AND COALESCE(us_lock,0)=0 AND COALESCE(us_delete,0)=0";c.Parameters.AddWithValue("u",NpgsqlDbType.Bigint,user);if(Convert.ToInt32(await c.ExecuteScalarAsync(ct),System.Globalization.CultureInfo.InvariantCulture)==0)throw new UnauthorizedAccessException("ACTIVE_USER_NOT_FOUND");}
    private static async Task EnsureEnvironmentUnlockedAsync(NpgsqlConnection cn,string environment,CancellationToken ct)
    {
        await using var c=cn.CreateCommand();
        // True only when a live unit in the same environment holds an active, unrevoked, unexpired
        // PRODUCTION certificate, which locks the setup.
        c.CommandText="SELECT EXISTS(SELECT 1 FROM zatca_certificates z JOIN zatca_egs_units e ON e.id=z.egs_unit_id WHERE e.environment=@environment AND z.certificate_kind='PRODUCTION' AND z.is_active AND z.revoked_at IS NULL AND z.valid_to>now() AND COALESCE(e.lifecycle_status,'DRAFT') NOT IN('RETIRED','TRANSFERRED'))";
        c.Parameters.AddWithValue("environment",NpgsqlDbType.Varchar,environment.ToUpperInvariant());
        if(Convert.ToBoolean(await c.ExecuteScalarAsync(ct))) throw new InvalidOperationException("ZATCA_SETUP_LOCKED_REINITIALIZE_REQUIRED");
    }
    private static async Task EnsureSetupPermissionAsync(NpgsqlConnection cn,long user,CancellationToken ct)
    {
        await using var c=cn.CreateCommand();
        c.CommandText="SELECT count(*) FROM pr_users p JOIN app_window w ON w.win_no=p.win_no AND w.ad_no=p.ad_no WHERE p.us_no=@u AND lower(w.w_namee)='checksend' AND COALESCE(p.w_view,0)=1 AND COALESCE(p.w_update,0)=1";
        c.Parameters.AddWithValue("u",NpgsqlDbType.Bigint,user);
        if(Convert.ToInt32(await c.ExecuteScalarAsync(ct),System.Globalization.CultureInfo.InvariantCulture)==0)throw new UnauthorizedAccessException("ZATCA_REINITIALIZE_PERMISSION_DENIED");
    }
}
