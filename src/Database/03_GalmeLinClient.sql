CREATE DATABASE [GalmeLinClient]
GO
USE [GalmeLinClient]
GO
-- sqlcmd starts with QUOTED_IDENTIFIER OFF; filtered indexes (and the DML on their tables) need it ON.
SET QUOTED_IDENTIFIER ON
GO

-- GalmeLinClient: a practice's client database (MainDbDetail 1: ContextName 'GalmeLinClient').
-- Holds the client-side practices, their locations and providers, the users' settings, the
-- sign-in log, app config and the EHR rights; its procedures read the users from
-- GalmeLin.dbo.* (three-part names).

CREATE TABLE [Practice] (
    [Id] bigint IDENTITY(1,1) NOT NULL,
    [Name] nvarchar(256) NULL,
    [InActive] bit NOT NULL DEFAULT 0,
    CONSTRAINT [PK_Practice] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [Location] (
    [Id] bigint IDENTITY(1,1) NOT NULL,
    [PracticeId] bigint NOT NULL,
    [Name] nvarchar(256) NULL,
    [ColorCode] nvarchar(20) NULL,
    [CLIANumber] nvarchar(50) NULL,
    [InActive] bit NOT NULL DEFAULT 0,
    CONSTRAINT [PK_Location] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [Provider] (
    [Id] bigint IDENTITY(1,1) NOT NULL,
    [PracticeId] bigint NOT NULL,
    [Name] nvarchar(256) NULL,
    [NPI] nvarchar(20) NULL,
    [InActive] bit NOT NULL DEFAULT 0,
    CONSTRAINT [PK_Provider] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [RefProvider] (
    [Id] bigint IDENTITY(1,1) NOT NULL,
    [PracticeId] bigint NOT NULL,
    [Name] nvarchar(256) NULL,
    [InActive] bit NOT NULL DEFAULT 0,
    CONSTRAINT [PK_RefProvider] PRIMARY KEY ([Id])
)
GO

-- UserId is GalmeLin.dbo.AspNetUsers.UserId (the bigint).
CREATE TABLE [UserSetting] (
    [Id] bigint IDENTITY(1,1) NOT NULL,
    [UserId] bigint NOT NULL,
    [PracticeId] bigint NULL,
    [ERxEmail] nvarchar(256) NULL,
    [ERxId] nvarchar(100) NULL,
    [IsProvider] bit NULL,
    [LocationId] bigint NULL,
    [ProviderId] bigint NULL,
    [EncounterSettingId] bigint NULL,
    CONSTRAINT [PK_UserSetting] PRIMARY KEY ([Id])
)
GO

CREATE INDEX [IX_UserSetting_UserId] ON [UserSetting] ([UserId])
GO

-- One sign-in (ClientDbContext.UserLoginLog); the logout columns are set by UpdateServerLogoutTime.
CREATE TABLE [UserLoginLog] (
    [id] bigint IDENTITY(1,1) NOT NULL,
    [username] nvarchar(256) NULL,
    [practiceid] bigint NULL,
    [logindatetime] datetime2 NOT NULL,
    [serverlogindatetime] datetime2 NOT NULL,
    [logoutdatetime] datetime2 NULL,
    [serverlogoutdatetime] datetime2 NULL,
    [systemip] nvarchar(100) NULL,
    [hostname] nvarchar(256) NULL,
    [isloginfail] bit NOT NULL DEFAULT 0,
    CONSTRAINT [PK_UserLoginLog] PRIMARY KEY ([id])
)
GO

CREATE TABLE [AppConfig] (
    [Id] bigint IDENTITY(1,1) NOT NULL,
    [PracticeId] bigint NOT NULL,
    [OrganizationName] nvarchar(256) NULL,
    [Address1] nvarchar(256) NULL,
    [Address2] nvarchar(256) NULL,
    [Phone] nvarchar(50) NULL,
    [FaxNum] nvarchar(50) NULL,
    CONSTRAINT [PK_AppConfig] PRIMARY KEY ([Id])
)
GO

-- EHR rights: the rights that exist, and each user's rights per practice.
CREATE TABLE [AppRights] (
    [Id] bigint IDENTITY(1,1) NOT NULL,
    [Value] nvarchar(100) NOT NULL,
    [InActive] bit NOT NULL DEFAULT 0,
    CONSTRAINT [PK_AppRights] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [UserRights] (
    [Id] bigint IDENTITY(1,1) NOT NULL,
    [UserId] bigint NOT NULL,
    [PracticeId] bigint NOT NULL,
    [AppRightId] bigint NOT NULL,
    [InActive] bit NOT NULL DEFAULT 0,
    CONSTRAINT [PK_UserRights] PRIMARY KEY ([Id])
)
GO

-------------------------------------------------------------------------------------------------
-- Procedures
-------------------------------------------------------------------------------------------------

-- EHR rights as (value, rightsInActive): every active right with emergency access, else the
-- user's own rights in the practice. @userID is AspNetUsers.UserId sent as a string.
CREATE PROCEDURE SP_GetUserRights
    @practiceId bigint,
    @userID nvarchar(50),
    @emergencyAccess bit = 0
AS
BEGIN
    DECLARE @uid bigint
    SET @uid = CAST(@userID AS bigint)
    IF @emergencyAccess = 1
    BEGIN
        SELECT ar.Value AS value, CAST(0 AS bit) AS rightsInActive
        FROM AppRights ar
        WHERE ar.InActive = 0
        ORDER BY ar.Value
    END
    ELSE
    BEGIN
        SELECT ar.Value AS value, ur.InActive AS rightsInActive
        FROM UserRights ur
        JOIN AppRights ar ON ar.Id = ur.AppRightId AND ar.InActive = 0
        WHERE ur.PracticeId = @practiceId AND ur.UserId = @uid
        ORDER BY ar.Value
    END
END
GO

-- The practice's app config; the caller reads the columns by position.
CREATE PROCEDURE SP_GetAppConfig
    @practiceID bigint
AS
BEGIN
    SELECT TOP 1 OrganizationName, Address1, Address2, Phone, FaxNum
    FROM AppConfig
    WHERE PracticeId = @practiceID
    ORDER BY Id
END
GO

CREATE PROCEDURE SP_GetUserLocations
    @pPracticeId bigint
AS
BEGIN
    SELECT l.Id AS LocationId, l.Name AS LocationName, l.ColorCode AS ColorCode
    FROM Location l
    WHERE l.PracticeId = @pPracticeId AND l.InActive = 0
    ORDER BY l.Name
END
GO

CREATE PROCEDURE SP_GetUserProviders
    @pPracticeId bigint
AS
BEGIN
    SELECT p.Id AS ProviderId, p.Name AS ProviderName, p.NPI AS NPI
    FROM Provider p
    WHERE p.PracticeId = @pPracticeId AND p.InActive = 0
    ORDER BY p.Name
END
GO

-- Login info of an EHR user: the same columns as GalmeLin's sp_getLoginUserInfoPMS, with the
-- settings of this client database.
CREATE PROCEDURE sp_getLoginUserInfoEHR
    @Email nvarchar(256)
AS
BEGIN
    SELECT TOP 1 CAST(ISNULL(us.IsProvider, 0) AS bit) AS Isprovider, us.LocationId AS LocationId, us.ProviderId AS ProviderId,
           u.Email AS userEmail, u.TimeOut AS userTimeOut, u.UserId AS UserId, u.Name AS UserName,
           u.UserType AS UserType, r.Id AS roleId, ISNULL(us.ERxId, u.ERxId) AS ERxId, us.ERxEmail AS ERxEmail,
           us.EncounterSettingId AS EncounterSettingId, r.Name AS roleName
    FROM GalmeLin.dbo.AspNetUsers u
    LEFT JOIN GalmeLin.dbo.AspNetUserRoles ur ON ur.UserId = u.Id
    LEFT JOIN GalmeLin.dbo.AspNetRoles r ON r.Id = ur.RoleId
    LEFT JOIN UserSetting us ON us.UserId = u.UserId
    WHERE u.Email = @Email
END
GO

-- Paging procedure (DapperUtility.Paginate) over the users linked to a practice: result set 1 =
-- the page, result set 2 = one row TotalRecords. @WhereClause starts with ' AND mup.PracticeID ='.
CREATE PROCEDURE SP_FindAndSearchUser
    @WhereClause nvarchar(max) = '',
    @PageNumber int = 1,
    @PageSize int = 10
AS
BEGIN
    DECLARE @Offset int
    SET @Offset = (@PageNumber - 1) * @PageSize
    DECLARE @sql nvarchar(max)
    SET @sql = 'SELECT u.Id, u.UserId, u.FirstName, u.LastName, u.Email, u.UserType, u.IsUserBlock, u.DbDetailId, u.TeamId FROM GalmeLin.dbo.AspNetUsers u JOIN GalmeLin.dbo.MainUserPractices mup ON mup.UserId = u.Id AND mup.Status = 1 WHERE 1 = 1 '
        + ISNULL(@WhereClause, '') + ' ORDER BY u.Email OFFSET @Offset ROWS FETCH NEXT @PageSize ROWS ONLY'
    EXEC sp_executesql @sql, N'@Offset int, @PageSize int', @Offset = @Offset, @PageSize = @PageSize
    SET @sql = 'SELECT CAST(COUNT(*) AS bigint) AS TotalRecords FROM GalmeLin.dbo.AspNetUsers u JOIN GalmeLin.dbo.MainUserPractices mup ON mup.UserId = u.Id AND mup.Status = 1 WHERE 1 = 1 '
        + ISNULL(@WhereClause, '')
    EXEC(@sql)
END
GO

-- One row with the VMUser columns for an EHR user.
CREATE PROCEDURE SP_FindUserByEmailClient
    @Email nvarchar(256)
AS
BEGIN
    SELECT TOP 1 u.Id, u.Name, u.FirstName, u.LastName, u.PracticeId, u.DbDetailId, u.Email,
           u.TeamId, u.DesignationId, u.ReportingTo, u.SignatureURL, u.SignatureText, u.UserType,
           ISNULL(us.ERxEmail, '') AS ERxEmail, ISNULL(us.ERxId, u.ERxId) AS ERxId, us.IsProvider AS IsProvider,
           us.ProviderId AS ProviderId, us.LocationId AS LocationId, us.EncounterSettingId AS EncounterSettingId,
           u.BlockNote, u.IsUserBlockByAdmin, u.TimeOut,
           r.Name AS RoleName, r.Id AS RoleId, mp.Name AS PracticeName
    FROM GalmeLin.dbo.AspNetUsers u
    LEFT JOIN GalmeLin.dbo.AspNetUserRoles ur ON ur.UserId = u.Id
    LEFT JOIN GalmeLin.dbo.AspNetRoles r ON r.Id = ur.RoleId
    LEFT JOIN GalmeLin.dbo.MainPractice mp ON mp.Id = u.PracticeId
    LEFT JOIN UserSetting us ON us.UserId = u.UserId
    WHERE u.Email = @Email
END
GO

-------------------------------------------------------------------------------------------------
-- Seed data
-------------------------------------------------------------------------------------------------

-- Same ids and names as GalmeLin.dbo.MainPractice.
INSERT INTO Practice ([Name], [InActive])
VALUES (N'Alpha Practice', 0), (N'Beta Practice', 0);
GO

-- Locations 1 and 2 in Alpha Practice, 3 in Beta Practice.
INSERT INTO Location ([PracticeId], [Name], [ColorCode], [CLIANumber], [InActive])
VALUES
    (1, N'Alpha Main Office', N'#1E88E5', N'45D0987654', 0),
    (1, N'Alpha North Clinic', N'#43A047', N'45D0987655', 0),
    (2, N'Beta Downtown', N'#FB8C00', N'45D0987656', 0);
GO

-- Providers 1 and 2 in Alpha Practice, 3 in Beta Practice.
INSERT INTO Provider ([PracticeId], [Name], [NPI], [InActive])
VALUES
    (1, N'Dr. Alice Moreno', N'1003000126', 0),
    (1, N'Dr. Brian Chen', N'1013000134', 0),
    (2, N'Dr. Carla Singh', N'1023000142', 0);
GO

INSERT INTO RefProvider ([PracticeId], [Name], [InActive])
VALUES
    (1, N'Dr. Ray Referrer', 0),
    (1, N'Dr. Sara Specialist', 0),
    (2, N'Dr. Tom Consultant', 0);
GO

-- Settings of admin@ (UserId 1) and ehr@ (UserId 4).
INSERT INTO UserSetting ([UserId], [PracticeId], [ERxEmail], [ERxId], [IsProvider], [LocationId], [ProviderId], [EncounterSettingId])
VALUES
    (1, 1, N'admin.erx@galmelin.local', N'ERX-0001', 0, 1, NULL, NULL),
    (4, 1, N'ehr.erx@galmelin.local', N'ERX-0004', 1, 1, 1, 1);
GO

INSERT INTO AppConfig ([PracticeId], [OrganizationName], [Address1], [Address2], [Phone], [FaxNum])
VALUES
    (1, N'Alpha Practice', N'100 Congress Avenue', N'Suite 200, Austin, TX 78701', N'512-555-0100', N'512-555-0101'),
    (2, N'Beta Practice', N'200 Lamar Boulevard', N'Austin, TX 78704', N'512-555-0200', N'512-555-0201');
GO

-- Rights 1..4 active, 5 switched off.
INSERT INTO AppRights ([Value], [InActive])
VALUES
    (N'Patient.View', 0),
    (N'Patient.Edit', 0),
    (N'Encounter.Sign', 0),
    (N'Reports.View', 0),
    (N'Admin.Legacy', 1);
GO

-- ehr@ (UserId 4) in Alpha Practice: Patient.View and Patient.Edit on, Encounter.Sign off;
-- in Beta Practice: Reports.View only.
INSERT INTO UserRights ([UserId], [PracticeId], [AppRightId], [InActive])
VALUES
    (4, 1, 1, 0),
    (4, 1, 2, 0),
    (4, 1, 3, 1),
    (4, 2, 4, 0);
GO
