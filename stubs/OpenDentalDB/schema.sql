-- Stand-in for an OpenDental practice database (MariaDB): the tables and columns the service's
-- OpenDental SQL reads, with sample rows. Loaded by start.sh into the database opendental.
DROP TABLE IF EXISTS provider, operatory, definition, appointmenttype, patient, appointment, histappointment, securitylog,
  procedurelog, procedurecode, fee, recall, recalltype, userod, userquery, insplan, benefit, covcat, covspan, carrier,
  inssub, patplan, claim;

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

CREATE TABLE patient (
  PatNum bigint PRIMARY KEY, Guarantor bigint, LName varchar(100), FName varchar(100), Preferred varchar(100),
  PatStatus tinyint DEFAULT 0, Gender tinyint DEFAULT 0, Position tinyint DEFAULT 0, Birthdate date, Language varchar(100) DEFAULT '',
  Address varchar(100) DEFAULT '', Address2 varchar(100) DEFAULT '', City varchar(100) DEFAULT '', State varchar(100) DEFAULT '',
  Zip varchar(100) DEFAULT '', HmPhone varchar(30) DEFAULT '', WkPhone varchar(30) DEFAULT '', WirelessPhone varchar(30) DEFAULT '',
  Email varchar(100) DEFAULT '', SSN varchar(100) DEFAULT '', PreferConfirmMethod tinyint DEFAULT 0, PreferContactMethod tinyint DEFAULT 0,
  PreferRecallMethod tinyint DEFAULT 0, PreferContactConfidential tinyint DEFAULT 0, DateFirstVisit date, Premed tinyint DEFAULT 0,
  InsEst double DEFAULT 0, BalTotal double DEFAULT 0, Bal_0_30 double DEFAULT 0, Bal_31_60 double DEFAULT 0, Bal_61_90 double DEFAULT 0,
  BalOver90 double DEFAULT 0, ClinicNum bigint DEFAULT 0, PriProv bigint DEFAULT 0, DateTStamp timestamp DEFAULT CURRENT_TIMESTAMP
);
INSERT INTO patient (PatNum, Guarantor, LName, FName, Preferred, Birthdate, Language, City, WirelessPhone, Email, SSN, DateFirstVisit, InsEst, BalTotal, Bal_0_30, Bal_31_60, DateTStamp) VALUES
  (1, 1, 'Miller', 'Dana', 'Dee', '1980-04-02', 'eng', 'Springfield', '555-0101', 'dana@example.test', '123456789', '2020-01-10', 40, 140, 100, 40, NOW()),
  (2, 1, 'Miller', 'Eli', '', '2012-06-30', 'eng', 'Springfield', '', '', '', '2021-03-01', 0, 0, 0, 0, NOW()),
  (3, 3, 'Garcia', 'Lucia', '', '1975-11-20', 'spa', 'Shelbyville', '555-0103', '', '', '2019-08-15', 0, 75.5, 75.5, 0, NOW());

CREATE TABLE appointment (
  AptNum bigint PRIMARY KEY, PatNum bigint, AptStatus tinyint, Pattern varchar(255), Confirmed bigint, IsHygiene tinyint DEFAULT 0,
  ProvNum bigint, ProvHyg bigint DEFAULT 0, AptDateTime datetime, NextAptNum bigint DEFAULT 0, UnschedStatus bigint DEFAULT 0,
  Op bigint, Priority tinyint DEFAULT 0, ClinicNum bigint DEFAULT 0, AppointmentTypeNum bigint DEFAULT 0, IsNewPatient tinyint DEFAULT 0,
  Note text, ProcDescript text, DateTimeArrived datetime, DateTimeSeated datetime, DateTimeDismissed datetime,
  DateTStamp timestamp DEFAULT CURRENT_TIMESTAMP
);
INSERT INTO appointment (AptNum, PatNum, AptStatus, Pattern, Confirmed, IsHygiene, ProvNum, ProvHyg, AptDateTime, Op, Note, ProcDescript) VALUES
  (101, 1, 1, 'XXXXXX', 10, 0, 1, 0, NOW() + INTERVAL 7 DAY, 1, '', 'Crown'),
  (102, 2, 1, 'XXXX', 11, 1, 1, 2, NOW() + INTERVAL 8 DAY, 2, '', 'Prophy'),
  (103, 3, 5, 'XXXX', 10, 0, 1, 0, NOW() - INTERVAL 20 DAY, 1, '', 'Exam');

