CREATE DATABASE [GalmeLin]
GO
USE [GalmeLin]
GO
-- sqlcmd starts with QUOTED_IDENTIFIER OFF; filtered indexes (and the DML on their tables) need it ON.
SET QUOTED_IDENTIFIER ON
GO

-- GalmeLin: the main database. ASP.NET Core Identity tables as EF Core 10 maps
-- IdentityDbContext<MainAuthIdentityCustom> (MainDbContext), without the foreign keys, plus the
-- columns and tables that only the hand-written SQL and the procedures use.

-------------------------------------------------------------------------------------------------
-- Identity
-------------------------------------------------------------------------------------------------

CREATE TABLE [AspNetRoles] (
    [Id] nvarchar(450) NOT NULL,
    [Name] nvarchar(256) NULL,
    [NormalizedName] nvarchar(256) NULL,
    [ConcurrencyStamp] nvarchar(max) NULL,
    -- Not mapped by EF: the role hierarchy (1 SUPER ADMIN ... 8 USER); a lower number is more senior.
    [RoleLevel] int NULL,
    CONSTRAINT [PK_AspNetRoles] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [AspNetUsers] (
    [Id] nvarchar(450) NOT NULL,
    [UserId] bigint IDENTITY(1,1) NOT NULL,
    [FirstName] nvarchar(max) NULL,
    [LastName] nvarchar(max) NULL,
    [Name] nvarchar(max) NULL,
    [ShortUserName] nvarchar(max) NULL,
    [UserType] nvarchar(max) NULL,
    [Type] int NOT NULL DEFAULT 1,
    [PracticeId] bigint NULL,
    [DbDetailId] bigint NULL,
    [DbUsername] nvarchar(max) NULL,
    [DbPassword] nvarchar(max) NULL,
    [IsDbCommon] bit NOT NULL DEFAULT 0,
    [Active] bit NOT NULL DEFAULT 1,
    [IsUserBlock] bit NOT NULL DEFAULT 0,
    [IsUserBlockByAdmin] bit NOT NULL DEFAULT 0,
    [IsUserLogin] bit NOT NULL DEFAULT 0,
    [BlockNote] nvarchar(max) NULL,
    [LogInAttempts] int NOT NULL DEFAULT 0,
    [FirstChangePassStatus] bit NOT NULL DEFAULT 0,
    [LastChangePassDate] datetime2 NOT NULL,
    [CreatedDate] datetime2 NOT NULL,
    [TimeOut] int NOT NULL DEFAULT 30,
    [IsAllowMultiplePractice] bit NOT NULL DEFAULT 0,
    [ERxId] nvarchar(max) NULL,
    [NPI] nvarchar(max) NULL,
    [TaxonomyForNPI1] nvarchar(max) NULL,
    [SecondNPI] nvarchar(max) NULL,
    [TaxonomyForNPI2] nvarchar(max) NULL,
    [TIN] nvarchar(max) NULL,
    [TINType] nvarchar(max) NULL,
    [CLINumber] nvarchar(max) NULL,
    [StateLicense] nvarchar(max) NULL,
    [StateLicenseState] nvarchar(max) NULL,
    [UserName] nvarchar(256) NULL,
    [NormalizedUserName] nvarchar(256) NULL,
    [Email] nvarchar(256) NULL,
    [NormalizedEmail] nvarchar(256) NULL,
    [EmailConfirmed] bit NOT NULL DEFAULT 0,
    [PasswordHash] nvarchar(max) NULL,
    [SecurityStamp] nvarchar(max) NULL,
    [ConcurrencyStamp] nvarchar(max) NULL,
    [PhoneNumber] nvarchar(max) NULL,
    [PhoneNumberConfirmed] bit NOT NULL DEFAULT 0,
    [TwoFactorEnabled] bit NOT NULL DEFAULT 0,
    [LockoutEnd] datetimeoffset NULL,
    [LockoutEnabled] bit NOT NULL DEFAULT 0,
    [AccessFailedCount] int NOT NULL DEFAULT 0,
    -- Not mapped by EF: used by the hand-written SQL and the procedures only.
    [TeamId] bigint NULL,
    [DesignationId] bigint NULL,
    -- The supervisor's Email (the reporting tree matches ReportingTo to Email).
    [ReportingTo] nvarchar(256) NULL,
    [SignatureURL] nvarchar(max) NULL,
    [SignatureText] nvarchar(max) NULL,
    CONSTRAINT [PK_AspNetUsers] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [AspNetRoleClaims] (
    [Id] int IDENTITY(1,1) NOT NULL,
    [RoleId] nvarchar(450) NOT NULL,
    [ClaimType] nvarchar(max) NULL,
    [ClaimValue] nvarchar(max) NULL,
    CONSTRAINT [PK_AspNetRoleClaims] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [AspNetUserClaims] (
    [Id] int IDENTITY(1,1) NOT NULL,
    [UserId] nvarchar(450) NOT NULL,
    [ClaimType] nvarchar(max) NULL,
    [ClaimValue] nvarchar(max) NULL,
    CONSTRAINT [PK_AspNetUserClaims] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [AspNetUserLogins] (
    [LoginProvider] nvarchar(450) NOT NULL,
    [ProviderKey] nvarchar(450) NOT NULL,
    [ProviderDisplayName] nvarchar(max) NULL,
    [UserId] nvarchar(450) NOT NULL,
    CONSTRAINT [PK_AspNetUserLogins] PRIMARY KEY ([LoginProvider], [ProviderKey])
)
GO

CREATE TABLE [AspNetUserRoles] (
    [UserId] nvarchar(450) NOT NULL,
    [RoleId] nvarchar(450) NOT NULL,
    CONSTRAINT [PK_AspNetUserRoles] PRIMARY KEY ([UserId], [RoleId])
)
GO

CREATE TABLE [AspNetUserTokens] (
    [UserId] nvarchar(450) NOT NULL,
    [LoginProvider] nvarchar(450) NOT NULL,
    [Name] nvarchar(450) NOT NULL,
    [Value] nvarchar(max) NULL,
    CONSTRAINT [PK_AspNetUserTokens] PRIMARY KEY ([UserId], [LoginProvider], [Name])
)
GO

CREATE INDEX [IX_AspNetRoleClaims_RoleId] ON [AspNetRoleClaims] ([RoleId])
GO

CREATE UNIQUE INDEX [RoleNameIndex] ON [AspNetRoles] ([NormalizedName]) WHERE [NormalizedName] IS NOT NULL
GO

CREATE INDEX [IX_AspNetUserClaims_UserId] ON [AspNetUserClaims] ([UserId])
GO

CREATE INDEX [IX_AspNetUserLogins_UserId] ON [AspNetUserLogins] ([UserId])
GO

CREATE INDEX [IX_AspNetUserRoles_RoleId] ON [AspNetUserRoles] ([RoleId])
GO

CREATE INDEX [EmailIndex] ON [AspNetUsers] ([NormalizedEmail])
GO

CREATE UNIQUE INDEX [UserNameIndex] ON [AspNetUsers] ([NormalizedUserName]) WHERE [NormalizedUserName] IS NOT NULL
GO

-------------------------------------------------------------------------------------------------
-- Practices, clients and their databases
-------------------------------------------------------------------------------------------------

CREATE TABLE [StateLookup] (
    [Id] int IDENTITY(1,1) NOT NULL,
    [Name] nvarchar(max) NULL,
    CONSTRAINT [PK_StateLookup] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [City] (
    [Id] int IDENTITY(1,1) NOT NULL,
    [Name] nvarchar(max) NULL,
    CONSTRAINT [PK_City] PRIMARY KEY ([Id])
)
GO

-- A client database: ContextName is its database name and Server the server that holds it.
CREATE TABLE [MainDbDetail] (
    [Id] bigint IDENTITY(1,1) NOT NULL,
    [DbName] nvarchar(max) NULL,
    [ContextName] nvarchar(max) NULL,
    [Server] nvarchar(max) NULL,
    [ConnectionString] nvarchar(max) NULL,
    [DbStatus] nvarchar(max) NULL,
    [StateId] int NOT NULL DEFAULT 0,
    [CityId] int NOT NULL DEFAULT 0,
    -- Not mapped by EF.
    [InActive] bit NOT NULL DEFAULT 0,
    CONSTRAINT [PK_MainDbDetail] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [MainClient] (
    [Id] bigint IDENTITY(1,1) NOT NULL,
    [Name] nvarchar(256) NULL,
    [Inactive] bit NOT NULL DEFAULT 0,
    CONSTRAINT [PK_MainClient] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [MainPractice] (
    [Id] int IDENTITY(1,1) NOT NULL,
    [Code] nvarchar(max) NULL,
    [Name] nvarchar(max) NULL,
    [Email] nvarchar(max) NULL,
    [PracticeType] nvarchar(max) NULL,
    [ParentPracticeId] int NULL,
    [Level] int NULL,
    [NPI] nvarchar(max) NULL,
    [Description] nvarchar(max) NULL,
    [DbStatus] nvarchar(max) NULL,
    [DbName] nvarchar(max) NULL,
    [DbServer] nvarchar(max) NULL,
    [DbDetailId] bigint NULL,
    [ImgUrl] nvarchar(max) NULL,
    [Remarks] nvarchar(max) NULL,
    [Address111] nvarchar(max) NULL,
    [City] nvarchar(max) NULL,
    [State] nvarchar(max) NULL,
    [Zip] nvarchar(max) NULL,
    [Country] nvarchar(max) NULL,
    [Phone] nvarchar(max) NULL,
    [Fax] nvarchar(max) NULL,
    [ApplicationVersionNumber] nvarchar(max) NULL,
    [AddedBy] nvarchar(max) NULL,
    [AddedDate] datetime2 NOT NULL,
    [InActive] bit NOT NULL DEFAULT 0,
    -- Not mapped by EF (Save's insert leaves them to their defaults).
    [ClientId] bigint NULL,
    [IsPracticeRights] bit NOT NULL DEFAULT 0,
    CONSTRAINT [PK_MainPractice] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [MainUserPractices] (
    [Id] bigint IDENTITY(1,1) NOT NULL,
    [UserId] nvarchar(max) NULL,
    [PracticeId] bigint NULL,
    [Status] bit NOT NULL DEFAULT 0,
    [AssignedByUserId] nvarchar(max) NULL,
    [AddedBy] nvarchar(max) NULL,
    CONSTRAINT [PK_MainUserPractices] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [PracticeSetting] (
    [Id] bigint IDENTITY(1,1) NOT NULL,
    [ContextId] bigint NOT NULL,
    [AddressLine1] nvarchar(max) NULL,
    [AddressLine2] nvarchar(max) NULL,
    [Zip] nvarchar(max) NULL,
    [Country] nvarchar(max) NULL,
    [PhoneNumber] nvarchar(max) NULL,
    [Fax] nvarchar(max) NULL,
    CONSTRAINT [PK_PracticeSetting] PRIMARY KEY ([Id])
)
GO

-------------------------------------------------------------------------------------------------
-- Teams, designations and module rights (modules live in GalmeLinCommon.dbo.AppModules)
-------------------------------------------------------------------------------------------------

CREATE TABLE [Teams] (
    [Id] bigint IDENTITY(1,1) NOT NULL,
    [Name] nvarchar(200) NULL,
    CONSTRAINT [PK_Teams] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [Designations] (
    [Id] bigint IDENTITY(1,1) NOT NULL,
    [Name] nvarchar(200) NULL,
    CONSTRAINT [PK_Designations] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [AppModulesDefaultRoleRights] (
    [Id] bigint IDENTITY(1,1) NOT NULL,
    [RoleId] nvarchar(450) NOT NULL,
    [AppModuleId] bigint NOT NULL,
    [IsActive] bit NOT NULL DEFAULT 0,
    [AddedBy] nvarchar(256) NULL,
    [AddedDate] datetime2 NULL,
    [InActive] bit NOT NULL DEFAULT 0,
    CONSTRAINT [PK_AppModulesDefaultRoleRights] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [AppModulesPracticeRoleRights] (
    [Id] bigint IDENTITY(1,1) NOT NULL,
    [RoleId] nvarchar(450) NOT NULL,
    [AppModuleId] bigint NOT NULL,
    [PracticeId] bigint NOT NULL,
    [IsActive] bit NOT NULL DEFAULT 0,
    [AddedBy] nvarchar(256) NULL,
    [AddedDate] datetime2 NULL,
    [InActive] bit NOT NULL DEFAULT 0,
    CONSTRAINT [PK_AppModulesPracticeRoleRights] PRIMARY KEY ([Id])
)
GO

-- Per-user overrides; UserId is AspNetUsers.UserId (the bigint), not the GUID Id.
CREATE TABLE [AppUserRights] (
    [Id] bigint IDENTITY(1,1) NOT NULL,
    [UserId] bigint NOT NULL,
    [PracticeId] bigint NOT NULL,
    [AppModuleId] bigint NOT NULL,
    [IsActive] bit NOT NULL DEFAULT 0,
    [AddedBy] nvarchar(256) NULL,
    [AddedDate] datetime2 NULL,
    [InActive] bit NOT NULL DEFAULT 0,
    CONSTRAINT [PK_AppUserRights] PRIMARY KEY ([Id])
)
GO

-------------------------------------------------------------------------------------------------
-- Procedures
-------------------------------------------------------------------------------------------------

-- Active practices whose name starts with @pPracticeName, with their client and database.
CREATE PROCEDURE SP_FindClientPracticeInfo
    @pPracticeName varchar(256) = ''
AS
BEGIN
    SELECT mp.Id AS PracticeId, mp.Name AS PracticeName, mp.Code AS PracticeCode,
           mc.Id AS ClientId, mc.Name AS ClientName,
           mdd.Id AS DbDetailId, mdd.DbName AS DbName
    FROM MainPractice mp
    LEFT JOIN MainClient mc ON mc.Id = mp.ClientId
    LEFT JOIN MainDbDetail mdd ON mdd.Id = mp.DbDetailId
    WHERE mp.InActive = 0 AND mp.Name LIKE ISNULL(@pPracticeName, '') + '%'
    ORDER BY mp.Name
END
GO

-- One row: the user with that email, with role and current practice.
CREATE PROCEDURE SP_FindUserByEmail
    @Email nvarchar(256)
AS
BEGIN
    SELECT TOP 1 u.Id, u.Name, u.FirstName, u.LastName, u.PracticeId, u.DbDetailId, u.Email,
           u.TeamId, u.DesignationId, u.ReportingTo, u.SignatureURL, u.SignatureText, u.UserType,
           u.BlockNote, u.IsUserBlockByAdmin, u.TimeOut,
           r.Name AS RoleName, mp.Name AS PracticeName, r.Id AS RoleId
    FROM AspNetUsers u
    LEFT JOIN AspNetUserRoles ur ON ur.UserId = u.Id
    LEFT JOIN AspNetRoles r ON r.Id = ur.RoleId
    LEFT JOIN MainPractice mp ON mp.Id = u.PracticeId
    WHERE u.Email = @Email
END
GO

-- The practices linked to the user (@pUserId = AspNetUsers.Id) whose name starts with
-- @pPracticeName, with the client database each lives in.
CREATE PROCEDURE SP_FindDbClientPracticeInfo
    @pPracticeName varchar(256) = '',
    @pUserId nvarchar(450)
AS
BEGIN
    SELECT mp.Id AS PracticeId, mp.Name AS PracticeName,
           mdd.Id AS DbDetailId, mdd.DbName AS DbName, mdd.ContextName AS ContextName, mdd.Server AS Server
    FROM MainUserPractices mup
    JOIN MainPractice mp ON mp.Id = mup.PracticeId AND mp.InActive = 0
    JOIN MainDbDetail mdd ON mdd.Id = mp.DbDetailId AND mdd.InActive = 0
    WHERE mup.UserId = @pUserId AND mup.Status = 1
      AND mp.Name LIKE ISNULL(@pPracticeName, '') + '%'
    ORDER BY mp.Name
END
GO

-- Says what is missing from the user's profile (the first that applies).
CREATE PROCEDURE GetIncompleteUser
    @Email nvarchar(256),
    @Message nvarchar(500) OUTPUT
AS
BEGIN
    DECLARE @UserId nvarchar(450)
    SET @UserId = NULL
    SELECT @UserId = Id FROM AspNetUsers WHERE Email = @Email
    IF @UserId IS NULL
    BEGIN
        SET @Message = 'User not found.'
        RETURN
    END
    IF EXISTS (SELECT 1 FROM AspNetUserRoles ur JOIN AspNetRoles r ON r.Id = ur.RoleId WHERE ur.UserId = @UserId)
    BEGIN
        SET @Message = 'User profile is complete.'
    END
    ELSE
    BEGIN
        SET @Message = 'User has no role.'
        RETURN
    END
    IF EXISTS (SELECT 1 FROM MainUserPractices mup JOIN MainPractice mp ON mp.Id = mup.PracticeId AND mp.InActive = 0
               WHERE mup.UserId = @UserId AND mup.Status = 1)
    BEGIN
        SET @Message = 'User profile is complete.'
    END
    ELSE
    BEGIN
        SET @Message = 'User is not assigned to any practice.'
        RETURN
    END
    IF EXISTS (SELECT 1 FROM AspNetUsers WHERE Id = @UserId AND FirstChangePassStatus = 1)
    BEGIN
        SET @Message = 'User profile is complete.'
    END
    ELSE
    BEGIN
        SET @Message = 'Password has not been changed for the first time.'
    END
END
GO

-- Login info of a PMS/Billing user; the client-database settings are not in the main database,
-- so those columns are 0 or NULL here.
CREATE PROCEDURE sp_getLoginUserInfoPMS
    @Email nvarchar(256)
AS
BEGIN
    SELECT TOP 1 CAST(0 AS bit) AS Isprovider, NULL AS LocationId, NULL AS ProviderId,
           u.Email AS userEmail, u.TimeOut AS userTimeOut, u.UserId AS UserId, u.Name AS UserName,
           u.UserType AS UserType, r.Id AS roleId, u.ERxId AS ERxId, NULL AS ERxEmail,
           NULL AS EncounterSettingId, r.Name AS roleName
    FROM AspNetUsers u
    LEFT JOIN AspNetUserRoles ur ON ur.UserId = u.Id
    LEFT JOIN AspNetRoles r ON r.Id = ur.RoleId
    WHERE u.Email = @Email
END
GO

CREATE PROCEDURE SP_FindPracticeDetail
    @practiceId bigint
AS
BEGIN
    SELECT mp.Id AS id, mp.Name AS name, mp.Address111 AS address1, mp.Phone AS officePhoneNum,
           mp.City AS city, mp.State AS state, mp.Zip AS zipCode,
           mp.DbDetailId AS DbDetailId, mp.ClientId AS ClientId, mp.IsPracticeRights AS IsPracticeRights
    FROM MainPractice mp
    WHERE mp.Id = @practiceId
END
GO

-- The users linked (Status 1) to the practice.
CREATE PROCEDURE SP_GetPracticeUsers
    @PracticeId bigint
AS
BEGIN
    SELECT u.Id, u.UserId, u.FirstName, u.LastName, u.Email, u.UserType, r.Name AS RoleName
    FROM AspNetUsers u
    JOIN MainUserPractices mup ON mup.UserId = u.Id AND mup.Status = 1
    LEFT JOIN AspNetUserRoles ur ON ur.UserId = u.Id
    LEFT JOIN AspNetRoles r ON r.Id = ur.RoleId
    WHERE mup.PracticeId = @PracticeId
    ORDER BY u.Email
END
GO

-- Paging procedure (DapperUtility.Paginate): result set 1 = the page, result set 2 = one row
-- TotalRecords. @WhereClause starts with ' Where 1=1 ' and uses the alias u.
CREATE PROCEDURE SP_FindBillingUser
    @WhereClause nvarchar(max) = ' Where 1=1 ',
    @PageNumber int = 1,
    @PageSize int = 10
AS
BEGIN
    DECLARE @Offset int
    SET @Offset = (@PageNumber - 1) * @PageSize
    DECLARE @sql nvarchar(max)
    SET @sql = 'SELECT u.Id, u.UserId, u.FirstName, u.LastName, u.Email, u.UserType, u.IsUserBlock, u.DbDetailId, u.TeamId FROM AspNetUsers u '
        + ISNULL(@WhereClause, '') + ' ORDER BY u.Email OFFSET @Offset ROWS FETCH NEXT @PageSize ROWS ONLY'
    EXEC sp_executesql @sql, N'@Offset int, @PageSize int', @Offset = @Offset, @PageSize = @PageSize
    SET @sql = 'SELECT CAST(COUNT(*) AS bigint) AS TotalRecords FROM AspNetUsers u ' + ISNULL(@WhereClause, '')
    EXEC(@sql)
END
GO

-- Three result sets: the roles the caller may hand out (below its level; all for SUPER ADMIN),
-- the teams and the designations.
CREATE PROCEDURE GetRegisterUserProfile
    @RoleName nvarchar(256)
AS
BEGIN
    DECLARE @Level int
    SET @Level = NULL
    SELECT @Level = RoleLevel FROM AspNetRoles WHERE Name = @RoleName
    IF @RoleName = 'SUPER ADMIN'
    BEGIN
        SELECT Id, Name FROM AspNetRoles ORDER BY RoleLevel
    END
    ELSE
    BEGIN
        SELECT Id, Name FROM AspNetRoles WHERE RoleLevel > @Level ORDER BY RoleLevel
    END
    SELECT Id, Name FROM Teams ORDER BY Id
    SELECT Id, Name FROM Designations ORDER BY Id
END
GO

-- The roles that role may see: all for SUPER ADMIN, else those below it.
CREATE PROCEDURE Sp_GetAllRoles
    @RoleName nvarchar(256)
AS
BEGIN
    DECLARE @Level int
    SET @Level = NULL
    SELECT @Level = RoleLevel FROM AspNetRoles WHERE Name = @RoleName
    IF @RoleName = 'SUPER ADMIN'
    BEGIN
        SELECT Id, Name FROM AspNetRoles ORDER BY RoleLevel
    END
    ELSE
    BEGIN
        SELECT Id, Name FROM AspNetRoles WHERE RoleLevel > @Level ORDER BY RoleLevel
    END
END
GO

-- Users whose role is more senior (lower RoleLevel) than @roleName, narrowed by
-- @whereStatement (' AND u.TeamId = 3 ' and the like).
CREATE PROCEDURE SP_FindRoleTeamSupervisors
    @roleName nvarchar(256),
    @whereStatement nvarchar(max) = ''
AS
BEGIN
    DECLARE @Level int
    SET @Level = NULL
    SELECT @Level = RoleLevel FROM AspNetRoles WHERE Name = @roleName
    DECLARE @sql nvarchar(max)
    SET @sql = 'SELECT u.Id, u.Name, u.Email FROM AspNetUsers u JOIN AspNetUserRoles ur ON ur.UserId = u.Id JOIN AspNetRoles r ON r.Id = ur.RoleId WHERE r.RoleLevel < @Level AND u.Active = 1 '
        + ISNULL(@whereStatement, '') + ' ORDER BY u.Name'
    EXEC sp_executesql @sql, N'@Level int', @Level = @Level
END
GO

-------------------------------------------------------------------------------------------------
-- Seed data
-------------------------------------------------------------------------------------------------

INSERT INTO AspNetRoles ([Id], [Name], [NormalizedName], [ConcurrencyStamp], [RoleLevel])
VALUES
    (N'68ff451e-2ce3-49de-b6eb-156fa4f5bef7', N'SUPER ADMIN', N'SUPER ADMIN', N'cd96a2b8-bc43-4d86-96ad-05e76f392443', 1),
    (N'3d9690e6-af6b-46b8-9e99-87bb0d69356b', N'SUPER USER', N'SUPER USER', N'ba3936ec-d1b4-48c1-b57c-6ac4d8d1dfa0', 2),
    (N'81e0a8fe-ad2e-475f-a661-c7205fa722b4', N'ADMIN', N'ADMIN', N'2b3f5c85-d43d-4bd2-9db4-a9b87ea21b82', 3),
    (N'5f97d0b2-e614-46c7-9b67-6fa8503aa704', N'CLIENT ADMIN', N'CLIENT ADMIN', N'a880ecbf-f441-4f18-afa4-c7e4e02cd3ed', 4),
    (N'cad9e574-bd72-466c-aa98-3a2c7d018bfd', N'SENIOR MANAGER', N'SENIOR MANAGER', N'f7164619-f935-4851-afc8-d8b38fffd38f', 5),
    (N'cde6b542-8292-4eb9-8230-1a7860298742', N'MANAGER', N'MANAGER', N'0f3a042d-1793-4d4a-b94b-d951817558d4', 6),
    (N'dfb363e0-a6a1-4074-8ae8-72a98827ae8c', N'Owner', N'OWNER', N'caf9624a-df8b-45a8-9ad2-effbc88ccdbb', 7),
    (N'62b96c54-79ea-44c9-a9a8-ef4e3fc0b596', N'USER', N'USER', N'b134c214-1e01-4695-8d2e-66aded8ce3f6', 8);
GO

INSERT INTO MainClient ([Name], [Inactive])
VALUES (N'GalmeLin Demo Client', 0);
GO

INSERT INTO StateLookup ([Name])
VALUES (N'Texas');
GO

INSERT INTO City ([Name])
VALUES (N'Austin');
GO

INSERT INTO MainDbDetail ([DbName], [ContextName], [Server], [ConnectionString], [DbStatus], [StateId], [CityId], [InActive])
VALUES (N'GalmeLinClient', N'GalmeLinClient', N'127.0.0.1,14330', N'127.0.0.1,14330', N'Active', 1, 1, 0);
GO

INSERT INTO PracticeSetting ([ContextId], [AddressLine1], [AddressLine2], [Zip], [Country], [PhoneNumber], [Fax])
VALUES (1, N'100 Congress Avenue', N'Suite 200', N'78701', N'USA', N'512-555-0100', N'512-555-0101');
GO

-- 1 Alpha Practice (an account, default role rights), 2 Beta Practice (its child, own role rights).
INSERT INTO MainPractice ([Code], [Name], [Email], [PracticeType], [ParentPracticeId], [Level], [NPI], [Description],
    [DbStatus], [DbName], [DbServer], [DbDetailId], [ImgUrl], [Remarks], [Address111], [City], [State], [Zip],
    [Country], [Phone], [Fax], [ApplicationVersionNumber], [AddedBy], [AddedDate], [InActive], [ClientId], [IsPracticeRights])
VALUES
    (N'VCA', N'Alpha Practice', N'alpha.practice@galmelin.local', N'Account', 0, 1, N'1234567893', N'Seeded account practice',
     N'Active', N'GalmeLinClient', N'127.0.0.1,14330', 1, N'/assets/default/img', N'practice', N'100 Congress Avenue', N'Austin', N'Texas', N'78701',
     N'USA', N'512-555-0100', N'512-555-0101', N'', N'seed', SYSDATETIME(), 0, 1, 0),
    (N'VCP', N'Beta Practice', N'beta.practice@galmelin.local', N'Practice', 1, 2, N'1245319599', N'Seeded child practice',
     N'Active', N'GalmeLinClient', N'127.0.0.1,14330', 1, N'/assets/default/img', N'practice', N'200 Lamar Boulevard', N'Austin', N'Texas', N'78704',
     N'USA', N'512-555-0200', N'512-555-0201', N'', N'seed', SYSDATETIME(), 0, 1, 1);
GO

INSERT INTO Teams ([Name])
VALUES (N'Billing Team A'), (N'Billing Team B');
GO

INSERT INTO Designations ([Name])
VALUES (N'Billing Manager'), (N'Billing Clerk');
GO

-- Users, in this order so that UserId (IDENTITY) is 1..12:
-- 1 admin, 2 biller, 3 clerk, 4 ehr, 5 newuser, 6 blocked, 7 inactive, 8 expired, 9 busy, 10 lockout, 11 resetme, 12 changeme.
-- Every password is Passw0rd! (hashes made by ASP.NET Core Identity's PasswordHasher, format v3).
INSERT INTO AspNetUsers ([Id], [FirstName], [LastName], [Name], [ShortUserName], [UserType], [Type], [PracticeId], [DbDetailId], [IsDbCommon], [Active], [IsUserBlock], [IsUserBlockByAdmin], [IsUserLogin], [BlockNote], [LogInAttempts], [FirstChangePassStatus], [LastChangePassDate], [CreatedDate], [TimeOut], [IsAllowMultiplePractice], [ERxId], [UserName], [NormalizedUserName], [Email], [NormalizedEmail], [EmailConfirmed], [PasswordHash], [SecurityStamp], [ConcurrencyStamp], [PhoneNumber], [PhoneNumberConfirmed], [TwoFactorEnabled], [LockoutEnd], [LockoutEnabled], [AccessFailedCount], [TeamId], [DesignationId], [ReportingTo])
VALUES
    (N'2721a398-c6ff-4ff9-a9b6-cd26edd728c3', N'System', N'Admin', N'System Admin', N'admin', N'PMS', 1, 1, 1, 0, 1, 0, 0, 0, N'', 0, 1, SYSDATETIME(), SYSDATETIME(), 30, 1, NULL, N'admin@galmelin.local', N'ADMIN@GALMELIN.LOCAL', N'admin@galmelin.local', N'ADMIN@GALMELIN.LOCAL', 1, N'AQAAAAIAAYagAAAAEIXsbM8eOBBkgsBzC7VIDS8CPr7UvT+a7q/8L3LpE7SfUQbnbLwzsuzC1UEDWZBhuw==', N'AAA65194-8D4A-451E-AB99-DE86B20DB07D', N'18ee6b7a-a140-40af-89fd-4d6fa005aa47', NULL, 0, 0, NULL, 0, 0, NULL, NULL, NULL),
    (N'55c5316a-befc-4e4c-9be9-2d6e7d864dfe', N'Bill', N'Manager', N'Bill Manager', N'biller', N'Billing', 1, 1, 1, 0, 1, 0, 0, 0, N'', 0, 1, SYSDATETIME(), SYSDATETIME(), 30, 0, NULL, N'biller@galmelin.local', N'BILLER@GALMELIN.LOCAL', N'biller@galmelin.local', N'BILLER@GALMELIN.LOCAL', 1, N'AQAAAAIAAYagAAAAENHW4aK0Wgqu4QmBDjnGibKdL3zf7jDjxzLfRC7n2MOdewSlsS9Q9W/BrIpc6z15pg==', N'4385D60C-ED2D-4FB0-93DB-162B8C20DFE8', N'b7e8e7e6-575d-4108-9924-16a5f4842f08', NULL, 0, 0, NULL, 0, 0, 1, 1, N'admin@galmelin.local'),
    (N'e0fe1163-8c43-4a2f-89e5-b34106dc6635', N'Clara', N'Clerk', N'Clara Clerk', N'clerk', N'PMS', 1, 1, 1, 0, 1, 0, 0, 0, N'', 0, 1, SYSDATETIME(), SYSDATETIME(), 30, 0, NULL, N'clerk@galmelin.local', N'CLERK@GALMELIN.LOCAL', N'clerk@galmelin.local', N'CLERK@GALMELIN.LOCAL', 1, N'AQAAAAIAAYagAAAAEK8D4hYZwyDR82hljXj7hUL0TD/pzkJcf6dK3RmNGL1dcymJyixqO0qw0viNKQtSWw==', N'08BE235E-E671-4042-A6E3-3D3DCBC8006C', N'107625cf-2f96-465b-88a1-59a9458a58dc', NULL, 0, 0, NULL, 0, 0, 1, 2, N'biller@galmelin.local'),
    (N'ce4d05d5-9f65-4bb5-b9a5-838755bfb119', N'Eve', N'Clinician', N'Eve Clinician', N'ehr', N'EHR', 1, 1, 1, 0, 1, 0, 0, 0, N'', 0, 1, SYSDATETIME(), SYSDATETIME(), 30, 0, NULL, N'ehr@galmelin.local', N'EHR@GALMELIN.LOCAL', N'ehr@galmelin.local', N'EHR@GALMELIN.LOCAL', 1, N'AQAAAAIAAYagAAAAEGxTrDNom30xm+FCRiBod/yJ9Jwet9TmPRMERBhNmaBDlnJ7fRy/Lc+vcVi288kwOA==', N'0ED25D98-C284-438F-AFC9-3FDDB9C79063', N'8cc39fdd-a283-4159-bb6d-0f030119eee6', NULL, 0, 0, NULL, 0, 0, NULL, NULL, NULL),
    (N'00447ca7-c6cf-4c8e-849a-16a3a096d673', N'Nina', N'Newcomer', N'Nina Newcomer', N'newuser', N'PMS', 1, 1, 1, 0, 1, 0, 0, 0, N'', 0, 0, SYSDATETIME(), SYSDATETIME(), 30, 0, NULL, N'newuser@galmelin.local', N'NEWUSER@GALMELIN.LOCAL', N'newuser@galmelin.local', N'NEWUSER@GALMELIN.LOCAL', 1, N'AQAAAAIAAYagAAAAEEakb3dH46J/spINvSziFWjhdhELDMScW1E+KZTWdXTDgD3rUiDEAyTUVPgLeHnGLg==', N'553D027C-C2C3-4672-8EFE-9FA8D51953EA', N'55985d51-562e-40b2-98de-55288e43779f', NULL, 0, 0, NULL, 0, 0, NULL, NULL, NULL),
    (N'2783d232-f09a-4b01-870a-2341285d40da', N'Bob', N'Blocked', N'Bob Blocked', N'blocked', N'PMS', 1, 1, 1, 0, 1, 1, 0, 0, N'Due to Invalid Password. Account Blocked.', 0, 1, SYSDATETIME(), SYSDATETIME(), 30, 0, NULL, N'blocked@galmelin.local', N'BLOCKED@GALMELIN.LOCAL', N'blocked@galmelin.local', N'BLOCKED@GALMELIN.LOCAL', 1, N'AQAAAAIAAYagAAAAEDeD59MJ6k+oD/jWvku+AbFqrSReGNv4igmE12V8e3EnbqJWDPt7/XXcMmXTD/yEBw==', N'B7EBA16F-070C-4FDA-99F9-9A6875E57F8D', N'1ee1f34a-56e9-41e8-af64-cae64dbe26be', NULL, 0, 0, NULL, 0, 0, NULL, NULL, NULL),
    (N'd5a85628-1c3a-44b9-bc26-0649d908f19e', N'Ian', N'Inactive', N'Ian Inactive', N'inactive', N'PMS', 1, 1, 1, 0, 0, 0, 0, 0, N'', 0, 1, SYSDATETIME(), SYSDATETIME(), 30, 0, NULL, N'inactive@galmelin.local', N'INACTIVE@GALMELIN.LOCAL', N'inactive@galmelin.local', N'INACTIVE@GALMELIN.LOCAL', 1, N'AQAAAAIAAYagAAAAEIJgl5PtbyUGSJGQ7lMn4o/v0VZ0fpf0rPF3jwBI/VN1VkA+PXNtjYnTtmB7rDz4RA==', N'B3003A3E-5CCD-4044-B28F-79316D6AE07D', N'af6a366a-edf3-4fa9-b968-cf6b9dc76498', NULL, 0, 0, NULL, 0, 0, NULL, NULL, NULL),
    (N'bf48fa79-a7ce-4d72-8c98-e6b54bcd1249', N'Ed', N'Expired', N'Ed Expired', N'expired', N'PMS', 1, 1, 1, 0, 1, 0, 0, 0, N'', 0, 1, '2020-01-01', SYSDATETIME(), 30, 0, NULL, N'expired@galmelin.local', N'EXPIRED@GALMELIN.LOCAL', N'expired@galmelin.local', N'EXPIRED@GALMELIN.LOCAL', 1, N'AQAAAAIAAYagAAAAEBHOvriOXMIo8m3QjQlUah8vTp5ze+p4FtIzrAux9L4k0YFjz+FCRUo72mbiZnlIgg==', N'71CB9779-4FC1-4421-86A9-BB5650A8845C', N'7871c563-47db-4bed-b5b1-eb922ced9eab', NULL, 0, 0, NULL, 0, 0, NULL, NULL, NULL),
    (N'7806c913-4c63-4469-9192-8b54530b83f4', N'Bea', N'Busy', N'Bea Busy', N'busy', N'PMS', 1, 1, 1, 0, 1, 0, 0, 1, N'', 0, 1, SYSDATETIME(), SYSDATETIME(), 30, 0, NULL, N'busy@galmelin.local', N'BUSY@GALMELIN.LOCAL', N'busy@galmelin.local', N'BUSY@GALMELIN.LOCAL', 1, N'AQAAAAIAAYagAAAAEOBrYXlsJpuYOXxquXTuOe1/oWwf5PI0VxPJA7fLsUoAg3wU7lO4PiVcSsUS+F2QdQ==', N'BBC0F6F4-81F5-4664-AFD4-3EB19B761276', N'7bc397ed-0588-401a-91f0-a9716482031b', NULL, 0, 0, NULL, 0, 0, NULL, NULL, NULL),
    (N'c9186a57-c721-4a3b-92bf-237b556e7f86', N'Lou', N'Lockout', N'Lou Lockout', N'lockout', N'PMS', 1, 1, 1, 0, 1, 0, 0, 0, N'', 0, 1, SYSDATETIME(), SYSDATETIME(), 30, 0, NULL, N'lockout@galmelin.local', N'LOCKOUT@GALMELIN.LOCAL', N'lockout@galmelin.local', N'LOCKOUT@GALMELIN.LOCAL', 1, N'AQAAAAIAAYagAAAAEBq5HmDAZimAUuLiURmKOUQIRx5CYqAihiok3akNBncqunGepgOk2JAHQiPnBozTIQ==', N'97202438-F3B6-4E45-B4CE-429AE7D1F3F9', N'5f4f916d-374d-45ed-9bba-32bc516b4e2e', NULL, 0, 0, NULL, 0, 0, NULL, NULL, NULL),
    (N'7333ab99-41b2-464d-b30e-61ee6c11d5af', N'Rita', N'Reset', N'Rita Reset', N'resetme', N'PMS', 1, 1, 1, 0, 1, 0, 0, 0, N'', 0, 1, SYSDATETIME(), SYSDATETIME(), 30, 0, NULL, N'resetme@galmelin.local', N'RESETME@GALMELIN.LOCAL', N'resetme@galmelin.local', N'RESETME@GALMELIN.LOCAL', 1, N'AQAAAAIAAYagAAAAEA2eejgWSKRGAdzkYfDGyeqVZRPDexSLED3ypiTF5zoplLLZ8F75Am6VZ1+I6YhC6Q==', N'76D04DCE-7BDD-46E9-BA86-4814A5861566', N'd52dc466-2d0c-42b2-8b64-227e671a3b65', NULL, 0, 0, NULL, 0, 0, NULL, NULL, NULL),
    (N'fbe53ccd-f720-493b-ad71-8b9ea06d8810', N'Chad', N'Change', N'Chad Change', N'changeme', N'PMS', 1, 1, 1, 0, 1, 0, 0, 0, N'', 0, 1, SYSDATETIME(), SYSDATETIME(), 30, 0, NULL, N'changeme@galmelin.local', N'CHANGEME@GALMELIN.LOCAL', N'changeme@galmelin.local', N'CHANGEME@GALMELIN.LOCAL', 1, N'AQAAAAIAAYagAAAAEKJWsn08f4He3J/oH32Vv+O/w74knEvk78TjXra7JEoq3d97yt+NKTyXn1K0qLxzIQ==', N'4B2ADFD2-7C37-4069-9679-7AFFFA4B1C8B', N'81aa83c8-2457-4d28-9b18-a1960dff7b84', NULL, 0, 0, NULL, 0, 0, NULL, NULL, NULL);
GO

INSERT INTO AspNetUserRoles ([UserId], [RoleId])
VALUES
    (N'2721a398-c6ff-4ff9-a9b6-cd26edd728c3', N'68ff451e-2ce3-49de-b6eb-156fa4f5bef7'),
    (N'55c5316a-befc-4e4c-9be9-2d6e7d864dfe', N'cde6b542-8292-4eb9-8230-1a7860298742'),
    (N'e0fe1163-8c43-4a2f-89e5-b34106dc6635', N'62b96c54-79ea-44c9-a9a8-ef4e3fc0b596'),
    (N'ce4d05d5-9f65-4bb5-b9a5-838755bfb119', N'62b96c54-79ea-44c9-a9a8-ef4e3fc0b596'),
    (N'00447ca7-c6cf-4c8e-849a-16a3a096d673', N'62b96c54-79ea-44c9-a9a8-ef4e3fc0b596'),
    (N'2783d232-f09a-4b01-870a-2341285d40da', N'62b96c54-79ea-44c9-a9a8-ef4e3fc0b596'),
    (N'd5a85628-1c3a-44b9-bc26-0649d908f19e', N'62b96c54-79ea-44c9-a9a8-ef4e3fc0b596'),
    (N'bf48fa79-a7ce-4d72-8c98-e6b54bcd1249', N'62b96c54-79ea-44c9-a9a8-ef4e3fc0b596'),
    (N'7806c913-4c63-4469-9192-8b54530b83f4', N'62b96c54-79ea-44c9-a9a8-ef4e3fc0b596'),
    (N'c9186a57-c721-4a3b-92bf-237b556e7f86', N'62b96c54-79ea-44c9-a9a8-ef4e3fc0b596'),
    (N'7333ab99-41b2-464d-b30e-61ee6c11d5af', N'62b96c54-79ea-44c9-a9a8-ef4e3fc0b596'),
    (N'fbe53ccd-f720-493b-ad71-8b9ea06d8810', N'62b96c54-79ea-44c9-a9a8-ef4e3fc0b596');
GO

INSERT INTO MainUserPractices ([UserId], [PracticeId], [Status], [AssignedByUserId], [AddedBy])
VALUES
    (N'2721a398-c6ff-4ff9-a9b6-cd26edd728c3', 1, 1, N'2721a398-c6ff-4ff9-a9b6-cd26edd728c3', N'admin@galmelin.local'),
    (N'55c5316a-befc-4e4c-9be9-2d6e7d864dfe', 1, 1, N'2721a398-c6ff-4ff9-a9b6-cd26edd728c3', N'admin@galmelin.local'),
    (N'e0fe1163-8c43-4a2f-89e5-b34106dc6635', 1, 1, N'2721a398-c6ff-4ff9-a9b6-cd26edd728c3', N'admin@galmelin.local'),
    (N'ce4d05d5-9f65-4bb5-b9a5-838755bfb119', 1, 1, N'2721a398-c6ff-4ff9-a9b6-cd26edd728c3', N'admin@galmelin.local'),
    (N'00447ca7-c6cf-4c8e-849a-16a3a096d673', 1, 1, N'2721a398-c6ff-4ff9-a9b6-cd26edd728c3', N'admin@galmelin.local'),
    (N'2783d232-f09a-4b01-870a-2341285d40da', 1, 1, N'2721a398-c6ff-4ff9-a9b6-cd26edd728c3', N'admin@galmelin.local'),
    (N'd5a85628-1c3a-44b9-bc26-0649d908f19e', 1, 1, N'2721a398-c6ff-4ff9-a9b6-cd26edd728c3', N'admin@galmelin.local'),
    (N'bf48fa79-a7ce-4d72-8c98-e6b54bcd1249', 1, 1, N'2721a398-c6ff-4ff9-a9b6-cd26edd728c3', N'admin@galmelin.local'),
    (N'7806c913-4c63-4469-9192-8b54530b83f4', 1, 1, N'2721a398-c6ff-4ff9-a9b6-cd26edd728c3', N'admin@galmelin.local'),
    (N'c9186a57-c721-4a3b-92bf-237b556e7f86', 1, 1, N'2721a398-c6ff-4ff9-a9b6-cd26edd728c3', N'admin@galmelin.local'),
    (N'7333ab99-41b2-464d-b30e-61ee6c11d5af', 1, 1, N'2721a398-c6ff-4ff9-a9b6-cd26edd728c3', N'admin@galmelin.local'),
    (N'fbe53ccd-f720-493b-ad71-8b9ea06d8810', 1, 1, N'2721a398-c6ff-4ff9-a9b6-cd26edd728c3', N'admin@galmelin.local'),
    (N'2721a398-c6ff-4ff9-a9b6-cd26edd728c3', 2, 1, N'2721a398-c6ff-4ff9-a9b6-cd26edd728c3', N'admin@galmelin.local'),
    (N'ce4d05d5-9f65-4bb5-b9a5-838755bfb119', 2, 1, N'2721a398-c6ff-4ff9-a9b6-cd26edd728c3', N'admin@galmelin.local');
GO

-- Default role rights (AppModules: 1 Dashboard, 2 Patients, 3 Billing, 4 Claims, 5 Reports, 6 Settings).
INSERT INTO AppModulesDefaultRoleRights ([RoleId], [AppModuleId], [IsActive], [AddedBy], [AddedDate], [InActive])
VALUES
    (N'68ff451e-2ce3-49de-b6eb-156fa4f5bef7', 1, 1, N'seed', SYSDATETIME(), 0),
    (N'68ff451e-2ce3-49de-b6eb-156fa4f5bef7', 2, 1, N'seed', SYSDATETIME(), 0),
    (N'68ff451e-2ce3-49de-b6eb-156fa4f5bef7', 3, 1, N'seed', SYSDATETIME(), 0),
    (N'68ff451e-2ce3-49de-b6eb-156fa4f5bef7', 4, 1, N'seed', SYSDATETIME(), 0),
    (N'68ff451e-2ce3-49de-b6eb-156fa4f5bef7', 5, 1, N'seed', SYSDATETIME(), 0),
    (N'68ff451e-2ce3-49de-b6eb-156fa4f5bef7', 6, 1, N'seed', SYSDATETIME(), 0),
    (N'cde6b542-8292-4eb9-8230-1a7860298742', 1, 1, N'seed', SYSDATETIME(), 0),
    (N'cde6b542-8292-4eb9-8230-1a7860298742', 2, 1, N'seed', SYSDATETIME(), 0),
    (N'cde6b542-8292-4eb9-8230-1a7860298742', 3, 1, N'seed', SYSDATETIME(), 0),
    (N'cde6b542-8292-4eb9-8230-1a7860298742', 4, 1, N'seed', SYSDATETIME(), 0),
    (N'cde6b542-8292-4eb9-8230-1a7860298742', 5, 0, N'seed', SYSDATETIME(), 0),
    (N'62b96c54-79ea-44c9-a9a8-ef4e3fc0b596', 1, 1, N'seed', SYSDATETIME(), 0),
    (N'62b96c54-79ea-44c9-a9a8-ef4e3fc0b596', 2, 1, N'seed', SYSDATETIME(), 0),
    (N'62b96c54-79ea-44c9-a9a8-ef4e3fc0b596', 4, 0, N'seed', SYSDATETIME(), 0);
GO

-- Beta Practice (IsPracticeRights 1) gives MANAGER its own rights.
INSERT INTO AppModulesPracticeRoleRights ([RoleId], [AppModuleId], [PracticeId], [IsActive], [AddedBy], [AddedDate], [InActive])
VALUES
    (N'cde6b542-8292-4eb9-8230-1a7860298742', 1, 2, 1, N'seed', SYSDATETIME(), 0),
    (N'cde6b542-8292-4eb9-8230-1a7860298742', 3, 2, 1, N'seed', SYSDATETIME(), 0),
    (N'cde6b542-8292-4eb9-8230-1a7860298742', 5, 2, 1, N'seed', SYSDATETIME(), 0),
    (N'cde6b542-8292-4eb9-8230-1a7860298742', 6, 2, 0, N'seed', SYSDATETIME(), 0);
GO

-- biller (UserId 2) loses Billing in Alpha Practice, which MANAGER's default rights enable.
INSERT INTO AppUserRights ([UserId], [PracticeId], [AppModuleId], [IsActive], [AddedBy], [AddedDate], [InActive])
VALUES (2, 1, 3, 0, N'seed', SYSDATETIME(), 0);
GO
