-- Kingshop database: the tables and columns the data layer reads or writes, and its stored procedures.
-- T-SQL for SQL Server; GO between batches.

CREATE TABLE KS2_Area (ID INT PRIMARY KEY, Name NVARCHAR(50), ParentID INT, Type INT)
CREATE TABLE Options (Name VARCHAR(100), Data NVARCHAR(4000))
GO

CREATE TABLE Customer (Customer_ID VARCHAR(50), Customer_Na NVARCHAR(100), Abbrev NVARCHAR(50),
    AccountCustomer_ID VARCHAR(50), AccountCustomerFlag BIT, Mathod NVARCHAR(50), Credit DECIMAL(18,2))
CREATE TABLE RIGHTCUST (USERNO VARCHAR(50), CUSTOMER_ID VARCHAR(50))
CREATE TABLE Warehouse (Warehouse_No VARCHAR(50), Warehouse_Na NVARCHAR(100), AccountCustomer_ID VARCHAR(50))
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

CREATE TABLE Goods (Goods_No VARCHAR(50), SizeGroup VARCHAR(50), UnitPrice DECIMAL(18,2))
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

-- Credit: saved balances, business bills, payments and credit of the customers
CREATE TABLE HReceivable (Customer_ID VARCHAR(50), SaveDate DATETIME, Amount DECIMAL(18,2))
CREATE TABLE Sorting (SortingID VARCHAR(50), Customer_ID VARCHAR(50), Warehouse_No VARCHAR(50), Type NVARCHAR(20),
    Flag INT, Posted BIT, Sorting_Date DATETIME)
CREATE TABLE SortingGoods (SortingID VARCHAR(50), Quantity INT, UnitPrice DECIMAL(18,2))
CREATE TABLE Delivery (DeliveryID VARCHAR(50), SortingID VARCHAR(50), Customer_ID VARCHAR(50), Type INT, mode NVARCHAR(20),
    Posted BIT, JiZhang BIT, Delivery_Date DATETIME)
CREATE TABLE DeliveryGoods (DeliveryID VARCHAR(50), Quantity INT, UnitPrice DECIMAL(18,2))
CREATE TABLE ShopApplyout (ShopApplyoutID VARCHAR(50), ToutShop VARCHAR(50), TInShop VARCHAR(50), Flag INT, Posted BIT,
    Esti_Date DATETIME, LoadInMode NVARCHAR(20))
CREATE TABLE ShopApplyoutGoods (ShopApplyoutID VARCHAR(50), Quantity INT, LoadInPrice DECIMAL(18,2))
CREATE TABLE ShopTOut (ShopTOutID VARCHAR(50), ShopApplyoutID VARCHAR(50), ToutShop VARCHAR(50), TInShop VARCHAR(50),
    Posted BIT, TOut_Date DATETIME)
CREATE TABLE ShopTOutGoods (ShopTOutID VARCHAR(50), Quantity INT, InPrice DECIMAL(18,2))
CREATE TABLE Payment (Customer_ID VARCHAR(50), Amount DECIMAL(18,2), Received_Date DATETIME, Posted BIT)
CREATE TABLE CreditShortExec (Customer_ID VARCHAR(50), Amount DECIMAL(18,2))
CREATE TABLE SubScription (Customer_ID VARCHAR(50), Amount DECIMAL(18,2), Posted BIT, SubScription_Date DATETIME)
CREATE TABLE SubScriptionCf (Customer_ID VARCHAR(50), Amount DECIMAL(18,2), Posted BIT, SubScriptionCf_Date DATETIME)
CREATE TABLE PreReceiveBoxToCust (PreReceiveBoxToCustID VARCHAR(50), Customer_ID VARCHAR(50), OrderID VARCHAR(50))
CREATE TABLE PreReceiveBoxToCustGoods (PreReceiveBoxToCustID VARCHAR(50), BoxNo VARCHAR(50))
CREATE TABLE OrderGoods (OrderID VARCHAR(50), Goods_No VARCHAR(50), UnitPrice DECIMAL(18,2))
CREATE TABLE AgentCheckAcceptBox (AgentCheckAcceptBoxID VARCHAR(50), PreReceiveBoxToCustID VARCHAR(50))
CREATE TABLE AgentCheckAcceptBoxGoods (AgentCheckAcceptBoxGoodsID VARCHAR(50), AgentCheckAcceptBoxID VARCHAR(50))
CREATE TABLE AgentCheckAcceptBoxDetail (AgentCheckAcceptBoxGoodsID VARCHAR(50), Goods_No VARCHAR(50),
    S1 INT, S2 INT, S3 INT, S4 INT, S5 INT, S6 INT)
GO

-- The account's (every customer whose AccountCustomer_ID or Customer_ID is @Customer_Id) posted business dated from
-- @StartDate to @EndDate as (ReceiveType, Amount) rows into @DataTable: deliveries and transfers in with ReceiveType 1;
-- with @HavePayment = 1 also payments with ReceiveType -1
CREATE PROCEDURE pn_GetCustomerHappenAmount
    @Customer_Id VARCHAR(50),
    @StartDate DATETIME,
    @EndDate DATETIME,
    @DataTable VARCHAR(100),
    @HavePayment BIT