CREATE TABLE histappointment (HistApptNum bigint PRIMARY KEY, AptNum bigint, PatNum bigint, AptStatus tinyint, AptDateTime datetime, ClinicNum bigint DEFAULT 0);
INSERT INTO histappointment VALUES (1, 103, 3, 5, NOW() - INTERVAL 20 DAY, 0);

CREATE TABLE securitylog (SecurityLogNum bigint PRIMARY KEY, PermType tinyint, PatNum bigint, FKey bigint DEFAULT 0, LogText text, LogDateTime datetime);
INSERT INTO securitylog VALUES (1, 23, 3, 103, 'Appointment broken', NOW() - INTERVAL 20 DAY),
  (2, 25, 1, 101, 'Appointment created', NOW() - INTERVAL 2 DAY), (3, 19, 0, 0, 'SELECT * FROM patient', NOW() - INTERVAL 1 DAY),
  (4, 19, 0, 0, 'SELECT * FROM patient', NOW() - INTERVAL 1 HOUR);

CREATE TABLE procedurecode (CodeNum bigint PRIMARY KEY, ProcCode varchar(15), Descript varchar(255), AbbrDesc varchar(50), IsHygiene tinyint DEFAULT 0);
INSERT INTO procedurecode VALUES (1, 'D2740', 'Crown - porcelain/ceramic', 'PFM', 0), (2, 'D1110', 'Prophylaxis - adult', 'Pro', 1), (3, 'D0150', 'Comprehensive oral evaluation', 'CompEx', 0);

CREATE TABLE fee (FeeNum bigint PRIMARY KEY, Amount double, FeeSched bigint, CodeNum bigint);
INSERT INTO fee VALUES (1, 1200, 1, 1), (2, 95, 1, 2), (3, 80, 1, 3);

CREATE TABLE procedurelog (
  ProcNum bigint PRIMARY KEY, PatNum bigint, AptNum bigint, CodeNum bigint, ProcFee double, ProcDate date, ProcStatus tinyint DEFAULT 1,
  ProvNum bigint DEFAULT 0, ClinicNum bigint DEFAULT 0, ToothNum varchar(10) DEFAULT '', Surf varchar(10) DEFAULT '', DateTP date, DateTStamp timestamp DEFAULT CURRENT_TIMESTAMP
);
INSERT INTO procedurelog (ProcNum, PatNum, AptNum, CodeNum, ProcFee, ProcDate) VALUES
  (1001, 1, 101, 1, 1200, CURDATE() + INTERVAL 7 DAY), (1002, 2, 102, 2, 95, CURDATE() + INTERVAL 8 DAY),
  (1003, 3, 0, 1, 1200, CURDATE() - INTERVAL 20 DAY);
UPDATE procedurelog SET DateTP = CURDATE() - INTERVAL 20 DAY WHERE ProcNum = 1003;

CREATE TABLE recalltype (RecallTypeNum bigint PRIMARY KEY, Description varchar(255));
INSERT INTO recalltype VALUES (1, 'Prophy'), (2, 'Perio');

CREATE TABLE recall (
  RecallNum bigint PRIMARY KEY, PatNum bigint, DateDue date, DatePrevious date, RecallInterval int, RecallStatus bigint,
  RecallTypeNum bigint, IsDisabled tinyint DEFAULT 0, DateScheduled date, Priority tinyint DEFAULT 0,
  DateTStamp timestamp DEFAULT CURRENT_TIMESTAMP
);
INSERT INTO recall (RecallNum, PatNum, DateDue, DatePrevious, RecallInterval, RecallStatus, RecallTypeNum) VALUES
  (1, 1, CURDATE() + INTERVAL 60 DAY, CURDATE() - INTERVAL 120 DAY, 393216, 0, 1),
  (2, 3, CURDATE() + INTERVAL 10 DAY, CURDATE() - INTERVAL 170 DAY, 393216, 0, 1);

CREATE TABLE userod (UserNum bigint PRIMARY KEY, UserName varchar(255), IsHidden tinyint DEFAULT 0);
INSERT INTO userod VALUES (1, 'Admin', 0), (2, 'FrontDesk', 0), (3, 'Former', 1);

