-- uVMS database schema (SQL Server). Column order is the order DBAccess reads them in.
CREATE TABLE Users (
    Username nvarchar(50) NOT NULL PRIMARY KEY,
    Password nvarchar(250) NOT NULL,
    Organization nvarchar(50) NOT NULL,
    Firstname nvarchar(50) NOT NULL,
    Lastname nvarchar(50) NOT NULL,
    Email nvarchar(50) NOT NULL,
    Secretword nvarchar(250) NOT NULL,
    Info nvarchar(50) NOT NULL,
    Usertype smallint NOT NULL,
    Owner nvarchar(50) NOT NULL,
    URL nvarchar(100) NOT NULL
)
GO
CREATE TABLE Groups (
    GroupName nvarchar(50) NOT NULL,
    Owner nvarchar(50) NOT NULL,
    VisibilityLevel smallint NOT NULL,
    ArchivalRoot nvarchar(250) NOT NULL,
    VirtualFolder nvarchar(50) NOT NULL,
    URL nvarchar(100) NOT NULL,
    PlayerType smallint NOT NULL,
    PRIMARY KEY (GroupName, Owner)
)
GO
CREATE TABLE Cameras (
    CameraAlias nvarchar(50) NOT NULL PRIMARY KEY,
    Owner nvarchar(50) NOT NULL,
    CameraName nvarchar(50) NOT NULL,
    CameraSettings nvarchar(250) NOT NULL,
    GroupName nvarchar(50) NOT NULL,
    VisibilityLevel smallint NOT NULL,
    PTZLink nvarchar(100) NOT NULL,
    PlayerType smallint NOT NULL
)
GO
CREATE TABLE Recordings (
    RecordingID int IDENTITY(1,1) PRIMARY KEY,
    RecordingName nvarchar(50) NOT NULL,
    CameraOwner nvarchar(50) NOT NULL,
    CameraName nvarchar(50) NOT NULL,
    Operator nvarchar(50) NOT NULL,
    GroupName nvarchar(50) NOT NULL,
    VirtualFolder nvarchar(50) NOT NULL,
    FileName nvarchar(400) NOT NULL,
    VisibilityLevel smallint NOT NULL,
    TimeStart datetime NOT NULL,
    TimeEnd datetime NOT NULL,
    Metadata1 nvarchar(50) NOT NULL,
    Metadata2 nvarchar(50) NOT NULL,
    Metadata3 nvarchar(50) NOT NULL,
    Metadata4 nvarchar(50) NOT NULL,
    Metadata5 nvarchar(50) NOT NULL,
    PlayerType smallint NOT NULL
)
GO
CREATE TABLE Schedule (
    Alias nvarchar(50) NOT NULL,
    Action smallint NOT NULL,
    Time datetime NOT NULL,
    OneTime smallint NOT NULL,
    Tag nvarchar(50) NOT NULL
)
GO
CREATE TABLE SysLog (
    Time datetime NOT NULL DEFAULT (GETDATE()),
    Username nvarchar(50) NOT NULL,
    Action nvarchar(250) NOT NULL
)
GO
-- The administrator: admin / admin (password stored as Base64 of UTF-16, '=' as '@').
INSERT INTO Users (Username, Password, Organization, Firstname, Lastname, Email, Secretword, Info, Usertype, Owner, URL)
VALUES (N'admin', N'YQBkAG0AaQBuAA@@', N'none', N'System', N'Administrator', N'admin@localhost', N'', N'none', 0, N'admin', N'none')
GO
