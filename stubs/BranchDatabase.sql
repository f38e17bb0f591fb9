-- Stand-in for a branch's own ERP database: only the tables that the licence queries count.
CREATE TABLE [dbo].[SecurityUser] (
    [SecurityUserCode] int IDENTITY(1,1) PRIMARY KEY,
    [SecurityGroupCode] int,
    [UserName] nvarchar(100) NOT NULL,
    [IsActive] bit NOT NULL
)
GO
CREATE SCHEMA [INV]
GO
CREATE TABLE [INV].[Store] ([StoreCode] int NOT NULL PRIMARY KEY, [ParentId] int NOT NULL)
