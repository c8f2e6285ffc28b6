-- Stand-in for an Eaglesoft practice database (SQL Anywhere, here MariaDB, reached through
-- stubs/SQLAnywhere): the tables and columns the Eaglesoft SQL reads, sample rows, and the SQL
-- Anywhere functions it uses. Loaded by start.sh into the database eaglesoft.
DROP TABLE IF EXISTS patient, appointment, provider, services, planned_services, patient_recalls, appt_types, chairs,
  patient_balance, claims;
DROP VIEW IF EXISTS insplan, benefit, covcat, covspan, carrier, procedurecode;
DROP FUNCTION IF EXISTS DATEFORMAT;
DROP FUNCTION IF EXISTS INTTOHEX;
CREATE FUNCTION DATEFORMAT(d DATETIME, f VARCHAR(40)) RETURNS VARCHAR(40) DETERMINISTIC
  RETURN DATE_FORMAT(d, REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(f, 'yyyy', '%Y'), 'mm', '%m'), 'dd', '%d'), 'hh', '%H'), 'nn', '%i'), 'ss', '%s'));
CREATE FUNCTION INTTOHEX(i BIGINT) RETURNS VARCHAR(16) DETERMINISTIC RETURN LOWER(LPAD(HEX(i), 8, '0'));

CREATE TABLE patient (patient_id varchar(10) PRIMARY KEY, responsible_party varchar(10), last_name varchar(50), first_name varchar(50),
  preferred_name varchar(50), status char(1), sex char(1), birth_date datetime, address_1 varchar(50), address_2 varchar(50), city varchar(50),
  state varchar(5), zipcode varchar(10), home_phone varchar(20), work_phone varchar(20), cell_phone varchar(20), email_address varchar(80),
  first_visit_date datetime, pre_med char(1), failed_appointments int DEFAULT 0, receive_recalls char(1) DEFAULT 'Y');
INSERT INTO patient VALUES ('11', '11', 'Dunn', 'Dora', 'Dee', 'A', 'F', '1985-02-03', '2 Elm', '', 'Springfield', 'IL', '62701', '555-0301', '', '555-0311', 'dora@example.test', '2019-04-01', 'N', 1, 'Y'),
  ('12', '11', 'Dunn', 'Dale', '', 'A', 'M', '2013-07-08', '2 Elm', '', 'Springfield', 'IL', '62701', '', '', '', '', '2020-01-01', 'N', 0, 'Y'),
  ('13', '13', 'Egan', 'Eve', '', 'A', 'F', '1960-10-10', '9 Oak', '', 'Shelbyville', 'IL', '62565', '', '', '', '', '2018-06-06', 'Y', 0, 'N');

CREATE TABLE appointment (appointment_id int PRIMARY KEY, patient_id varchar(10), start_time datetime, end_time datetime, location_id int,
  classification int, appointment_type_id int, date_appointed datetime, confirmation_status int DEFAULT 0);
INSERT INTO appointment VALUES (501, '11', NOW() + INTERVAL 3 DAY, NOW() + INTERVAL 3 DAY + INTERVAL 60 MINUTE, 1, 1, 1, NOW(), 1),
  (502, '12', NOW() + INTERVAL 4 DAY, NOW() + INTERVAL 4 DAY + INTERVAL 30 MINUTE, 2, 1, 2, NOW(), 0),
  (503, '13', NOW() - INTERVAL 15 DAY, NOW() - INTERVAL 15 DAY + INTERVAL 45 MINUTE, 1, 1, 1, NOW() - INTERVAL 30 DAY, 1);

CREATE TABLE provider (provider_id varchar(5) PRIMARY KEY, last_name varchar(50), first_name varchar(50), provider_color int, status char(1));
INSERT INTO provider VALUES ('DDS1', 'Ford', 'Fay', 16711680, 'A'), ('RDH1', 'Gray', 'Gus', 255, 'A'), ('OLD', 'Past', 'Pat', 0, 'I');

CREATE TABLE services (service_code varchar(10) PRIMARY KEY, ada_code varchar(10), description varchar(100), service_type_id int, fee decimal(10,2), status char(1));
INSERT INTO services VALUES ('S1', 'D2750', 'Crown - porcelain fused to metal', 2, 1100, 'A'), ('S2', 'D1110', 'Prophylaxis - adult', 1, 90, 'A'),
  ('S3', 'D0150', 'Comprehensive oral evaluation', 2, 85, 'A'), ('S9', 'D9999', 'Retired code', 2, 0, 'I');

CREATE TABLE planned_services (appt_id int, line_number int, patient_id varchar(10), service_code varchar(10), fee decimal(10,2));
INSERT INTO planned_services VALUES (501, 1, '11', 'S1', 1100), (502, 1, '12', 'S2', 90), (503, 1, '13', 'S3', 85);

CREATE TABLE appt_types (type_id int PRIMARY KEY, description varchar(50), update_next_appt int, is_performed_by int);
INSERT INTO appt_types VALUES (1, 'Restorative', 0, 1), (2, 'Hygiene', 1, 0);

CREATE TABLE patient_recalls (patient_id varchar(10), next_recall_date datetime, last_date datetime, `interval` int);
INSERT INTO patient_recalls VALUES ('11', NOW() + INTERVAL 60 DAY, NOW() - INTERVAL 120 DAY, 6), ('12', NOW() + INTERVAL 40 DAY, NOW() - INTERVAL 140 DAY, 6);

CREATE TABLE chairs (location_id int PRIMARY KEY, description varchar(50));
INSERT INTO chairs VALUES (1, 'Chair 1'), (2, 'Chair 2');

CREATE TABLE patient_balance (patient_id varchar(10) PRIMARY KEY, balance_0_30 decimal(10,2), balance_31_60 decimal(10,2), balance_61_90 decimal(10,2),
  balance_over_90 decimal(10,2), estimated_insurance decimal(10,2), last_update datetime);
INSERT INTO patient_balance VALUES ('11', 200, 50, 0, 0, 120, NOW()), ('13', 0, 0, 0, 40, 0, NOW());

CREATE TABLE claims (patient_id varchar(10), insurance_company_id int, date_of_claim datetime, total_paid decimal(10,2));
INSERT INTO claims VALUES ('11', 7, NOW() - INTERVAL 20 DAY, 300), ('11', 7, NOW() - INTERVAL 400 DAY, 150);
-- Eaglesoft's insurance SQL reads the plan tables as OpenDental's does: they are the OpenDental stand-in's.
CREATE VIEW carrier AS SELECT * FROM opendental.carrier;
CREATE VIEW insplan AS SELECT * FROM opendental.insplan;
CREATE VIEW covcat AS SELECT * FROM opendental.covcat;
CREATE VIEW covspan AS SELECT * FROM opendental.covspan;
CREATE VIEW benefit AS SELECT * FROM opendental.benefit;
CREATE VIEW procedurecode AS SELECT * FROM opendental.procedurecode;
