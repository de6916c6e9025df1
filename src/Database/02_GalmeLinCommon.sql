CREATE DATABASE [GalmeLinCommon]
GO
USE [GalmeLinCommon]
GO
-- sqlcmd starts with QUOTED_IDENTIFIER OFF; filtered indexes (and the DML on their tables) need it ON.
SET QUOTED_IDENTIFIER ON
GO

-- GalmeLinCommon: what every database shares. The main database's SQL reads
-- GalmeLinCommon.dbo.AppModules; the role and user rights in GalmeLin point at its Id.

CREATE TABLE [AppModules] (
    [Id] bigint IDENTITY(1,1) NOT NULL,
    [Value] nvarchar(100) NOT NULL,
    [DisplayName] nvarchar(200) NULL,
    [ParentId] bigint NULL,
    [InActive] bit NOT NULL DEFAULT 0,
    CONSTRAINT [PK_AppModules] PRIMARY KEY ([Id])
)
GO

CREATE UNIQUE INDEX [IX_AppModules_Value] ON [AppModules] ([Value])
GO

-- Ids in insertion order: 1 Dashboard, 2 Patients, 3 Billing, 4 Claims (under Billing), 5 Reports, 6 Settings.
INSERT INTO AppModules ([Value], [DisplayName], [ParentId], [InActive])
VALUES
    (N'Dashboard', N'Dashboard', NULL, 0),
    (N'Patients', N'Patients', NULL, 0),
    (N'Billing', N'Billing', NULL, 0),
    (N'Claims', N'Claims', 3, 0),
    (N'Reports', N'Reports', NULL, 0),
    (N'Settings', N'Settings', NULL, 0);
GO
