using System;
using System.Collections.Generic;
using System.Linq;
using BadgeMaker.Configuration;
using Logging;
using BMOnlineServices;
using Data.DataStores;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Commands;
using Newtonsoft.Json;

namespace BadgeMaker.StatusCheck {

    /// <summary>
    /// Represents a status check job tracked by the status check job store.
    /// </summary>
    public class StatusCheckJob {

        /// <summary>
        /// Gets the ID of the status check job.
        /// </summary>
        public Guid JobID { get; }

        /// <summary>
        /// Gets the ID of the record associated with the job.
        /// </summary>
        public long RecordID { get; }

        /// <summary>
        /// Gets the type of the status check job.
        /// </summary>
        public StatusCheckJobType Type { get; }

        /// <summary>
        /// Gets the ID of the parent job associated with the status check job.
        /// </summary>
        public Guid? ParentJobID { get; }

        /// <summary>
        /// Gets or sets the current status of the status check job.
        /// </summary>
        public StatusCheckJobStatus Status { get; set; }

        /// <summary>
        /// Gets or sets the response code from the status check server.
        /// </summary>
        public ResultCode? ResponseCode { get; set; }

        /// <summary>
        /// Gets or sets the unique URL for the status check.
        /// </summary>
        public string StatusCheckUrl { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="StatusCheckJob"/> class.
        /// </summary>
        /// <param name="id">The ID of the status check job.</param>
        /// <param name="recordID">The ID of the record associated with the job.</param>
        /// <param name="type">The type of status check job.</param>
        /// <param name="parentJobID">The ID of the parent job associated with the status check job.</param>
        public StatusCheckJob(Guid id, long recordID, StatusCheckJobType type, Guid? parentJobID) {
            JobID = id;
            RecordID = recordID;
            Type = type;
            ParentJobID = parentJobID;
        }
    }

    /// <summary>
    /// Provides basic read-only information about a status check job.
    /// </summary>
    public class StatusCheckJobInfo {

        /// <summary>
        /// Gets the ID of the job.
        /// </summary>
        public Guid JobID { get; }

        /// <summary>
        /// Gets the ID of the record associated with the job.
        /// </summary>
        public long RecordID { get; }

        /// <summary>
        /// Gets the type of status check job.
        /// </summary>
        public StatusCheckJobType Type { get; }

        /// <summary>
        /// Gets the ID of the parent status check job associated with this job.
        /// </summary>
        public Guid? ParentJobID { get; }

        /// <summary>
        /// Gets the current status of the job.
        /// </summary>
        public StatusCheckJobStatus Status { get; }

        /// <summary>
        /// Gets the response code received from the status check server.
        /// </summary>
        public ResultCode? ResponseCode { get; }

