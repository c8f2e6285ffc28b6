-- Stand-in for the Pelnero (c-treeACE) practice database, on PostgreSQL: schema admin with what the
-- programs read. Loaded by start.sh into the database PelneroSQL.
SET client_min_messages = warning;
DO $$ BEGIN
  IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'ddpuser') THEN
    CREATE ROLE ddpuser LOGIN PASSWORD 'YOUR_DB_PASSWORD' CREATEROLE;
  END IF;
END $$;

DROP SCHEMA IF EXISTS admin CASCADE;
CREATE SCHEMA admin AUTHORIZATION ddpuser;

-- Practice settings: whether provider passwords (password administration) are on.
CREATE TABLE admin.practice (passwords_enabled smallint NOT NULL);
INSERT INTO admin.practice VALUES (1);

-- Providers: who may log in, and the permission options they hold (3 = authorise data access).
CREATE TABLE admin.provider (
  provid varchar(4) PRIMARY KEY,
  lname text NOT NULL,
  fname text NOT NULL,
  title text NOT NULL,
  password text NOT NULL,
  rights integer[] NOT NULL DEFAULT '{}',
  color integer DEFAULT 0,
  inactive integer DEFAULT 0
);
INSERT INTO admin.provider VALUES ('ABCD', 'Smith', 'Anna', 'DDS', 'secret', '{3}', 255, 0), ('NORI', 'Jones', 'Nora', 'RDH', 'nopower', '{}', 65280, 0),
  ('OLD', 'Gone', 'Gil', 'DDS', 'x', '{}', 0, 1);

-- ('-PR-', 0): ret 0 when practice passwords are on. (provider, option): ret 0 for a known provider,
-- authorized 1 when the provider holds that option.
CREATE PROCEDURE admin.p_sp_validatedtxperm(un text, opt integer, INOUT ret smallint DEFAULT 1, INOUT authorized smallint DEFAULT 0)
LANGUAGE plpgsql AS $$
BEGIN
  IF un = '-PR-' THEN
    SELECT CASE WHEN passwords_enabled = 1 THEN 0 ELSE 1 END INTO ret FROM admin.practice;
    authorized := 0;
  ELSE
    SELECT 0, CASE WHEN opt = ANY (rights) THEN 1 ELSE 0 END INTO ret, authorized FROM admin.provider WHERE provid = un;
    ret := coalesce(ret, 1);
    authorized := coalesce(authorized, 0);
  END IF;
END $$;

-- ret 0 when the provider's password matches; the names come back for any known provider.
CREATE PROCEDURE admin.p_sp_validatedtxunpw(un text, pw text, INOUT ret smallint DEFAULT 1, INOUT lname text DEFAULT '', INOUT fname text DEFAULT '', INOUT provid text DEFAULT '')
LANGUAGE plpgsql AS $$
BEGIN
  SELECT CASE WHEN p.password = pw THEN 0 ELSE 1 END, p.lname, p.title, p.provid INTO ret, lname, fname, provid
    FROM admin.provider p WHERE p.provid = un;
  ret := coalesce(ret, 1);
END $$;

GRANT USAGE ON SCHEMA admin TO PUBLIC;

