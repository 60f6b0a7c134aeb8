/*
 * Runs a background pipeline that turns person records into digital ID documents (PDF, wallet pass
 * or managed credential), uploads them to the online service, revokes them, and copies their
 * server status into the Person table. Create and update jobs are registered in _jobs and the job
 * store, then pass through three dataflow stages: LoadData gathers record data and status checks,
 * GenerateDigitalID renders and zips the document, and UploadDigitalID sends it. Revoke jobs skip
 * the pipeline and run one by one in RevokingDigitalIDsAsync. Every job status change goes through
 * UpdateJobStatus, and Pause and Resume gate all processing.
 */
using BadgeMaker;
using BadgeMaker.Configuration;
using BadgeMaker.StatusCheck;
using BMOnlineServices;
using BMOnlineServices.DigitalID;
using Common.Extensions;
using Data.DataStores;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Commands;
using Data.DataStores.Querying.Definitions;
using Data.FileStores;
using Design;
using Design.Rendering;
using Design.Rendering.Errors;
using Design.Wallet;
using Logging;
using Newtonsoft.Json;
using PdfRendering;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace BadgeMaker.DigitalIDs
{
    /// <summary>
    /// The service starts paused. Nothing moves from the buffers into the stages, and no revoke
    /// request is sent, until Resume is called for the first time.
    /// </summary>
    internal class DigitalIdService : IDisposable
    {
        // Events
        public event Action<DigitalIdJob[]> JobsAdded;
        public event Action<DigitalIdJob[]> JobsRemoved;
        /// <summary>
        /// Raised from UpdateJobStatus on whichever thread moved the job, including dataflow worker
        /// threads. An exception thrown by a handler is logged and swallowed, so it cannot stop the
        /// job or the stage.
        /// </summary>
        public event DigitalIdJobStatusChangedHandler JobStatusChanged;
        /// <summary>
        /// Raised only after the Person table columns have been committed. Each save raises it
        /// once, with every record and document type it touched and the single status they now
        /// share.
        /// </summary>
        public event Action<(long RecordID, DigitalIdType DocumentType)[], DigitalIdStatus> DigitalIdStatusChanged;
        /// <summary>
        /// Carries the balance that the server returned in a successful create or update upload
        /// response.
        /// </summary>
        public event Action<decimal> CreditBalanceChanged;

        // Properties
        public bool IsPaused => _pauseTCS != null;
        
        /// <summary>
        /// Builds the three stages and links each transform block's output permanently to the next
        /// stage's buffer. The links from each buffer into its own stage are left unset, so no job
        /// moves until Resume creates them.
        /// </summary>
        public DigitalIdService(IProject project, OnlineServiceConnection serviceConnection, StatusCheckService statusCheckService, string licenseKey, string walletPassTeamIdentifier, IDataStore dataStore, IFileStore fileStore, ILogger logger)
        {
            _project = project;
            _serviceConnection = serviceConnection;
            _statusCheckService = statusCheckService;
            _licenseKey = licenseKey;
            _walletPassTeamIdentifier = walletPassTeamIdentifier;
            _digitalIdStore = new DigitalIdStore(dataStore, logger);
            _dataStore = dataStore;
            _fileStore = fileStore;
            _logger = logger;

            // Caps the generator and uploader input buffers. When one of these buffers is full,
            // the stage in front of it holds its output, so rendered jobs do not pile up in
            // memory.
            int defaultBoundedCapacity = 10;

            // This buffer is unbounded. AddJobs and RetryJobs can therefore Post batches without
            // blocking, even while the pipeline is paused.
            _dataLoaderBuffer = new BufferBlock<DigitalIdJob[]>();
            // BoundedCapacity = 1 makes each stage hold one item at a time. Together with the
            // bounded buffers, a stage pulls its next item only once the previous one has moved
            // on.
            _dataLoader = new TransformManyBlock<DigitalIdJob[], DigitalIdJob>(async jobs => await LoadData(jobs), new ExecutionDataflowBlockOptions { BoundedCapacity = 1 });
            _pdfGeneratorBuffer = new BufferBlock<DigitalIdJob>(new DataflowBlockOptions { BoundedCapacity = defaultBoundedCapacity });
            _pdfGenerator = new TransformManyBlock<DigitalIdJob, DigitalIdJob>(async job => await GenerateDigitalID(job), new ExecutionDataflowBlockOptions { BoundedCapacity = 1 });
            _uploaderBuffer = new BufferBlock<DigitalIdJob>(new DataflowBlockOptions { BoundedCapacity = defaultBoundedCapacity });
            _uploader = new ActionBlock<DigitalIdJob>(async job => await UploadDigitalID(job), new ExecutionDataflowBlockOptions { BoundedCapacity = 1 });

            // These links use the static DataflowBlock.LinkTo and discard the returned handles, so
            // they are never removed. Pause only cuts the links from each buffer into its stage.
            DataflowBlock.LinkTo(_dataLoader, _pdfGeneratorBuffer);
            DataflowBlock.LinkTo(_pdfGenerator, _uploaderBuffer);

            // A non-null _pauseTCS means the service is paused. Setting it here keeps processing
            // stopped until the first Resume clears it and links the buffers.
            _pauseTCS = new TaskCompletionSource<bool>();
        }

        /// <summary>
        /// Takes the pause gate out and completes it with false, which makes any revoke loop
        /// waiting on it stop. When the service is running the gate is already null, so this call
        /// does nothing.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _pauseTCS, null) is TaskCompletionSource<bool> tcs)
                tcs.SetResult(false);
        }

        public void Pause()
        {
            // CompareExchange installs a new gate only when the field is null, that is, while the
            // service is running. A second Pause while already paused therefore does nothing.
            // Disposing the links stops the buffers from offering more items, but an item already
            // inside a stage still finishes.
            if (Interlocked.CompareExchange(ref _pauseTCS, new TaskCompletionSource<bool>(), null) == null)
            {
                _dataLoaderLink.Dispose();
                _dataLoaderLink = null;
                _pdfGeneratorLink.Dispose();
                _pdfGeneratorLink = null;
                _uploaderLink.Dispose();
                _uploaderLink = null;
            }
        }

        public void Resume()
        {
            // Exchange clears the gate atomically, so only one of several concurrent Resume calls
            // goes ahead. Completing the gate with true wakes any waiting revoke loop, and
            // relinking lets the queued items flow into each stage again.
            if (Interlocked.Exchange(ref _pauseTCS, null) is TaskCompletionSource<bool> tcs)
            {
                tcs.SetResult(true);
                // Each LinkTo call returns a fresh handle. Pause later disposes these handles.
                _dataLoaderLink = _dataLoaderBuffer.LinkTo(_dataLoader);
                _pdfGeneratorLink = _pdfGeneratorBuffer.LinkTo(_pdfGenerator);
                _uploaderLink = _uploaderBuffer.LinkTo(_uploader);
            }
        }
        
        public void UpdateLicenseKey(string licenseKey)
        {
            // The key is read at each server call. Requests sent after this point use the new
            // value.
            _licenseKey = licenseKey;
        }

        public void RestoreUnfinishedJobs()
        {
            // Rebuilds jobs from the store's unfinished entries and hands them to AddJobs, which
            // queues them like new jobs. AddJobs skips any job whose ID is already in _jobs.
            var jobs = _digitalIdStore.GetUnfinishedJobs().Select(jobInfo => DigitalIdJob.FromJobInfo(jobInfo)).ToArray();
            AddJobs(jobs);
        }

        public DigitalIdJobInfo[] GetDigitalIdJobInfos()
        {
            // Reads only the in-memory registry. Jobs removed after upload confirmation,
            // revocation or cancellation no longer appear.
            return _jobs.Values.Select(job => new DigitalIdJobInfo(job)).ToArray();
        }

        public DigitalIdJobInfo[] GetDigitalIdJobInfos(long recordID, DigitalIdJobType jobType)
        {
            // CreateDigitalIdJobsAsync uses this to find an existing job of the same kind for a
            // record before it creates another one.
            return _jobs.Values
                .Where(job => job.RecordID == recordID && job.Type == jobType)
                .Select(job => new DigitalIdJobInfo(job))
                .ToArray();
        }

        /// <summary>
        /// Asks for one job per record and per selected document type. Each pair is still subject
        /// to the checks in CreateDigitalIdJobsAsync.
        /// </summary>
        public Task<DigitalIdJobInfo[]> CreateDigitalIdsAsync(IEnumerable<long> recordIDs, DigitalIdType documentTypes, StatusCheckIssuance statusCheckIssuance)
        {
            return CreateDigitalIdJobsAsync(recordIDs, DigitalIdJobType.CreateDigitalID, documentTypes, statusCheckIssuance);
        }

        public Task<DigitalIdJobInfo[]> UpdateManagedCredentialsAsync(IEnumerable<long> recordIDs, StatusCheckIssuance statusCheckIssuance)
        {
            // Only managed credentials can be updated, so the document type is fixed here.
            return CreateDigitalIdJobsAsync(recordIDs, DigitalIdJobType.UpdateDigitalID, DigitalIdType.ManagedCredential, statusCheckIssuance);
        }

        public async Task<DigitalIdJobInfo[]> RevokeDigitalIdsAsync(IEnumerable<long> recordIDs, DigitalIdType types)
        {
            try
            {
                _logger.Info($"Revoking digital ID ({types}) for records [{string.Join(", ", recordIDs)}].");

                // Only document slots whose status is not None are revoked. A record with no
                // stored document of the requested type gets no job. Example: types
                // PDF|WalletPass, where only the wallet pass is Active, yields one revoke job.
                var digitalIDInfos = GetDigitalIdInfos(recordIDs, types)
                    .SelectMany(group => group)
                    .Where(digitalIdInfo => digitalIdInfo.Status != DigitalIdStatus.None)
                    .ToArray();

                if (!digitalIDInfos.Any())
                    return new DigitalIdJobInfo[0];

                var jobs = digitalIDInfos.Select(digitalId => DigitalIdJob.MakeRevokeJob(digitalId.RecordID, digitalId.DocumentID, digitalId.DocumentType)).ToArray();
                // AddJobs passes revoke jobs straight to RevokingDigitalIDsAsync instead of to the
                // dataflow pipeline.
                AddJobs(jobs);
                return jobs.Select(job => new DigitalIdJobInfo(job)).ToArray();
            }
            catch (Exception ex)
            {
                // Errors are logged and an empty array is returned, so the caller gets the same
                // result as when there is nothing to revoke.
                _logger.Warning($"Failed to revoke digital IDs for records: [{string.Join(", ", recordIDs)}] ({types}):", ex);
                return new DigitalIdJobInfo[0];
            }
        }

        public void RetryJobs(IEnumerable<Guid> jobIDs)
        {
            _logger.Info($"Retrying Digital ID jobs [{string.Join(", ", jobIDs)}].");

            // Moving a job to Canceled is the reset step. It succeeds only from
            // CancelableJobStatuses, so jobs that are Uploading, confirmed or already Canceled are
            // left alone. The Enqueued transition that follows then puts the remaining jobs back
            // at the start.
            var jobs = jobIDs.Select(jobId => _jobs.TryGetValue(jobId, out var job) ? job : null)
                .Where(job => job != null && UpdateJobStatus(job, DigitalIdJobStatus.Canceled, CancelableJobStatuses))
                .ToArray();

            if (!jobs.Any())
                return;

            // Registers the jobs in the job store again before queueing them, as AddJobs does for
            // new jobs.
            _digitalIdStore.RegisterJobs(jobs);

            // Retry PDF and Wallet Pass jobs

            foreach (var batch in jobs.Where(job => job.Type == DigitalIdJobType.CreateDigitalID || job.Type == DigitalIdJobType.UpdateDigitalID).GetBatches(50).Select(batch => batch.ToArray()))
            {
                // LoadData only accepts jobs that are Enqueued, so this status must be set before
                // the batch is posted.
                foreach (var job in batch)
                    UpdateJobStatus(job, DigitalIdJobStatus.Enqueued);

                // The unbounded buffer accepts the batch even while paused. The batch waits there
                // until Resume links the loader.
                _dataLoaderBuffer.Post(batch);
            }

            // Retry revoke jobs

            var revokeJobs = jobs.Where(job => job.Type == DigitalIdJobType.RevokeDigitalID).ToArray();

            // Revoke retries bypass the pipeline, as they do in AddJobs. The returned task is not
            // awaited, so this method returns while the revocation is still running.
            if (revokeJobs.Any())
                RevokingDigitalIDsAsync(revokeJobs);
        }

        public void CancelJobs(IEnumerable<Guid> jobIDs)
        {
            _logger.Info($"Canceling Digital ID jobs [{string.Join(", ", jobIDs)}].");

            var canceledJobs = new List<(long recordID, DigitalIdJobType jobType)>();

            foreach (var jobID in jobIDs)
            {
                if (_jobs.TryGetValue(jobID, out var job))
                {
                    // A job can be canceled only from a status in CancelableJobStatuses, so a job
                    // that is already Uploading finishes its upload. A job already inside a stage
                    // keeps running, but its next guarded transition expects an earlier status and
                    // fails, so the stage drops it. For example, LoadData's Enqueued to
                    // LoadingRecordData step fails and the job is filtered out.
                    if (UpdateJobStatus(job, DigitalIdJobStatus.Canceled, CancelableJobStatuses))
                    {
                        // Removing the job also deletes it from the job store and drops any
                        // pending status check created for it.
                        RemoveJob(jobID);
                        canceledJobs.Add((job.RecordID, job.Type));
                    }
                }
            }
        }

        public async Task SynchronizeDigitalIdStatusesWithServerAsync()
        {
            // The compare-and-swap on the counter lets only one sync run at a time. A second
            // caller returns at once instead of waiting, and the finally block resets the counter.
            if (Interlocked.CompareExchange(ref _statusSynchronizationActionCount, 1, 0) != 0)
                return; // Only run one instance of this function at the same time

            try
            {
                // Each document type has its own ID and status columns, so each type is
                // synchronized with a separate query.
                var types = new[] { DigitalIdType.PDF, DigitalIdType.WalletPass, DigitalIdType.ManagedCredential };

                foreach (var type in types)
                {
                    var (idColumn, statusColumn) = GetIdAndStatusColumns(type);

                    await Task.Delay(1).ConfigureAwait(false); // force async operation

                    // Only records whose stored status is Available are checked. Records that are
                    // already Active, Revoked and so on are not sent to the server again.
                    var query = new SelectDataCommand(
                        DB.Person_Table,
                        columns: new[] { DB.Person_Table.Id_Column, idColumn },
                        filter: Operation.Equal(new Identifier(DB.Person_Table, statusColumn), DigitalIdStatus.Available));

                    var result = _dataStore.SelectData(query);

                    // Maps each record ID to its stored document ID. A value that is not a valid
                    // GUID becomes Guid.Empty and is still included in the request.
                    var recordDigitalIDs = result.Rows.Cast<DataRow>()
                        .ToDictionary(
                            row => Convert.ToInt64(row[DB.Person_Table.Id_Column]),
                            row => Guid.TryParse(Convert.ToString(row[idColumn]), out var id) ? id : Guid.Empty);

                    if (!recordDigitalIDs.Any())
                        continue;

                    var projectConfiguration = await _project.GetProjectConfigurationAsync().ConfigureAwait(false);

                    var digitalIdIDs = recordDigitalIDs.Select(kv => kv.Value).ToArray();

                    // Document IDs are sent to the server in batches. Each response holds statuses
                    // only for the IDs in its own batch.
                    foreach (var digitalIdIDsBatch in digitalIdIDs.GetBatches(200))
                    {
                        var response = await _serviceConnection.GetDigitalIDStatusesAsync(projectConfiguration.ProjectID, digitalIdIDsBatch.ToArray(), _licenseKey)
                            .ConfigureAwait(false);

                        if (response.Result == ResultCode.Success)
                        {
                            _logger.Info($"Retrieved digital ID statuses from server (batch size: {digitalIdIDsBatch.Count()}).");

                            var digitalIdStatuses = response.Data;

                            // Every record is scanned for each batch, but only records whose ID
                            // appears in this batch's response get a status. The others produce
                            // null and are dropped.
                            var recordDigitalIDStatuses = recordDigitalIDs
                                .Select(kv => (RecordID: kv.Key, DigitalID: kv.Value, NewStatus: digitalIdStatuses.TryGetValue(kv.Value, out var status) ? status : (BMOnlineServices.DigitalID.DigitalIDStatus?)null))
                                .Where(entry => entry.NewStatus != null);

                            // Groups records by their new status, so each distinct status is saved
                            // in one transaction. A server status of None is skipped, so those
                            // records stay Available. Example: records 1 and 2 are Active and
                            // record 3 is Rejected, which gives two saves.
                            var groups = recordDigitalIDStatuses
                                .GroupBy(entry => entry.NewStatus.Value, entry => entry.RecordID)
                                .Where(group => group.Key != BMOnlineServices.DigitalID.DigitalIDStatus.None)
                                .ToArray();

                            if (groups.Any())
                            {
                                foreach (var group in groups)
                                    SaveRecordDigitalIdStatus(group.Select(recordID => (recordID, type)), ConvertDigitalIdStatus(group.Key));
                            }
                        }
                        else
                        {
                            // A failed batch is only logged. The loop moves on to the next batch
                            // and the next document type.
                            _logger.Info($"Failed to get digital ID statuses from server (batch size: {digitalIdIDsBatch.Count()}, server response: {response.Result}).");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the whole run, including any document types not yet processed.
                // Statuses already saved stay saved.
                _logger.Warning($"Failed to get digital ID statuses from server:", ex);
            }
            finally
            {
                // Reset even after an exception, so that the next call can run.
                _statusSynchronizationActionCount = 0;
            }
        }


        // Private Methods

        private async Task<DigitalIdJobInfo[]> CreateDigitalIdJobsAsync(IEnumerable<long> recordIDs, DigitalIdJobType jobType, DigitalIdType documentTypes, StatusCheckIssuance statusCheckIssuance)
        {
            // None selects no document type, so nothing is queued and nothing is logged.
            if (documentTypes == DigitalIdType.None)
                return new DigitalIdJobInfo[0];

            // A revoke job type is routed to RevokeDigitalIdsAsync, which builds its jobs from the
            // stored document IDs instead.
            if (jobType == DigitalIdJobType.RevokeDigitalID)
                return await RevokeDigitalIdsAsync(recordIDs, documentTypes).ConfigureAwait(false);

            _logger.Info($"Creating Digital ID jobs of type {jobType} for records [{string.Join(", ", recordIDs)}].");

            // Get card design information for the specified records

            var cardDesignInfos = new Dictionary<long, CardDesignInfo>();

            // The card design for each record is read up front, so that the create branch can
            // check the design has the component it needs.
            var projectConfiguration = await _project.GetProjectConfigurationAsync().ConfigureAwait(false);

            using (var projectReadonlyView = await _project.GetDataViewAsync(recordIDs).ConfigureAwait(false))
            {
                var cardDesignInfosByID = projectConfiguration.CardDesigns.ToDictionary(cardDesignInfo => cardDesignInfo.ID, cardDesignInfo => cardDesignInfo);
                // A record without a card design, or whose design ID is missing from the project
                // configuration, maps to null instead of being left out.
                cardDesignInfos = projectReadonlyView.RecordInfos.ToDictionary(
                    recordInfo => recordInfo.ID,
                    recordInfo => recordInfo.CardDesignID.HasValue && cardDesignInfosByID.TryGetValue(recordInfo.CardDesignID.Value, out var cardDesignInfo) ? cardDesignInfo : null);
            }

            // Start jobs

            var jobsToCreate = new List<DigitalIdJob>();
            var resultJobs = new List<DigitalIdJobInfo>();
            // Splits the flags into single types in a fixed order. Example: PDF|ManagedCredential
            // gives [PDF, ManagedCredential].
            var documentTypesToStart = new[] { DigitalIdType.PDF, DigitalIdType.WalletPass, DigitalIdType.ManagedCredential }.Where(documentType => documentTypes.HasFlag(documentType)).ToArray();
            // Indexing this lookup with a record it does not contain returns an empty sequence, so
            // digitalIdInfo is null for such a record.
            var digitalIDInfos = GetDigitalIdInfos(recordIDs, documentTypes);

            foreach (var recordID in recordIDs)
            {
                foreach (var documentType in documentTypesToStart)
                {
                    // An existing job of the same kind and document type takes priority over the
                    // stored status and over creating a new job. Repeating a request therefore
                    // returns the existing job instead of adding a second one.
                    var existingJob = GetDigitalIdJobInfos(recordID, jobType).Where(jobInfo => jobInfo.DocumentType == documentType).FirstOrDefault();
                    var digitalIdInfo = digitalIDInfos[recordID].FirstOrDefault(idInfo => idInfo.DocumentType == documentType);

                    if (existingJob != null)
                    {
                        // Existing jobs

                        if (existingJob.Status.IsFailedStatus())
                        {
                            // A failed job is restarted. The returned info is built by hand with
                            // the Enqueued status, because existingJob was read before the retry.
                            RetryJobs(new[] { existingJob.JobID });
                            resultJobs.Add(new DigitalIdJobInfo(existingJob.JobID, existingJob.JobType, existingJob.DocumentType, existingJob.DocumentID, existingJob.RecordID, existingJob.StatusCheckIssuance, DigitalIdJobStatus.Enqueued, existingJob.EmailAddress, existingJob.RenderError));
                        }
                        else
                        {
                            // A job that is still pending or running is returned as it is.
                            resultJobs.Add(existingJob);
                        }
                    }
                    else if (digitalIdInfo != null && digitalIdInfo.Status.IsAvailableOrActiveStatus())
                    {
                        // Existing digital ids

                        if (jobType == DigitalIdJobType.UpdateDigitalID && documentType == DigitalIdType.ManagedCredential)
                        {
                            // An update reuses the stored document ID, so the request targets the
                            // same credential on the server.
                            var job = DigitalIdJob.MakeUpdateJob(recordID, digitalIdInfo.DocumentID, documentType, statusCheckIssuance);
                            jobsToCreate.Add(job);
                            resultJobs.Add(new DigitalIdJobInfo(job));
                        }
                        else if (jobType == DigitalIdJobType.UpdateDigitalID)
                        {
                            // Reached for an update of a PDF or wallet pass that already has an
                            // available or active document. No job is created.
                            _logger.Warning($"Unable to update Digital ID for record #{recordID}, no existing active Digital ID found.");
                        }
                        else
                        {
                            // A create request for a slot that is already available or active is
                            // refused. The existing document must be revoked first.
                            _logger.Warning($"Unable to create {documentType} for record #{recordID}, existing Digital ID must be revoked first.");
                        }
                    }
                    else if (jobType == DigitalIdJobType.CreateDigitalID)
                    {
                        // New digital ids

                        if (cardDesignInfos.TryGetValue(recordID, out var cardDesignInfo))
                        {
                            // Validating that the selected card design actually has a Digital ID or Wallet Pass as this cannot be enforced in the DialogHost

                            if ((documentType == DigitalIdType.PDF && cardDesignInfo?.HasValidDigitalIdComponent == true) ||
                                (documentType == DigitalIdType.WalletPass && cardDesignInfo?.HasWalletPass == true) ||
                                (documentType == DigitalIdType.ManagedCredential)) // All card designs supports generating Managed Credentials
                            {
                                // Card design has required component

                                var job = DigitalIdJob.MakeCreateJob(recordID, Guid.NewGuid(), documentType, statusCheckIssuance);
                                // The continue below skips the warning that follows this block;
                                // every other path through this branch reaches it. A managed
                                // credential passes even when the record's design maps to null,
                                // and GenerateDigitalID later stops such a job.
                                jobsToCreate.Add(job);
                                resultJobs.Add(new DigitalIdJobInfo(job));
                                continue;
                            }
                        }

                        // Reached when the record has no entry in cardDesignInfos, or when its
                        // design lacks the required component.
                        _logger.Warning($"Unable to create {documentType} for record #{recordID}, card design does not contain the required component.");
                    }
                    else
                    {
                        // Unsupported combination

                        _logger.Warning($"Unable to update {documentType} for record #{recordID}, only Managed Credentials can be updated.");
                    }
                }
            }

            // New jobs are added in one call after the loop, so they are registered and batched
            // together. Retried jobs were already requeued by RetryJobs inside the loop.
            AddJobs(jobsToCreate);

            return resultJobs.ToArray();
        }

        /// <summary>
        /// First stage of the pipeline. It takes one batch and moves each job from Enqueued to
        /// LoadingRecordData. It then fills in the card design, record data, email, biometric
        /// images and status check URL, and returns only the jobs that reached RecordDataLoaded.
        /// The TransformManyBlock sends each returned job to the generator buffer separately.
        /// </summary>
        private async Task<IEnumerable<DigitalIdJob>> LoadData(DigitalIdJob[] jobs)
        {
            try
            {
                _logger.Info($"Loading record data for digital ID jobs, for records [{string.Join(", ", jobs.Select(job => job.RecordID))}].");

                // Update job statuses
                foreach (var job in jobs)
                    UpdateJobStatus(job, DigitalIdJobStatus.LoadingRecordData, DigitalIdJobStatus.Enqueued);

                // Drops every job whose transition failed, such as one canceled while waiting in
                // the buffer. Those jobs take no further part in this batch.
                jobs = jobs.Where(job => job.Status == DigitalIdJobStatus.LoadingRecordData).ToArray();

                // Load project configuration
                var projectConfiguration = await _project.GetProjectConfigurationAsync().ConfigureAwait(false);

                // Get PersonRecord objects for record IDs belonging to the jobs
                var emailColumn = projectConfiguration.DigitalIdConfiguration.EmailColumn;
                var recordIDs = jobs.Select(job => job.RecordID).ToArray();
                var personRecords = await _project.GetPersonRecordsAsync(recordIDs).ConfigureAwait(false);
                var personRecordsByID = personRecords.ToDictionary(personRecord => personRecord.ID, personRecord => personRecord);

                // Query project for card design IDs for the records in jobs
                using (var projectReadonlyView = await _project.GetDataViewAsync(recordIDs).ConfigureAwait(false))
                {
                    var cardDesignInfosByID = projectConfiguration.CardDesigns.ToDictionary(cardDesignInfo => cardDesignInfo.ID, cardDesignInfo => cardDesignInfo);
                    // A job whose record has no design, or whose design ID is unknown, keeps a
                    // null CardDesignInfo. GenerateDigitalID stops such a job.
                    var cardDesignIDsByRecordID = projectReadonlyView.RecordInfos.ToDictionary(recordInfo => recordInfo.ID, recordInfo => recordInfo.CardDesignID);
                    
                    foreach (var job in jobs)
                        if (cardDesignIDsByRecordID.TryGetValue(job.RecordID, out var cardDesignID) && cardDesignID != null && cardDesignInfosByID.TryGetValue(cardDesignID.Value, out var cardDesignInfo))
                            job.CardDesignInfo = cardDesignInfo;
                }

                // Load data for jobs (records, images, etc.)
                foreach (var job in jobs)
                {
                    // A record missing from the loaded records fails only this job. The rest of
                    // the batch continues.
                    if (!personRecordsByID.TryGetValue(job.RecordID, out var personRecord))
                    {
                        _logger.Warning($"Failed to load record data for record #{job.RecordID}, for digital ID job #{job.JobID}.");
                        UpdateJobStatus(job, DigitalIdJobStatus.RecordDataLoadingFailed, DigitalIdJobStatus.LoadingRecordData);
                        continue;
                    }

                    try
                    {
                        job.RecordData = GetRecordData(personRecord);

                        // The email column comes from the project's digital ID configuration and
                        // is looked up among GetRecordData's FullColumnName keys. A missing,
                        // non-string or empty value sets MissingContactInformation, which ends the
                        // job's path at this stage.
                        if (job.RecordData.TryGetValue(emailColumn.FullColumnName, out var emailAddress) && emailAddress is string email && !string.IsNullOrEmpty(email))
                        {
                            job.EmailAddress = email;
                            UpdateJobStatus(job, DigitalIdJobStatus.RecordDataLoaded, DigitalIdJobStatus.LoadingRecordData);
                        }
                        else
                        {
                            UpdateJobStatus(job, DigitalIdJobStatus.MissingContactInformation, DigitalIdJobStatus.LoadingRecordData);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning($"Failed to store record data for record #{job.RecordID}, for digital ID job #{job.JobID}.", ex);
                        UpdateJobStatus(job, DigitalIdJobStatus.RecordDataLoadingFailed, DigitalIdJobStatus.LoadingRecordData);
                    }

                    try
                    {
                        // Biometric images are loaded for every job that has a person record,
                        // including one that just failed. A load error is only logged and leaves
                        // the image null, and the biometric callback then resolves it to no image.
                        if (projectConfiguration.BiometricSettings.PassportPhotosEnabled)
                            job.PassportPhoto = await _project.GetBiometricImageAsync(personRecord.ID, BadgeMaker.Configuration.BiometricImageType.PassportPhoto).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        _logger.Warning($"Failed to load passport photo for record #{job.RecordID}, for digital ID job #{job.JobID}.");
                    }

                    try
                    {
                        if (projectConfiguration.BiometricSettings.SignaturesEnabled)
                            job.Signature = await _project.GetBiometricImageAsync(personRecord.ID, BadgeMaker.Configuration.BiometricImageType.Signature).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        _logger.Warning($"Failed to load signature for record #{job.RecordID}, for digital ID job #{job.JobID}.");
                    }
                }

                // Create status checks for records for which Status Check should be added when Digital ID/Wallet pass is issued
                try
                {
                    // Only one status check is made per record. Jobs are grouped by record ID, and
                    // only the first job's ID and issuance setting are passed, with that job's ID
                    // as the parent. Example: PDF and wallet pass jobs for record 5 produce one
                    // tuple that carries the PDF job's ID when the PDF job comes first.
                    var statusCheckTuples = jobs.Where(job => job.Status == DigitalIdJobStatus.RecordDataLoaded && job.CardDesignInfo?.HasStatusCheckBinding == true).GroupBy(job => job.RecordID, job => (job.RecordID, (Guid?)job.JobID, job.StatusCheckIssuance)).Select(group => group.First()).ToArray();
                    if (statusCheckTuples.Any())
                    {
                        // Results are matched back by record, so every job for that record gets
                        // the same status check URL.
                        var statusCheckJobsByRecordID = (await _statusCheckService.CreateStatusChecksAsync(statusCheckTuples).ConfigureAwait(false)).ToDictionary(statusCheckJob => statusCheckJob.RecordID, statusCheckJob => statusCheckJob);
                        foreach (var job in jobs)
                        {
                            if (statusCheckJobsByRecordID.TryGetValue(job.RecordID, out var statusCheckJob))
                            {
                                // With any other result the job keeps RecordDataLoaded and goes on
                                // without a status check URL. Only the exception path below fails
                                // jobs.
                                if (statusCheckJob.Status == StatusCheckJobStatus.Success || statusCheckJob.Status == StatusCheckJobStatus.NoActionRequired)
                                {
                                    job.SpecialData = new Dictionary<DataBindingSource, string>();
                                    job.SpecialData[DataBindingSource.StatusCheckUrl] = statusCheckJob.StatusCheckUrl;
                                }
                                else
                                {
                                    _logger.Warning($"Failed to create Status Check for record #{job.RecordID}: {statusCheckJob.ResponseCode}.");
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warning($"Failed to create Status Checks for digital jobs:", ex);
                    // Because of the expected status, only jobs still in RecordDataLoaded change.
                    // Jobs that already failed keep their own status.
                    foreach (var job in jobs)
                        UpdateJobStatus(job, DigitalIdJobStatus.StatusCheckCreationFailed, DigitalIdJobStatus.RecordDataLoaded);
                }

                // Only jobs that finished loading move on. A job in any other status stops here
                // until it is retried.
                return jobs.Where(job => job.Status == DigitalIdJobStatus.RecordDataLoaded).ToArray();
            }
            catch (Exception ex)
            {
                _logger.Warning($"Failed to load record data for digital jobs:", ex);

                // jobs may already be the filtered array here. A job that has moved past
                // LoadingRecordData is unaffected, because the transition expects that status.
                foreach (var job in jobs)
                    UpdateJobStatus(job, DigitalIdJobStatus.RecordDataLoadingFailed, DigitalIdJobStatus.LoadingRecordData);

                return Array.Empty<DigitalIdJob>();
            }
        }

        /// <summary>
        /// Second stage. It renders one job's document from its card design and packs it into an
        /// in-memory zip stored in DigitalIDPackage. Returning an empty array drops the job from
        /// the pipeline, and returning the job sends it to the uploader buffer.
        /// </summary>
        private async Task<IEnumerable<DigitalIdJob>> GenerateDigitalID(DigitalIdJob job)
        {
            try
            {
                _logger.Info($"Generating digital ID {job.DocumentType} for record #{job.RecordID}, job #{job.JobID}.");

                // Verify input parameters
                if (job.RecordData == null || job.CardDesignInfo == null)
                {
                    // This return leaves the job's status unchanged at RecordDataLoaded.
                    _logger.Warning($"No record data or card design found for digital ID job for record {job.RecordID}.");
                    return Array.Empty<DigitalIdJob>();
                }

                // Managed credential jobs skip this check. A PDF or wallet pass job whose design
                // lacks the component is marked MissingDesignComponent and stops here.
                if (job.DocumentType == DigitalIdType.PDF && !job.CardDesignInfo.HasValidDigitalIdComponent ||
                    job.DocumentType == DigitalIdType.WalletPass && !job.CardDesignInfo.HasWalletPass)
                {
                    _logger.Warning($"Invalid job for record {job.RecordID}: associated card design does not contain a {job.DocumentType} component.");
                    UpdateJobStatus(job, DigitalIdJobStatus.MissingDesignComponent);
                    return Array.Empty<DigitalIdJob>();
                }

                // Update Job Status
                if (!UpdateJobStatus(job, DigitalIdJobStatus.GeneratingDocument, DigitalIdJobStatus.RecordDataLoaded))
                {
                    // This transition fails when the job was canceled or moved while it waited in
                    // the generator buffer.
                    _logger.Warning($"Failed to update digital ID job status to {DigitalIdJobStatus.GeneratingDocument} for record {job.RecordID}.");
                    return Array.Empty<DigitalIdJob>();
                }

                // Declared outside the try, so that the finally block can delete the unpacked
                // design folder on every exit path.
                string temporaryDirectory = null;
                try
                {
                    // Download card design file from the server

                    temporaryDirectory = UnpackArchiveToTemporaryDirectory(await _project.GetCardDesignAsync(job.CardDesignInfo.ID).ConfigureAwait(false));
                    var cardDesignPath = GetCardDesignPath(temporaryDirectory);
                    var cardDesign = CardDesignParser.Parse(cardDesignPath);

                    // Set up rendering resource loader

                    var cardDesignFolderPath = Path.GetDirectoryName(cardDesignPath);

                    // SpecialData is null unless LoadData set a status check URL, in which case an
                    // empty dictionary is passed instead.
                    var resolveDataCallback = new ResolveDataCallback(job.CardDesignInfo.MakeResolveDataCallback(job.RecordData, job.SpecialData ?? new Dictionary<DataBindingSource, string>()));
                    var resolveBiometricImageCallback = MakeBiometricImageResolveCallback(job.PassportPhoto, job.Signature);
                    var applyEncryptionCallback = new ApplyEncryptionCallback(job.CardDesignInfo.MakeEncryptionCallback());

                    // Render the document and package it for upload

                    var fontResourcesPath = Path.Combine(cardDesignFolderPath, "Fonts");
                    // Fonts and images are looked up in these subfolders of the unpacked design.
                    var imageResourcesPath = Path.Combine(cardDesignFolderPath, "Images");

                    // The loader and the rendered stream are both disposed once the package is
                    // built. CreateDigitalIDPackage copies the content into its own memory stream
                    // first.
                    using (var resourceLoader = new CardDesignFolderResourceLoader(fontResourcesPath, imageResourcesPath, resolveDataCallback, resolveBiometricImageCallback, applyEncryptionCallback, 1, null))
                    using (var content = GetDocumentContentStream(job, cardDesign, resourceLoader, _walletPassTeamIdentifier))
                    {
                        job.DigitalIDPackage = CreateDigitalIDPackage(job.DocumentType, content);
                    }

                    // Update status
                    if (!UpdateJobStatus(job, DigitalIdJobStatus.DocumentGenerated, DigitalIdJobStatus.GeneratingDocument))
                        return Array.Empty<DigitalIdJob>();
                }
                catch (Exception ex)
                {
                    // A RenderException's error is kept on the job, so the JobStatusChanged event
                    // raised by the failed transition reports it.
                    if (ex is RenderException rex)
                        job.RenderError = rex.Error;

                    _logger.Warning($"Failed to generate {job.DocumentType} for record #{job.RecordID}, for digital ID job #{job.JobID}:", ex);
                    UpdateJobStatus(job, DigitalIdJobStatus.DocumentGeneratingFailed, DigitalIdJobStatus.GeneratingDocument);
                    return Array.Empty<DigitalIdJob>();
                }
                finally
                {
                    // Delete temporary unpacked archive
                    try
                    {
                        // Null when the failure happened before the unpacked folder path was
                        // returned. A delete error is only logged.
                        if (temporaryDirectory != null)
                            Directory.Delete(temporaryDirectory, true);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning($"Failed to delete temporary card design folder '{temporaryDirectory}':", ex);
                    }
                }

                _logger.Info($"Generated digital ID {job.DocumentType} for record #{job.RecordID}, job #{job.JobID}.");

                // Send the job along the pipeline
                return new[] { job };
            }
            catch (Exception ex)
            {
                // Catches failures outside the inner block. The failed transition applies only if
                // the job had already reached GeneratingDocument.
                _logger.Warning($"Failed to create digital ID {job.DocumentType} (record: {job.RecordID}, ID: {job.JobID}):", ex);
                UpdateJobStatus(job, DigitalIdJobStatus.DocumentGeneratingFailed, DigitalIdJobStatus.GeneratingDocument);
                return Array.Empty<DigitalIdJob>();
            }
        }

        /// <summary>
        /// Final stage. It sends a create or update request with the zipped document. On success it
        /// writes the document ID and the Available status to the record, confirms and removes the
        /// job, reports the credit balance and runs triggers.
        /// </summary>
        private async Task UploadDigitalID(DigitalIdJob job)
        {
            try
            {
                _logger.Info($"Uploading digital ID {job.DocumentType} (record: {job.RecordID}, ID: {job.JobID}).");

                // A job without a package returns here with its status unchanged.
                if (job.DigitalIDPackage == null)
                {
                    _logger.Warning($"No digital ID {job.DocumentType} was created for record {job.RecordID}.");
                    return;
                }

                // A canceled job fails this DocumentGenerated check and is not uploaded.
                if (!UpdateJobStatus(job, DigitalIdJobStatus.Uploading, DigitalIdJobStatus.DocumentGenerated))
                {
                    _logger.Warning($"Failed to update digital ID job status to {DigitalIdJobStatus.Uploading} for record {job.RecordID}.");
                    return;
                }

                var projectConfiguration = await _project.GetProjectConfigurationAsync().ConfigureAwait(false);

                ApiResponse<decimal> response = null;

                if (job.Type == DigitalIdJobType.CreateDigitalID)
                {
                    // Upload document to the server
                    DateTimeOffset? managedCredentialExpirationDate = null;

                    // On create, only managed credentials get an expiration date, computed as now
                    // plus the design's validity period.
                    if (job.DocumentType == DigitalIdType.ManagedCredential)
                        managedCredentialExpirationDate = DateTimeOffset.UtcNow.AddValidityPeriod(job.CardDesignInfo.ManagedCredentialValidityPeriod); // Set credential expiration date

                    response = await _serviceConnection.SendDigitalIDAsync(projectConfiguration.ProjectID, job.DocumentID, job.DigitalIDPackage, job.EmailAddress, _licenseKey, managedCredentialExpirationDate).ConfigureAwait(false);
                }
                else if (job.Type == DigitalIdJobType.UpdateDigitalID)
                {
                    // Upload updated document to the server
                    DateTimeOffset? updated_validity_end_date = null;

                    // If expiration date should be updated, retrieve new validity_end_date for digital ID
                    if (job.CardDesignInfo.ManagedCredentialUpdateBehavior == ManagedCredentialUpdateBehavior.ExtendValidityPeriod)
                        updated_validity_end_date = DateTimeOffset.UtcNow.AddValidityPeriod(job.CardDesignInfo.ManagedCredentialValidityPeriod);

                    // On update, the expiration is extended only with the ExtendValidityPeriod
                    // behaviour; otherwise null is sent. The job ID is passed along with the
                    // document ID.
                    response = await _serviceConnection.UpdateDigitalIDAsync(job.DocumentID, job.DigitalIDPackage, job.JobID, _licenseKey, updated_validity_end_date).ConfigureAwait(false);
                }

                if (response.Result == ResultCode.Success)
                {
                    if (job.Type == DigitalIdJobType.CreateDigitalID)
                    {
                        _logger.Info($"Successfully uploaded digital ID for record {job.RecordID}.");
                    }
                    else
                    {
                        _logger.Info($"Successfully updated digital ID for record {job.RecordID}.");
                    }

                    // The record's ID and status columns are written before the job is removed, so
                    // the record already shows Available when JobsRemoved fires.
                    SaveRecordDigitalIdDocumentId(new[] { (job.RecordID, job.DocumentType, job.DocumentID) }, DigitalIdStatus.Available);

                    UpdateJobStatus(job, DigitalIdJobStatus.UploadConfirmed, DigitalIdJobStatus.Uploading);
                    RemoveJob(job.JobID);

                    // Report the new credit balance returned by the server
                    CreditBalanceChanged?.Invoke(response.Data);

                    try
                    {
                        // Apply any triggers, such as "After Create PDF Digital ID".
                        var triggerCondition = job.Type == DigitalIdJobType.CreateDigitalID ? Configuration.TriggerCondition.AfterCreateNewDigitalID : Configuration.TriggerCondition.AfterUpdateDigitalID;
                        // A trigger failure is only logged. The upload stays confirmed.
                        await _project.ApplyTriggersAsync(triggerCondition, new[] { job.RecordID }).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning($"Failed to apply triggers after creating a Digital ID for record #{job.RecordID}:", ex);
                    }
                }
                else
                {
                    // InsufficientBalance gets its own status so it can be told apart from other
                    // server failures. Both statuses are in CancelableJobStatuses, so the job can
                    // be retried.
                    var status = response.Result == ResultCode.InsufficientBalance ? DigitalIdJobStatus.InsufficientCredits : DigitalIdJobStatus.UploadFailed;
                    if (job.Type == DigitalIdJobType.CreateDigitalID)
                        _logger.Warning($"Failed to upload digital ID (record: {job.RecordID}, ID: {job.JobID}): {response.Result}.");
                    else
                        _logger.Warning($"Failed to update digital ID (record: {job.RecordID}, ID: {job.JobID}): {response.Result}.");
                    UpdateJobStatus(job, status, DigitalIdJobStatus.Uploading);
                }
            }
            catch (Exception ex)
            {
                _logger.Warning($"Failed to upload digital ID (record: {job.RecordID}, ID: {job.JobID}):", ex);
                // Any exception, including one from reading the configuration, marks the job
                // UploadFailed, but only if it had reached Uploading.
                UpdateJobStatus(job, DigitalIdJobStatus.UploadFailed, DigitalIdJobStatus.Uploading);
            }
        }

        /// <summary>
        /// Revokes jobs one at a time outside the dataflow pipeline. Before each request it checks
        /// the pause gate.
        /// </summary>
        private async Task RevokingDigitalIDsAsync(DigitalIdJob[] revokeJobs)
        {
            var projectConfiguration = await _project.GetProjectConfigurationAsync().ConfigureAwait(false);

            // Every job is set to Enqueued first, so that each later Enqueued to Uploading
            // transition can succeed. A job canceled in the meantime fails that check and is
            // skipped.
            foreach (var job in revokeJobs)
                UpdateJobStatus(job, DigitalIdJobStatus.Enqueued);

            int failed = 0;

            foreach (var revokeJob in revokeJobs)
            {
                // The gate is read before each job, and while paused the loop awaits it. Resume
                // completes it with true and the loop goes on. Dispose completes it with false and
                // the loop stops, leaving the remaining jobs Enqueued.
                if (_pauseTCS is TaskCompletionSource<bool> pauseTCS)
                {
                    // Wait for resume or shut down if paused
                    var cancelled = await pauseTCS.Task.ConfigureAwait(false) == false;
                    if (cancelled)
                        break;
                }

                var documentID = revokeJob.DocumentID;

                if (!UpdateJobStatus(revokeJob, DigitalIdJobStatus.Uploading, DigitalIdJobStatus.Enqueued))
                {
                    _logger.Info($"Failed to revoke digital ID (record: {revokeJob.RecordID}, ID: {documentID}, status: {revokeJob.Status}).");
                    continue;
                }

                try
                {
                    var response = await _serviceConnection.RevokeDigitalIDAsync(projectConfiguration.ProjectID, revokeJob.DocumentID, _licenseKey).ConfigureAwait(false);

                    // AlreadyRevoked and Expired are also treated as done, so the job is confirmed
                    // instead of failing.
                    if (response.Result == ResultCode.Success || response.Result == ResultCode.AlreadyRevoked || response.Result == ResultCode.Expired)
                    {
                        // Success saves Revoked and AlreadyRevoked saves None. Expired saves the
                        // converted server status from response.Data, or Revoked when Data is
                        // null.
                        var digitalIdStatus = response.Result == ResultCode.AlreadyRevoked ? DigitalIdStatus.None
                            : (response.Result == ResultCode.Expired ? ConvertDigitalIdStatus(response.Data ?? BMOnlineServices.DigitalID.DigitalIDStatus.Revoked) : DigitalIdStatus.Revoked);

                        SaveRecordDigitalIdStatus(new[] { (revokeJob.RecordID, revokeJob.DocumentType) }, digitalIdStatus);
                        UpdateJobStatus(revokeJob, DigitalIdJobStatus.UploadConfirmed, DigitalIdJobStatus.Uploading);
                        // The revoke job is removed here. RemoveJob drops status checks only for
                        // create jobs.
                        RemoveJob(revokeJob.JobID);

                        try
                        {
                            // Apply any triggers, such as "After Revoke Digital ID".
                            await _project.ApplyTriggersAsync(Configuration.TriggerCondition.AfterRevokeDigitalID, new[] { revokeJob.RecordID }).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            _logger.Warning($"Failed to apply triggers after revoking Status Checks for record #{revokeJob.RecordID}:", ex);
                        }
                    }
                    else
                    {
                        failed++;
                        // A failed request leaves the job UploadFailed, a status from which
                        // RetryJobs can restart it.
                        _logger.Info($"Failed to revoke digital ID (record: {revokeJob.RecordID}, ID: {documentID}, server response: {response.Result}).");
                        UpdateJobStatus(revokeJob, DigitalIdJobStatus.UploadFailed, DigitalIdJobStatus.Uploading);
                    }
                }
                catch (Exception ex)
                {
                    failed++;
                    _logger.Warning($"Failed to revoke digital ID (record: {revokeJob.RecordID}, ID: {documentID}):", ex);
                    UpdateJobStatus(revokeJob, DigitalIdJobStatus.UploadFailed, DigitalIdJobStatus.Uploading);
                }
            }
        }

        /// <summary>
        /// Reads the ID and status columns for the requested types in one query. It returns one
        /// DigitalIdInfo per record and requested type, grouped by record ID.
        /// </summary>
        private ILookup<long, DigitalIdInfo> GetDigitalIdInfos(IEnumerable<long> recordIDs, DigitalIdType types)
        {
            // An empty lookup yields an empty sequence for any record.
            if (types == DigitalIdType.None)
                return Array.Empty<DigitalIdInfo>().ToLookup(digitalID => digitalID.RecordID);

            var columns = new List<string> { DB.Person_Table.Id_Column };
            var allDigitalIDTypes = new[] { DigitalIdType.PDF, DigitalIdType.WalletPass, DigitalIdType.ManagedCredential };

            foreach (var type in allDigitalIDTypes)
            {
                if (types.HasFlag(type))
                {
                    var (idColumn, statusColumn) = GetIdAndStatusColumns(type);
                    columns.Add(idColumn);
                    columns.Add(statusColumn);
                }
            }

            // Filters on the given record IDs. A record not found in the table gets no entry in
            // the lookup.
            var query = new SelectDataCommand(
                DB.Person_Table,
                columns: columns,
                filter: Operation.In(new Identifier(DB.Person_Table, DB.Person_Table.Id_Column), recordIDs));

            var result = _dataStore.SelectData(query);

            var digitalIDInfos = result.Rows.Cast<DataRow>()
                .SelectMany(row => {
                    var list = new List<DigitalIdInfo>(allDigitalIDTypes.Length);

                    var recordID = Convert.ToInt64(row[DB.Person_Table.Id_Column]);

                    foreach (var type in allDigitalIDTypes)
                    {
                        if (types.HasFlag(type)) // If type is present in types
                        {
                            var (idColumn, statusColumn) = GetIdAndStatusColumns(type);
                            // Empty or unparsable stored values become Guid.Empty and
                            // DigitalIdStatus.None. Example: with types PDF|WalletPass each row
                            // gives two infos, and a row with no wallet pass status gets a
                            // WalletPass info whose status is None.
                            var digitalIDID = Guid.TryParse(Convert.ToString(row[idColumn]), out var id) ? id : Guid.Empty;
                            var digitalIDStatus = Enum.TryParse<DigitalIdStatus>(Convert.ToString(row[statusColumn]), out var status) ? status : DigitalIdStatus.None;
                            list.Add(new DigitalIdInfo(recordID, type, digitalIDID, digitalIDStatus));
                        }
                    }

                    return list;
                })
                .ToLookup(digitalID => digitalID.RecordID);

            return digitalIDInfos;
        }

        /// <summary>
        /// Registers new jobs, queues the create and update jobs in batches on the data loader
        /// buffer, starts the revoke jobs, and raises JobsAdded at the end.
        /// </summary>
        private void AddJobs(IEnumerable<DigitalIdJob> jobs)
        {
            _logger.Info($"Adding Digital ID jobs for records [{string.Join(", ", jobs.Select(job => job.RecordID))}].");

            // Make sure we don't add the same job multiple times
            var addedJobs = jobs.Where(job => _jobs.TryAdd(job.JobID, job)).ToArray();

            // TryAdd keeps only the first job for each ID, so a job already in memory is dropped
            // here and is not queued a second time.
            if (!addedJobs.Any())
                return;

            // Always store new jobs as enqueued initially
            _logger.Info($"Registering new Digital ID jobs for records [{string.Join(", ", addedJobs.Select(job => job.RecordID))}].");
            // Jobs are written to the store before any of them is queued or started.
            _digitalIdStore.RegisterJobs(addedJobs);

            // Batch PDF and Wallet Pass jobs

            foreach (var batch in addedJobs.Where(job => job.Type == DigitalIdJobType.CreateDigitalID || job.Type == DigitalIdJobType.UpdateDigitalID).GetBatches(50).Select(batch => batch.ToArray()))
            {
                // LoadData accepts only Enqueued jobs, so the status is set before the batch is
                // posted.
                foreach (var job in batch)
                    UpdateJobStatus(job, DigitalIdJobStatus.Enqueued);

                _dataLoaderBuffer.Post(batch);
            }

            // Process revoke jobs

            var revokeJobs = addedJobs.Where(job => job.Type == DigitalIdJobType.RevokeDigitalID).ToArray();

            if (revokeJobs.Any())
                RevokingDigitalIDsAsync(revokeJobs);

            // Raised after the Enqueued status events for these jobs, so a handler may see status
            // changes for jobs not yet announced as added.
            JobsAdded?.Invoke(addedJobs);
        }

        /// <summary>
        /// Every job status change goes through here. job.SetStatus decides whether the change is
        /// allowed from the current status given expectedStatuses. When it refuses, nothing is
        /// stored and false is returned, and callers use that to drop canceled or moved jobs. On
        /// success the new status is written to the store and JobStatusChanged fires.
        /// </summary>
        private bool UpdateJobStatus(DigitalIdJob job, DigitalIdJobStatus status, params DigitalIdJobStatus[] expectedStatuses)
        {
            if (!job.SetStatus(status, expectedStatuses))
            {
                _logger.Warning($"Failed to update Digital ID job for record #{job.RecordID} to status {status} (current status: {job.Status}).");
                return false;
            }

            _logger.Info($"Updating Digital ID job for record #{job.RecordID} to status {status}.");

            _digitalIdStore.UpdateJobStatus(job.JobID, status);

            try
            {
                // Handler exceptions are logged, so a failing subscriber cannot abort a pipeline
                // stage.
                JobStatusChanged?.Invoke(job, job.Status, job.RenderError);
            }
            catch (Exception ex)
            {
                _logger.Warning("Failure caused by digital ID job status changed event handler:", ex);
            }

            return true;
        }

        private void RemoveJob(Guid jobID)
        {
            // Only the call that actually removes the job from _jobs does the rest. Removing the
            // same ID again does nothing.
            if (_jobs.TryRemove(jobID, out var job))
            {
                try
                {
                    // Exceptions from JobsRemoved handlers are ignored, so the store cleanup below
                    // still runs.
                    JobsRemoved?.Invoke(new[] { job });
                }
                catch
                {
                }

                // Deleting the job and cleaning up its status check share one transaction, so both
                // are committed together. In LoadData, status checks were created with this job's
                // ID as their parent.
                using (var transaction = _dataStore.BeginTransaction())
                {
                    _digitalIdStore.RemoveJob(jobID, transaction);

                    // Fetch and remove any pending status check
                    if (job.Type == DigitalIdJobType.CreateDigitalID)
                        _statusCheckService.RemoveStatusCheckJobWithParentID(jobID, transaction);

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Writes one status to the status column of each given record. Records are grouped by
        /// document type because each type has its own column, and the updates run in batches
        /// inside one transaction.
        /// </summary>
        private void SaveRecordDigitalIdStatus(IEnumerable<(long RecordID, DigitalIdType DocumentType)> recordIDsAndDocumentTypes, DigitalIdStatus status)
        {
            using (var transaction = _dataStore.BeginTransaction())
            {
                var recordIDsGroupedByDocumentType = recordIDsAndDocumentTypes.GroupBy(entry => entry.DocumentType, entry => entry.RecordID);

                foreach (var group in recordIDsGroupedByDocumentType)
                {
                    var (_, statusColumnName) = GetIdAndStatusColumns(group.Key);
                    foreach (var recordIDBatch in group.GetBatches(500))
                    {
                        var command = new UpdateDataCommand(
                            DB.Person_Table,
                            new Dictionary<string, object> { { statusColumnName, status } },
                            Operation.In(new Identifier(DB.Person_Table, DB.Person_Table.Id_Column), recordIDBatch));

                        transaction.UpdateData(command);
                    }
                }

                transaction.Commit();
            }

            try
            {
                // Raised after the commit. The input sequence is enumerated a second time here,
                // once for the updates and once for the event.
                DigitalIdStatusChanged?.Invoke(recordIDsAndDocumentTypes.ToArray(), status);
            }
            catch (Exception ex)
            {
                _logger.Warning("Failure caused by digital ID status changed event handler:", ex);
            }
        }

        /// <summary>
        /// Writes the document ID and the status together with one update per record, inside one
        /// transaction, and then raises DigitalIdStatusChanged.
        /// </summary>
        private void SaveRecordDigitalIdDocumentId(IEnumerable<(long RecordID, DigitalIdType DocumentType, Guid DocumentID)> digitalIds, DigitalIdStatus status)
        {
            using (var transaction = _dataStore.BeginTransaction())
            {
                foreach (var (recordID, documentType, documentID) in digitalIds)
                {
                    var (idColumnName, statusColumnName) = GetIdAndStatusColumns(documentType);

                    var command = new UpdateDataCommand(
                        DB.Person_Table,
                        new Dictionary<string, object> { { statusColumnName, status }, { idColumnName, documentID } },
                        Operation.Equal(new Identifier(DB.Person_Table, DB.Person_Table.Id_Column), recordID));

                    transaction.UpdateData(command);
                }

                transaction.Commit();
            }

            try
            {
                DigitalIdStatusChanged?.Invoke(digitalIds.Select(digitalID => (digitalID.RecordID, digitalID.DocumentType)).ToArray(), status);
            }
            catch (Exception ex)
            {
                _logger.Warning("Failure caused by digital ID status changed event handler:", ex);
            }
        }

        /// <summary>
        /// Flattens the record into a dictionary keyed by FullColumnName. LoadData looks up the
        /// email by this key, and the card design's data callback receives the whole dictionary.
        /// </summary>
        private static Dictionary<string, object> GetRecordData(PersonRecord personRecord)
        {
            var recordData = new Dictionary<string, object>();
            foreach (var column in personRecord.Definition.Properties)
                recordData[column.FullColumnName] = personRecord[column];
            return recordData;
        }

        /// <summary>
        /// Maps server statuses to local ones. Server None becomes Available rather than None, and
        /// any value not listed becomes None.
        /// </summary>
        private static DigitalIdStatus ConvertDigitalIdStatus(BMOnlineServices.DigitalID.DigitalIDStatus serverStatus)
        {
            switch (serverStatus)
            {
                case BMOnlineServices.DigitalID.DigitalIDStatus.None: return DigitalIdStatus.Available;
                case BMOnlineServices.DigitalID.DigitalIDStatus.NotificationFailure: return DigitalIdStatus.NotificationFailure;
                case BMOnlineServices.DigitalID.DigitalIDStatus.Active: return DigitalIdStatus.Active;
                case BMOnlineServices.DigitalID.DigitalIDStatus.Rejected: return DigitalIdStatus.Rejected;
                case BMOnlineServices.DigitalID.DigitalIDStatus.Revoked: return DigitalIdStatus.Revoked;
                case BMOnlineServices.DigitalID.DigitalIDStatus.Expired: return DigitalIdStatus.Expired;
                default: return DigitalIdStatus.None;
            }
        }

        // Card design files (unpacking, folders)

        private static string UnpackArchiveToTemporaryDirectory(Stream archiveStream)
        {
            // The folder is created before unpacking and its path is returned, so the caller can
            // delete it afterwards.
            var temporaryDirectory = CreateTemporaryDirectory();
            global::Common.Archive.Unpack(archiveStream, temporaryDirectory);
            return temporaryDirectory;
        }

        private static string CreateTemporaryDirectory()
        {
            // Path.GetRandomFileName gives a random name, so concurrent jobs get separate folders
            // under the system temp path.
            var temporaryDirectory = Path.Combine(Path.GetTempPath(), "bms_" + Path.GetRandomFileName());
            Directory.CreateDirectory(temporaryDirectory);
            return temporaryDirectory;
        }

        private static string GetCardDesignPath(string temporaryDirectory)
        {
            // Uses the first subfolder of the unpacked archive and expects the design file inside
            // it, named after the folder plus .scd. Example: subfolder Badge gives Badge/Badge.scd
            // inside the temporary folder. An archive with no subfolder throws, and
            // GenerateDigitalID then fails the job.
            var cardDesignDirectoryName = Path.GetFileName(Directory.EnumerateDirectories(temporaryDirectory).First());
            return Path.Combine(temporaryDirectory, cardDesignDirectoryName, cardDesignDirectoryName + ".scd");
        }

        /// <summary>
        /// Returns a callback that loads each biometric image from its stream at most once per job
        /// and caches the result. The cache includes null when there is no stream.
        /// </summary>
        private static ResolveBiometricImageCallback MakeBiometricImageResolveCallback(Stream passportPhotoStream, Stream signatureStream)
        {
            var loadedBiometricImages = new Dictionary<Design.BiometricImageType, Bitmap>();

            // NOTE(v2.25): We don't need to dispose the Bitmap instances in the loadedBiometricImages collection,
            //              because (as of writing) the bitmaps are not directly disposable, and will only
            //              be deallocated along with the BadgeRenderer instance.

            return biometricImageType =>
            {
                if (!loadedBiometricImages.ContainsKey(biometricImageType))
                {
                    try
                    {
                        // Any type other than PassportPhoto reads from the signature stream.
                        var imageStream = biometricImageType == Design.BiometricImageType.PassportPhoto ? passportPhotoStream : signatureStream;
                        if (imageStream == null)
                        {
                            // No image
                            loadedBiometricImages[biometricImageType] = null;
                        }
                        else
                        {
                            var bmp = new Bitmap(imageStream);
                            var item = bmp.PropertyItems;
                            loadedBiometricImages[biometricImageType] = bmp;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Wrapped in a RenderException, so GenerateDigitalID records an
                        // ImageRenderError on the job.
                        throw new RenderException(new ImageRenderError(RenderErrorType.BiometricImageLoading, biometricImageType.ToString()), $"Failed to load {biometricImageType} biometric image.", ex);
                    }
                }

                return loadedBiometricImages[biometricImageType];
            };
        }

        /// <summary>
        /// Packs the rendered content as a single zip entry named after the document type; for
        /// example, WalletPass gives an entry named wallet-pass. An unknown type yields an empty
        /// archive.
        /// </summary>
        private static Stream CreateDigitalIDPackage(DigitalIdType type, Stream content)
        {
            string EntryName()
            {
                switch (type)
                {
                    case DigitalIdType.PDF: return "pdf";
                    case DigitalIdType.WalletPass: return "wallet-pass";
                    case DigitalIdType.ManagedCredential: return "managed-credential";
                    default: return null;
                }
            }

            var stream = new MemoryStream();
            // leaveOpen is true, so disposing the archive writes its closing records without
            // closing the memory stream returned below.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                if (EntryName() is string entryName)
                {
                    using (var entryStream = zip.CreateEntry(entryName, CompressionLevel.Optimal).Open())
                    {
                        // The content is rewound when possible, so the whole document is copied
                        // even if the renderer left the position at its end.
                        if (content.CanSeek)
                            content.Seek(0, SeekOrigin.Begin);
                        content.CopyTo(entryStream);
                    }
                }
            }

            // Rewound so that the upload reads the archive from its start.
            stream.Seek(0, SeekOrigin.Begin);

            return stream;
        }

        /// <summary>
        /// Picks the renderer by document type. PDF and managed credential use the default print
        /// settings, and the wallet pass gets the job's document ID and the team identifier.
        /// Unknown types return null.
        /// </summary>
        private static Stream GetDocumentContentStream(DigitalIdJob job, CardDesign cardDesign, ICardDesignResourceLoader resourceLoader, string walletPassTeamIdentifier)
        {
            switch (job.DocumentType)
            {
                case DigitalIdType.PDF:
                {
                    return PdfUtil.RenderDigitalIdToPdf(cardDesign.Name, cardDesign, CardDesignRenderSettings.GetDefaultPrintSettings(), resourceLoader);
                }
                case DigitalIdType.WalletPass:
                {
                    return WalletPassGenerator.CreateWalletPass(cardDesign, job.DocumentID.ToString(), walletPassTeamIdentifier, resourceLoader);
                }
                case DigitalIdType.ManagedCredential:
                {
                    return CreateManagedCredentialImageStream(cardDesign, CardDesignRenderSettings.GetDefaultPrintSettings(), resourceLoader);
                }
                default: return null;
            }
        }

        private static Stream CreateManagedCredentialImageStream(CardDesign cardDesign, CardDesignRenderSettings settings, ICardDesignResourceLoader resourceLoader)
        {
            // Only the first rendered page is used. It is saved as PNG into a memory stream, so
            // the bitmap can be disposed straight after.
            using (var bitmap = CardDesignRenderer.RenderDigitalIDPages(cardDesign, settings, resourceLoader, 300f, true).FirstOrDefault())
            {
                var stream = new MemoryStream();
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                stream.Seek(0, SeekOrigin.Begin);
                return stream;
            }
        }

        /// <summary>
        /// Maps a document type to its ID column and status column in the Person table. Any other
        /// type gives (null, null).
        /// </summary>
        private static (string, string) GetIdAndStatusColumns(DigitalIdType type)
        {
            switch (type)
            {
                case DigitalIdType.PDF: return (DB.Person_Table.DigitalId_Column, DB.Person_Table.DigitalIdStatus_Column);
                case DigitalIdType.WalletPass: return (DB.Person_Table.WalletPassId_Column, DB.Person_Table.WalletPassStatus_Column);
                case DigitalIdType.ManagedCredential: return (DB.Person_Table.ManagedCredentialId_Column, DB.Person_Table.ManagedCredentialStatus_Column);
                default: return (null, null);
            }
        }

        /// <summary>
        /// Statuses from which CancelJobs and RetryJobs may move a job to Canceled. Uploading,
        /// UploadConfirmed and Canceled are not listed, so an upload in progress can be neither
        /// canceled nor retried.
        /// </summary>
        private readonly static DigitalIdJobStatus[] CancelableJobStatuses = new[] {
            DigitalIdJobStatus.Enqueued, DigitalIdJobStatus.LoadingRecordData, DigitalIdJobStatus.RecordDataLoaded,
            DigitalIdJobStatus.MissingContactInformation, DigitalIdJobStatus.RecordDataLoadingFailed, DigitalIdJobStatus.StatusCheckCreationFailed,
            DigitalIdJobStatus.GeneratingDocument, DigitalIdJobStatus.DocumentGenerated, DigitalIdJobStatus.DocumentGeneratingFailed, DigitalIdJobStatus.MissingDesignComponent,
            DigitalIdJobStatus.UploadFailed, DigitalIdJobStatus.InsufficientCredits };

        private IProject _project;
        private OnlineServiceConnection _serviceConnection;
        private StatusCheckService _statusCheckService;
        private string _licenseKey;
        private string _walletPassTeamIdentifier;
        /// <summary>
        /// Holds the job entries that AddJobs, RetryJobs, UpdateJobStatus and RemoveJob write, and
        /// that RestoreUnfinishedJobs reads back.
        /// </summary>
        private DigitalIdStore _digitalIdStore;
        private IDataStore _dataStore;
        private IFileStore _fileStore;
        private ILogger _logger;
        /// <summary>
        /// In the code, null means running and a non-null gate means paused. Resume completes the
        /// gate with true and Dispose completes it with false.
        /// </summary>
        private TaskCompletionSource<bool> _pauseTCS; // true: is running, false: is cancelled, null: paused, but waiting to be cancelled or resumed

        /// <summary>
        /// Registry of live jobs keyed by job ID. It is shared between callers and the pipeline
        /// stages, which run on other threads.
        /// </summary>
        private ConcurrentDictionary<Guid, DigitalIdJob> _jobs = new ConcurrentDictionary<Guid, DigitalIdJob>();
        /// <summary>
        /// Each stage has a buffer, a stage block and a removable link between them, and each
        /// stage's output is linked permanently to the next buffer.
        /// </summary>
        private BufferBlock<DigitalIdJob[]> _dataLoaderBuffer;
        private TransformManyBlock<DigitalIdJob[], DigitalIdJob> _dataLoader;
        private IDisposable _dataLoaderLink;

        private BufferBlock<DigitalIdJob> _pdfGeneratorBuffer;
        private TransformManyBlock<DigitalIdJob, DigitalIdJob> _pdfGenerator;
        private IDisposable _pdfGeneratorLink;

        private BufferBlock<DigitalIdJob> _uploaderBuffer;
        private ActionBlock<DigitalIdJob> _uploader;
        private IDisposable _uploaderLink;

        /// <summary>
        /// 0 while no status sync is running and 1 while one is. Only
        /// SynchronizeDigitalIdStatusesWithServerAsync changes it.
        /// </summary>
        private int _statusSynchronizationActionCount = 0;
    }
}
