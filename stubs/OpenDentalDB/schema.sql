-- Stand-in for an OpenDental practice database (MariaDB): the tables and columns the service's
-- OpenDental SQL reads, with sample rows. Loaded by start.sh into the database opendental.
DROP TABLE IF EXISTS provider, operatory, definition, appointmenttype;

CREATE TABLE provider (
  ProvNum bigint PRIMARY KEY, Abbr varchar(255), LName varchar(100), FName varchar(100), Suffix varchar(100),
  ProvColor int, IsHidden tinyint, IsNotPerson tinyint
);
INSERT INTO provider VALUES
  (1, 'DOC1', 'Smith', 'Anna', 'DDS', -16744448, 0, 0),
  (2, 'HYG1', 'Jones', 'Ben', 'RDH', -65536, 0, NULL),
  (3, 'OLD', 'Hidden', 'Carl', 'DDS', 0, 1, 0),
  (4, 'LAB', 'Lab', 'Account', '', 0, 0, 1);

CREATE TABLE operatory (OperatoryNum bigint PRIMARY KEY, OpName varchar(255), IsHidden tinyint, ClinicNum bigint);
INSERT INTO operatory VALUES (1, 'Op 1', 0, 0), (2, 'Hygiene', 0, 0), (3, 'Closed room', 1, 0);

CREATE TABLE definition (DefNum bigint PRIMARY KEY, Category tinyint, ItemName varchar(255), ItemValue varchar(255));
INSERT INTO definition VALUES (10, 2, 'Confirmed', 'C'), (11, 2, 'Left message', 'LM'), (12, 1, 'Adjustment type', '');

CREATE TABLE appointmenttype (AppointmentTypeNum bigint PRIMARY KEY, AppointmentTypeName varchar(255), AppointmentTypeColor int, IsHidden tinyint);
INSERT INTO appointmenttype VALUES (1, 'New patient', -256, 0), (2, 'Retired type', 0, 1);
