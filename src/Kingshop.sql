-- Kingshop database: the tables and columns the data layer reads or writes, and its stored procedures.
-- T-SQL for SQL Server; GO between batches.

CREATE TABLE KS2_Area (ID INT, Name NVARCHAR(50), ParentID INT, Type INT)
CREATE TABLE Options (Name VARCHAR(100), Data NVARCHAR(4000))
GO
