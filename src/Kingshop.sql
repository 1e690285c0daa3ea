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

CREATE TABLE Goods (Goods_No VARCHAR(50), SizeGroup VARCHAR(50))
CREATE TABLE SizeGroupDetail (SizeGroup VARCHAR(50), SizeNo INT, Size VARCHAR(20))
-- Stock of a place: a warehouse number or a shop's Customer_ID; quantities per size in S1..Sn
CREATE TABLE Stock (StockID VARCHAR(50), Goods_No VARCHAR(50), ColorID VARCHAR(20), Long VARCHAR(20),
    S1 INT, S2 INT, S3 INT, S4 INT, S5 INT, S6 INT)
-- Size quantities per box; its S1..Sn columns are the sizes there are (Tool.GetSizeCount)
CREATE TABLE BoxDetail (BoxNo VARCHAR(50), Goods_No VARCHAR(50),
    S1 INT, S2 INT, S3 INT, S4 INT, S5 INT, S6 INT)
CREATE TABLE KS2_RetailOrderGoods (RetailOrderID VARCHAR(50), Goods_No VARCHAR(50), ColorID VARCHAR(20), Size VARCHAR(20),
    Long VARCHAR(20), Quantity INT, RefundStatus VARCHAR(50))
GO

-- A warehouse's stock of one goods, one row per colour and long, into the table named by @DataTable
CREATE PROCEDURE p_GetUsableStock
    @Warehouse_No VARCHAR(50),
    @Goods_No VARCHAR(50),
    @DataTable VARCHAR(100),
    @SpID INT
AS
BEGIN
    SELECT * INTO #UsableStock FROM Stock WHERE StockID=@Warehouse_No AND Goods_No=@Goods_No
    EXEC('SELECT * INTO [' + @DataTable + '] FROM #UsableStock')
    DROP TABLE #UsableStock
END
GO
