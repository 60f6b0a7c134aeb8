using System;
using System.Linq;
using Design.Rendering.Errors;
using Data.DataStores;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Commands;
using Logging;

namespace BadgeMaker.DigitalIDs {

    internal class DigitalIdStore {
        private IDataStore _dataStore;
        private ILogger _logger;

        public DigitalIdStore(IDataStore dataStore, ILogger logger) {
            _dataStore = dataStore;
            _logger = logger;
        }

        public DigitalIdJobInfo[] GetUnfinishedJobs() {
            return _dataStore.SelectData(new SelectDataCommand(DB.DigitalIdJobs_Table))
                .Rows.OfType<System.Data.DataRow>()
                .Select(row => {
                    var jobID = Guid.Parse(Convert.ToString(row[DB.DigitalIdJobs_Table.JobId_Column]));
                    var type = (DigitalIdJobType) Enum.Parse(typeof(DigitalIdJobType), Convert.ToString(row[DB.DigitalIdJobs_Table.Type_Column]));
                    var documentType = (DigitalIdType) Enum.Parse(typeof(DigitalIdType), Convert.ToString(row[DB.DigitalIdJobs_Table.DocumentType_Column]));
                    var documentID = Guid.Parse(Convert.ToString(row[DB.DigitalIdJobs_Table.DocumentId_Column]));
                    var recordID = Convert.ToInt64(row[DB.DigitalIdJobs_Table.RecordId_Column]);
                    var statusCheckIssuance = (BadgeMaker.Configuration.StatusCheckIssuance) Enum.Parse(typeof(BadgeMaker.Configuration.StatusCheckIssuance), Convert.ToString(row[DB.DigitalIdJobs_Table.StatusCheckIssuance_Column]));
                    var status = (DigitalIdJobStatus) Enum.Parse(typeof(DigitalIdJobStatus), Convert.ToString(row[DB.DigitalIdJobs_Table.Status_Column]));
                    var emailAddress = Convert.ToString(row[DB.DigitalIdJobs_Table.Email_Column]);
                    return new DigitalIdJobInfo(jobID, type, documentType, documentID, recordID, statusCheckIssuance, status, emailAddress: emailAddress);
                }).Where(jobInfo => jobInfo != null)
                .Where(jobInfo => jobInfo.Status != DigitalIdJobStatus.UploadConfirmed &&
                    jobInfo.Status != DigitalIdJobStatus.Canceled)
                .ToArray();
        }

        public void RegisterJobs(DigitalIdJob[] jobs) {
            _dataStore.InsertData(new InsertDataCommand(DB.DigitalIdJobs_Table, new[] {
                    DB.DigitalIdJobs_Table.JobId_Column,
                    DB.DigitalIdJobs_Table.Type_Column,
                    DB.DigitalIdJobs_Table.DocumentType_Column,
                    DB.DigitalIdJobs_Table.DocumentId_Column,
                    DB.DigitalIdJobs_Table.RecordId_Column,
                    DB.DigitalIdJobs_Table.StatusCheckIssuance_Column,
                    DB.DigitalIdJobs_Table.Status_Column,
                    DB.DigitalIdJobs_Table.Email_Column
                }, jobs.Select(job => new object[] {
                    job.JobID,
                    job.Type,
                    job.DocumentType,
                    job.DocumentID,
                    job.RecordID,
                    job.StatusCheckIssuance,
                    job.Status,
                    job.EmailAddress,
                }).ToArray(),
                FailureClause.Replace));
        }

        public void UpdateJobStatus(Guid jobID, DigitalIdJobStatus status) {
            _dataStore.UpdateData(new UpdateDataCommand(DB.DigitalIdJobs_Table,
                new System.Collections.Generic.Dictionary<string, object> { [DB.DigitalIdJobs_Table.Status_Column] = status },
                filter: Operation.Equal(new Identifier(DB.DigitalIdJobs_Table, DB.DigitalIdJobs_Table.JobId_Column), jobID), FailureClause.Ignore));
        }

        public void RemoveJob(Guid jobID, IDataStoreTransaction transaction = null) {
            (transaction ?? _dataStore).DeleteData(new DeleteDataCommand(DB.DigitalIdJobs_Table,
                    where: Operation.Equal(new Identifier(DB.DigitalIdJobs_Table, DB.DigitalIdJobs_Table.JobId_Column), jobID)));
        }
    }

