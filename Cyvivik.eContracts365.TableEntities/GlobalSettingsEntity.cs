/*
 * Three table row shapes for application-wide settings and data backups. GlobalSettingsEntity
 * holds global options as strings, covering Yes/No switches, renewal and expiry settings,
 * reminders, recycle-bin settings and automatic status changes. It also holds four backup settings
 * (configuration, reference data, business data, logs), each paired with a nullable next-backup
 * date. BackupHistoryEntity records one backup with its name, type, date, taker and a URI string
 * for each kind of data. RestoreHistoryEntity records a restore with its type, date and who ran
 * it.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;

namespace Cyvivik.eContracts365.TableEntities
{
    public class GlobalSettingsEntity : TableEntity
    {
        /// <summary>
        /// CreateCounterpartyRequest, CreateCounterpartyContract, CreateCounterpartyDocument and
        /// RestrictHighSecurityTagging start as "Yes", and CreateCounterpartyBA and
        /// CreateCounterpartyCA start as "No". A new settings row therefore has those switches
        /// decided before anyone edits it, while every other string starts empty.
        /// </summary>
        public GlobalSettingsEntity()
        {
            UpForRenewal = "";
            AboutToExpire = "";
            RecycleBinContracts = "";
            CreateCounterpartyRequest = "Yes";
            CreateCounterpartyContract = "Yes";
            CreateCounterpartyBA = "No";
            CreateCounterpartyCA = "No";
            ConfigurationBackup = "";
            ReferenceDataBackup = "";
            BusinessDataBackup = "";
            LogsBackup = "";
            UserRoleSetting = "";
            MilestoneReminders = "";
            DocumentReminders = "";            
            RenewalReminders = "";
            CreateCounterpartyDocument = "Yes";
            RestrictHighSecurityTagging = "Yes";
            RecycleBinRequests = "";
            AutoActiveOnContractStart = "";
            AutoExpireOnContractEnd = "";
            AutoDocsExpireOnContractEnd = "";
        }
        public string UpForRenewal { get; set; }
        public string AboutToExpire { get; set; }

        public string RecycleBinContracts { get; set; }
        public string CreateCounterpartyRequest { get; set; }
        public string CreateCounterpartyContract { get; set; }
        public string CreateCounterpartyBA { get; set; }
        public string CreateCounterpartyCA { get; set; }

        public string MilestoneReminders { get; set; }
        public string DocumentReminders { get; set; }
        public string RenewalReminders { get; set; }

        public string ConfigurationBackup { get; set; }
        /// <summary>
        /// Each backup setting has its own nullable next date. Null means no next backup date has
        /// been recorded for that kind of data.
        /// </summary>
        public DateTime? ConfigurationNextBackupDate { get; set; }

        public string ReferenceDataBackup { get; set; }
        public DateTime? ReferenceDataNextBackupDate { get; set; }

        public string BusinessDataBackup { get; set; }
        public DateTime? BusinessDataNextBackupDate { get; set; }

        public string LogsBackup { get; set; }
        public DateTime? LogsNextBackupDate { get; set; }

        /// <summary>
        /// BackupsLimit is not set by the constructor, so it reads as null until assigned or
        /// loaded. Being a string, it must be parsed before any numeric use.
        /// </summary>
        public string BackupsLimit { get; set; }

        public string UserRoleSetting { get; set; }

        public string CreateCounterpartyDocument { get; set; }

        public string RestrictHighSecurityTagging { get; set; }

        public string RecycleBinRequests { get; set; }

        public string AutoActiveOnContractStart { get; set; }
        public string AutoExpireOnContractEnd { get; set; }
        public string AutoDocsExpireOnContractEnd { get; set; }
    }


    public class BackupHistoryEntity : TableEntity
    {
        /// <summary>
        /// Every URI string starts empty, so a column that is never assigned reads as "" rather
        /// than null.
        /// </summary>
        public BackupHistoryEntity()
        {
            BackupName = "";
            BackupType = "";
            BackupTakenBy = "";
            ConfigurationURI = "";
            ReferenceURI = "";
            ContractsURI = "";
            RelatedContractsURI = "";
            ContractsDataURI = "";
            ContractDocumentsURI = "";
            ContractDocumentsDataURI = "";
            ContractMilestonesURI = "";
            ContractTermsURI = "";
            UserPermissionsURI = "";
            WorkflowsURI = "";
            WorkflowHistoryURI = "";
            WorkflowDataURI = "";
            NotificationsURI = "";
            UserActivitiesURI = "";
            RequestsURI = "";
            RequestDocumentsURI = "";
            ContractsFeaturesDataURI = "";
        }

        public string BackupName { get; set; }
        public string BackupType { get; set; }
        /// <summary>
        /// BackupDate is nullable and stays null until set.
        /// </summary>
        public DateTime? BackupDate { get; set; }
        public string BackupTakenBy { get; set; }
        public string ConfigurationURI { get; set; }
        public string ReferenceURI { get; set; }
        public string ContractsURI { get; set; }
        public string RelatedContractsURI { get; set; }
        public string ContractsDataURI { get; set; }
        public string ContractDocumentsURI { get; set; }
        public string ContractDocumentsDataURI { get; set; }
        public string ContractMilestonesURI { get; set; }
        public string ContractTermsURI { get; set; }
        public string UserPermissionsURI { get; set; }
        public string WorkflowsURI { get; set; }
        public string WorkflowHistoryURI { get; set; }
        public string WorkflowDataURI { get; set; }
        public string NotificationsURI { get; set; }
        public string UserActivitiesURI { get; set; }
        public string RequestsURI { get; set; }
        public string RequestDocumentsURI { get; set; }
        public string ContractsFeaturesDataURI { get; set; }
    }

    public class RestoreHistoryEntity : TableEntity
    {
        public RestoreHistoryEntity()
        {
            RestoreType = "";
            RestoredBy = "";
        }

        public string RestoreType { get; set; }
        /// <summary>
        /// RestoreDate is nullable and stays null until set, unlike the two strings, which start
        /// empty.
        /// </summary>
        public DateTime? RestoreDate { get; set; }
        public string RestoredBy { get; set; }
    }
}
