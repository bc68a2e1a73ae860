-- The account server's database on MariaDB/MySQL (DBManager.IsMySql): the tables and views that the EF6 model
-- (Model.csdl/.ssdl/.msl) maps, written from the entity classes of Garmevan.StoragePlatform.AccountServer and their callers. DBManager.EnsureDatabasesExist
-- runs it when the database is missing. Table and view names are the entity set names of StoragePlatformEntities.

CREATE TABLE IF NOT EXISTS `BackupAccount` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Guid` LONGTEXT,
  `AccountName` LONGTEXT,
  `BackupGroupId` INT NOT NULL,
  `BackupServerId` INT,
  `AutoUpdate` INT NOT NULL,
  `Generation` INT NOT NULL,
  `ClientLastIP` LONGTEXT,
  `Disabled` TINYINT(1) NOT NULL,
  `Deleted` TINYINT(1) NOT NULL,
  `CreatedOn` DATETIME NOT NULL,
  `ModifiedOn` DATETIME,
  `FixedKey` LONGTEXT,
  `PasswordHash` LONGTEXT,
  `BackupEnabled` TINYINT(1) NOT NULL DEFAULT 1,
  `ClientProtocolVersion` INT,
  `Notes` LONGTEXT,
  `TypeId` INT NOT NULL DEFAULT 0,
  `Limit` INT NOT NULL DEFAULT 0,
  `OverLimit` BIGINT NOT NULL DEFAULT 0,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `BackupGroup` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Name` LONGTEXT,
  `GroupType` INT NOT NULL,
  `ParentId` INT,
  `BackupServerId` INT,
  `NewBackupServerId` INT,
  `GroupKey` LONGTEXT,
  `AdminKey` LONGTEXT,
  `MaxUsers` INT NOT NULL,
  `MaxSize` INT NOT NULL,
  `OverSpill` INT NOT NULL,
  `Demo` TINYINT(1) NOT NULL,
  `Disabled` TINYINT(1) NOT NULL,
  `DisableDate` DATETIME,
  `LasteStorageServerId` INT,
  `DefaultLimit` INT NOT NULL,
  `ForceAdvert` TINYINT(1) NOT NULL,
  `NotifyType` INT,
  `RollupWindowMin` INT,
  `RollupWindowMax` INT,
  `RollupMonthly` TINYINT(1) NOT NULL,
  `RollupCount` INT NOT NULL,
  `RollupCountOnMirror` INT,
  `AccountManager` LONGTEXT,
  `DisableAccountAfter` INT,
  `DeleteAccountAfter` INT,
  `MirroringEnabled` TINYINT(1) NOT NULL,
  `MirrorPriority` INT,
  `RestoreFromMirrorEnabled` TINYINT(1) NOT NULL,
  `AutoUpdate` INT,
  `HSMEnabled` TINYINT(1) NOT NULL,
  `BakReferEnabled` TINYINT(1) NOT NULL,
  `CreatedOn` DATETIME NOT NULL,
  `ModifiedOn` DATETIME,
  `ModifiedBy` LONGTEXT,
  `Deleted` TINYINT(1) NOT NULL,
  `Cert` LONGTEXT,
  `SearchCert` LONGTEXT,
  `NotificationEmails` LONGTEXT,
  `NotificationEmailsSender` LONGTEXT,
  `AdvertURL` LONGTEXT,
  `GroupMessage` LONGTEXT,
  `NotifyMessage1` LONGTEXT,
  `NotifyMessage2` LONGTEXT,
  `NotifyMessage3` LONGTEXT,
  `ProfiledSettings` LONGTEXT,
  `ClientMaxVersion` LONGTEXT,
  `SisBehaviour` INT,
  `SmallFileThreshold` INT,
  `StoragePoolId` INT,
  `ExternalRef` LONGTEXT,
  `GroupGuid` CHAR(36) NOT NULL,
  `RetentionEnabled` TINYINT(1) NOT NULL,
  `RetentionPolicyId` INT,
  `LevelId` INT,
  `ProductId` INT,
  `CompanyGroupId` INT,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `BackupServer` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `ServerName` LONGTEXT,
  `ServerTypeId` INT NOT NULL,
  `ServerGuid` LONGTEXT,
  `IP` LONGTEXT,
  `Port` INT NOT NULL,
  `OnLine` TINYINT(1),
  `DiskSize` BIGINT,
  `FreeSpace` BIGINT,
  `OnDiskCount` BIGINT,
  `OnDiskCountDup` BIGINT,
  `OnDiskSize` BIGINT,
  `OnDiskSizeDup` BIGINT,
  `OnCloudSize` BIGINT,
  `OnCloudCount` BIGINT,
  `ProtectedSize` BIGINT,
  `ProtectedSizeDup` BIGINT,
  `CertId` LONGTEXT,
  `NoNewAccounts` TINYINT(1) NOT NULL,
  `AcceptDB` TINYINT(1) NOT NULL,
  `OldPassword` LONGTEXT,
  `MirrorServer` LONGTEXT,
  `MirrorCompleted` DATETIME,
  `MirrorDataSent` BIGINT,
  `MirrorDuration` BIGINT,
  `MirrorAccounts` BIGINT,
  `CreatedOn` DATETIME NOT NULL,
  `ModifiedOn` DATETIME,
  `Deleted` TINYINT(1) NOT NULL,
  `RegionId` INT,
  `UpdateVersion` LONGTEXT,
  `StoragePoolId` INT,
  `ServeArtifacts` TINYINT(1),
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `StoragePool` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Name` LONGTEXT,
  `SpaceManagementType` INT NOT NULL,
  `Threshold` INT,
  `RegionId` INT,
  `Password` LONGTEXT,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `Region` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Name` LONGTEXT,
  `DNS` LONGTEXT,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `AccessUser` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Name` LONGTEXT,
  `FullName` LONGTEXT,
  `Description` LONGTEXT,
  `PasswordHash` LONGTEXT,
  `Admin` TINYINT(1) NOT NULL,
  `ReadOnly` TINYINT(1) NOT NULL,
  `StorageAdmin` TINYINT(1) NOT NULL,
  `AdminBackupGroupId` INT,
  `AccessRoleId` INT,
  `TenantId` INT,
  `TenantOwner` TINYINT(1) NOT NULL,
  `EmailAddress` LONGTEXT,
  `PhoneNumber` LONGTEXT,
  `ExternalRef` LONGTEXT,
  `ClassicUsername` LONGTEXT,
  `ProviderId` LONGTEXT,
  `ResellerId` INT,
  `MarketingOptIn` TINYINT(1) NOT NULL,
  `UserGuid` CHAR(36) NOT NULL,
  `AdditionalUserInfoUrl` LONGTEXT,
  `LastLoginTime` DATETIME,
  `Disabled` TINYINT(1) NOT NULL,
  `CreatedOn` DATETIME NOT NULL,
  `ModifiedOn` DATETIME,
  `CreatedBy` LONGTEXT,
  `ModifiedBy` LONGTEXT,
  `Deleted` TINYINT(1) NOT NULL,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `AccessUserStore` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `AccessUserId` INT NOT NULL,
  `Name` LONGTEXT,
  `Value` LONGTEXT,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `AccessUserBrand` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `AccessUserId` INT NOT NULL,
  `BrandId` LONGTEXT,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `AccessUserBackupGroups` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `AccessUserId` INT NOT NULL,
  `BackupGroupId` INT NOT NULL,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `AccessUserRoles` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `AccessUserId` INT NOT NULL,
  `AccessRoleId` INT NOT NULL,
  `BackupGroupId` INT NOT NULL,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `AccessRoles` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Name` LONGTEXT,
  `Description` LONGTEXT,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `Report` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Name` LONGTEXT,
  `Description` LONGTEXT,
  `TypeId` INT NOT NULL,
  `Category` LONGTEXT,
  `Admin` TINYINT(1) NOT NULL,
  `LastSent` DATETIME,
  `MailTo` LONGTEXT,
  `MailFrom` LONGTEXT,
  `Subject` LONGTEXT,
  `Configuration` LONGTEXT,
  `Generator` INT NOT NULL,
  `Template` LONGTEXT,
  `UpdatedOn` DATETIME,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `ReportSchedule` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Guid` LONGTEXT,
  `Name` LONGTEXT,
  `Description` LONGTEXT,
  `NextRunDate` DATETIME,
  `LastRunDate` DATETIME,
  `LastResult` LONGTEXT,
  `Params` LONGTEXT,
  `Schedule` LONGTEXT,
  `Delivery` LONGTEXT,
  `CreatedBy` LONGTEXT,
  `CreatedOn` LONGTEXT,
  `ModifiedOn` DATETIME,
  `ModifiedBy` LONGTEXT,
  `ReportId` INT NOT NULL,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `ReportTemplate` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Name` LONGTEXT,
  `Query` LONGTEXT,
  `Template` LONGTEXT,
  `UpdatedOn` DATETIME,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `BackupTrace` (
  `BackupTraceId` BIGINT NOT NULL AUTO_INCREMENT,
  `ServerId` INT NOT NULL,
  `LogDateTime` DATETIME NOT NULL,
  `GroupId` INT NOT NULL,
  `AccountId` INT NOT NULL,
  `ClientAddress` LONGTEXT,
  `ClientVersion` LONGTEXT,
  `ClientProductType` LONGTEXT,
  `ClientVmInfoOS` LONGTEXT,
  `BackupPrepareTime` BIGINT,
  `SelectedSize` BIGINT,
  `SelectedCount` BIGINT,
  `NewFileCountLB` BIGINT,
  `TotReceivedSizeCompLB` BIGINT,
  `BackupAttemptsLB` BIGINT,
  `BackupCount` BIGINT,
  `AccountLimit` BIGINT,
  `BytesRecvPerSec` BIGINT,
  `ProtectedCountLB` BIGINT,
  `BackupTime` DATETIME NOT NULL,
  `IndexFileComp` BIGINT,
  `HardLimit` BIGINT,
  `ProtectedSizeLB` BIGINT,
  `BackupType` INT,
  `ProtectedSizeAll` BIGINT,
  `OnDiskCountAll` BIGINT,
  `OnDiskSize` BIGINT,
  `IndexSize` BIGINT,
  PRIMARY KEY (`BackupTraceId`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `RestoreTrace` (
  `RestoreTraceId` INT NOT NULL AUTO_INCREMENT,
  `ServerId` INT NOT NULL,
  `LogDateTime` DATETIME NOT NULL,
  `GroupId` INT NOT NULL,
  `AccountId` INT NOT NULL,
  `ClientAddress` LONGTEXT,
  `FilesSending` BIGINT,
  `SizeSending` BIGINT,
  `RestoreCompleted` TINYINT(1),
  `BytesSentPerSec` BIGINT,
  `RestoreType` INT,
  `Duration` BIGINT,
  `RestoreTypeDetail` LONGTEXT,
  PRIMARY KEY (`RestoreTraceId`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `BackupAccountField` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `BackupAccountId` INT NOT NULL,
  `FieldName` LONGTEXT,
  `FieldValue` LONGTEXT,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `BackupGroupField` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `BackupGroupId` INT NOT NULL,
  `FieldName` LONGTEXT,
  `FieldValue` LONGTEXT,
  `SystemUseOnly` TINYINT(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `BackupGroupCompany` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `CompanyGroupId` INT NOT NULL,
  `CompanyParentGroupId` INT,
  `Hierarchical` TINYINT(1) NOT NULL,
  `Reseller` TINYINT(1) NOT NULL,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `BackupAccountsMalware` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `BackupAccountId` INT NOT NULL,
  `ScanDateTime` DATETIME NOT NULL,
  `FileCount` INT NOT NULL,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `BackupAccountsMalwareFiles` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `BackupAccountsMalwareId` INT NOT NULL,
  `FileName` LONGTEXT,
  `Threat` LONGTEXT,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `BackupAccountPlugin` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `BackupAccountId` INT NOT NULL,
  `PluginId` INT NOT NULL,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `BackupAnalysis` (
  `Id` BIGINT NOT NULL AUTO_INCREMENT,
  `BackupAccountId` INT NOT NULL,
  `BackupTraceId` BIGINT,
  `RestoreTraceId` INT,
  `LogDateTime` DATETIME NOT NULL,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `BackupAnalysisInfo` (
  `Id` BIGINT NOT NULL AUTO_INCREMENT,
  `AnalysisId` BIGINT NOT NULL,
  `Name` LONGTEXT,
  `Value` LONGTEXT,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `BackupAnalysisPlugin` (
  `Id` BIGINT NOT NULL AUTO_INCREMENT,
  `AnalysisId` BIGINT NOT NULL,
  `PluginId` INT NOT NULL,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `AuditBackupAccount` (
  `Id` BIGINT NOT NULL AUTO_INCREMENT,
  `BackupAccountId` INT NOT NULL,
  `LogDateTime` DATETIME NOT NULL,
  `Action` LONGTEXT,
  `OldValue` LONGTEXT,
  `NewValue` LONGTEXT,
  `RPCUser` LONGTEXT,
  `RPCIP` LONGTEXT,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `AuditAccessUser` (
  `Id` BIGINT NOT NULL AUTO_INCREMENT,
  `AccessUserId` INT NOT NULL,
  `LogDateTime` DATETIME NOT NULL,
  `Action` LONGTEXT,
  `OldValue` LONGTEXT,
  `NewValue` LONGTEXT,
  `RPCUser` LONGTEXT,
  `RPCIP` LONGTEXT,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `AuditBackupGroup` (
  `Id` BIGINT NOT NULL AUTO_INCREMENT,
  `BackupGroupId` INT NOT NULL,
  `LogDateTime` DATETIME NOT NULL,
  `Action` LONGTEXT,
  `OldValue` LONGTEXT,
  `NewValue` LONGTEXT,
  `RPCUser` LONGTEXT,
  `RPCIP` LONGTEXT,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `AuditTenants` (
  `Id` BIGINT NOT NULL AUTO_INCREMENT,
  `TenantId` INT NOT NULL,
  `LogDateTime` DATETIME NOT NULL,
  `Action` LONGTEXT,
  `OldValue` LONGTEXT,
  `NewValue` LONGTEXT,
  `RPCUser` LONGTEXT,
  `RPCIP` LONGTEXT,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `Plugin` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Description` LONGTEXT,
  `ShortName` LONGTEXT,
  `LicenceNr` INT NOT NULL,
  `IsPlugin` TINYINT(1) NOT NULL,
  `IsFeature` TINYINT(1) NOT NULL,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `ServerType` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Name` LONGTEXT,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `TracePerformance` (
  `Id` BIGINT NOT NULL AUTO_INCREMENT,
  `ServerId` INT NOT NULL,
  `LogDateTime` DATETIME NOT NULL,
  `CpuUsage` INT,
  `FreeSpace` BIGINT,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `Rollups` (
  `Id` BIGINT NOT NULL AUTO_INCREMENT,
  `AccountId` INT NOT NULL,
  `RollupDateTime` DATETIME NOT NULL,
  `Size` BIGINT,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `AccountMirrors` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `BackupAccountId` INT NOT NULL,
  `ServerId` INT NOT NULL,
  `MirrorCompleted` DATETIME,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `ServerMirrors` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `ServerId` INT NOT NULL,
  `MirrorServerId` INT NOT NULL,
  `MirrorCompleted` DATETIME,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `ServerTrace` (
  `Id` BIGINT NOT NULL AUTO_INCREMENT,
  `ServerId` INT NOT NULL,
  `LogDateTime` DATETIME NOT NULL,
  `Message` LONGTEXT,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `BackupGroupPlugin` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `BackupGroupId` INT NOT NULL,
  `PluginId` INT NOT NULL,
  `Allocated` INT NOT NULL,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `BackupGroupStoragePools` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `BackupGroupId` INT NOT NULL,
  `StoragePoolId` INT NOT NULL,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `Tenants` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `ParentId` INT,
  `Name` LONGTEXT,
  `BaseUrl` LONGTEXT,
  `ExternalRef` LONGTEXT,
  `ImsEnabled` TINYINT(1) NOT NULL,
  `OidDiscoveryUrl` LONGTEXT,
  `ClientId` LONGTEXT,
  `ClientSecret` LONGTEXT,
  `ExtraOptions` LONGTEXT,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `RetentionPolicies` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `AllBackupsDayCount` INT,
  `DailyBackupCount` INT,
  `MonthlyBackupCount` INT,
  `MonthlyBackupRank` INT,
  `MonthlyBackupRankDayOfWeek` INT,
  `MonthlyBackupDayOfMonth` INT,
  `MonthlyBackupMode` INT,
  `YearlyBackupCount` INT,
  `YearlyBackupMonth` INT,
  `TimeZone` LONGTEXT,
  `AllBackupsDayEnabled` TINYINT(1) NOT NULL,
  `DailyBackupEnabled` TINYINT(1) NOT NULL,
  `MonthlyBackupEnabled` TINYINT(1) NOT NULL,
  `YearlyBackupEnabled` TINYINT(1) NOT NULL,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

-- One-time passcodes (OneTimePasswordDataAccess): the passcode is kept as its SHA-256 hash.
CREATE TABLE IF NOT EXISTS `OneTimePassword` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `TransactionId` VARCHAR(64) NOT NULL,
  `Purpose` INT NOT NULL,
  `DeliveryType` INT NOT NULL,
  `DeliveryContact` LONGTEXT,
  `DeliveryContactType` INT NOT NULL,
  `CodeHash` VARCHAR(64) NOT NULL,
  `CreatedOn` DATETIME NOT NULL,
  `ExpiresOn` DATETIME NOT NULL,
  `Attempts` INT NOT NULL DEFAULT 0,
  `Verified` TINYINT(1) NOT NULL DEFAULT 0,
  `Used` TINYINT(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (`Id`),
  KEY `IX_OneTimePassword_TransactionId` (`TransactionId`)
) DEFAULT CHARSET=utf8mb4;

-- Sessions of the account servers that share this database (DBSessionManager, app setting ScaleOutAS): the session as
-- its DataContract XML, until it expires.
CREATE TABLE IF NOT EXISTS `HttpSession` (
  `SessionName` VARCHAR(128) NOT NULL,
  `Data` LONGTEXT NOT NULL,
  `Expire` DATETIME NOT NULL,
  PRIMARY KEY (`SessionName`)
) DEFAULT CHARSET=utf8mb4;

-- The rights (XML-RPC method names, lower case) of each access role (AccessManager).
CREATE TABLE IF NOT EXISTS `AccessRoleRight` (
  `AccessRoleId` INT NOT NULL,
  `Right` VARCHAR(128) NOT NULL,
  PRIMARY KEY (`AccessRoleId`, `Right`)
) DEFAULT CHARSET=utf8mb4;

-- Kubernetes clusters and Salesforce environments whose backups the agents report (api/kubernetes, api/salesforce;
-- SubSonic record classes in DataAccess/Records). A backup or restore is recorded once.
CREATE TABLE IF NOT EXISTS `KubernetesCluster` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `InstallationId` VARCHAR(36) NOT NULL,
  `Name` LONGTEXT,
  `Deleted` TINYINT(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (`Id`),
  UNIQUE KEY `UX_KubernetesCluster_InstallationId` (`InstallationId`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `KubernetesClusterBackupSet` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `ClusterId` INT NOT NULL,
  `BackupGroupId` INT NOT NULL,
  `Deleted` TINYINT(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `KubernetesClusterBackupTrace` (
  `Id` BIGINT NOT NULL AUTO_INCREMENT,
  `LogDateTime` DATETIME NOT NULL,
  `ClusterId` INT NOT NULL,
  `BackupAccountId` INT NOT NULL,
  `BackupDate` DATETIME NOT NULL,
  `KubernetesVersion` LONGTEXT,
  `NodeCount` INT NOT NULL,
  `Status` INT NOT NULL,
  `StatusMessage` LONGTEXT,
  `Duration` BIGINT NOT NULL,
  `BackupSize` BIGINT NOT NULL,
  `BackupHasErrors` TINYINT(1) NOT NULL,
  `BackupHasWarnings` TINYINT(1) NOT NULL,
  PRIMARY KEY (`Id`),
  UNIQUE KEY `UX_KubernetesClusterBackupTrace` (`ClusterId`, `BackupAccountId`, `BackupDate`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `KubernetesClusterRestoreTrace` (
  `Id` BIGINT NOT NULL AUTO_INCREMENT,
  `LogDateTime` DATETIME NOT NULL,
  `ClusterId` INT NOT NULL,
  `BackupAccountId` INT NOT NULL,
  `RestoreDate` DATETIME NOT NULL,
  `BackupDate` DATETIME NOT NULL,
  `Status` INT NOT NULL,
  `StatusMessage` LONGTEXT,
  `Duration` BIGINT NOT NULL,
  `RestoreSize` BIGINT NOT NULL,
  `RestoreHasErrors` TINYINT(1) NOT NULL,
  `RestoreHasWarnings` TINYINT(1) NOT NULL,
  PRIMARY KEY (`Id`),
  UNIQUE KEY `UX_KubernetesClusterRestoreTrace` (`ClusterId`, `BackupAccountId`, `RestoreDate`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `SalesforceEnvironment` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `BackupGroupId` INT NOT NULL,
  `OrganizationId` LONGTEXT,
  `EnvironmentType` INT NOT NULL,
  `Deleted` TINYINT(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `SalesforceEnvironmentBackupTrace` (
  `Id` BIGINT NOT NULL AUTO_INCREMENT,
  `LogDateTime` DATETIME NOT NULL,
  `EnvironmentId` INT NOT NULL,
  `BackupAccountId` INT NOT NULL,
  `BackupDate` DATETIME NOT NULL,
  `SelectedObjectCount` INT NOT NULL,
  `ProtectedObjectCount` INT NOT NULL,
  `UserCount` INT NOT NULL,
  `Status` INT NOT NULL,
  `StatusMessage` LONGTEXT,
  `Duration` BIGINT NOT NULL,
  PRIMARY KEY (`Id`),
  UNIQUE KEY `UX_SalesforceEnvironmentBackupTrace` (`EnvironmentId`, `BackupAccountId`, `BackupDate`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `SalesforceEnvironmentRestoreTrace` (
  `Id` BIGINT NOT NULL AUTO_INCREMENT,
  `LogDateTime` DATETIME NOT NULL,
  `EnvironmentId` INT NOT NULL,
  `BackupAccountId` INT NOT NULL,
  `RestoreDate` DATETIME NOT NULL,
  `BackupDate` DATETIME NOT NULL,
  `Status` INT NOT NULL,
  `StatusMessage` LONGTEXT,
  `Duration` BIGINT NOT NULL,
  PRIMARY KEY (`Id`),
  UNIQUE KEY `UX_SalesforceEnvironmentRestoreTrace` (`EnvironmentId`, `BackupAccountId`, `RestoreDate`)
) DEFAULT CHARSET=utf8mb4;

-- Settings (XML) that the account server hands to the servers of a type, region, pool or one server
-- (api/system/serversettings; SubSonic record class BackupServerSetting).
CREATE TABLE IF NOT EXISTS `BackupServerSetting` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Name` LONGTEXT,
  `ServerTypeId` INT NOT NULL,
  `RegionId` INT,
  `StoragePoolId` INT,
  `ServerId` INT,
  `Xml` LONGTEXT,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

