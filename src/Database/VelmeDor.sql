-- The licence administration database: the tables and columns the repositories use. No seed rows.
-- Batches are separated by GO lines, as sqlcmd reads them.
CREATE TABLE [dbo].[Clients] (
    [ClientCode] int NOT NULL PRIMARY KEY,
    [ClientName] nvarchar(200),
    [ClientNameAr] nvarchar(200),
    [EmployeesCountLicense] nvarchar(200),
    [UsersCountLicense] nvarchar(200),
    [ConcurrentUsersCountLicense] nvarchar(200),
    [PermissionUsersCountLicense] nvarchar(200),
    [InventoryBranchCountLicense] nvarchar(200),
    [InventoryBranchAboveCount] nvarchar(200),
    [LicenseLastCheckDate] datetime,
    [SessionExpireNotificationMinutes] int,
    [ExceededLoginErrorTryAfterMinutes] int,
    [LicenseByClient] bit,
    [HasWhatsAppService] nvarchar(200)
);
CREATE TABLE [dbo].[Branches] (
    [BranchId] int IDENTITY(1,1) PRIMARY KEY,
    [ClientCode] int NOT NULL,
    [BranchCode] int,
    [Name] nvarchar(200),
    [NameAr] nvarchar(200),
    [ConnectionProvider] nvarchar(200),
    [ServerName] nvarchar(200),
    [DatabaseName] nvarchar(200),
    [LogDatabaseName] nvarchar(200),
    [PayrollServerName] nvarchar(200),
    [PayrollDataBaseName] nvarchar(200),
    [DCenterFolderName] nvarchar(200),
    [BranchColor] nvarchar(50),
    [IsVisible] bit NOT NULL,
    [IsDefault] bit NOT NULL,
    [EmployeesCountLicense] nvarchar(200),
    [UsersCountLicense] nvarchar(200),
    [ConcurrentUsersCountLicense] nvarchar(200),
    [InventoryBranchCountLicense] nvarchar(200),
    [InventoryBranchCountAboveLicense] nvarchar(200)
);
CREATE TABLE [dbo].[AppSettings] ([AppSettingId] int NOT NULL PRIMARY KEY, [KeySetting] nvarchar(200));
CREATE TABLE [dbo].[AppSettingsBranches] (
    [AppSettingBranchId] int IDENTITY(1,1) PRIMARY KEY,
    [AppSettingId] int NOT NULL,
    [BranchId] int NOT NULL,
    [ValueSetting] nvarchar(4000)
);
CREATE TABLE [dbo].[APIs] ([ApiId] int NOT NULL PRIMARY KEY, [ApiName] nvarchar(200));
CREATE TABLE [dbo].[ClientsApis] ([ClientCode] int NOT NULL, [ApiId] int NOT NULL, [ApiUrl] nvarchar(500), PRIMARY KEY ([ClientCode], [ApiId]));
CREATE TABLE [dbo].[ClientSecurityUser] ([ClientUserCode] int NOT NULL PRIMARY KEY, [DefaultBranchId] int);
CREATE TABLE [dbo].[AppModule] ([AppModuleCode] int NOT NULL PRIMARY KEY);
CREATE TABLE [dbo].[AppModuleClient] (
    [AppModuleCode] int NOT NULL,
    [ClientCode] int NOT NULL,
    [IsLicensed] bit NOT NULL,
    [LicenseNumber] nvarchar(200),
    PRIMARY KEY ([AppModuleCode], [ClientCode])
);
CREATE TABLE [dbo].[AppModuleBranch] (
    [AppModuleCode] int NOT NULL,
    [BranchId] int NOT NULL,
    [IsLicensed] bit NOT NULL,
    [LicenseNumber] nvarchar(200),
    PRIMARY KEY ([AppModuleCode], [BranchId])
);
GO
CREATE FUNCTION [dbo].[f_split] (@list nvarchar(max), @separator nvarchar(10))
RETURNS @result TABLE ([val] nvarchar(4000))
AS
BEGIN
    DECLARE @position int = CHARINDEX(@separator, @list)
    WHILE @position > 0
    BEGIN
        INSERT INTO @result VALUES (LEFT(@list, @position - 1))
        SET @list = SUBSTRING(@list, @position + LEN(@separator), LEN(@list))
        SET @position = CHARINDEX(@separator, @list)
    END
    INSERT INTO @result VALUES (@list)
    RETURN
END