    public static class DigitalIdExtensions {
        public static bool IsFailedStatus(this DigitalIdJobStatus status) {
            switch (status) {
                case DigitalIdJobStatus.MissingContactInformation:
                case DigitalIdJobStatus.RecordDataLoadingFailed:
                case DigitalIdJobStatus.StatusCheckCreationFailed:
                case DigitalIdJobStatus.DocumentGeneratingFailed:
                case DigitalIdJobStatus.MissingDesignComponent:
                case DigitalIdJobStatus.UploadFailed:
                case DigitalIdJobStatus.InsufficientCredits:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsAvailableOrActiveStatus(this DigitalIdStatus status) {
            switch (status) {
                case DigitalIdStatus.Available:
                case DigitalIdStatus.Active:
                case DigitalIdStatus.NotificationFailure:
                    return true;
                default:
                    return false;
            }
        }
    }

    internal class DigitalIdInfo {
        public long RecordID { get; }
        public DigitalIdType DocumentType { get; }
        public Guid DocumentID { get; }
        public DigitalIdStatus Status { get; }

        public DigitalIdInfo(long recordID, DigitalIdType documentType, Guid documentID, DigitalIdStatus status) {
            RecordID = recordID;
            DocumentType = documentType;
            DocumentID = documentID;
            Status = status;
        }
    }

    /// <summary>
    /// Provides basic read-only information about a digital ID job.
    /// </summary>
    public class DigitalIdJobInfo {
        /// <summary>
        /// Gets the ID of the digital ID job.
        /// </summary>
        public Guid JobID { get; }

        /// <summary>
        /// Gets the type of the digital ID job.
        /// </summary>
        public DigitalIdJobType JobType { get; }

        /// <summary>
        /// Gets the type of document the job is generating a digital ID for.
        /// </summary>
        public DigitalIdType DocumentType { get; }

        /// <summary>
        /// Gets the ID of the document the digital ID is being generated for.
        /// </summary>
        public Guid DocumentID { get; }

        /// <summary>
        /// Gets the ID of the record the digital ID is being generated for.
        /// </summary>
        public long RecordID { get; }

        /// <summary>
        /// Gets the configured status check issuance mode.
        /// </summary>
        public BadgeMaker.Configuration.StatusCheckIssuance StatusCheckIssuance { get; }

        /// <summary>
        /// Gets the latest status of the digital ID job.
        /// </summary>
        public DigitalIdJobStatus Status { get; }

        /// <summary>
        /// Gets the email address contained in the digital ID job's data.
        /// </summary>
        public string EmailAddress { get; }

        /// <summary>
        /// Gets the render error, if any, that is present if the job was unable to be completed
        /// due to an error with the layout.
        /// </summary>
        public RenderError RenderError { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DigitalIdJobInfo"/> class.
        /// </summary>
        /// <param name="jobID">The ID of the digital ID job.</param>
        /// <param name="type">The type of the digital ID job.</param>
        /// <param name="documentType">The type of document a digital ID is being generated for.</param>
        /// <param name="documentID">The ID of the document a digital ID is being generated for.</param>
        /// <param name="recordID">The ID of the record the digital ID is being generated for.</param>
        /// <param name="statusCheckIssuance">The configured status check issue mode.</param>
        /// <param name="status">The latest status of the digital ID job.</param>
        /// <param name="emailAddress">The email address of the record data.</param>
        /// <param name="renderError">The render error (if any) present in the digital ID job.</param>
        public DigitalIdJobInfo(Guid jobID, DigitalIdJobType type, DigitalIdType documentType, Guid documentID, long recordID,
                BadgeMaker.Configuration.StatusCheckIssuance statusCheckIssuance, DigitalIdJobStatus status,
                string emailAddress = null, RenderError renderError = null) {
            JobID = jobID;
            JobType = type;
            DocumentType = documentType;
            DocumentID = documentID;
            RecordID = recordID;
            StatusCheckIssuance = statusCheckIssuance;
            Status = status;
            EmailAddress = emailAddress;
            RenderError = renderError;
        }

        internal DigitalIdJobInfo(DigitalIdJob job)
            : this(job.JobID, job.Type, job.DocumentType, job.DocumentID, job.RecordID, job.StatusCheckIssuance, job.Status, job.EmailAddress, job.RenderError) {
        }
    }

}
