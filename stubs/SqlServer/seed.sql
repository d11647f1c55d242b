-- Seed of the SQL Server stand-in's sample server (SampleServer.cs): SQLite SQL. "-- @catalog" runs in every
-- database file first, then each "-- @database <name>" section makes <name>.sqlite (master first).
-- @catalog
CREATE TABLE "sys.schemas" (schema_id INTEGER PRIMARY KEY, name TEXT COLLATE NOCASE NOT NULL);
INSERT INTO "sys.schemas" VALUES (1, 'dbo'), (2, 'guest'), (3, 'INFORMATION_SCHEMA'), (4, 'sys');
CREATE TABLE "sys.objects" (object_id INTEGER PRIMARY KEY, name TEXT COLLATE NOCASE NOT NULL, schema_id INT NOT NULL DEFAULT 1,
  type TEXT NOT NULL, is_ms_shipped INT NOT NULL DEFAULT 0);
CREATE VIEW "sys.procedures" AS SELECT * FROM "sys.objects" WHERE type IN ('P', 'PC');
CREATE VIEW "sys.views" AS SELECT * FROM "sys.objects" WHERE type = 'V';
CREATE TABLE "sys.sql_modules" (object_id INTEGER PRIMARY KEY, definition TEXT);
CREATE VIEW "sys.syscomments" AS SELECT object_id AS id, 1 AS colid, definition AS text FROM "sys.sql_modules";
CREATE TABLE "sys.triggers" (object_id INTEGER PRIMARY KEY, name TEXT COLLATE NOCASE NOT NULL, parent_class INT NOT NULL DEFAULT 0,
  is_ms_shipped INT NOT NULL DEFAULT 0, is_disabled INT NOT NULL DEFAULT 0);
CREATE TABLE "sys.types" (user_type_id INTEGER PRIMARY KEY, system_type_id INT NOT NULL, name TEXT COLLATE NOCASE NOT NULL,
  schema_id INT NOT NULL DEFAULT 4, max_length INT NOT NULL, precision INT NOT NULL DEFAULT 0, scale INT NOT NULL DEFAULT 0,
  is_nullable INT NOT NULL DEFAULT 1, is_user_defined INT NOT NULL DEFAULT 0, is_table_type INT NOT NULL DEFAULT 0);
INSERT INTO "sys.types" (user_type_id, system_type_id, name, max_length, precision, scale) VALUES
  (36, 36, 'uniqueidentifier', 16, 0, 0), (40, 40, 'date', 3, 10, 0), (41, 41, 'time', 5, 16, 7), (42, 42, 'datetime2', 8, 27, 7),
  (43, 43, 'datetimeoffset', 10, 34, 7), (48, 48, 'tinyint', 1, 3, 0), (52, 52, 'smallint', 2, 5, 0), (56, 56, 'int', 4, 10, 0),
  (59, 59, 'real', 4, 24, 0), (60, 60, 'money', 8, 19, 4), (61, 61, 'datetime', 8, 23, 3), (62, 62, 'float', 8, 53, 0),
  (104, 104, 'bit', 1, 1, 0), (106, 106, 'decimal', 17, 38, 38), (108, 108, 'numeric', 17, 38, 38), (127, 127, 'bigint', 8, 19, 0),
  (165, 165, 'varbinary', 8000, 0, 0), (167, 167, 'varchar', 8000, 0, 0), (173, 173, 'binary', 8000, 0, 0),
  (175, 175, 'char', 8000, 0, 0), (231, 231, 'nvarchar', 8000, 0, 0), (239, 239, 'nchar', 8000, 0, 0),
  (241, 241, 'xml', -1, 0, 0), (256, 231, 'sysname', 256, 0, 0);
CREATE TABLE "sys.table_types" (user_type_id INTEGER PRIMARY KEY, type_table_object_id INT NOT NULL);
CREATE TABLE "sys.columns" (object_id INT NOT NULL, column_id INT NOT NULL, name TEXT COLLATE NOCASE NOT NULL, user_type_id INT NOT NULL,
  max_length INT NOT NULL, precision INT NOT NULL DEFAULT 0, scale INT NOT NULL DEFAULT 0, is_nullable INT NOT NULL DEFAULT 1,
  PRIMARY KEY (object_id, column_id));
CREATE TABLE "sys.identity_columns" (object_id INT NOT NULL, column_id INT NOT NULL, seed_value INT NOT NULL DEFAULT 1,
  increment_value INT NOT NULL DEFAULT 1);
