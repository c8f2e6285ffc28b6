-- Stand-in for a PracticeWorks (Pervasive PSQL) practice database, on PostgreSQL: database PWDATA with the
-- tables and columns the PracticeWorks SQL reads (names with spaces, quoted as Pervasive quotes them; a
-- name the SQL spells in two cases is kept in both) and sample rows. Loaded by start.sh.
SET client_min_messages = warning;
DROP TABLE IF EXISTS "Employee list", "Resource Definitions", "Tx Code Defs", "Tx Plan Details", appointments,
  "patient file", "person file", "account aging" CASCADE;

CREATE TABLE "Employee list" ("Employee ID" integer PRIMARY KEY, "Short code" text, "First Name" text, "Last Name" text, degree text, "Schedule RGB" text);
INSERT INTO "Employee list" VALUES (1, 'DRA', 'Alma', 'Reyes', 'DDS', 'FF8800'), (2, 'HYB', 'Bo', 'Sato', 'RDH', '00AA00');

CREATE TABLE "Resource Definitions" ("Resource ID" integer PRIMARY KEY, "Resource name" text);
INSERT INTO "Resource Definitions" VALUES (1, 'Operatory 1'), (2, 'Hygiene room'), (3, 'unused chair');

CREATE TABLE "Tx Code Defs" ("Tx code ID" integer PRIMARY KEY, "Medical Code" text, "Description" text, "CDT Description" text,
  "Fee sched 1" numeric(10,2), "Tx class ID" text, obsolete integer DEFAULT 0, "User ID" text,
  "Medical code" text GENERATED ALWAYS AS ("Medical Code") STORED, description text GENERATED ALWAYS AS ("Description") STORED);
INSERT INTO "Tx Code Defs" ("Tx code ID", "Medical Code", "Description", "CDT Description", "Fee sched 1", "Tx class ID", obsolete) VALUES
  (1, 'D2740', 'Crown', 'Crown - porcelain/ceramic substrate', 1150, '2', 0), (2, 'D1110', 'Prophy', 'Prophylaxis - adult', 95, '5', 0),
  (3, 'D0000', 'Old code', '', 0, '1', 1);

CREATE TABLE appointments ("Visit ID" integer PRIMARY KEY, "patient id" integer, date timestamp,
  "visit id" integer GENERATED ALWAYS AS ("Visit ID") STORED, "Visit id" integer GENERATED ALWAYS AS ("Visit ID") STORED);
INSERT INTO appointments ("Visit ID", "patient id", date) VALUES (701, 21, now() + interval '2 days'), (702, 22, now() + interval '3 days');

CREATE TABLE "Tx Plan Details" ("TransID" integer PRIMARY KEY, "Visit ID" integer, "Tx code ID" integer, amount numeric(10,2), "Est Production" numeric(10,2),
  transid integer GENERATED ALWAYS AS ("TransID") STORED);
INSERT INTO "Tx Plan Details" VALUES (801, 701, 1, 1150, 1150), (802, 702, 2, 95, 95);

CREATE TABLE "person file" ("person id" integer PRIMARY KEY, "first name" text, "last name" text, "person type" integer, "home phone" text,
  "work phone 1" text, "email address" text, "address 2" text, birthdate date);
INSERT INTO "person file" VALUES (21, 'Cara', 'Lind', 1, '555-0401', '', 'cara@example.test', '', '1990-05-05'), (22, 'Cole', 'Lind', 1, '', '', '', '', '2015-01-01');

CREATE TABLE "patient file" ("person id" integer PRIMARY KEY, "lives w/ patient id" integer, "first treated" date, "pre medication req" integer DEFAULT 0,
  "cancel fail count" integer DEFAULT 0);
INSERT INTO "patient file" VALUES (21, 21, '2018-03-03', 0, 0), (22, 21, '2019-04-04', 0, 1);

CREATE TABLE "account aging" ("guarantor id" integer PRIMARY KEY, "current" numeric(10,2), "over 30" numeric(10,2), "over 60" numeric(10,2),
  "over 90" numeric(10,2), "insurance estimate" numeric(10,2), "last changed" timestamp DEFAULT now());
INSERT INTO "account aging" ("guarantor id", "current", "over 30", "over 60", "over 90", "insurance estimate") VALUES (21, 300, 20, 0, 0, 100);

GRANT SELECT ON ALL TABLES IN SCHEMA public TO ddpuser;
