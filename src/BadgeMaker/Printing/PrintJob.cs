/*
 * Stores print jobs as rows of the PrintJobs table and ties each row to a status check job.
 * Methods that take an optional transaction use it when one is given and leave commit and disposal
 * to the caller. Without one they open their own, commit on success and dispose in finally, so a
 * print job and its status check are removed together. Reads turn each row back into an immutable
 * PrintJobInfo. CreateStatusCheckForPrintJobAsync asks StatusCheckService for a check and then
 * writes the new job ID onto the row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using BadgeMaker.Configuration;
using BadgeMaker.StatusCheck;
using Data.DataStores;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Commands;
using Data.DataStores.Querying.Definitions;
using Logging;

namespace BadgeMaker.Printing
{
    /// <summary>
    /// Describes one print job immutably; either status check value may be null.
    /// </summary>
    public class PrintJobInfo
    {
        public Guid ID { get; }
        public StatusCheckIssuance? StatusCheckIssuance { get; }
        public long RecordID { get; }
        public Guid? StatusCheckJobID { get; }

        public PrintJobInfo(Guid id, long recordID, StatusCheckIssuance? statusCheckIssuance, Guid? statusCheckJobID)
        {
            ID = id;
            RecordID = recordID;
            StatusCheckIssuance = statusCheckIssuance;
            StatusCheckJobID = statusCheckJobID;
        }
    }

    class PrintJobService
    {
        IDataStore _dataStore;
        StatusCheckService _statusCheckService;
        ILogger _logger;

        public PrintJobService(IDataStore dataStore, StatusCheckService statusCheckService, ILogger logger)
        {
            _dataStore = dataStore;
            _statusCheckService = statusCheckService;
            _logger = logger;
        }

        public PrintJobInfo[] GetPrintJobInfos()
        {
            return GetPrintJobs();
        }

        public void RegisterPrintJob(PrintJobInfo printJobInfo, IDataStoreTransaction transaction = null)
        {
            // Casting to the shared query interface lets one call path serve both cases, and a
            // null transaction falls through to the data store itself.
            var store = (Data.DataStores.IQueryable)transaction ?? _dataStore;

            store.InsertData(new InsertDataCommand(DB.PrintJobs_Table,
                new Dictionary<string, object>
                {
                    { DB.PrintJobs_Table.Id_Column, printJobInfo.ID },
                    { DB.PrintJobs_Table.RecordId_Column, printJobInfo.RecordID },
                    { DB.PrintJobs_Table.StatusCheckIssuance_Column, printJobInfo.StatusCheckIssuance },
                    { DB.PrintJobs_Table.StatusCheckJobId_Column, printJobInfo.StatusCheckJobID }
                },
                FailureClause.Rollback
            ));
        }

        /// <summary>
        /// An unknown print job yields no creation results, which leads to the warning and a null
        /// return. The issuance defaults to AskUser when the job has none, and the print job ID is
        /// passed as the parent.
        /// </summary>
        public async Task<StatusCheckJobInfo> CreateStatusCheckForPrintJobAsync(Guid printJobID)
        {
            var printJobInfo = GetPrintJob(printJobID);
            // ConfigureAwait(false) means the row update below may run on a thread-pool thread
            // instead of the caller's context.
            var creationResults = printJobInfo == null ? new StatusCheckJobInfo[0] : await _statusCheckService.CreateStatusChecksAsync(new[] { (recordID: printJobInfo.RecordID, parentJobID: (Guid?)printJobInfo.ID, issuance: printJobInfo.StatusCheckIssuance ?? StatusCheckIssuance.AskUser) }).ConfigureAwait(false);
            var jobInfo = creationResults.FirstOrDefault();

            if (jobInfo == null)
            {
                _logger.Warning(string.Format("No Status Check created for print job {0}.", printJobID));
                return null;
            }

            _dataStore.UpdateData(new UpdateDataCommand(DB.PrintJobs_Table, new Dictionary<string, object> { { DB.PrintJobs_Table.StatusCheckJobId_Column, jobInfo.JobID } },
                Operation.Equal(new Identifier(DB.PrintJobs_Table, DB.PrintJobs_Table.Id_Column), printJobID), FailureClause.Halt
            ));

            return jobInfo;
        }

        public void RemovePrintJob(Guid printJobID, IDataStoreTransaction transaction = null)
        {
            // Only a transaction opened here is committed and disposed here.
            var commitOnCompletion = transaction == null;

            transaction = transaction ?? _dataStore.BeginTransaction();

            try
            {
                var printJobInfo = GetPrintJob(printJobID, transaction);

                // An unknown ID deletes nothing, yet the transaction is still committed.
                if (printJobInfo != null)
                {
                    transaction.DeleteData(new DeleteDataCommand(DB.PrintJobs_Table, Operation.Equal(new Identifier(DB.PrintJobs_Table, DB.PrintJobs_Table.Id_Column), printJobID)));
                    if (printJobInfo.StatusCheckJobID.HasValue)
                    {
                        // The linked status check is removed in the same transaction as the row.
                        _statusCheckService.RemoveStatusCheckJob(printJobInfo.StatusCheckJobID.Value, transaction);
                    }
                }

                if (commitOnCompletion)
                {
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                _logger.Warning(string.Format("Failed to remove print job {0}:", printJobID), ex);
                throw;
            }
            finally
            {
                if (commitOnCompletion)
                {
                    transaction.Dispose();
                }
            }
        }

        public void RemoveAllPrintJobs(IDataStoreTransaction transaction = null)
        {
            var commitOnCompletion = transaction == null;

            transaction = transaction ?? _dataStore.BeginTransaction();

            try
            {
                // Only jobs with an issuance or a linked check need status check cleanup. That
                // cleanup runs before the rows are deleted, inside the same transaction.
                var printJobsWithStatusCheck = GetPrintJobs(transaction: transaction).Where(printJobInfo => printJobInfo.StatusCheckIssuance != null || printJobInfo.StatusCheckJobID != null);
                foreach (var printJobInfo in printJobsWithStatusCheck)
                {
                    if (printJobInfo.StatusCheckJobID != null)
                    {
                        _statusCheckService.RemoveStatusCheckJob(printJobInfo.StatusCheckJobID.Value, transaction);
                    }
                    else
                    {
                        // A job with an issuance but no stored check ID may still have a check
                        // created with it as parent, because CreateStatusCheckForPrintJobAsync
                        // writes the ID only after creation. Such a check is removed by parent ID.
                        _statusCheckService.RemoveStatusCheckJobWithParentID(printJobInfo.ID, transaction);
                    }
                }
                // A single delete command without a filter clears the remaining rows.
                transaction.DeleteData(new DeleteDataCommand(DB.PrintJobs_Table));
                if (commitOnCompletion)
                {
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                _logger.Warning("Failed to remove print jobs:", ex);
                throw;
            }
            finally
            {
                if (commitOnCompletion)
                {
                    transaction.Dispose();
                }
            }
        }

        PrintJobInfo GetPrintJob(Guid printJobID, IDataStoreTransaction transaction = null)
        {
            return GetPrintJobs(Operation.Equal(new Identifier(DB.PrintJobs_Table, DB.PrintJobs_Table.Id_Column), printJobID), transaction).FirstOrDefault();
        }

        /// <summary>
        /// A null filter passes straight into the select command; GetPrintJobInfos and
        /// RemoveAllPrintJobs use this to read every row.
        /// </summary>
        PrintJobInfo[] GetPrintJobs(Expression filter = null, IDataStoreTransaction transaction = null)
        {
            var store = (Data.DataStores.IQueryable)transaction ?? _dataStore;

            return store.SelectData(new SelectDataCommand(
                    DB.PrintJobs_Table, null, null, filter)).Rows
                .OfType<DataRow>().Select(row =>
                {
                    // Guid.Parse throws FormatException for an ID that is not a GUID, which fails
                    // the whole read.
                    var id = Guid.Parse(Convert.ToString(row[DB.PrintJobs_Table.Id_Column]));
                    var recordID = Convert.ToInt64(row[DB.PrintJobs_Table.RecordId_Column]);
                    // Enum.TryParse accepts a member name or its numeric text, so the text AskUser
                    // gives StatusCheckIssuance.AskUser. A null or unrecognised value gives null
                    // instead of throwing.
                    var statusCheckIssuance = Enum.TryParse(Convert.ToString(row[DB.PrintJobs_Table.StatusCheckIssuance_Column]), out StatusCheckIssuance result) ? (StatusCheckIssuance?)result : null;
                    // An empty or malformed status check job ID likewise becomes null.
                    var statusCheckJobID = Guid.TryParse(Convert.ToString(row[DB.PrintJobs_Table.StatusCheckJobId_Column]), out Guid statusCheckJobId) ? statusCheckJobId : (Guid?)null;

                    return new PrintJobInfo(id, recordID, statusCheckIssuance, statusCheckJobID);
                }).ToArray();
        }
    }
}