CREATE TABLE "sys.indexes" (object_id INT NOT NULL, index_id INT NOT NULL, name TEXT COLLATE NOCASE, type INT NOT NULL,
  is_primary_key INT NOT NULL DEFAULT 0, is_unique INT NOT NULL DEFAULT 0, is_unique_constraint INT NOT NULL DEFAULT 0);
CREATE TABLE "sys.index_columns" (object_id INT NOT NULL, index_id INT NOT NULL, column_id INT NOT NULL, key_ordinal INT NOT NULL,
  is_descending_key INT NOT NULL DEFAULT 0);
CREATE TABLE "sys.default_constraints" (object_id INTEGER PRIMARY KEY, name TEXT COLLATE NOCASE NOT NULL, parent_object_id INT NOT NULL,
  parent_column_id INT NOT NULL, definition TEXT NOT NULL);
CREATE TABLE "sys.sequences" (object_id INTEGER PRIMARY KEY, user_type_id INT NOT NULL, precision INT NOT NULL, scale INT NOT NULL DEFAULT 0,
  start_value BIGINT NOT NULL, increment BIGINT NOT NULL, minimum_value BIGINT NOT NULL, maximum_value BIGINT NOT NULL,
  is_cycling INT NOT NULL DEFAULT 0, is_cached INT NOT NULL DEFAULT 1, cache_size INT);
CREATE TABLE "sys.synonyms" (object_id INTEGER PRIMARY KEY, base_object_name TEXT NOT NULL);
CREATE TABLE "sys.assemblies" (assembly_id INTEGER PRIMARY KEY, name TEXT COLLATE NOCASE NOT NULL, permission_set_desc TEXT NOT NULL,
  is_user_defined INT NOT NULL DEFAULT 1);
INSERT INTO "sys.assemblies" VALUES (1, 'Microsoft.SqlServer.Types', 'UNSAFE_ACCESS', 0);
CREATE TABLE "sys.assembly_files" (assembly_id INT NOT NULL, file_id INT NOT NULL, name TEXT NOT NULL, content BLOB);
CREATE TABLE "sys.parameters" (object_id INT NOT NULL, parameter_id INT NOT NULL, name TEXT COLLATE NOCASE NOT NULL,
  user_type_id INT NOT NULL, max_length INT NOT NULL, is_output INT NOT NULL DEFAULT 0);
CREATE TABLE "sys.extended_properties" (class INT NOT NULL, major_id INT NOT NULL, minor_id INT NOT NULL DEFAULT 0,
  name TEXT COLLATE NOCASE NOT NULL, value TEXT);

-- @database master
CREATE TABLE "sys.databases" (database_id INTEGER PRIMARY KEY, name TEXT COLLATE NOCASE NOT NULL UNIQUE,
  collation_name TEXT DEFAULT 'SQL_Latin1_General_CP1_CI_AS', state INT NOT NULL DEFAULT 0, group_database_id TEXT);
CREATE TABLE "sys.availability_groups_cluster" (group_id TEXT PRIMARY KEY, name TEXT COLLATE NOCASE NOT NULL);
CREATE TABLE "sys.availability_databases_cluster" (group_id TEXT NOT NULL, group_database_id TEXT NOT NULL,
  database_name TEXT COLLATE NOCASE NOT NULL);
-- What SERVERPROPERTY(name) answers; SampleServer.Create sets Edition.
CREATE TABLE "standin.server_properties" (name TEXT COLLATE NOCASE PRIMARY KEY, value);
INSERT INTO "standin.server_properties" VALUES ('ProductVersion', '16.0.1000.6'), ('ProductLevel', 'RTM'),
  ('Collation', 'SQL_Latin1_General_CP1_CI_AS'), ('IsHadrEnabled', 0), ('IsLocalDB', 0), ('EngineEdition', 3);

-- @database msdb
CREATE TABLE "dbo.sysjobs" (job_id TEXT PRIMARY KEY, name TEXT COLLATE NOCASE NOT NULL UNIQUE, enabled INT NOT NULL DEFAULT 1,
  description TEXT, category_name TEXT NOT NULL DEFAULT '[Uncategorized (Local)]', owner_login_name TEXT NOT NULL DEFAULT 'sa',
  start_step_id INT NOT NULL DEFAULT 1);
CREATE TABLE "dbo.sysjobsteps" (job_id TEXT NOT NULL, step_id INT NOT NULL, step_name TEXT NOT NULL, subsystem TEXT NOT NULL DEFAULT 'TSQL',
  command TEXT, database_name TEXT NOT NULL DEFAULT 'master', on_success_action INT NOT NULL DEFAULT 1,
  on_fail_action INT NOT NULL DEFAULT 2, PRIMARY KEY (job_id, step_id));
