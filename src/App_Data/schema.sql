-- The sign-in service's database (SQLite). A tenant's own database holds the same IdP_User table.
CREATE TABLE IdP_User (
    Id TEXT PRIMARY KEY,
    UserName TEXT,
    FirstName TEXT,
    LastName TEXT,
    DisplayName TEXT,
    Email TEXT,
    Contact TEXT,
    Password TEXT,
    Picture TEXT,
    DirectoryTypeId INTEGER NOT NULL DEFAULT 1,
    ExternalProviderId TEXT,
    IsAdmin BIT NOT NULL DEFAULT 0,
    IsActive BIT NOT NULL DEFAULT 1,
    IsActivated BIT NOT NULL DEFAULT 0,
    IsDeleted BIT NOT NULL DEFAULT 0,
    IsCloseRequest BIT NOT NULL DEFAULT 0,
    ActivationCode TEXT,
    ActivationExpirationDate DATETIME,
    ResetPasswordCode TEXT,
    LastResetAttempt DATETIME,
    PasswordChangedDate DATETIME,
    CloseRequestDate DATETIME,
    LastLogin DATETIME,
    CreatedDate DATETIME,
    ModifiedDate DATETIME
);

CREATE TABLE IdP_UserPreference (
    Id TEXT PRIMARY KEY,
    UserId TEXT NOT NULL,
    Language TEXT,
    Notifications TEXT,
    TimeZone TEXT,
    ModifiedDate DATETIME
);

CREATE TABLE IdP_Group (
    Id TEXT PRIMARY KEY,
    Name TEXT,
    Description TEXT,
    IsActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE IdP_UserGroup (
    Id TEXT PRIMARY KEY,
    GroupId TEXT NOT NULL,
    UserId TEXT NOT NULL,
    IsActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE IdP_UserLogin (
    Id TEXT PRIMARY KEY,
    UserId TEXT NOT NULL,
    IpAddress TEXT,
    Token TEXT,
    Domain TEXT,
    DirectoryTypeId INTEGER,
    LoginTime DATETIME
);

CREATE TABLE IdP_OAuthToken (
    Token TEXT PRIMARY KEY,
    Ticket TEXT,
    ModifiedDate DATETIME
);

CREATE TABLE IdP_Tenant (
    Id TEXT PRIMARY KEY,
    TenantIdentifier TEXT,
    Subdomain TEXT,
    DNS TEXT,
    CustomDomain TEXT,
    IsActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE IdP_TenantInfo (
    Id TEXT PRIMARY KEY,
    TenantId TEXT NOT NULL,
    UserId TEXT,
    ClientSecret TEXT,
    ConnectionString TEXT,
    TenantTypeId INTEGER NOT NULL DEFAULT 1,
    TenantStatus INTEGER NOT NULL DEFAULT 0,
    ActivationCode TEXT,
    ActivationExpirationDate DATETIME,
    TrialExpirationDate DATETIME,
    IsActive BIT NOT NULL DEFAULT 1,
    IsDeleted BIT NOT NULL DEFAULT 0,
    CreatedDate DATETIME,
    ModifiedDate DATETIME
);

CREATE TABLE IdP_TenantUser (
    Id TEXT PRIMARY KEY,
    UserId TEXT NOT NULL,
    TenantInfoId TEXT NOT NULL,
    IsActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE IdP_AuthSettings (
    Id TEXT PRIMARY KEY,
    TenantInfoId TEXT,
    AuthProvider INTEGER NOT NULL,
    IsEnabled BIT NOT NULL DEFAULT 1,
    Settings TEXT,
    ModifiedDate DATETIME
);

CREATE TABLE IdP_AzureADDetail (
    Id TEXT PRIMARY KEY,
    TenantName TEXT,
    ClientId TEXT,
    ClientKey TEXT,
    IsActive BIT NOT NULL DEFAULT 1
);

CREATE TABLE IdP_SystemSettings (
    Key TEXT PRIMARY KEY,
    Value TEXT,
    ModifiedDate DATETIME
);
