-- The billing database: the tables the program reads and writes.
CREATE TABLE IF NOT EXISTS service_provider (id text PRIMARY KEY);
CREATE TABLE IF NOT EXISTS member (medicaid text PRIMARY KEY, last_name text NOT NULL, first_name text NOT NULL,
    dob date, sex char(1), is_eligible boolean NOT NULL DEFAULT true);
CREATE TABLE IF NOT EXISTS service_line (id serial PRIMARY KEY, db text, provider text NOT NULL, medicaid text NOT NULL,
    service_date date NOT NULL, service_type text, cpt text, units int NOT NULL DEFAULT 0,
    rate real, mod text, label text, icd text, program_type text NOT NULL DEFAULT 'FFS',
    rendering_provider_id text, tellus_status text, claims_info text, is_active boolean NOT NULL DEFAULT true);
CREATE TABLE IF NOT EXISTS procedure_rate (cpt text NOT NULL, modifier text, amount_per_unit real NOT NULL);
CREATE TABLE IF NOT EXISTS plan_item (medicaid text NOT NULL, service_date date NOT NULL, kind text NOT NULL,
    code text NOT NULL, units int NOT NULL);
CREATE TABLE IF NOT EXISTS ra_line (id serial PRIMARY KEY, service_line_id int, provider text NOT NULL,
    medicaid text NOT NULL, service_date date NOT NULL, icn bigint NOT NULL, ra_date date NOT NULL,
    billed real NOT NULL DEFAULT 0, paid real NOT NULL DEFAULT 0, errors text);
CREATE TABLE IF NOT EXISTS ra_error (code text PRIMARY KEY, description text NOT NULL);
CREATE TABLE IF NOT EXISTS pa (id serial PRIMARY KEY, pa_number text NOT NULL, medicaid text NOT NULL,
    start_date date NOT NULL, end_date date NOT NULL, ref text, provider_name text, icd text);
CREATE TABLE IF NOT EXISTS pa_line (pa_id int NOT NULL, cpt text NOT NULL, modifier text, units int NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS pa_detail (pa_id int NOT NULL, provider text NOT NULL, cpt text NOT NULL,
    start_date date NOT NULL, end_date date NOT NULL, units int NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS icd10 (code text PRIMARY KEY, description text NOT NULL);
CREATE TABLE IF NOT EXISTS icd10_approve_status (icd text NOT NULL, medicaid text NOT NULL, approved boolean NOT NULL);
CREATE TABLE IF NOT EXISTS member_lock_in_provider (member_id text NOT NULL, start_date date NOT NULL, ref text NOT NULL);
CREATE TABLE IF NOT EXISTS billing_provider (ref text PRIMARY KEY, npi text NOT NULL, name text NOT NULL);
CREATE TABLE IF NOT EXISTS mmis_credential (login text NOT NULL, password text NOT NULL, secret_code text,
    provider_id text NOT NULL, cloud boolean NOT NULL DEFAULT false);
CREATE TABLE IF NOT EXISTS claim_package (id serial PRIMARY KEY, type text NOT NULL, created timestamp NOT NULL DEFAULT now());