AS
BEGIN
    SELECT Customer_ID INTO #Account FROM Customer WHERE AccountCustomer_ID=@Customer_Id OR Customer_ID=@Customer_Id
    SELECT 1 AS ReceiveType, B.Quantity*B.UnitPrice AS Amount INTO #Happen
    FROM Delivery A INNER JOIN DeliveryGoods B ON A.DeliveryID=B.DeliveryID
    WHERE A.Posted=1 AND A.Delivery_Date>=@StartDate AND A.Delivery_Date<=@EndDate
        AND A.Customer_ID IN (SELECT Customer_ID FROM #Account)
    UNION ALL
    SELECT 1, B.Quantity*B.InPrice
    FROM ShopTOut A INNER JOIN ShopTOutGoods B ON A.ShopTOutID=B.ShopTOutID
    WHERE A.Posted=1 AND A.TOut_Date>=@StartDate AND A.TOut_Date<=@EndDate
        AND A.TInShop IN (SELECT Customer_ID FROM #Account)
    UNION ALL
    SELECT -1, Amount FROM Payment
    WHERE @HavePayment=1 AND Posted=1 AND Received_Date>=@StartDate AND Received_Date<=@EndDate
        AND Customer_ID IN (SELECT Customer_ID FROM #Account)
    EXEC('SELECT * INTO [' + @DataTable + '] FROM #Happen')
    DROP TABLE #Happen
    DROP TABLE #Account
END
GO

-- The posted business dated after @BeginDate as signed Amount rows into @DataTable: the account's when
-- @IsTotalAccount = 1, else the customer's alone; with @HavePayment = 1 also payments, negative
CREATE PROCEDURE p_GetCustomerHappenAmount
    @Customer_ID VARCHAR(50),
    @BeginDate DATETIME,
    @HavePayment BIT,
    @DataTable VARCHAR(100),
    @IsTotalAccount BIT
AS
BEGIN
    SELECT Customer_ID INTO #Account FROM Customer WHERE Customer_ID=@Customer_ID OR (@IsTotalAccount=1 AND AccountCustomer_ID=@Customer_ID)
    SELECT B.Quantity*B.UnitPrice AS Amount INTO #Happen
    FROM Delivery A INNER JOIN DeliveryGoods B ON A.DeliveryID=B.DeliveryID
    WHERE A.Posted=1 AND A.Delivery_Date>@BeginDate AND A.Customer_ID IN (SELECT Customer_ID FROM #Account)
    UNION ALL
    SELECT B.Quantity*B.InPrice
    FROM ShopTOut A INNER JOIN ShopTOutGoods B ON A.ShopTOutID=B.ShopTOutID
    WHERE A.Posted=1 AND A.TOut_Date>@BeginDate AND A.TInShop IN (SELECT Customer_ID FROM #Account)
    UNION ALL
    SELECT -Amount FROM Payment
    WHERE @HavePayment=1 AND Posted=1 AND Received_Date>@BeginDate AND Customer_ID IN (SELECT Customer_ID FROM #Account)
    EXEC('SELECT * INTO [' + @DataTable + '] FROM #Happen')
    DROP TABLE #Happen
    DROP TABLE #Account
END
GO

-- Credit of the customer's account customer (its AccountCustomer_ID where that customer exists, else itself):
-- its Credit plus its CreditShortExec amounts
CREATE PROCEDURE p_GetCreditAudit
    @Customer_ID VARCHAR(50)
AS
BEGIN
    DECLARE @Account VARCHAR(50)
    SET @Account = @Customer_ID
    SELECT @Account = B.Customer_ID FROM Customer A INNER JOIN Customer B ON A.AccountCustomer_ID=B.Customer_ID WHERE A.Customer_ID=@Customer_ID
    SELECT ISNULL(Credit,0) + ISNULL((SELECT SUM(Amount) FROM CreditShortExec WHERE Customer_ID=@Account),0) AS CreditTotal
    FROM Customer WHERE Customer_ID=@Account
END
GO

-- The account's posted subscriptions up to @Date less its posted subscription write-offs up to @Date
CREATE PROCEDURE p_GetSubscriptionBalance
    @Customer_ID VARCHAR(50),
    @Company_ID VARCHAR(50),
    @Date DATETIME,
    @IsJoinCustomerFilterCompany BIT,
    @SubscriptionBalance DECIMAL(18,2) OUTPUT
AS
BEGIN
    SET @SubscriptionBalance = ISNULL((SELECT SUM(Amount) FROM SubScription WHERE Posted=1 AND SubScription_Date<=@Date
            AND Customer_ID IN (SELECT Customer_ID FROM Customer WHERE AccountCustomer_ID=@Customer_ID OR Customer_ID=@Customer_ID)),0)
        - ISNULL((SELECT SUM(Amount) FROM SubScriptionCf WHERE Posted=1 AND SubScriptionCf_Date<=@Date
            AND Customer_ID IN (SELECT Customer_ID FROM Customer WHERE AccountCustomer_ID=@Customer_ID OR Customer_ID=@Customer_ID)),0)
END
GO