INSERT INTO "dbo.sysjobs" (job_id, name, description) VALUES
  ('5d3a1c2e-8f4b-4e6a-9b1d-0c7e2f9a4b61', 'Nightly order cleanup', 'Removes abandoned orders and rebuilds the order index.');
INSERT INTO "dbo.sysjobsteps" (job_id, step_id, step_name, command, database_name, on_success_action) VALUES
  ('5d3a1c2e-8f4b-4e6a-9b1d-0c7e2f9a4b61', 1, 'Delete abandoned orders',
   'DELETE FROM Sales.Orders WHERE Total = 0 AND OrderedAt < DATEADD(day, -30, GETUTCDATE());', 'SalesDb', 3),
  ('5d3a1c2e-8f4b-4e6a-9b1d-0c7e2f9a4b61', 2, 'Rebuild index',
   'ALTER INDEX ALL ON Sales.Orders REBUILD;', 'SalesDb', 1);

-- @database SalesDb
INSERT INTO "sys.schemas" VALUES (5, 'Sales');
INSERT INTO "sys.types" VALUES (257, 167, 'Phone', 1, 20, 0, 0, 1, 1, 0), (258, 243, 'OrderLineList', 1, -1, 0, 0, 0, 1, 1);
INSERT INTO "sys.table_types" VALUES (258, 1011);
INSERT INTO "sys.objects" (object_id, name, schema_id, type) VALUES
  (1001, 'Customers', 1, 'U'), (1002, 'Orders', 5, 'U'), (1003, 'vCustomerOrders', 1, 'V'), (1004, 'GetCustomer', 1, 'P'),
  (1005, 'AddOrder', 5, 'P'), (1006, 'OrderTotal', 1, 'FN'), (1007, 'CustomerOrders', 1, 'IF'), (1008, 'OrderNumbers', 5, 'SO'),
  (1009, 'Clients', 1, 'SN'), (1011, 'TT_OrderLineList_3C69FB99', 1, 'TT');
INSERT INTO "sys.columns" VALUES
  (1001, 1, 'CustomerId', 56, 4, 10, 0, 0), (1001, 2, 'Name', 231, 200, 0, 0, 0), (1001, 3, 'Email', 167, 200, 0, 0, 1),
  (1001, 4, 'Phone', 257, 20, 0, 0, 1), (1001, 5, 'CreatedAt', 42, 8, 27, 7, 0),
  (1002, 1, 'OrderId', 56, 4, 10, 0, 0), (1002, 2, 'CustomerId', 56, 4, 10, 0, 0), (1002, 3, 'OrderNumber', 127, 8, 19, 0, 0),
  (1002, 4, 'Total', 106, 9, 18, 2, 0), (1002, 5, 'OrderedAt', 61, 8, 23, 3, 0),
  (1011, 1, 'ProductId', 56, 4, 10, 0, 0), (1011, 2, 'Quantity', 56, 4, 10, 0, 0);
INSERT INTO "sys.identity_columns" VALUES (1001, 1, 1, 1), (1002, 1, 1, 1);
INSERT INTO "sys.indexes" VALUES (1001, 1, 'PK_Customers', 1, 1, 1, 0), (1001, 2, 'IX_Customers_Email', 2, 0, 0, 0),
  (1002, 1, 'PK_Orders', 1, 1, 1, 0), (1002, 2, 'UQ_Orders_OrderNumber', 2, 0, 1, 1), (1011, 1, 'PK__TT_Order__B40CC6CD', 1, 1, 1, 0);