-- Deployments of agents as the deploying agents report them (ASAccountApiService.SaveDeploymentLogs).
CREATE TABLE IF NOT EXISTS `AgentDeployment` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `BackupGroupId` INT NOT NULL,
  `BackupAccount` LONGTEXT,
  `DeploymentDate` DATETIME NOT NULL,
  `State` INT NOT NULL,
  `LogMessages` LONGTEXT,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

-- When an account last used a feature (the feature usage that the agents ask for).
CREATE TABLE IF NOT EXISTS `BackupAccountFeature` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `AccountId` INT NOT NULL,
  `PluginId` INT NOT NULL,
  `LastUsedDate` DATETIME NOT NULL,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

-- The access groups of the console (AccessManager): named sets of console users.
CREATE TABLE IF NOT EXISTS `AccessGroup` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Name` VARCHAR(128) NOT NULL,
  `Description` LONGTEXT,
  PRIMARY KEY (`Id`),
  UNIQUE KEY `UX_AccessGroup_Name` (`Name`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `AccessGroupUser` (
  `AccessGroupId` INT NOT NULL,
  `AccessUserId` INT NOT NULL,
  PRIMARY KEY (`AccessGroupId`, `AccessUserId`)
) DEFAULT CHARSET=utf8mb4;

-- The scan queries that the agents run (QueryStore): for one account (AccountGuid) or, where it is NULL, for all.
CREATE TABLE IF NOT EXISTS `ScanQuery` (
  `Id` VARCHAR(64) NOT NULL,
  `AccountGuid` VARCHAR(36),
  `Query` LONGTEXT NOT NULL,
  `Enabled` BIT NOT NULL DEFAULT 1,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

-- Views. BackupGroupTree pairs every group (RootId) with itself and each group beneath it; GetChildGroupsFunc and
-- BackupGroupByAdminUser read it.
CREATE TABLE IF NOT EXISTS `DataErasure` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `ErasureGuid` CHAR(36) NOT NULL,
  `CreatedBy` LONGTEXT,
  `CreatedOn` DATETIME NOT NULL,
  `ModifiedBy` LONGTEXT,
  `ModifiedOn` DATETIME,
  `Reason` LONGTEXT,
  `Notes` LONGTEXT,
  `Status` INT NOT NULL,
  `ServiceLogs` LONGTEXT,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `DataErasureFile` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `ErasureGuid` CHAR(36) NOT NULL,
  `AccountGuid` CHAR(36) NOT NULL,
  `BackupDate` DATETIME NOT NULL,
  `MountPointGuid` CHAR(36) NOT NULL,
  `FileId` INT,
  `FileCount` INT NOT NULL,
  `EraseOption` INT NOT NULL,
  `CreatedBy` LONGTEXT,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `DataErasureAudit` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `ErasureGuid` CHAR(36) NOT NULL,
  `Timestamp` DATETIME NOT NULL,
  `AuditUser` LONGTEXT,
  `AuditIP` LONGTEXT,
  `Action` LONGTEXT,
  `ValueX` LONGTEXT,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;

-- The console users' contact messages, which MessagesController's given SQL writes to Web.Messages: SQL Server's Web
-- schema is a database of that name here. Another account server database may have made them already: the server's
-- note of that would be a warning, which the driver cannot read.
SET sql_notes = 0;
CREATE DATABASE IF NOT EXISTS `Web`;

CREATE TABLE IF NOT EXISTS `Web`.`Messages` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `AccessUserId` INT NOT NULL,
  `LogDateTime` DATETIME NOT NULL,
  `Context` LONGTEXT,
  `Message` LONGTEXT,
  `ContactRequest` TINYINT(1) NOT NULL,
  `Processed` TINYINT(1) NOT NULL,
  PRIMARY KEY (`Id`)
) DEFAULT CHARSET=utf8mb4;
SET sql_notes = 1;

CREATE OR REPLACE VIEW `BackupGroupTree` AS
WITH RECURSIVE t (RootId, Id, GroupType) AS (
  SELECT g.Id, g.Id, g.GroupType FROM BackupGroup g
  UNION ALL
  SELECT t.RootId, c.Id, c.GroupType FROM BackupGroup c JOIN t ON c.ParentId = t.Id)
SELECT RootId, Id, GroupType FROM t;

-- The table-valued functions of the model run here as views with their parameters as columns (groupId); the
-- entities' command tree interceptor (TableFunctionInterceptor) reads them filtered on the arguments.
CREATE OR REPLACE VIEW `GetChildGroupsFunc_Rows` AS
SELECT t.RootId AS groupId, t.Id, t.GroupType FROM BackupGroupTree t;

CREATE OR REPLACE VIEW `GetStoragePoolsForGroupFunc_Rows` AS
SELECT l.BackupGroupId AS groupId, p.* FROM BackupGroupStoragePools l JOIN StoragePool p ON p.Id = l.StoragePoolId;

CREATE OR REPLACE VIEW `BackupGroupPath` AS
WITH RECURSIVE p (Id, ParentId, Name, GroupType, GroupPath, IdPath, ClientMaxVersion) AS (
  SELECT g.Id, g.ParentId, g.Name, g.GroupType, CAST(g.Name AS CHAR(4000)), CAST(g.Id AS CHAR(1000)), g.ClientMaxVersion
  FROM BackupGroup g WHERE g.ParentId IS NULL
  UNION ALL
  SELECT c.Id, c.ParentId, c.Name, c.GroupType, CONCAT(p.GroupPath, '/', c.Name), CONCAT(p.IdPath, '/', c.Id), c.ClientMaxVersion
  FROM BackupGroup c JOIN p ON c.ParentId = p.Id)
SELECT Id, ParentId, Name, GroupType, GroupPath, IdPath, ClientMaxVersion FROM p;

CREATE OR REPLACE VIEW `BackupGroupInfo` AS
SELECT g.`Id`,
       g.`Name`,
       g.`GroupType`,
       g.`ParentId`,
       g.`BackupServerId`,
       g.`NewBackupServerId`,
       g.`GroupKey`,
       g.`AdminKey`,
       g.`MaxUsers`,
       g.`MaxSize`,
       g.`OverSpill`,
       g.`Demo`,
       g.`Disabled`,
       g.`DisableDate`,
       g.`LasteStorageServerId`,
       g.`DefaultLimit`,
       g.`ForceAdvert`,
       g.`NotifyType`,
       g.`RollupWindowMin`,
       g.`RollupWindowMax`,
       g.`RollupMonthly`,
       g.`RollupCount`,
       g.`RollupCountOnMirror`,
       g.`AccountManager`,
       g.`DisableAccountAfter`,
       g.`DeleteAccountAfter`,
       g.`MirroringEnabled`,
       g.`MirrorPriority`,
       g.`RestoreFromMirrorEnabled`,
       g.`AutoUpdate`,
       g.`HSMEnabled`,
       g.`BakReferEnabled`,
       g.`CreatedOn`,
       g.`ModifiedOn`,
       g.`ModifiedBy`,
       g.`Deleted`,
       g.`Cert`,
       g.`SearchCert`,
       g.`NotificationEmails`,
       g.`NotificationEmailsSender`,
       g.`AdvertURL`,
       g.`GroupMessage`,
       g.`NotifyMessage1`,
       g.`NotifyMessage2`,
       g.`NotifyMessage3`,
       g.`ProfiledSettings`,
       g.`SisBehaviour`,
       g.`SmallFileThreshold`,
       g.`StoragePoolId`,
       bp.GroupPath AS `GroupPath`,
       CONCAT(s.IP, ':', s.Port) AS `StorageServerIp`,
       s.Port AS `StorageServerPort`,
       sp.Name AS `StoragePool`,
       (SELECT GROUP_CONCAT(f.ShortName ORDER BY f.ShortName SEPARATOR ',') FROM BackupGroupPlugin gp JOIN Plugin f ON f.Id = gp.PluginId WHERE gp.BackupGroupId = g.Id AND gp.Allocated <> 0) AS `Features`,
       g.`ExternalRef`,
       g.`GroupGuid`,
       g.`ClientMaxVersion`,
       g.`RetentionEnabled`,
       g.`RetentionPolicyId`,
       CAST(g.LevelId AS CHAR) AS `GroupLevel`,
       g.`CompanyGroupId`
FROM BackupGroup g
LEFT JOIN BackupGroupPath bp ON bp.Id = g.Id
LEFT JOIN BackupServer s ON s.Id = g.BackupServerId
LEFT JOIN StoragePool sp ON sp.Id = g.StoragePoolId;

-- The statistics columns are those of the account's last backup (BackupTrace); archives and backup statuses are kept
-- by no table, so their columns are NULL.
CREATE OR REPLACE VIEW `BackupAccountInfo` AS
SELECT a.Id, a.Guid, a.AccountName, a.BackupGroupId, g.Name AS BackupGroup, a.BackupServerId,
       s.ServerGuid AS StorageServerGuid, s.IP AS StorageServer, s.Port AS StorageServerPort,
       a.AutoUpdate, a.Generation, a.ClientLastIP, a.Disabled, a.Deleted, a.CreatedOn,
       a.FixedKey, a.PasswordHash, g.AdvertURL, a.TypeId, a.`Limit`, g.Disabled AS GroupDisabled,
       (a.Disabled = 0) AS Active, lb.ClientVersion, CAST(lb.BackupCount AS INT) AS BackupCount,
       lb.OnDiskSize, lb.OnDiskCountAll AS OnDiskCount, lb.SelectedSize, lb.SelectedCount,
       lb.ProtectedSizeAll AS ProtectedSize, lb.ProtectedSizeLB, lb.ProtectedCountLB, lb.BackupTime AS LastBackupDate,
       CAST(NULL AS INT) AS LastBackupStatus, CAST(NULL AS INT) AS ArchiveCount, CAST(NULL AS DATETIME) AS LastArchiveDate,
       CAST(NULL AS INT) AS LastArchiveStatus, g.MirroringEnabled,
       (SELECT MAX(m.MirrorCompleted) FROM AccountMirrors m WHERE m.BackupAccountId = a.Id) AS LastMirrorDate,
       ms.IP AS MirrorServer, ms.Port AS MirrorServerPort, g.ClientMaxVersion,
       (SELECT GROUP_CONCAT(f.ShortName ORDER BY f.ShortName SEPARATOR ',') FROM BackupAccountPlugin ap JOIN Plugin f ON f.Id = ap.PluginId
        WHERE ap.BackupAccountId = a.Id) AS Plugins,
       g.GroupGuid, g.ForceAdvert AS GroupForceAdvert, CAST(NULL AS INT) AS HardLimit, (a.TypeId = 1) AS Registered,
       CONCAT(s.IP, ':', s.Port) AS StorageServerIpPort, CONCAT(ms.IP, ':', ms.Port) AS MirrorServerIpPort, a.BackupEnabled,
       g.SmallFileThreshold, g.ProfiledSettings, a.ClientProtocolVersion, CAST(NULL AS CHAR) AS ClientInstrumentation
FROM BackupAccount a
JOIN BackupGroup g ON g.Id = a.BackupGroupId
LEFT JOIN BackupServer s ON s.Id = a.BackupServerId
LEFT JOIN BackupTrace lb ON lb.BackupTraceId = (SELECT MAX(t.BackupTraceId) FROM BackupTrace t WHERE t.AccountId = a.Id)
LEFT JOIN AccountMirrors am ON am.Id = (SELECT MIN(m.Id) FROM AccountMirrors m WHERE m.BackupAccountId = a.Id)
LEFT JOIN BackupServer ms ON ms.Id = am.ServerId;

CREATE OR REPLACE VIEW `BackupAccountInfoM` AS
SELECT i.*, (SELECT COUNT(*) FROM AccountMirrors m WHERE m.BackupAccountId = i.Id) AS MirrorCount
FROM BackupAccountInfo i;

CREATE OR REPLACE VIEW `BackupServerInfo` AS
SELECT s.Id, s.ServerName, s.ServerTypeId, s.ServerGuid, s.IP, s.Port, s.OnLine, s.DiskSize, s.FreeSpace,
       s.StoragePoolId, p.Name AS StoragePool, s.RegionId,
       (SELECT COUNT(*) FROM BackupAccount a WHERE a.BackupServerId = s.Id AND a.Deleted = 0) AS AccountCount, s.Deleted
FROM BackupServer s
LEFT JOIN StoragePool p ON p.Id = s.StoragePoolId;

CREATE OR REPLACE VIEW `BackupGroupByAdminUser` AS
SELECT t.Id, u.Name AS AccessUser
FROM AccessUser u
JOIN BackupGroupTree t ON t.RootId = u.AdminBackupGroupId
WHERE u.Deleted = 0;

CREATE OR REPLACE VIEW `AccessUserBackupGroupIds` AS
SELECT ug.BackupGroupId AS Id, u.Name AS AccessUser
FROM AccessUserBackupGroups ug
JOIN AccessUser u ON u.Id = ug.AccessUserId;

CREATE OR REPLACE VIEW `BackupGroupLimits` AS
SELECT g.Id, g.MaxUsers, g.MaxSize FROM BackupGroup g;

-- Size: the on-disk size (MB) of the latest backup of each account of the group.
CREATE OR REPLACE VIEW `BackupGroupSize2` AS
SELECT g.Id, g.ParentId, g.GroupType,
       CAST(COALESCE((SELECT SUM(b.OnDiskSize) FROM BackupTrace b
                      WHERE b.GroupId = g.Id
                        AND b.BackupTraceId = (SELECT MAX(l.BackupTraceId) FROM BackupTrace l WHERE l.AccountId = b.AccountId)), 0) AS DOUBLE) AS Size,
       CAST(g.MaxSize AS DOUBLE) AS MaxSize, (g.MaxSize = -1) AS AutoLimit
FROM BackupGroup g;

CREATE OR REPLACE VIEW `PluginGroupAllocation` AS
SELECT gp.BackupGroupId AS GroupId, f.Id AS PluginId, f.IsFeature, g.Name AS GroupName, g.GroupType, f.LicenceNr,
       f.ShortName, f.Description, gp.Allocated,
       (SELECT COUNT(*) FROM BackupAccountPlugin ap JOIN BackupAccount a ON a.Id = ap.BackupAccountId
        WHERE a.BackupGroupId = gp.BackupGroupId AND ap.PluginId = f.Id AND a.Deleted = 0) AS Used,
       CAST(NULL AS INT) AS Reg, CAST(NULL AS INT) AS Eval, CAST(NULL AS INT) AS EvalOld
FROM BackupGroupPlugin gp
JOIN BackupGroup g ON g.Id = gp.BackupGroupId
JOIN Plugin f ON f.Id = gp.PluginId;

-- The stored procedures that the legacy services call (SubSonic SPs). A group limit of 0 is the automatic limit.
DELIMITER $$
CREATE OR REPLACE PROCEDURE `GetGroupPathById`(IN p_Id INT)
BEGIN
  SELECT GroupPath FROM BackupGroupPath WHERE Id = p_Id;
END$$

CREATE OR REPLACE PROCEDURE `SetCollectionChildrenToAutoLimit`(IN p_Id INT, IN p_User VARCHAR(255), IN p_Ip VARCHAR(64))
BEGIN
  INSERT INTO AuditBackupGroup (BackupGroupId, LogDateTime, Action, OldValue, NewValue, RPCUser, RPCIP)
  SELECT g.Id, UTC_TIMESTAMP(), 'MaxSize', CAST(g.MaxSize AS CHAR), '0', p_User, p_Ip
  FROM BackupGroup g JOIN BackupGroupTree t ON t.Id = g.Id
  WHERE t.RootId = p_Id AND g.Id <> p_Id AND g.Deleted = 0 AND g.MaxSize <> 0;
  UPDATE BackupGroup g JOIN BackupGroupTree t ON t.Id = g.Id
  SET g.MaxSize = 0, g.ModifiedBy = p_User, g.ModifiedOn = UTC_TIMESTAMP()
  WHERE t.RootId = p_Id AND g.Id <> p_Id AND g.Deleted = 0 AND g.MaxSize <> 0;
END$$

-- The accounts (below the group p_Id; all for p_Id <= 0) that hold more than their limit (OverLimit MB): id, Guid,
-- group, state (3: over its limit), "group path/account", limit, excess, used and the limit that would hold them (MB).
CREATE OR REPLACE PROCEDURE `GetOverLimitAccounts`(IN p_Id INT)
BEGIN
  SELECT a.Id, a.Guid, a.BackupGroupId, 3 AS State, CONCAT(p.GroupPath, '/', a.AccountName) AS Description, a.`Limit`,
         a.OverLimit, a.`Limit` + a.OverLimit AS UsedMB, CAST(a.`Limit` + a.OverLimit AS INT) AS RecommendedLimit
  FROM BackupAccount a LEFT JOIN BackupGroupPath p ON p.Id = a.BackupGroupId
  WHERE a.Deleted = 0 AND a.OverLimit > 0
    AND (p_Id <= 0 OR a.BackupGroupId IN (SELECT t.Id FROM BackupGroupTree t WHERE t.RootId = p_Id));
END$$

-- The procedures that the REST API's given SQL calls (GroupsController; its "EXEC name args" runs as CALL, see
-- MySqlCommandInterceptor). Rename and move check and change the group as GroupManager.RenameGroup and MoveGroup do;
-- the caller writes the audit rows. A refused change signals its message, which the caller answers with.
CREATE OR REPLACE PROCEDURE `RenameBackupGroup`(IN p_GroupId INT, IN p_NewGroupName LONGTEXT)
BEGIN
  DECLARE v_Error TEXT DEFAULT NULL;
  DECLARE v_Count INT;
  DECLARE v_ParentId INT;
  SELECT COUNT(*), MAX(ParentId) INTO v_Count, v_ParentId FROM BackupGroup WHERE Id = p_GroupId AND Deleted = 0;
  IF p_NewGroupName IS NULL OR p_NewGroupName REGEXP '^[[:space:]]*$' THEN
    SET v_Error = 'The group name may not be empty';
  ELSEIF p_NewGroupName REGEXP '^[[:space:]]|[[:space:]]$' THEN
    SET v_Error = 'The group name may not begin or end with spaces';
  ELSEIF CHAR_LENGTH(p_NewGroupName) > 128 THEN
    SET v_Error = 'The group name may not be longer than 128 characters';
  ELSEIF p_NewGroupName REGEXP '[\\\\/:*?"<>|]' THEN
    SET v_Error = CONCAT('The group name contains an invalid character, the following character is not allowed: ',
                         REGEXP_SUBSTR(p_NewGroupName, '[\\\\/:*?"<>|]'));
  ELSEIF v_Count = 0 THEN
    SET v_Error = CONCAT('The group ', p_GroupId, ' does not exist');
  ELSEIF EXISTS (SELECT 1 FROM BackupGroup WHERE Id <> p_GroupId AND ParentId <=> v_ParentId AND Name = p_NewGroupName AND Deleted = 0) THEN
    SET v_Error = CONCAT('A group with the name ', p_NewGroupName, ' already exists');
  END IF;
  IF v_Error IS NOT NULL THEN
    SET v_Error = LEFT(v_Error, 128);
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = v_Error;
  END IF;
  UPDATE BackupGroup SET Name = p_NewGroupName, ModifiedOn = UTC_TIMESTAMP() WHERE Id = p_GroupId;
END$$

-- Into the root group or a collection, not into itself or a group below it, nor beside a group of its name.
CREATE OR REPLACE PROCEDURE `MoveBackupGroup`(IN p_GroupId INT, IN p_TargetGroupId INT)
BEGIN
  DECLARE v_Error TEXT DEFAULT NULL;
  DECLARE v_Count INT;
  DECLARE v_Name LONGTEXT;
  SELECT COUNT(*), MAX(Name) INTO v_Count, v_Name FROM BackupGroup WHERE Id = p_GroupId AND Deleted = 0;
  IF v_Count = 0 THEN
    SET v_Error = CONCAT('The group ', p_GroupId, ' does not exist');
  ELSEIF p_TargetGroupId <> (SELECT MIN(Id) FROM BackupGroup WHERE ParentId IS NULL AND Deleted = 0)
     AND NOT EXISTS (SELECT 1 FROM BackupGroup WHERE Id = p_TargetGroupId AND GroupType = 1 AND Deleted = 0) THEN
    SET v_Error = CONCAT('The group ', p_TargetGroupId, ' is not a collection');
  ELSEIF EXISTS (SELECT 1 FROM BackupGroupTree WHERE RootId = p_GroupId AND Id = p_TargetGroupId) THEN
    SET v_Error = 'A group cannot be moved into itself or a group below it';
  ELSEIF EXISTS (SELECT 1 FROM BackupGroup WHERE Id <> p_GroupId AND ParentId = p_TargetGroupId AND Name = v_Name AND Deleted = 0) THEN
    SET v_Error = CONCAT('A group with the name ', v_Name, ' already exists');
  END IF;
  IF v_Error IS NOT NULL THEN
    SET v_Error = LEFT(v_Error, 128);
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = v_Error;
  END IF;
  UPDATE BackupGroup SET ParentId = p_TargetGroupId, ModifiedOn = UTC_TIMESTAMP() WHERE Id = p_GroupId;
END$$

-- A new group gets its parent's allocations: of the licences (Plugin.IsPlugin) when p_Licences is set
-- (ASSettings.NewGroupInheritLicences), of the features (Plugin.IsFeature) when p_Features is
-- (NewGroupInheritFeatures).
CREATE OR REPLACE PROCEDURE `InheritGroupLicences`(IN p_GroupId INT, IN p_Licences TINYINT(1), IN p_Features TINYINT(1))
BEGIN
  INSERT INTO BackupGroupPlugin (BackupGroupId, PluginId, Allocated)
  SELECT g.Id, gp.PluginId, gp.Allocated
  FROM BackupGroup g
  JOIN BackupGroupPlugin gp ON gp.BackupGroupId = g.ParentId
  JOIN Plugin f ON f.Id = gp.PluginId
  WHERE g.Id = p_GroupId AND ((p_Licences <> 0 AND f.IsPlugin <> 0) OR (p_Features <> 0 AND f.IsFeature <> 0));
END$$
DELIMITER ;

-- The root group (GroupType 0, ASGlobals.ROOT_GROUP_NAME) that every collection and group is below; a first start
-- creates it.
INSERT INTO `BackupGroup` (`Name`, `GroupType`, `ParentId`, `MaxUsers`, `MaxSize`, `OverSpill`, `Demo`, `Disabled`, `DefaultLimit`,
  `ForceAdvert`, `RollupMonthly`, `RollupCount`, `MirroringEnabled`, `RestoreFromMirrorEnabled`, `HSMEnabled`, `BakReferEnabled`,
  `CreatedOn`, `Deleted`, `GroupGuid`, `RetentionEnabled`)
SELECT 'Root', 0, NULL, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, UTC_TIMESTAMP(), 0, UUID(), 0 FROM DUAL
WHERE NOT EXISTS (SELECT 1 FROM `BackupGroup` WHERE `ParentId` IS NULL);

-- The server types, by the ids of PresetServerType (BackupServer.ServerTypeId).
INSERT IGNORE INTO `ServerType` (`Id`, `Name`) VALUES
  (1, 'MasterAccountServer'), (2, 'StorageServer'), (3, 'SlaveAccountServer'), (4, 'StandbyAccountServer'), (5, 'MirrorServer');

-- The migrations the database has been brought to (DBManager.IsDatabaseNewerThanSP compares the last with
-- DBManager.LatestMigrationId, which this schema is).
CREATE TABLE IF NOT EXISTS `__MigrationHistory` (
  `MigrationId` VARCHAR(150) NOT NULL,
  `ContextKey` VARCHAR(300) NOT NULL,
  `ProductVersion` VARCHAR(32) NOT NULL,
  PRIMARY KEY (`MigrationId`)
) DEFAULT CHARSET=utf8mb4;

INSERT IGNORE INTO `__MigrationHistory` (`MigrationId`, `ContextKey`, `ProductVersion`) VALUES
  ('000000000000001_InitialCreate', 'Garmevan.StoragePlatform.AccountServer.StoragePlatformEntities', '6.4.4');
