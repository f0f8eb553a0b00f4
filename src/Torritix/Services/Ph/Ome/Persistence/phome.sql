-- The phome.db schema, applied each time the database is opened.
CREATE TABLE IF NOT EXISTS AssetOverview (Id INTEGER PRIMARY KEY, IPAddress TEXT, ServiceTag TEXT UNIQUE, WarrantyStatus TEXT, CaseStatus TEXT, DeviceType TEXT, Model TEXT, EventSource TEXT, DiagnosticStatus TEXT, LastDiagnosticRunTime DATETIME, CaseId TEXT, CaseTitle TEXT, CaseCreationDate DATETIME, CaseOverviewCaseStatus TEXT, LastTimeCaseOverviewUpdated DATETIME, DeviceTypeDescription TEXT, DiagsToolType TEXT);
CREATE TABLE IF NOT EXISTS ContactInformation (Id INTEGER PRIMARY KEY, FirstName TEXT, LastName TEXT, EmailAddress TEXT, PhoneNumber TEXT, AlternatePhoneNumber TEXT, IsAlias BOOLEAN);
CREATE TABLE IF NOT EXISTS ContactGroup (Id INTEGER PRIMARY KEY, Name TEXT, IsDefault BOOLEAN);
CREATE TABLE IF NOT EXISTS GroupContactMapper (Id INTEGER PRIMARY KEY, GroupId INTEGER REFERENCES ContactGroup (Id), UserType INTEGER, ContactInformationId INTEGER REFERENCES ContactInformation (Id), ShippingAddress TEXT);
CREATE TABLE IF NOT EXISTS SchedulePolicy (Id INTEGER PRIMARY KEY, CronString TEXT);
-- Name/value pairs of the application settings; a value keeps the type it was saved with.
CREATE TABLE IF NOT EXISTS ApplicationSettings (Name TEXT PRIMARY KEY, Value);
INSERT OR IGNORE INTO ContactGroup (Id, Name, IsDefault) VALUES (1, 'Default', 1);