-- What c-treeACE SQL has and PostgreSQL lacks: a one-argument to_char, + on text, and the !=- spelling.
CREATE OR REPLACE FUNCTION public.to_char(anyelement) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT $1::text $$;
DROP OPERATOR IF EXISTS public.+ (text, text);
CREATE OPERATOR public.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);
-- "a !=- b" reads as a != -b.
CREATE OR REPLACE FUNCTION public.ne_negative(integer, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS $$ SELECT $1 <> -$2 $$;
DROP OPERATOR IF EXISTS public.!=- (integer, integer);
CREATE OPERATOR public.!=- (LEFTARG = integer, RIGHTARG = integer, FUNCTION = public.ne_negative);

-- The practice's data.
CREATE TABLE admin.patient (patid integer PRIMARY KEY, guarid integer, lname text, fname text, prefname text, birthdate date,
  gender text, street text, city text, state text, zip text, homephone text, workphone text, cellphone text, email text,
  status integer DEFAULT 0, priminsuredid integer DEFAULT 0, secinsuredid integer DEFAULT 0, automodifiedtimestamp timestamp DEFAULT now());
INSERT INTO admin.patient (patid, guarid, lname, fname, prefname, birthdate, gender, city, email, priminsuredid) VALUES
  (1, 1, 'Baker', 'Ada', 'Addie', '1979-03-14', 'F', 'Springfield', 'ada@example.test', 1),
  (2, 1, 'Baker', 'Ben', '', '2011-09-02', 'M', 'Springfield', '', 1),
  (3, 3, 'Cole', 'Cy', '', '1968-12-24', 'M', 'Shelbyville', '', 0);


CREATE TABLE admin.operatory (opid integer PRIMARY KEY, opname text);
INSERT INTO admin.operatory VALUES (1, 'Op A'), (2, 'Op B');

CREATE TABLE admin.def (defid integer PRIMARY KEY, defcode text, defname text, deftype text);
INSERT INTO admin.def VALUES (1, 'CF', 'Confirmed', 'APPTSTATUS'), (2, 'LM', 'Left message', 'APPTSTATUS'), (3, 'X', 'Other', 'OTHER');

CREATE TABLE admin.appt (apptid integer PRIMARY KEY, patid integer, provid text, opid integer, apptdate date, timehr integer, timemin integer,
  apptlen integer, amt numeric(10,2) DEFAULT 0, status integer DEFAULT 0, pinboard integer DEFAULT 0, apptflag integer DEFAULT 0, automodifiedtimestamp timestamp DEFAULT now(), codeid1 integer DEFAULT 0, codetype1 integer DEFAULT 0, codeid2 integer DEFAULT 0, codetype2 integer DEFAULT 0, codeid3 integer DEFAULT 0, codetype3 integer DEFAULT 0, codeid4 integer DEFAULT 0, codetype4 integer DEFAULT 0, codeid5 integer DEFAULT 0, codetype5 integer DEFAULT 0, codeid6 integer DEFAULT 0, codetype6 integer DEFAULT 0, codeid7 integer DEFAULT 0, codetype7 integer DEFAULT 0, codeid8 integer DEFAULT 0, codetype8 integer DEFAULT 0, codeid9 integer DEFAULT 0, codetype9 integer DEFAULT 0, codeid10 integer DEFAULT 0, codetype10 integer DEFAULT 0, codeid11 integer DEFAULT 0, codetype11 integer DEFAULT 0, codeid12 integer DEFAULT 0, codetype12 integer DEFAULT 0, codeid13 integer DEFAULT 0, codetype13 integer DEFAULT 0, codeid14 integer DEFAULT 0, codetype14 integer DEFAULT 0, codeid15 integer DEFAULT 0, codetype15 integer DEFAULT 0, codeid16 integer DEFAULT 0, codetype16 integer DEFAULT 0, codeid17 integer DEFAULT 0, codetype17 integer DEFAULT 0, codeid18 integer DEFAULT 0, codetype18 integer DEFAULT 0, codeid19 integer DEFAULT 0, codetype19 integer DEFAULT 0, codeid20 integer DEFAULT 0, codetype20 integer DEFAULT 0);
INSERT INTO admin.appt (apptid, patid, provid, opid, apptdate, timehr, timemin, apptlen, amt, status, apptflag, codeid1, codetype1) VALUES
  (201, 1, 'ABCD', 1, CURRENT_DATE + 5, 9, 30, 60, 950, 0, 1, 1, 1),
  (202, 2, 'NORI', 2, CURRENT_DATE + 6, 14, 0, 40, 90, 0, 0, 2, 1),
  (203, 3, 'ABCD', 1, CURRENT_DATE - 10, 11, 5, 30, 70, -106, 0, 3, 1);

CREATE TABLE admin.proccode (proccodeid integer PRIMARY KEY, adacode text, descript text, abbrevdescript text, category text);
INSERT INTO admin.proccode VALUES (1, 'D2740', 'Crown - porcelain', 'Crown', '1'), (2, 'D1110', 'Prophylaxis - adult', 'Prophy', '2'), (3, 'D0120', 'Periodic evaluation', 'Exam', '1');
CREATE VIEW admin.v_proccodes AS SELECT proccodeid, adacode, descript, category FROM admin.proccode;

CREATE TABLE admin.fullproclog (procid integer PRIMARY KEY, patid integer, guarid integer, apptid integer, proccodeid integer, codeid integer,
  chartstatus integer, procdate date, proclogclass integer DEFAULT 0, provid text, amt numeric(10,2), claimid integer DEFAULT 0,
  amtpriminspaid numeric(10,2) DEFAULT 0, amtsecinspaid numeric(10,2) DEFAULT 0, amtpreauth numeric(10,2) DEFAULT 0, automodifiedtimestamp timestamp DEFAULT now());
INSERT INTO admin.fullproclog (procid, patid, guarid, apptid, proccodeid, codeid, chartstatus, procdate, provid, amt, claimid, amtpriminspaid) VALUES
  (301, 1, 1, 201, 1, 1, 90, CURRENT_DATE - 400, 'ABCD', 950, 0, 0),
  (302, 1, 1, 201, 1, 1, 102, CURRENT_DATE - 20, 'ABCD', 950, 7, 400),
  (303, 3, 3, 203, 3, 3, 90, CURRENT_DATE - 10, 'ABCD', 70, 0, 0);

CREATE TABLE admin.aging (guarid integer PRIMARY KEY, bal0_30 numeric(10,2), bal31_60 numeric(10,2), bal61_90 numeric(10,2), bal91plus numeric(10,2));
INSERT INTO admin.aging VALUES (1, 120, 30, 0, 0), (3, 0, 0, 0, 55);

CREATE TABLE admin.recall (patid integer, duedate date, recalltype text, status integer DEFAULT 0, automodifiedtimestamp timestamp DEFAULT now());
INSERT INTO admin.recall (patid, duedate, recalltype) VALUES (1, CURRENT_DATE + 90, 'Prophy'), (3, CURRENT_DATE + 30, 'Perio');

CREATE TABLE admin.inscarrier (insid integer PRIMARY KEY, name text, street text, city text, state text, zipcode text, phone text,
  feesched integer DEFAULT 0, renewmon integer DEFAULT 1, payerid text, instableid integer DEFAULT 1);
INSERT INTO admin.inscarrier VALUES (1, 'Delta Dental', '1 Main', 'Springfield', 'IL', '62701', '555-0200', 1, 1, '94276', 1);
CREATE TABLE admin.insured (insuredid integer PRIMARY KEY, insplanid integer, instableid integer);
INSERT INTO admin.insured VALUES (1, 1, 1);
CREATE TABLE admin.instab2 (instabid integer, begproc text, endproc text, percentpay numeric(5,2));
INSERT INTO admin.instab2 VALUES (1, 'D0100', 'D0999', 100), (1, 'D1000', 'D1999', 80), (1, 'D2000', 'D2999', 50);
CREATE VIEW admin.v_insurance_plans AS SELECT insid AS ins_id, instableid AS insurance_table_id, 'Acme Group'::text AS group_name, 'G-1'::text AS group_number,
  name AS ins_co_name, street AS address_line1, ''::text AS address_line2, renewmon AS renew_month, payerid AS payor_id, now() AS last_update FROM admin.inscarrier;
CREATE TABLE admin.v_insurance_plan_notes (carrier_id integer, note_text text);

GRANT SELECT ON ALL TABLES IN SCHEMA admin TO PUBLIC;
