CREATE TABLE IF NOT EXISTS [Patients] (
    [PatientId] nvarchar PRIMARY KEY NOT NULL,
    [FirstName] nvarchar, [LastName] nvarchar,
    [BirthDate] datetime NOT NULL, [CreateDate] datetime NOT NULL,
    [ProfileFolderName] nvarchar, [Comment] nvarchar,
    [IsDeleted] bit NOT NULL DEFAULT 0, [IsSystem] bit NOT NULL DEFAULT 0, [IsSynced] bit NOT NULL DEFAULT 0,
    [PhotoName] nvarchar);

CREATE TABLE IF NOT EXISTS [PatientHistories] (
    [PatientId] nvarchar PRIMARY KEY NOT NULL,
    [Date] datetime, [Gender] nvarchar, [PersonalId] nvarchar, [Address] nvarchar, [Work] nvarchar,
    [BloodType] nvarchar, [RHFactor] nvarchar, [Allergy] nvarchar, [SurgicalIntervention] nvarchar,
    [InfectiousDiseases] nvarchar, [ChronicDiseases] nvarchar, [KeloidScars] nvarchar,
    [InsurancePolicyNumber] nvarchar, [InsuranceCompany] nvarchar);

CREATE TABLE IF NOT EXISTS [MedicalInterventions] (
    [MedicalInterventionId] nvarchar PRIMARY KEY NOT NULL,
    [Date] datetime, [Operation] nvarchar, [Recomendation] nvarchar, [PatientId] nvarchar);

CREATE TABLE IF NOT EXISTS [PatientImages] (
    [PatientImageId] INTEGER PRIMARY KEY AUTOINCREMENT,
    [FileName] nvarchar, [ThumbnailPath] nvarchar, [RelatedPath] nvarchar, [PatientId] nvarchar,
    [Comment] nvarchar, [ImageDate] datetime NOT NULL, [CreateDate] datetime NOT NULL,
    [LastModifiedDate] datetime, [ImageUniqID] nvarchar,
    [IsDeleted] bit NOT NULL DEFAULT 0, [IsSynced] bit NOT NULL DEFAULT 0, [IsSuccess] bit NOT NULL DEFAULT 0,
    [SyncID] nvarchar, [Message] nvarchar, [FileURL] nvarchar, [IsDownloaded] bit NOT NULL DEFAULT 0);

CREATE TABLE IF NOT EXISTS [Tags] (
    [TagId] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Name] nvarchar);

CREATE TABLE IF NOT EXISTS [PatientImageTags] (
    [PatientImage_PatientImageId] int NOT NULL REFERENCES [PatientImages] ON DELETE CASCADE,
    [Tag_TagId] int NOT NULL REFERENCES [Tags] ON DELETE CASCADE,
    PRIMARY KEY ([PatientImage_PatientImageId], [Tag_TagId]));

CREATE TABLE IF NOT EXISTS [PatientFiles] (
    [PatientFileId] INTEGER PRIMARY KEY AUTOINCREMENT,
    [PatientId] nvarchar, [Date] datetime, [FileTitle] nvarchar, [UniqName] nvarchar,
    [Description] nvarchar, [OriginalFileName] nvarchar, [Path] nvarchar, [Contents] blob,
    [IsDeleted] bit NOT NULL DEFAULT 0, [SyncID] nvarchar, [Message] nvarchar, [ExternalID] nvarchar,
    [CreateDate] datetime NOT NULL, [FileURL] nvarchar, [IsDownloaded] bit NOT NULL DEFAULT 0,
    [IsSuccess] bit NOT NULL DEFAULT 0, [IsSynced] bit NOT NULL DEFAULT 0, [LastChangeDate] datetime NOT NULL);

CREATE TABLE IF NOT EXISTS [DoctorInfoes] (
    [DoctorInfoId] nvarchar PRIMARY KEY NOT NULL,
    [Email] nvarchar, [FirstName] nvarchar, [LastName] nvarchar, [Proffesion] nvarchar, [Phone] nvarchar,
    [Pin] nvarchar, [PinIsSet] bit NOT NULL DEFAULT 0, [Culture] nvarchar, [Token] nvarchar,
    [TokenExpirationDate] datetime NOT NULL, [Aptosphoto] bit NOT NULL DEFAULT 0,
    [HelpDismissed] bit NOT NULL DEFAULT 0, [DeviceIdentificator] nvarchar);

CREATE TABLE IF NOT EXISTS [UserSettings] (
    [UserSettingId] INTEGER PRIMARY KEY AUTOINCREMENT,
    [PatientsList_SortBy] nvarchar, [PatientsList_Ascending] bit NOT NULL DEFAULT 0,
    [PatientsList_Arrange] int NOT NULL DEFAULT 0, [PatientsList_ZoomValue] int,
    [PatientDetails_SortBy] nvarchar, [PatientDetails_Ascending] bit NOT NULL DEFAULT 0,
    [PatientDetails_Arrange] int NOT NULL DEFAULT 0, [PatientDetails_ZoomValue] int,
    [AllPhotos_SortBy] nvarchar, [AllPhotos_Ascending] bit NOT NULL DEFAULT 0,
    [AllPhotos_Arrange] int NOT NULL DEFAULT 0, [AllPhotos_ZoomValue] int,
    [ImportPhotos_SortBy] nvarchar, [ImportPhotos_Ascending] bit NOT NULL DEFAULT 0,
    [ImportPhotos_Arrange] int NOT NULL DEFAULT 0, [ImportPhotos_ZoomValue] int);

CREATE TABLE IF NOT EXISTS [SyncLogs] (
    [ID] INTEGER PRIMARY KEY AUTOINCREMENT,
    [SyncID] nvarchar, [SyncStartDateUTC] datetime NOT NULL, [SyncEndDateUTC] datetime,
    [Success] bit NOT NULL DEFAULT 0, [Message] nvarchar, [Status] int NOT NULL DEFAULT 0,
    [Type] int NOT NULL DEFAULT 0, [TypeDescription] nvarchar);
