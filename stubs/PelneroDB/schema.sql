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

-- Providers who may log in, and the permission options they hold (3 = authorise data access).
CREATE TABLE admin.provider (
  provid varchar(4) PRIMARY KEY,
  lname text NOT NULL,
  fname text NOT NULL,
  password text NOT NULL,
  rights integer[] NOT NULL DEFAULT '{}'
);
INSERT INTO admin.provider VALUES ('ABCD', 'Smith', 'DDS', 'secret', '{3}'), ('NORI', 'Jones', 'RDH', 'nopower', '{}');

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
  SELECT CASE WHEN p.password = pw THEN 0 ELSE 1 END, p.lname, p.fname, p.provid INTO ret, lname, fname, provid
    FROM admin.provider p WHERE p.provid = un;
  ret := coalesce(ret, 1);
END $$;

GRANT USAGE ON SCHEMA admin TO PUBLIC;
GRANT SELECT ON ALL TABLES IN SCHEMA admin TO PUBLIC;