CREATE TABLE userquery (QueryNum bigint PRIMARY KEY, Description varchar(255), FileName varchar(255), QueryText text);
INSERT INTO userquery VALUES (1, 'Patients by city', '', 'SELECT City, COUNT(*) FROM patient GROUP BY City');

CREATE TABLE carrier (CarrierNum bigint PRIMARY KEY, CarrierName varchar(255), Address varchar(255), Address2 varchar(255) DEFAULT '', City varchar(255), State varchar(255),
  Zip varchar(255), Phone varchar(255), ElectID varchar(255));
INSERT INTO carrier VALUES (1, 'Delta Dental', '1 Main St', '', 'Springfield', 'IL', '62701', '555-0200', '94276');

CREATE TABLE insplan (PlanNum bigint PRIMARY KEY, GroupName varchar(255), GroupNum varchar(255), MonthRenew tinyint, FeeSched bigint,
  PlanNote text, SecDateEntry date, SecDateTEdit timestamp DEFAULT CURRENT_TIMESTAMP, CarrierNum bigint, PlanType varchar(255));
INSERT INTO insplan (PlanNum, GroupName, GroupNum, MonthRenew, FeeSched, PlanNote, SecDateEntry, CarrierNum, PlanType) VALUES
  (5, 'Acme Corp', 'G-100', 1, 1, '', '2020-01-01', 1, ''), (6, 'Beta LLC', 'G-200', 7, 1, '', '2021-05-01', 1, 'p');

CREATE TABLE covcat (CovCatNum bigint PRIMARY KEY, Description varchar(255), IsHidden tinyint DEFAULT 0);
INSERT INTO covcat VALUES (1, 'Diagnostic', 0), (2, 'Preventive', 0);

CREATE TABLE covspan (CovSpanNum bigint PRIMARY KEY, CovCatNum bigint, FromCode varchar(15), ToCode varchar(15));
INSERT INTO covspan VALUES (1, 1, 'D0100', 'D0999'), (2, 2, 'D1000', 'D1999');

CREATE TABLE benefit (BenefitNum bigint PRIMARY KEY, PlanNum bigint, CovCatNum bigint, BenefitType tinyint, Percent tinyint,
  MonetaryAmt double, TimePeriod tinyint, QuantityQualifier tinyint, Quantity tinyint, CodeNum bigint DEFAULT 0, CoverageLevel int);
INSERT INTO benefit VALUES (1, 5, 1, 1, 100, -1, 1, 0, 0, 0, 0), (2, 5, 2, 1, 80, -1, 1, 0, 0, 0, 2), (3, 6, 0, 2, -1, 1500, 1, 0, 0, 0, 1);

CREATE TABLE inssub (InsSubNum bigint PRIMARY KEY, PlanNum bigint, Subscriber bigint, SubscriberID varchar(255), DateEffective date, DateTerm date);
INSERT INTO inssub VALUES (1, 5, 1, 'S-1', '2020-01-01', '0001-01-01'), (2, 6, 3, 'S-3', '2021-05-01', '0001-01-01');

CREATE TABLE patplan (PatPlanNum bigint PRIMARY KEY, PatNum bigint, Ordinal tinyint, Relationship tinyint, InsSubNum bigint);
INSERT INTO patplan VALUES (1, 1, 1, 0, 1), (2, 2, 1, 2, 1), (3, 3, 1, 0, 2);

CREATE TABLE claim (ClaimNum bigint PRIMARY KEY, PatNum bigint, PlanNum bigint, PlanNum2 bigint DEFAULT 0, InsSubNum bigint, DateService date,
  ClaimStatus char(1), ClaimType varchar(255) DEFAULT 'P', InsPayAmt double, InsPayEst double DEFAULT 0, WriteOff double DEFAULT 0, ClaimFee double,
  DedApplied double DEFAULT 0, DateTStamp timestamp DEFAULT CURRENT_TIMESTAMP);
INSERT INTO claim (ClaimNum, PatNum, PlanNum, InsSubNum, DateService, ClaimStatus, InsPayAmt, InsPayEst, ClaimFee) VALUES
  (1, 1, 5, 1, CURDATE() - INTERVAL 30 DAY, 'R', 80, 80, 100), (2, 3, 6, 2, CURDATE() - INTERVAL 400 DAY, 'R', 50, 50, 75);
