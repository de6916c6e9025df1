CREATE DATABASE [GalmeLinDataMigration]
GO
USE [GalmeLinDataMigration]
GO
-- sqlcmd starts with QUOTED_IDENTIFIER OFF; filtered indexes (and the DML on their tables) need it ON.
SET QUOTED_IDENTIFIER ON
GO

-- GalmeLinDataMigration: the practices as recorded for data migration. Save reads
-- "SELECT TOP 1 ParentPracticeId FROM DataMigrationPractice where PracticeType = @pPracticeType"
-- and adds a row for every practice it creates (ClientDataMigrationDbContext).

CREATE TABLE [DataMigrationPractice] (
    [Id] bigint IDENTITY(1,1) NOT NULL,
    [PracticeName] nvarchar(max) NULL,
    [PracticeCode] nvarchar(max) NULL,
    [PracticeType] nvarchar(max) NULL,
    [ParentPracticeId] int NULL,
    [DbDetailId] bigint NULL,
    [DbName] nvarchar(max) NULL,
    [AddedBy] nvarchar(max) NULL,
    [AddedDate] datetime2 NOT NULL,
    CONSTRAINT [PK_DataMigrationPractice] PRIMARY KEY ([Id])
)
GO

INSERT INTO DataMigrationPractice ([PracticeName], [PracticeCode], [PracticeType], [ParentPracticeId], [DbDetailId], [DbName], [AddedBy], [AddedDate])
VALUES (N'Alpha Practice', N'VCA', N'Account', 0, 1, N'GalmeLinClient', N'seed', SYSDATETIME());
GO
