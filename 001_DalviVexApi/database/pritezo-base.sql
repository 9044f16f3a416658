-- Pritezo base schema for 001_DalviVexApi (PostgreSQL 15 + Debian's postgresql-15-orafce).
-- Load it once into a fresh, empty database, as the database's owner, after a superuser has created orafce:
--   su postgres -c "psql -d pritezo -c 'CREATE EXTENSION orafce'"
--   PGPASSWORD=pritezo psql -h 127.0.0.1 -U pritezo -d pritezo -v ON_ERROR_STOP=1 -f 001_DalviVexApi/database/pritezo-base.sql
-- It creates schema pritezo (the legacy tables the built code reads and writes), sets the database's search_path,
-- adds the project's SQL functions and the seed rows of a fresh install. DatabaseMigrationService applies its
-- migrations on top when the API starts; the tables the code creates itself are not here.

CREATE EXTENSION IF NOT EXISTS orafce;
CREATE SCHEMA pritezo;
-- orafce keeps TO_CHAR(x), TRUNC(date), NVL, DECODE, ADD_MONTHS and DUAL in schema oracle.
-- The sale times (fs_datetime) are the shop's local time in Riyadh.
DO $$ BEGIN
  EXECUTE format('ALTER DATABASE %I SET search_path = pritezo, public, oracle', current_database());
  EXECUTE format('ALTER DATABASE %I SET timezone = %L', current_database(), 'Asia/Riyadh');
END $$;
SET search_path = pritezo, public, oracle;

CREATE SEQUENCE fwatir_sale_fs_no;
CREATE SEQUENCE parent_kaid_k_no;
CREATE SEQUENCE sanad_s_no;
CREATE SEQUENCE sales_rep_group_seq;

-- Users, menus and permissions
CREATE TABLE users (
  us_no bigint PRIMARY KEY, us_name text, u_name text, us_pass1 text, us_pass2 text,
  phone text, act_no bigint, f_pox bigint, hisab_no bigint, inv_type integer,
  us_lock integer, us_delete integer, manager integer, state_jard integer,
  allowchangeprice integer, allow_all_customers integer, whatsapp_opt_in smallint DEFAULT 1
);
CREATE TABLE ad_form (ad_no bigint PRIMARY KEY, ad_name text, ad_name_e text);
CREATE TABLE app_window (win_no bigint PRIMARY KEY, ad_no bigint, w_no integer, w_namea text, w_namee text);
CREATE TABLE pr_users (
  us_no bigint, ad_no bigint, win_no bigint,
  w_view integer, w_query integer, w_insert integer, w_update integer, w_delete integer
);

-- Company, activities, settings
CREATE TABLE activities (act_no bigint PRIMARY KEY, act_name text);
CREATE TABLE ad_report (
  act_no bigint, re_arabic text, re_english text, h_name text, prance text, h_bill text, vat_no text, vatid text,
  sejel_co text, idno text, bld_no text, city text, zone text, streat text, building text, postal text, another text, re_pic bytea
);
CREATE TABLE type_report (
  tname text, cnt integer, askme integer, pay_menu integer, maxsale numeric,
  business_activity varchar(20) DEFAULT 'retail'
);
CREATE TABLE default_vat (def numeric);
CREATE TABLE init_tex (id_no bigint PRIMARY KEY, id_name text, acc_no bigint, state integer);
CREATE TABLE init_network (in_no bigint PRIMARY KEY, in_name text);
CREATE TABLE settingbalance (startwith integer, lengthbarcod integer, typereading integer);
CREATE TABLE system_backup_audit (
  action text, file_name text, requested_by bigint, completed_at timestamp, success integer,
  size_bytes bigint, sha256 text, message text
);

-- Items, units, categories, warehouses
CREATE TABLE pox (
  p_no bigint PRIMARY KEY, p_name text, note text, mastar integer, show_state integer,
  sale_no_supply integer, grant_kaid integer
);
CREATE TABLE tasnif (ta_no bigint PRIMARY KEY, ta_name text, t_type integer, act_no bigint);
CREATE TABLE alwahda (al_no bigint PRIMARY KEY, al_name text, totals numeric);
CREATE TABLE items (
  it_no bigint PRIMARY KEY, it_name text, it_name_en text, code_no text, act_no bigint, ta_no bigint,
  sample text, t_cost numeric, t_cost1 numeric, cost_avr numeric, add_expenses_cost numeric,
  gia_asl numeric, c_min numeric, hiegh numeric, low numeric, txt numeric, texpercent numeric,
  stateadded integer, disable_edit integer, had_order numeric,
  item_image bytea, item_image_type varchar(40)
);
CREATE TABLE bar_items (
  it_no bigint, bar_no text, units text, total numeric, price_1 numeric, price_low numeric,
  total_price numeric, total_price_low numeric, serial_no bigint, def_state integer
);
CREATE TABLE items_auto_original_parts (it_no bigint);
CREATE TABLE items_auto_substitutes (it_no bigint);
CREATE TABLE tafasil_buy (it_no bigint, total numeric);
CREATE TABLE tafasil_sale_personnel (it_no bigint);

-- Sales, purchases, transfers, stock (one header table, one line table)
CREATE TABLE fwatir_sale (
  fs_no bigint PRIMARY KEY, type_op integer, tw_no bigint, p_no text, fs_date timestamp, fs_datetime timestamp,
  p_date timestamp, time text, t_no bigint, cust_name text, addr text, mobilno text, vatid text,
  f_pox bigint, t_pox bigint, act_no bigint, us_no bigint, user_no bigint, notes text, ref_back text,
  cash numeric, amount numeric, nettax numeric, discount numeric, network numeric, paycash numeric, pay_real numeric,
  charities numeric, replacement numeric, type_card bigint, type_sale integer, boxin bigint, boxout bigint,
  f_delete integer, confirm integer, commited_buy integer, rasid_ok integer, posted_to_tax integer,
  submitted_flag integer, uuidserial text, serialin bigint, serialout bigint, serialsale bigint, qrdecode text,
  zatca_uuid uuid, zatca_status text, zatca_document_type text, zatca_profile text, zatca_environment text,
  zatca_issue_at timestamptz, zatca_frozen_at timestamptz, zatca_submitted_at timestamptz, zatca_accepted_at timestamptz,
  zatca_signed_at timestamptz, zatca_xml text, zatca_invoice_hash text, zatca_qr_base64 text,
  zatca_error_code text, zatca_error_message text, restaurant_order_no bigint, restaurant_order_type varchar(20)
);
CREATE TABLE tafasil_sale (
  fs_no bigint, m integer, it_no bigint, it_name text, barcode text, act_no bigint,
  adad numeric, total numeric, rasid_book numeric, cost_befor numeric, cost_befor_adad numeric,
  costbfdis numeric, disc_percent numeric, discount_line numeric, t_cost numeric, p_cost numeric, purcahsecost_befor numeric,
  t_total numeric, t_totalcost_befor numeric, tex numeric, texpercent numeric, txt numeric, td_no bigint,
  serialsale bigint, exp_date timestamp
);
CREATE TABLE rate (
  fs_no bigint PRIMARY KEY, type_op integer, p_no text, fs_date timestamp, time text, t_no bigint, cust_name text,
  mobilno text, vatid text, notes text, amount numeric, nettax numeric, f_delete integer,
  us_no bigint, user_no bigint, act_no bigint
);
CREATE TABLE item_rate (
  fs_no bigint, m integer, it_no bigint, it_name text, barcode text, adad numeric, total numeric,
  cost_befor numeric, t_cost numeric, p_cost numeric, texpercent numeric, txt numeric, act_no bigint
);
CREATE TABLE gard (g_no bigint PRIMARY KEY, g_date timestamp, t_pox bigint, note text, g_delete integer, g_finsh integer);
CREATE TABLE tafasil_gard (g_no bigint, q_no numeric, it_no bigint, t_name text, m integer, adad numeric, barcode text);
CREATE TABLE haraka (
  idno bigint, idno_user bigint, us_no bigint, dt timestamp, sale_cash numeric, sale_credit numeric,
  return_sale_cash numeric, return_sale_credit numeric, hajz_cash numeric, sanad_in numeric,
  fsale bigint, lsale bigint, fsanad bigint, lsanad bigint
);

-- Accounts, parties, vouchers and journal
CREATE TABLE acc_tree (
  acc_no bigint PRIMARY KEY, acc_name text, parent_acc bigint, level_no integer, type_acc integer,
  type_madin_dain integer, act_no bigint
);
CREATE TABLE init_sanad (f_no integer, parent_acc bigint);
CREATE TABLE init_type_account (i_no integer, parent_acc bigint);
CREATE TABLE init_fwatir_sale_buy (f_no integer, madin bigint, dain bigint, cash_state integer);
CREATE TABLE cutomer_group (cg_no bigint PRIMARY KEY, cg_name text, default_state integer);
CREATE TABLE type_account (
  t_no bigint PRIMARY KEY, t_name text, type_no integer, t_no_type integer, custno bigint, parent_acc bigint,
  phone text, jawal text, email text, address text, note text, admin text, sejel_cust text,
  city text, zone text, street text, building text, postcode text, unitno text,
  act_no bigint, cg_no bigint, user_no bigint, openbalance numeric, maxcredit numeric, statesale integer
);
CREATE TABLE sales_rep_group (
  srg_no bigint PRIMARY KEY, us_no bigint, cg_no bigint, act_no bigint, active_state integer,
  date_from timestamp, date_to timestamp, note text, created_by bigint, created_date timestamp
);
CREATE TABLE sanad (
  s_no bigint PRIMARY KEY, s_type integer, sanad_no bigint, s_date timestamp, cost numeric, dain bigint, madin bigint,
  note text, shik_no bigint, pay_state integer, s_delete integer, user_no bigint, act_no bigint
);
CREATE TABLE parent_kaid (
  k_no bigint PRIMARY KEY, k_no_year bigint, dt timestamp, notes text, k_m integer, state_tranfer integer,
  type_kaid integer, ref_kaid_no bigint, ref_no bigint, act_no bigint
);
CREATE TABLE child_kaid (
  k_no bigint, ser_no bigint, hisab_no bigint, madin numeric, dain numeric, notes text, dt timestamp,
  ref_kaid_no bigint, ref_no bigint, k_m integer, state_tranfer integer, act_no bigint
);
CREATE TABLE kaid_acc (
  k_no bigint, kaid_no bigint, acc_no bigint, dept numeric, credit numeric, dept_al numeric, credit_al numeric,
  dept_curr numeric, credit_curr numeric, dept_takalif numeric, credit_takalif numeric, act_no bigint,
  staus integer, key_empty text
);

-- WhatsApp
CREATE TABLE wa_gateway_cfg (
  cfg_id bigint PRIMARY KEY, company_code text, sender_msisdn text, username text, password_hash text,
  base_url text, is_active integer
);
CREATE TABLE wa_outbox (
  id bigint GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY, cfg_id bigint, phone_e164 text, msg_type text,
  text_body text, media_url text, media_caption text, media_is_local integer, status text,
  priority integer, retries integer, error_msg text, created_at timestamp, sent_at timestamp,
  idempotency_key varchar(180) UNIQUE, recipient_role varchar(20), source_type varchar(30), source_id numeric,
  claimed_at timestamp, next_attempt_at timestamp
);
CREATE TABLE wa_send_log (
  log_id bigint, outbox_id bigint, try_at timestamp, response_code integer, response_body text, req_summary text
);

-- ZATCA e-invoicing
CREATE TABLE zatca_egs_units (
  id bigint GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY, activity_no bigint, environment text,
  common_name text, organization_identifier text, organization_unit_name text, organization_name text,
  country_code varchar(2), invoice_type_flags varchar(4), location_address text,
  industry_business_category text, serial_number text, enabled boolean NOT NULL DEFAULT false,
  auto_send boolean NOT NULL DEFAULT false, lifecycle_status text, lifecycle_reason text,
  paused_at timestamptz, retired_at timestamptz, last_worker_heartbeat timestamptz, sending_started_at timestamptz,
  updated_at timestamptz NOT NULL DEFAULT now()
);
-- zatca_certificates: the CSR and the CSIDs (certificate_pem holds the portal's binarySecurityToken) of each EGS unit
CREATE TABLE zatca_certificates (
  id bigint GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY, egs_unit_id bigint, certificate_kind text, state text,
  csr_pem text, public_key_pem text, certificate_pem text, request_id text, private_key_secret_id bigint, csid_secret_id bigint,
  is_active boolean, valid_to timestamptz, revoked_at timestamptz
);
CREATE TABLE zatca_compliance_tests (
  id bigint GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY, egs_unit_id bigint, test_code text, status text,
  invoice_uuid uuid, icv bigint, invoice_xml text, invoice_qr text, response_summary text, last_run_at timestamptz,
  UNIQUE (egs_unit_id, test_code)
);
CREATE TABLE zatca_keyring (id integer PRIMARY KEY, algorithm text, key_version integer, master_key bytea);
CREATE TABLE zatca_secret_store (
  id bigint GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY, egs_unit_id bigint, purpose text, key_version integer,
  nonce bytea, ciphertext bytea, auth_tag bytea, value_fingerprint text, updated_at timestamptz DEFAULT now(),
  UNIQUE (egs_unit_id, purpose)
);
CREATE TABLE zatca_outbox (
  id bigint GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY, invoice_no bigint, invoice_uuid uuid, document_type text,
  submission_type text, status text, attempts integer NOT NULL DEFAULT 0, next_attempt_at timestamptz DEFAULT now(),
  locked_at timestamptz, locked_by text, last_error_code text, last_error_message text,
  created_at timestamptz NOT NULL DEFAULT now(), updated_at timestamptz DEFAULT now(), completed_at timestamptz,
  UNIQUE (invoice_uuid, document_type)
);
CREATE TABLE zatca_submission_attempts (
  id bigint GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY, outbox_id bigint, invoice_no bigint, attempt_no integer,
  environment text, submission_type text, request_uuid uuid, request_hash text, request_xml text,
  response_status integer, response_body text, result_status text, error_code text, error_message text,
  started_at timestamptz DEFAULT now(), finished_at timestamptz
);
CREATE TABLE zatca_audit_log (user_no bigint, action text, entity_type text, entity_id text, new_values jsonb);
CREATE TABLE zatca_connection_lifecycle_events (
  egs_unit_id bigint, user_no bigint, action text, reason text, previous_state jsonb, new_state jsonb
);

-- Views and tables the migrations or code need beside the legacy ones
-- tailoring_people: migration 130203's table (CREATE TABLE IF NOT EXISTS) plus created_by/updated_by, which the code writes
CREATE TABLE tailoring_people (
  person_no bigint GENERATED ALWAYS AS IDENTITY PRIMARY KEY, customer_no bigint NOT NULL,
  person_name varchar(150) NOT NULL, relation_name varchar(60), measurement_unit varchar(10) NOT NULL DEFAULT 'cm',
  measurements jsonb NOT NULL DEFAULT '{}'::jsonb, updated_at timestamptz NOT NULL DEFAULT now(),
  created_by bigint, updated_by bigint,
  CONSTRAINT tailoring_person_unit_check CHECK (measurement_unit IN ('cm','inch'))
);
-- sale_print_copies: the cashier copies asked for a sale (InvoicePdfService.RecordPrintCopyAttemptAsync)
CREATE TABLE sale_print_copies (sale_no bigint NOT NULL, attempted_at timestamptz NOT NULL DEFAULT now());
-- ZATCA invoice status (latest outbox row per sale)
CREATE VIEW zatca_invoice_status_v AS
SELECT f.fs_no AS invoice_no, f.serialsale, f.p_no AS invoice_reference, f.fs_date, f.type_op, f.cust_name,
       COALESCE(f.amount, 0) + COALESCE(f.nettax, 0) AS total, f.zatca_status, f.zatca_uuid, f.zatca_error_message,
       o.id AS outbox_id, o.status AS outbox_status, o.last_error_message
  FROM fwatir_sale f
  LEFT JOIN LATERAL (SELECT x.id, x.status, x.last_error_message FROM zatca_outbox x
                      WHERE x.invoice_no = f.fs_no ORDER BY x.id DESC LIMIT 1) o ON true
 WHERE f.type_op IN (1, 2, 3, 4);
-- Oracle's dictionary view as the code reads it (upper-case names of this schema's columns)
CREATE VIEW user_tab_columns AS
SELECT upper(table_name::text) AS table_name, upper(column_name::text) AS column_name
  FROM information_schema.columns WHERE table_schema = 'pritezo';

-- Project functions (table names qualified: they run under the caller's search_path)
-- Oracle's TO_CHAR(char) returns its argument; orafce has no to_char(text) (the code calls TO_CHAR on text columns such as P_NO, PHONE).
CREATE FUNCTION to_char(p_value text) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT p_value $$;
-- ZATCA phase-1 QR: TLV (1 seller name, 2 VAT number, 3 timestamp, 4 total with VAT, 5 VAT total) in base64.
CREATE FUNCTION get_inv_qr_base64(p_seller text, p_vat_no text, p_time text, p_total numeric, p_vat numeric)
RETURNS text LANGUAGE sql AS $$
  SELECT replace(encode(string_agg(set_byte('\x00'::bytea, 0, t) || set_byte('\x00'::bytea, 0, length(v)) || v, ''::bytea ORDER BY t), 'base64'), E'\n', '')
    FROM (VALUES (1, convert_to(COALESCE(p_seller, ''), 'UTF8')),
                 (2, convert_to(COALESCE(p_vat_no, ''), 'UTF8')),
                 (3, convert_to(COALESCE(p_time, ''), 'UTF8')),
                 (4, convert_to(round(COALESCE(p_total, 0), 2)::text, 'UTF8')),
                 (5, convert_to(round(COALESCE(p_vat, 0), 2)::text, 'UTF8'))) x(t, v)
$$;
-- A customer's VAT registration number (kept in type_account.admin).
CREATE FUNCTION getvatid(p_t_no bigint) RETURNS text LANGUAGE sql STABLE AS $$
  SELECT NULLIF(trim(admin), '') FROM pritezo.type_account WHERE t_no = p_t_no
$$;
-- 1 when the user holds the permission on the form (window name), else 0.
CREATE FUNCTION validate_user_form(p_us_no numeric, p_form text, p_action text) RETURNS integer LANGUAGE sql STABLE AS $$
  SELECT CASE WHEN EXISTS (
    SELECT 1 FROM pritezo.pr_users p JOIN pritezo.app_window w ON w.win_no = p.win_no AND w.ad_no = p.ad_no
     WHERE p.us_no = p_us_no AND upper(w.w_namee) = upper(p_form) AND COALESCE(p.w_view, 0) = 1
       AND CASE lower(p_action) WHEN 'query' THEN p.w_query WHEN 'insert' THEN p.w_insert WHEN 'update' THEN p.w_update
                                WHEN 'delete' THEN p.w_delete ELSE p.w_view END = 1) THEN 1 ELSE 0 END
$$;
-- VAT declaration totals of the invoices whose type_op is p_op1 or p_op2, dated p_from..p_to (whole days);
-- p_taxed 1 = invoices carrying VAT, 0 = zero-rated/exempt ones. Value before VAT, its VAT, its discount.
CREATE FUNCTION getharaka(p_op1 integer, p_op2 integer, p_taxed integer, p_from timestamp, p_to timestamp)
RETURNS numeric LANGUAGE sql STABLE AS $$
  SELECT COALESCE(sum(amount), 0) FROM pritezo.fwatir_sale
   WHERE type_op IN (p_op1, p_op2) AND COALESCE(f_delete, 1) = 1
     AND fs_date >= date_trunc('day', p_from) AND fs_date < date_trunc('day', p_to) + interval '1 day'
     AND (COALESCE(nettax, 0) <> 0) = (p_taxed = 1)
$$;
CREATE FUNCTION getharaka_tex(p_op1 integer, p_op2 integer, p_taxed integer, p_from timestamp, p_to timestamp)
RETURNS numeric LANGUAGE sql STABLE AS $$
  SELECT COALESCE(sum(nettax), 0) FROM pritezo.fwatir_sale
   WHERE type_op IN (p_op1, p_op2) AND COALESCE(f_delete, 1) = 1
     AND fs_date >= date_trunc('day', p_from) AND fs_date < date_trunc('day', p_to) + interval '1 day'
     AND (COALESCE(nettax, 0) <> 0) = (p_taxed = 1)
$$;
CREATE FUNCTION getharaka_discount(p_op1 integer, p_op2 integer, p_taxed integer, p_from timestamp, p_to timestamp)
RETURNS numeric LANGUAGE sql STABLE AS $$
  SELECT COALESCE(sum(discount), 0) FROM pritezo.fwatir_sale
   WHERE type_op IN (p_op1, p_op2) AND COALESCE(f_delete, 1) = 1
     AND fs_date >= date_trunc('day', p_from) AND fs_date < date_trunc('day', p_to) + interval '1 day'
     AND (COALESCE(nettax, 0) <> 0) = (p_taxed = 1)
$$;
-- Customer balance (ledger balance, or the opening balance when the customer has no ledger lines), credit limit and name.
CREATE SCHEMA sp_mobile_api;
-- Npgsql calls it with named arguments spelled as the C# parameters ("P_USER_NO" => ...), hence the quoted names.
CREATE PROCEDURE sp_mobile_api.get_customer_balance("P_USER_NO" bigint, "P_CUSTOMER_NO" bigint,
  OUT "P_BALANCE_BEFORE" numeric, OUT "P_MAX_CREDIT" numeric, OUT "P_CUSTOMER_NAME" varchar)
LANGUAGE plpgsql AS $$
BEGIN
  SELECT COALESCE((SELECT sum(COALESCE(c.madin, 0)) - sum(COALESCE(c.dain, 0)) FROM pritezo.child_kaid c WHERE c.hisab_no = t.t_no),
                  COALESCE(t.openbalance, 0)), COALESCE(t.maxcredit, 0), COALESCE(t.t_name, '')
    INTO "P_BALANCE_BEFORE", "P_MAX_CREDIT", "P_CUSTOMER_NAME"
    FROM pritezo.type_account t WHERE t.t_no = "P_CUSTOMER_NO" AND t.type_no = 3;
  IF NOT FOUND THEN RAISE EXCEPTION 'CUSTOMER_NOT_FOUND'; END IF;
END $$;

-- Queues a posted sale or return for ZATCA (the gateway calls it; ZatcaNavigationBootstrap replaces it on start)
CREATE FUNCTION pritezo.enqueue_zatca_invoice(p_invoice_no numeric) RETURNS bigint
LANGUAGE plpgsql AS $$
DECLARE v_id bigint; v_uuid uuid; v_type_op integer; v_customer_vat text; v_seller_eligible boolean;
        v_issued_at timestamptz; v_sending_started_at timestamptz;
BEGIN
  SELECT COALESCE(zatca_uuid,gen_random_uuid()),type_op,NULLIF(trim(vatid),''),
         fs_datetime AT TIME ZONE 'Asia/Riyadh'
    INTO v_uuid,v_type_op,v_customer_vat,v_issued_at
    FROM pritezo.fwatir_sale WHERE fs_no=p_invoice_no FOR UPDATE;
  IF NOT FOUND OR v_type_op NOT IN (1,2,3,4) THEN RETURN NULL; END IF;
  SELECT EXISTS(
    SELECT 1 FROM pritezo.fwatir_sale f
    JOIN pritezo.ad_report r ON (r.act_no=f.act_no OR r.act_no IS NULL OR r.act_no=0)
    WHERE f.fs_no=p_invoice_no
      AND length(regexp_replace(COALESCE(NULLIF(trim(r.vat_no),''),NULLIF(trim(r.vatid),''),''),'[^0-9]','','g'))=15
  ) INTO v_seller_eligible;
  IF NOT v_seller_eligible THEN
    UPDATE pritezo.fwatir_sale SET zatca_status='NOT_APPLICABLE',posted_to_tax=0,
      zatca_error_code=NULL,zatca_error_message=NULL WHERE fs_no=p_invoice_no;
    UPDATE pritezo.zatca_outbox SET status='CANCELLED',updated_at=now(),
      last_error_code='SELLER_NOT_VAT_REGISTERED',
      last_error_message='ZATCA is not applicable because the seller has no valid VAT number.'
      WHERE invoice_no=p_invoice_no AND status IN ('READY','RETRY_SCHEDULED','PROCESSING');
    RETURN NULL;
  END IF;
  SELECT e.sending_started_at INTO v_sending_started_at
    FROM pritezo.fwatir_sale f
    JOIN LATERAL (
      SELECT x.sending_started_at FROM pritezo.zatca_egs_units x
       WHERE COALESCE(x.lifecycle_status,'DRAFT') NOT IN ('RETIRED','TRANSFERRED')
         AND (x.activity_no=f.act_no OR x.activity_no IS NULL OR x.activity_no=0)
       ORDER BY CASE WHEN x.activity_no=f.act_no THEN 0 ELSE 1 END,x.updated_at DESC,x.id DESC
       LIMIT 1
    ) e ON true WHERE f.fs_no=p_invoice_no;
  IF v_sending_started_at IS NULL OR v_issued_at IS NULL OR v_issued_at<v_sending_started_at THEN
    UPDATE pritezo.fwatir_sale SET zatca_status='DRAFT',posted_to_tax=0
      WHERE fs_no=p_invoice_no AND zatca_status NOT IN ('CLEARED','REPORTED','WARNING');
    UPDATE pritezo.zatca_outbox SET status='CANCELLED',updated_at=now(),
      last_error_code='BEFORE_ZATCA_ACTIVATION',
      last_error_message='Invoice was issued before ZATCA sending was activated.'
      WHERE invoice_no=p_invoice_no AND status IN ('READY','RETRY_SCHEDULED');
    RETURN NULL;
  END IF;
  UPDATE pritezo.fwatir_sale SET zatca_uuid=v_uuid,
    zatca_document_type=CASE WHEN v_type_op IN(1,2) THEN 'INVOICE' ELSE 'CREDIT_NOTE' END,
    zatca_profile=CASE WHEN length(COALESCE(v_customer_vat,''))=15 THEN 'STANDARD' ELSE 'SIMPLIFIED' END,
    zatca_status=CASE WHEN zatca_status IN ('CLEARED','REPORTED','WARNING') THEN zatca_status ELSE 'READY' END,
    zatca_issue_at=COALESCE(zatca_issue_at,fs_datetime AT TIME ZONE 'Asia/Riyadh'),
    zatca_environment=COALESCE(zatca_environment,'SIMULATION'),zatca_frozen_at=COALESCE(zatca_frozen_at,now())
    WHERE fs_no=p_invoice_no;
  INSERT INTO pritezo.zatca_outbox(invoice_no,invoice_uuid,document_type,submission_type,status)
  VALUES(p_invoice_no,v_uuid,CASE WHEN v_type_op IN(1,2) THEN 'INVOICE' ELSE 'CREDIT_NOTE' END,
    CASE WHEN length(COALESCE(v_customer_vat,''))=15 THEN 'CLEARANCE' ELSE 'REPORTING' END,'READY')
  ON CONFLICT(invoice_uuid,document_type) DO UPDATE SET
    status=CASE WHEN zatca_outbox.status IN ('COMPLETED','PROCESSING') THEN zatca_outbox.status ELSE 'READY' END,
    next_attempt_at=CASE WHEN zatca_outbox.status IN ('COMPLETED','PROCESSING') THEN zatca_outbox.next_attempt_at ELSE now() END,
    updated_at=now() RETURNING id INTO v_id;
  RETURN v_id;
END $$;

-- First-run state, the table AccountSessionStore creates (IF NOT EXISTS); REQUIRED: the first login sets the administrator
CREATE TABLE public.pritezo_first_run_state (
  id smallint PRIMARY KEY CHECK(id=1), state text NOT NULL,
  changed_at timestamptz NOT NULL DEFAULT now());
INSERT INTO public.pritezo_first_run_state(id, state) VALUES (1, 'REQUIRED');

-- Seed rows of a fresh install
INSERT INTO activities(act_no, act_name) VALUES (1, 'النشاط الرئيسي');
INSERT INTO pox(p_no, p_name, mastar, show_state, sale_no_supply, grant_kaid) VALUES (1, 'المستودع الرئيسي', 1, 1, 1, 0);
INSERT INTO alwahda(al_no, al_name, totals) VALUES (1, 'حبة', 1);
INSERT INTO default_vat(def) VALUES (15);
INSERT INTO type_report(tname, cnt, askme, pay_menu, business_activity) VALUES ('فاتورة ضريبية مبسطة', 1, 0, 0, 'retail');
-- User 1 with the temporary login the first-run screen shows (1 / 1357); login compares us_pass1 until a password is set
INSERT INTO users(us_no, us_name, u_name, us_pass1, act_no, f_pox, hisab_no, inv_type, us_lock, us_delete, manager, state_jard, allowchangeprice, allow_all_customers)
VALUES (1, '1', 'مدير النظام', '1357', 1, 1, 10200100001, 1, 0, 0, 1, 1, 1, 1);
-- The chart of accounts (levels of 1, 3, 6 and 11 digits, as SaveAccountTreeAsync numbers them; type_acc 1 parent, 2 leaf;
-- type_madin_dain 1 debit, 2 credit): the code names 102001 (cash boxes), 102003 (banks), 10200200003 (stock) and
-- 40300100001 (cost of goods sold); expense accounts start with 3 (GetTaxExpenseSetupAsync).
INSERT INTO acc_tree(acc_no, acc_name, parent_acc, level_no, type_acc, type_madin_dain) VALUES
  (1, 'الاصول', NULL, 1, 1, 1), (102, 'الأصول المتداولة', 1, 3, 1, 1),
  (102001, 'الصناديق', 102, 6, 1, 1), (10200100001, 'صندوق الكاشير', 102001, 11, 2, 1),
  (102002, 'المخزون', 102, 6, 1, 1), (10200200003, 'مخزون البضاعة', 102002, 11, 2, 1),
  (102003, 'البنوك', 102, 6, 1, 1), (102004, 'العملاء', 102, 6, 1, 1),
  (2, 'الخصوم وحقوق الملكية', NULL, 1, 1, 2), (201, 'الخصوم المتداولة', 2, 3, 1, 2), (201001, 'الموردون', 201, 6, 1, 2),
  (201002, 'ضريبة القيمة المضافة', 201, 6, 1, 2), (20100200001, 'ضريبة المخرجات', 201002, 11, 2, 2),
  (20100200002, 'ضريبة المدخلات', 201002, 11, 2, 1), (202, 'حقوق الملكية', 2, 3, 1, 2),
  (202001, 'رأس المال', 202, 6, 1, 2), (20200100001, 'رأس المال', 202001, 11, 2, 2),
  (3, 'المصروفات', NULL, 1, 1, 1), (301, 'المصروفات العمومية والإدارية', 3, 3, 1, 1),
  (301001, 'المصروفات العمومية', 301, 6, 1, 1), (30100100001, 'مصروفات عمومية', 301001, 11, 2, 1),
  (4, 'الإيرادات', NULL, 1, 1, 2), (401, 'المبيعات', 4, 3, 1, 2), (401001, 'المبيعات', 401, 6, 1, 2),
  (40100100001, 'المبيعات', 401001, 11, 2, 2), (40100100002, 'مردودات المبيعات', 401001, 11, 2, 1),
  (403, 'تكلفة المبيعات', 4, 3, 1, 1), (403001, 'تكلفة البضاعة المباعة', 403, 6, 1, 1),
  (40300100001, 'تكلفة البضاعة المباعة', 403001, 11, 2, 1);
-- The parents of customers (1) and suppliers (2); the sale (1) and sale-return (2) accounts, cash (1) and credit (2);
-- opening inventory (3): stock against capital.
INSERT INTO init_type_account(i_no, parent_acc) VALUES (1, 102004), (2, 201001);
INSERT INTO init_fwatir_sale_buy(f_no, madin, dain, cash_state) VALUES
  (1, NULL, 40100100001, 1), (1, NULL, 40100100001, 2), (2, 40100100002, NULL, 1), (2, 40100100002, NULL, 2),
  (3, 10200200003, 20200100001, NULL);
-- The VAT operations the postings read: cash and credit sales (1, 2), cash and credit purchases (5, 6), purchase returns (7).
INSERT INTO init_tex(id_no, id_name, acc_no, state) VALUES
  (1, 'المبيعات النقدية', 20100200001, 1), (2, 'المبيعات الآجلة', 20100200001, 1), (5, 'المشتريات النقدية', 20100200002, 1),
  (6, 'المشتريات الآجلة', 20100200002, 1), (7, 'مرتجع المشتريات', 20100200002, 1);
-- The network (card) payment methods the cashier offers
INSERT INTO init_network(in_no, in_name) VALUES (1, 'مدى'), (2, 'فيزا'), (3, 'ماستركارد');

INSERT INTO ad_form(ad_no, ad_name, ad_name_e) VALUES
  (1, 'المبيعات', 'Sales'), (2, 'المشتريات', 'Purchases'), (3, 'المخازن', 'Inventory'),
  (4, 'الحسابات والتقارير', 'Accounts and reports'), (5, 'تهيئة النظام', 'System setup');
INSERT INTO app_window(win_no, ad_no, w_no, w_namea, w_namee) VALUES
  (1, 1, 1, 'فاتورة مبيعات تجزئة', 'fwatir_dalvivex'),
  (2, 1, 2, 'فاتورة مبيعات جملة', 'fwatir_sale_point2'),
  (3, 1, 3, 'كشف فواتير المبيعات', 'kashf_foatir'),
  (4, 1, 4, 'مجموعات المندوبين', 'sales_rep_group'),
  (5, 1, 5, 'حركة البائع', 'seller_period'),
  (6, 1, 6, 'حملات واتساب', 'whatsapp_campaign'),
  (7, 2, 1, 'فاتورة مشتريات', 'fwatir_in'),
  (8, 2, 2, 'مرتجع مشتريات', 'fwatir_out'),
  (9, 2, 3, 'فواتير المصروفات', 'fwatir_expenses'),
  (10, 2, 4, 'كشف فواتير المشتريات', 'kashf_foatir_buy'),
  (11, 3, 1, 'الأصناف', 'item'),
  (12, 3, 2, 'أقسام الأصناف', 'tasnif'),
  (13, 3, 3, 'الوحدات', 'units'),
  (14, 3, 4, 'المستودعات', 'pox'),
  (15, 3, 5, 'بضاعة أول المدة', 'fwatir_in_first'),
  (16, 3, 6, 'تحويل مخزني', 'conversion'),
  (17, 3, 7, 'جرد المخزن', 'gard_mahzan'),
  (18, 3, 8, 'اعتماد أرصدة الجرد', 'rasid_open'),
  (19, 3, 9, 'حركة المستودع', 'wared_to_store'),
  (20, 3, 10, 'حركة صنف', 'items_type'),
  (21, 3, 11, 'تقرير المخزون', 'report_makhzone'),
  (22, 3, 12, 'استعلام صنف', 'test_item'),
  (23, 3, 13, 'الأصناف قريبة الانتهاء', 'expire_items'),
  (24, 4, 1, 'شجرة الحسابات', 'acc_tree'),
  (25, 4, 2, 'سندات القبض والصرف', 'sanad'),
  (26, 4, 3, 'القيود اليومية', 'kaid'),
  (27, 4, 4, 'القيود غير المتوازنة', 'unbalancekaid'),
  (28, 4, 5, 'كشف حساب', 'kashf_custumer'),
  (29, 4, 6, 'ميزان المراجعة', 'trial_balance'),
  (30, 4, 7, 'الميزانية العمومية', 'balance_sheet'),
  (31, 4, 8, 'الإقرار الضريبي', 'kashf_haraka'),
  (32, 4, 9, 'تقرير السندات', 'report_all'),
  (33, 4, 10, 'الحركة النقدية', 'check_inpout'),
  (34, 4, 11, 'قائمة الدخل', 'profit_loss'),
  (35, 5, 1, 'بيانات المنشأة', 'ad_report'),
  (36, 5, 2, 'المستخدمون والصلاحيات', 'grant'),
  (37, 5, 3, 'تغيير كلمة المرور', 'change_password'),
  (38, 5, 4, 'الأنشطة', 'activities'),
  (39, 5, 5, 'مجموعات العملاء', 'customer_group'),
  (40, 5, 6, 'إرسال الفواتير إلى الزكاة', 'checksend'),
  (41, 3, 14, 'استعلام المخزون', 'gard'),
  (42, 3, 15, 'الأصناف النافدة', 'item_no_quantity'),
  (43, 3, 16, 'أصناف حد الطلب', 'had_order'),
  (44, 3, 17, 'البحث عن الأصناف', 'search_items');
INSERT INTO pr_users(us_no, ad_no, win_no, w_view, w_query, w_insert, w_update, w_delete)
SELECT 1, ad_no, win_no, 1, 1, 1, 1, 1 FROM app_window;