        /// <summary>
        /// Gets the unique URL for the status check.
        /// </summary>
        public string StatusCheckUrl { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="StatusCheckJobInfo"/> class.
        /// </summary>
        /// <param name="jobID">The ID of the job.</param>
        /// <param name="recordID">The ID of the record associated with the job.</param>
        /// <param name="type">The type of status check job.</param>
        /// <param name="parentJobID">The ID of the parent status check job associated with this job.</param>
        /// <param name="status">The current status of the job.</param>
        /// <param name="responseCode">The response code received from the status check server.</param>
        /// <param name="statusCheckUrl">The unique URL for the status check.</param>
        public StatusCheckJobInfo(Guid jobID, long recordID, StatusCheckJobType type, Guid? parentJobID,
            StatusCheckJobStatus status, ResultCode? responseCode, string statusCheckUrl) {
            JobID = jobID;
            RecordID = recordID;
            Type = type;
            ParentJobID = parentJobID;
            Status = status;
            ResponseCode = responseCode;
            StatusCheckUrl = statusCheckUrl;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StatusCheckJobInfo"/> class.
        /// </summary>
        /// <param name="job">The job represented by the <see cref="StatusCheckJobInfo"/>.</param>
        public StatusCheckJobInfo(StatusCheckJob job)
            : this(job.JobID, job.RecordID, job.Type, job.ParentJobID, job.Status, job.ResponseCode, job.StatusCheckUrl) {
        }
    }

    /// <summary>
    /// Persists status check jobs and per-record comparison data in the data store. Job writes can
    /// join a caller's transaction; comparison data writes go straight to the store.
    /// </summary>
    internal class StatusCheckJobStore {
        private IDataStore _dataStore;
        private ILogger _logger;

        public StatusCheckJobStore(IDataStore dataStore, ILogger logger) {
            _dataStore = dataStore;
            _logger = logger;
        }

        public StatusCheckJob[] GetAllJobs() {
            return GetJobs();
        }

        /// <summary>
        /// Returns only jobs that have this parent and one of the listed types; both conditions
        /// must hold.
        /// </summary>
        public StatusCheckJob[] GetChildJobs(Guid parentJobID, params StatusCheckJobType[] jobTypes) {
            return GetJobs(Operation.And(
                Operation.Equal(new Identifier(DB.StatusCheckJobs_Table, DB.StatusCheckJobs_Table.ParentId_Column), parentJobID),
                Operation.In(new Identifier(DB.StatusCheckJobs_Table, DB.StatusCheckJobs_Table.Type_Column), jobTypes)
            ));
        }

        /// <summary>
        /// The Replace failure clause lets saving a job whose ID already exists overwrite that row.
        /// This serves both first save and later status updates. When a transaction is given, the
        /// insert runs on it; otherwise it runs directly on the store.
        /// </summary>
        public void SaveJob(StatusCheckJob job, IDataStoreTransaction transaction = null) {
            (transaction ?? _dataStore)
                .InsertData(new InsertDataCommand(DB.StatusCheckJobs_Table, new Dictionary<string, object> {
                    [DB.StatusCheckJobs_Table.Id_Column] = job.JobID,
                    [DB.StatusCheckJobs_Table.RecordId_Column] = job.RecordID,
                    [DB.StatusCheckJobs_Table.Type_Column] = job.Type,
                    [DB.StatusCheckJobs_Table.ParentId_Column] = job.ParentJobID,
                    [DB.StatusCheckJobs_Table.Status_Column] = job.Status,
                    [DB.StatusCheckJobs_Table.ResponseCode_Column] = job.ResponseCode,
                    [DB.StatusCheckJobs_Table.StatusCheckUrl_Column] = job.StatusCheckUrl,
                }, FailureClause.Replace));
        }

        public void RemoveJob(Guid jobID, IDataStoreTransaction transaction = null) {
            // A transaction is opened here only when the caller did not supply one. A supplied
            // transaction belongs to the caller, who must commit and dispose it.
            var isLocalTransaction = transaction == null;
            transaction = transaction ?? _dataStore.BeginTransaction();
            try {
                transaction.DeleteData(new DeleteDataCommand(DB.StatusCheckJobs_Table,
                    where: Operation.Equal(new Identifier(DB.StatusCheckJobs_Table, DB.StatusCheckJobs_Table.Id_Column), jobID)
                ));
                if (isLocalTransaction) {
                    transaction.Commit();
                }
            } catch (Exception ex) {
                _logger.Warning($"Failed to remove status check job with ID {jobID}:", ex);
                // The exception is rethrown after logging, so callers still see the failure with
                // its original stack.
                throw;
            } finally {
                if (isLocalTransaction) {
                    transaction.Dispose();
                }
            }
        }

        /// <summary>
        /// Deletes every job whose parent is the given ID, but not the parent job itself.
        /// Transaction ownership follows the same rule as RemoveJob.
        /// </summary>
        public void RemoveJobWithParentID(Guid parentJobID, IDataStoreTransaction transaction = null) {
            var isLocalTransaction = transaction == null;
            transaction = transaction ?? _dataStore.BeginTransaction();
            try {
                transaction.DeleteData(new DeleteDataCommand(DB.StatusCheckJobs_Table,
                    where: Operation.Equal(new Identifier(DB.StatusCheckJobs_Table, DB.StatusCheckJobs_Table.ParentId_Column), parentJobID)
                ));
                if (isLocalTransaction) {
                    transaction.Commit();
                }
            } catch (Exception ex) {
                _logger.Warning($"Failed to remove status check job with parent ID {parentJobID}:", ex);
                throw;
            } finally {
                if (isLocalTransaction) {
                    transaction.Dispose();
                }
            }
        }

        public StatusCheckComparisonData GetStatusCheckComparisonData(long recordID) {
            var data = _dataStore.SelectData(new SelectDataCommand(DB.StatusCheckComparisonData_Table,
                    columns: new string[] {
                        DB.StatusCheckComparisonData_Table.Data_Column
                    },
                    filter: Operation.Equal(new Identifier(DB.StatusCheckComparisonData_Table.RecordId_Column), recordID)
                ));
            // A record with no stored comparison data returns null rather than throwing.
            if (data.Rows.Count == 0) {
                return null;
            }
            // Only the first row is used if more than one exists for the record.
            return DeserializeComparisonData(Convert.ToString(data.Rows[0][DB.StatusCheckComparisonData_Table.Data_Column]));
        }

        public void SaveStatusCheckComparisonData(StatusCheckComparisonData comparisonData) {
            // Existing data for the record is deleted first so that at most one row per record
            // remains. The reader only ever looks at the first row.
            RemoveStatusCheckComparisonData(comparisonData.RecordID);
            _dataStore.InsertData(new InsertDataCommand(DB.StatusCheckComparisonData_Table, new Dictionary<string, object> {
                [DB.StatusCheckComparisonData_Table.RecordId_Column] = comparisonData.RecordID,
                [DB.StatusCheckComparisonData_Table.Data_Column] = SerializeComparisonData(comparisonData),
            }, FailureClause.Rollback));
        }

        /// <summary>
        /// Removes all comparison rows for the record; a record with none is left unchanged.
        /// </summary>
        public void RemoveStatusCheckComparisonData(long recordID) {
            _dataStore.DeleteData(new DeleteDataCommand(DB.StatusCheckComparisonData_Table,
                where: Operation.Equal(new Identifier(DB.StatusCheckComparisonData_Table.RecordId_Column), recordID)
            ));
        }

        /// <summary>
        /// A null filter selects every row. Each row is rebuilt into a new StatusCheckJob, so
        /// changing a returned job alters nothing stored until it is saved again.
        /// </summary>
        private StatusCheckJob[] GetJobs(Expression filter = null) {
            return _dataStore.SelectData(new SelectDataCommand(DB.StatusCheckJobs_Table,
                columns: new string[] {
                    DB.StatusCheckJobs_Table.Id_Column,
                    DB.StatusCheckJobs_Table.RecordId_Column,
                    DB.StatusCheckJobs_Table.Type_Column,
                    DB.StatusCheckJobs_Table.ParentId_Column,
                    DB.StatusCheckJobs_Table.Status_Column,
                    DB.StatusCheckJobs_Table.ResponseCode_Column,
                    DB.StatusCheckJobs_Table.StatusCheckUrl_Column
                },
                filter: filter
            )).Rows.Cast<System.Data.DataRow>().Select(row => {
                // Guid.Parse throws on a malformed ID, so a bad row aborts the entire read.
                var id = Guid.Parse(Convert.ToString(row[DB.StatusCheckJobs_Table.Id_Column]));
                var recordID = Convert.ToInt64(row[DB.StatusCheckJobs_Table.RecordId_Column]);
                // Enum.Parse accepts either the member name or its numeric value, but throws on
                // anything else. One unreadable row therefore fails the whole query.
                var type = (StatusCheckJobType) Enum.Parse(typeof(StatusCheckJobType),
                    Convert.ToString(row[DB.StatusCheckJobs_Table.Type_Column]));
                // A null parent column, or any value that does not parse as a GUID, yields a job
                // with no parent instead of throwing. This makes the parent optional, unlike the
                // job's own ID.
                Guid? parentID = Guid.TryParse(Convert.ToString(row[DB.StatusCheckJobs_Table.ParentId_Column]), out Guid jobID) ? jobID : default(Guid?);
                // Status is required in the same way as Type: an unparseable value throws instead
                // of defaulting.
                var status = (StatusCheckJobStatus) Enum.Parse(typeof(StatusCheckJobStatus),
                    Convert.ToString(row[DB.StatusCheckJobs_Table.Status_Column]));
                // Like the parent ID, the response code is optional: any value that does not parse
                // as a ResultCode gives null. Enum.TryParse also accepts numeric strings,
                // including numbers with no named member.
                ResultCode? responseCode = Enum.TryParse(Convert.ToString(row[DB.StatusCheckJobs_Table.ResponseCode_Column]), out ResultCode resultCode) ? resultCode : default(ResultCode?);
                var statusCheckUrl = Convert.ToString(row[DB.StatusCheckJobs_Table.StatusCheckUrl_Column]);
                return new StatusCheckJob(id, recordID, type, parentID) {
                    Status = status,
                    ResponseCode = responseCode,
                    StatusCheckUrl = statusCheckUrl,
                };
            }).ToArray();
        }

        /// <summary>
        /// Comparison data is stored as a single JSON string column, so its shape must stay
        /// readable by DeserializeComparisonData.
        /// </summary>
        private static string SerializeComparisonData(StatusCheckComparisonData comparisonData) {
            return JsonConvert.SerializeObject(comparisonData);
        }

        private static StatusCheckComparisonData DeserializeComparisonData(string json) {
            return JsonConvert.DeserializeObject<StatusCheckComparisonData>(json);
        }
    }

}
