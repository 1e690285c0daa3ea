-- Kingshop database: the tables and columns the data layer reads or writes, and its stored procedures.
-- T-SQL for SQL Server; GO between batches.

CREATE TABLE KS2_Area (ID INT, Name NVARCHAR(50), ParentID INT, Type INT)
CREATE TABLE Options (Name VARCHAR(100), Data NVARCHAR(4000))
GO

CREATE TABLE Customer (Customer_ID VARCHAR(50), Customer_Na NVARCHAR(100), Abbrev NVARCHAR(50))
CREATE TABLE RIGHTCUST (USERNO VARCHAR(50), CUSTOMER_ID VARCHAR(50))
CREATE TABLE Warehouse (Warehouse_No VARCHAR(50), Warehouse_Na NVARCHAR(100))
CREATE TABLE RightWare (USERNO VARCHAR(50), Warehouse_No VARCHAR(50))
CREATE TABLE RightWareEdit (USERNO VARCHAR(50), Warehouse_No VARCHAR(50))
GO

CREATE TABLE KS2_OrderGoodsRefundStatus (MappingID VARCHAR(50))
CREATE TABLE KS2_OrderGoodsRefundStatusAdd (StatusID VARCHAR(50), PlatformID INT, MappingID VARCHAR(50))
CREATE TABLE KS2_KeywordChange (KeyID INT, SystemKeyID INT, KeyType VARCHAR(50), PlatformID INT, KeyValue NVARCHAR(200))
CREATE TABLE KS2_Options (KSCustomer_ID VARCHAR(50), [Key] VARCHAR(100), Data NVARCHAR(4000))
CREATE TABLE KS2_RetailOrder (RetailOrderID VARCHAR(50), KSCustomer_ID VARCHAR(50), PlatformID INT)
CREATE TABLE ChannelOptions (ChannelID VARCHAR(50), OptionType VARCHAR(20), Name VARCHAR(100), Data NVARCHAR(4000))
GO
