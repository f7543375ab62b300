-- Database schema of the web service (T-SQL), with the one settings row each that the service updates and reads.
CREATE TABLE ConfigurationInfo (
    DynamicRevocation int NULL,
    ExtendedRights int NULL,
    RevocationIntervalTime int NULL,
    PrivateKey nvarchar(max) NULL,
    PublicKey nvarchar(max) NULL
);

CREATE TABLE LogConfig (
    Status int NULL,
    ServerName nvarchar(255) NULL,
    [Database] nvarchar(255) NULL,
    [Table] nvarchar(255) NULL,
    UserName nvarchar(255) NULL,
    Password nvarchar(255) NULL
);

CREATE TABLE PrinterInfo (
    Status int NULL,
    Port nvarchar(255) NULL
);

CREATE TABLE CustomWrapper (
    Status int NULL,
    WrapperFileName nvarchar(255) NULL,
    WrapperFileData nvarchar(max) NULL
);

CREATE TABLE LogInfo (
    [User] nvarchar(255) NULL,
    IP nvarchar(64) NULL,
    Action nvarchar(64) NULL,
    FileName nvarchar(255) NULL,
    PrinterName nvarchar(255) NULL,
    PrintRange nvarchar(255) NULL,
    Copies int NULL,
    [DateTime] datetime NULL,
    Result nvarchar(64) NULL
);

CREATE TABLE DocInfo (
    ContentID nvarchar(255) NOT NULL,
    TemplateName nvarchar(255) NULL,
    Creator nvarchar(255) NULL,
    FileName nvarchar(255) NULL,
    CreateDate datetime NULL,
    PrintTimes int NULL,
    OpenTimes int NULL,
    RevocationFlag int NULL,
    IsRevocation bit NULL
);

CREATE TABLE UserPrintTimes (
    ContentID nvarchar(255) NOT NULL,
    UserEmail nvarchar(255) NOT NULL,
    PrintTimes int NULL
);

CREATE TABLE UserOpenTimes (
    ContentID nvarchar(255) NOT NULL,
    UserEmail nvarchar(255) NOT NULL,
    OpenTimes int NULL
);

CREATE TABLE RevocationUser (
    UserEmail nvarchar(255) NOT NULL,
    IsGroup bit NULL,
    RevokeDate datetime NULL
);

INSERT INTO ConfigurationInfo (DynamicRevocation, ExtendedRights, RevocationIntervalTime, PrivateKey, PublicKey) VALUES (0, 0, 30, NULL, NULL);
INSERT INTO LogConfig (Status, ServerName, [Database], [Table], UserName, Password) VALUES (0, '', '', '', '', '');
INSERT INTO CustomWrapper (Status, WrapperFileName, WrapperFileData) VALUES (0, '', '');