INSERT INTO "sys.index_columns" VALUES (1001, 1, 1, 1, 0), (1001, 2, 3, 1, 0), (1002, 1, 1, 1, 0), (1002, 2, 3, 1, 0), (1011, 1, 1, 1, 0);
INSERT INTO "sys.default_constraints" VALUES (1012, 'DF_Customers_CreatedAt', 1001, 5, '(sysutcdatetime())');
INSERT INTO "sys.sequences" VALUES (1008, 127, 19, 0, 1000, 1, -9223372036854775808, 9223372036854775807, 0, 1, NULL);
INSERT INTO "sys.synonyms" VALUES (1009, '[dbo].[Customers]');
INSERT INTO "sys.triggers" (object_id, name) VALUES (1010, 'trgAuditDdl');
INSERT INTO "sys.sql_modules" VALUES
  (1003, 'CREATE VIEW dbo.vCustomerOrders
AS
SELECT c.CustomerId, c.Name, o.OrderId, o.OrderNumber, o.Total
FROM dbo.Customers c
JOIN Sales.Orders o ON o.CustomerId = c.CustomerId
'),
  (1004, 'CREATE PROCEDURE dbo.GetCustomer
	@CustomerId int
AS
BEGIN
	SET NOCOUNT ON;
	SELECT CustomerId, Name, Email, Phone FROM dbo.Customers WHERE CustomerId = @CustomerId;
END
'),
  (1005, 'CREATE PROCEDURE Sales.AddOrder
	@CustomerId int,
	@Lines dbo.OrderLineList READONLY
AS
BEGIN
	SET NOCOUNT ON;
	INSERT INTO Sales.Orders (CustomerId, OrderNumber, Total, OrderedAt)
	SELECT @CustomerId, NEXT VALUE FOR Sales.OrderNumbers, SUM(Quantity), GETUTCDATE() FROM @Lines;
END
'),
  (1006, 'CREATE FUNCTION dbo.OrderTotal (@OrderId int)
RETURNS decimal(18, 2)
AS
BEGIN
	RETURN (SELECT Total FROM Sales.Orders WHERE OrderId = @OrderId);
END
'),
  (1007, 'CREATE FUNCTION dbo.CustomerOrders (@CustomerId int)
RETURNS TABLE
AS
RETURN SELECT OrderId, OrderNumber, Total FROM Sales.Orders WHERE CustomerId = @CustomerId
'),
  (1010, 'CREATE TRIGGER trgAuditDdl ON DATABASE
FOR CREATE_TABLE, ALTER_TABLE, DROP_TABLE
AS
BEGIN
	SET NOCOUNT ON;
	PRINT ''Table change: '' + EVENTDATA().value(''(/EVENT_INSTANCE/ObjectName)[1]'', ''nvarchar(128)'');
END
');
INSERT INTO "sys.parameters" VALUES (1004, 1, '@CustomerId', 56, 4, 0), (1005, 1, '@CustomerId', 56, 4, 0),
  (1005, 2, '@Lines', 258, -1, 0), (1006, 1, '@OrderId', 56, 4, 0), (1007, 1, '@CustomerId', 56, 4, 0);
INSERT INTO "sys.extended_properties" VALUES (1, 1004, 0, 'MS_Description', 'Reads one customer.'),
  (2, 1004, 1, 'MS_Description', 'Id of the customer.'), (1, 1003, 0, 'MS_Description', 'Customers with their orders.'),
  (1, 1006, 0, 'MS_Description', 'Total of one order.');
INSERT INTO "sys.assemblies" VALUES (65536, 'SalesHelpers', 'SAFE_ACCESS', 1);
INSERT INTO "sys.assembly_files" VALUES (65536, 1, 'SalesHelpers', X'4D5A90000300000004000000FFFF0000');

-- @database InventoryDb
INSERT INTO "sys.objects" (object_id, name, schema_id, type) VALUES
  (2001, 'Products', 1, 'U'), (2002, 'ListProducts', 1, 'P'), (2003, 'StockValue', 1, 'FN'), (2004, 'PriceList', 1, 'V'),
  (2005, 'SecretPricing', 1, 'P');
INSERT INTO "sys.columns" VALUES (2001, 1, 'ProductId', 56, 4, 10, 0, 0), (2001, 2, 'Name', 231, 100, 0, 0, 0),
  (2001, 3, 'Price', 60, 8, 19, 4, 0), (2001, 4, 'InStock', 52, 2, 5, 0, 0);
INSERT INTO "sys.indexes" VALUES (2001, 1, 'PK_Products', 1, 1, 1, 0);
INSERT INTO "sys.index_columns" VALUES (2001, 1, 1, 1, 0);
INSERT INTO "sys.default_constraints" VALUES (2006, 'DF_Products_InStock', 2001, 4, '((0))');
-- SecretPricing is encrypted: it has a module row without text.
INSERT INTO "sys.sql_modules" VALUES
  (2002, 'CREATE PROCEDURE dbo.ListProducts
AS
SELECT ProductId, Name, Price, InStock FROM dbo.Products ORDER BY Name
'),
  (2003, 'CREATE FUNCTION dbo.StockValue ()
RETURNS money
AS
BEGIN
	RETURN (SELECT SUM(Price * InStock) FROM dbo.Products);
END
'),
  (2004, 'CREATE VIEW dbo.PriceList
AS
SELECT Name, Price FROM dbo.Products WHERE InStock > 0
'),
  (2005, NULL);
