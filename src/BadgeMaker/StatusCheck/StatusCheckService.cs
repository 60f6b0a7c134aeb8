/*
 * Runs Status Check jobs for person records: it creates or updates them through the online
 * service, or revokes them, and keeps three things in step: an in-memory registry of active jobs,
 * a persisted job store and the Status Check columns of the person table. Public methods turn
 * record IDs into StatusCheckJob objects and register them, which sets them Enqueued, saves them,
 * adds them to the map and raises JobsAdded. They then pass the jobs to private workers that move
 * each job through WaitingForResponse to Success, NoActionRequired or a failed status, and
 * unregister jobs that finish. Every status change goes through UpdateJobStatus or
 * UpdateJobsStatus, so it is made under the write lock, persisted and announced. A
 * TaskCompletionSource serves as a pause gate: the service starts paused, workers wait on it,
 * Resume releases them and Dispose tells them to stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

using BadgeMaker.Configuration;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Commands;

using BMOnlineServices;
using BMOnlineServices.StatusCheck;

namespace BadgeMaker.StatusCheck
{
    class StatusCheckService : IDisposable
    {
        #region Public Constructors

        public StatusCheckService(IProject project, OnlineServiceConnection serviceConnection, Data.DataStores.IDataStore dataStore, string licenseKey, Logging.ILogger logger)
        {
            _project = project;
            _serviceConnection = serviceConnection;
            _dataStore = dataStore;
            _statusCheckJobStore = new StatusCheckJobStore(dataStore, logger);
            _licenseKey = licenseKey;
            _logger = logger;
            // Creating the gate here means the service starts paused, so no job reaches the
            // service until Resume is called.
            _pauseTCS = new TaskCompletionSource<bool>();
        }

        #endregion

        #region Public Events

        /// <summary>
        /// JobsAdded and JobsRemoved are raised outside the lock; exceptions from their handlers
        /// are logged and not rethrown.
        /// </summary>
        public event Action<StatusCheckJob[]> JobsAdded;
        public event Action<StatusCheckJob[]> JobsRemoved;
        /// <summary>
        /// Raised with the jobs now holding the new status; exceptions from handlers are swallowed.
        /// </summary>
        public event Action<StatusCheckJob[]> JobsStatusChanged;
        /// <summary>
        /// Carries record IDs, raised after a URL is saved for one record or cleared for a revoked
        /// group.
        /// </summary>
        public event Action<long[]> StatusCheckUrlChanged;
        public event Action<long[]> StatusCheckExpiryDateChanged;
        /// <summary>
        /// Reports the balance returned by the service after a successful create/update call or
        /// revoke call.
        /// </summary>
        public event Action<decimal> CreditBalanceChanged;

        #endregion

        #region Public Methods

        /// <summary>
        /// True from construction and after Pause, until Resume or Dispose clears the gate field.
        /// </summary>
        public bool IsPaused => _pauseTCS != null;

        public void Dispose()
        {
            // Exchange clears the gate atomically so only one caller completes it; the false
            // result tells waiting workers to stop instead of proceeding.
            var pauseTCS = Interlocked.Exchange(ref _pauseTCS, null);
            if (pauseTCS != null)
                pauseTCS.SetResult(false);
        }

        public void Pause()
        {
            // Installs a new gate only when none is present, so a second Pause keeps the gate
            // current waiters already hold. Workers that have already passed their gate check
            // carry on until their next check.
            Interlocked.CompareExchange(ref _pauseTCS, new TaskCompletionSource<bool>(), null);
        }

        public void Resume()
        {
            // Completing with true releases every worker awaiting the gate; calling Resume when
            // not paused does nothing.
            var pauseTCS = Interlocked.Exchange(ref _pauseTCS, null);
            if (pauseTCS != null)
                pauseTCS.SetResult(true);
        }

        public void UpdateLicenseKey(string licenseKey)
        {
            // The key is read at each service request, so running jobs use the new key for
            // requests they have not yet sent.
            _licenseKey = licenseKey;
        }

        /// <summary>
        /// Reloads root jobs (no parent) left in the job store, re-registers them as Enqueued and
        /// starts one background run per job type without awaiting it. Child jobs are not restored
        /// here.
        /// </summary>
        public void RestoreUnfinishedJobs()
        {
            var jobGroups = _statusCheckJobStore.GetAllJobs().Where(job => !job.ParentJobID.HasValue).GroupBy(job => job.Type);
            foreach (var jobGroup in jobGroups)
            {
                var jobs = jobGroup.ToArray();
                // The three create/update types share one uploader, which decides per job whether
                // to pass the create flag or compare data first.
                switch (jobGroup.Key)
                {
                    case StatusCheckJobType.Create:
                    case StatusCheckJobType.UpdateIfOutOfDate:
                    case StatusCheckJobType.Update:
                        RegisterJobs(jobs);
                        _ = CreateAndUploadStatusCheckAsync(jobs);
                        break;
                    case StatusCheckJobType.Revoke:
                        RegisterJobs(jobs);
                        _ = RevokeStatusChecksAsync(jobs);
                        break;
                }
            }
        }

        /// <summary>
        /// Returns a snapshot built under the read lock, so callers never hold references into the
        /// live map.
        /// </summary>
        public StatusCheckJobInfo[] GetStatusCheckJobInfos()
        {
            try
            {
                _jobsLock.EnterReadLock();
                return _jobs.Values.Select(job => new StatusCheckJobInfo(job)).ToArray();
            }
            finally
            {
                _jobsLock.ExitReadLock();
            }
        }

        public Task<StatusCheckJobInfo[]> CreateStatusChecksAsync(IEnumerable<long> recordIDs, StatusCheckIssuance issuanceMode)
        {
            // Jobs made through this overload have no parent, so each one is always new and never
            // reuses an earlier attempt.
            return CreateStatusChecksAsync(recordIDs.Select(recordID => (recordID, (Guid?) null, issuanceMode)).ToArray());
        }

        /// <summary>
        /// For each record it decides whether to start a new job or reuse the last attempt for the
        /// same parent and type. It registers the new or still-pending jobs in one batch, uploads
        /// every job that has not already finished, and returns infos for all of them, reused
        /// finished jobs included.
        /// </summary>
        public async Task<StatusCheckJobInfo[]> CreateStatusChecksAsync(IEnumerable<(long recordID, Guid? parentJobID, StatusCheckIssuance issuanceMode)> recordAndParentJobIDs)
        {
            _logger.Info($"Creating/updating Status Checks for [{String.Join(", ", recordAndParentJobIDs.Select(ids => ids.recordID))}].");

            var jobs = await Task.Run(() =>
            {
                var registeredJobs = new List<StatusCheckJob>();
                var allJobs = new List<StatusCheckJob>();

                foreach (var ids in recordAndParentJobIDs)
                {
                    var recordID = ids.recordID;
                    var parentJobID = ids.parentJobID;
                    // Example: ReplaceExisting gives Create, UpdateExistingIfOutOfDate gives
                    // UpdateIfOutOfDate, and any other mode gives Update.
                    var jobType = ids.issuanceMode switch
                    {
                        StatusCheckIssuance.ReplaceExisting => StatusCheckJobType.Create,
                        StatusCheckIssuance.UpdateExistingIfOutOfDate => StatusCheckJobType.UpdateIfOutOfDate,
                        _ => StatusCheckJobType.Update
                    };
                    // Only jobs tied to a parent look for an earlier attempt: the last stored
                    // child of that parent with the same job type.
                    var previousJob = parentJobID != null ? _statusCheckJobStore.GetChildJobs(parentJobID.Value, jobType).LastOrDefault() : null;

                    // Three cases. With no previous attempt or a failed one, a new job replaces it
                    // and the failed job is deleted from the store and registry. A job that
                    // already succeeded or needed no action is returned untouched. Any other
                    // in-progress job is registered again.
                    if (previousJob == null || previousJob.Status.IsFailedStatus())
                    {
                        var job = new StatusCheckJob(Guid.NewGuid(), recordID, jobType, parentJobID);
                        registeredJobs.Add(job);
                        allJobs.Add(job);
                        if (previousJob != null)
                        {
                            _statusCheckJobStore.RemoveJob(previousJob.JobID);
                            UnregisterJobs(new[] { previousJob });
                        }
                    }
                    else if (previousJob.Status == StatusCheckJobStatus.Success || previousJob.Status == StatusCheckJobStatus.NoActionRequired)
                        allJobs.Add(previousJob);
                    else
                    {
                        // Registering again resets the job to Enqueued and puts it back in the
                        // map, so it is uploaded along with the new jobs.
                        registeredJobs.Add(previousJob);
                        allJobs.Add(previousJob);
                    }
                }

                // Registering once for the whole batch makes JobsAdded fire once; an empty batch
                // raises nothing.
                RegisterJobs(registeredJobs.ToArray());

                return allJobs.ToArray();
            }).ConfigureAwait(false);

            // Finished jobs are filtered out. The upload is awaited here, unlike the
            // fire-and-forget starts in RestoreUnfinishedJobs and RetryStatusCheckJobsAsync.
            var jobsToUpload = jobs.Where(job => job.Status != StatusCheckJobStatus.Success && job.Status != StatusCheckJobStatus.NoActionRequired).ToArray();
            if (jobsToUpload.Any())
                await CreateAndUploadStatusCheckAsync(jobsToUpload).ConfigureAwait(false);

            _logger.Info($"Finished creating/updating Status Checks for [{String.Join(", ", recordAndParentJobIDs.Select(ids => ids.recordID))}].");

            return jobs.Select(job => new StatusCheckJobInfo(job)).ToArray();
        }

        public async Task<StatusCheckJobInfo[]> RevokeStatusChecksAsync(IEnumerable<long> recordIDs)
        {
            _logger.Info($"Revoking Status Checks for [{String.Join(", ", recordIDs)}].");

            var jobs = await Task.Run(() =>
            {
                // Revoke jobs are always new and have no parent; there is no reuse of earlier
                // revoke attempts.
                return RegisterJobs(recordIDs.Select(recordID => new StatusCheckJob(Guid.NewGuid(), recordID, StatusCheckJobType.Revoke, null)).ToArray());
            }).ConfigureAwait(false);

            await RevokeStatusChecksAsync(jobs).ConfigureAwait(false);

            _logger.Info($"Finished revoking Status Checks for [{String.Join(", ", recordIDs)}].");

            return jobs.Select(job => new StatusCheckJobInfo(job)).ToArray();
        }

        /// <summary>
        /// Puts failed root jobs back to Enqueued and starts them in the background. The returned
        /// task is already complete and does not wait for the retry to finish.
        /// </summary>
        public Task RetryStatusCheckJobsAsync(IEnumerable<Guid> jobIDs)
        {
            StatusCheckJob[] jobs = null;
            try
            {
                _jobsLock.EnterReadLock();
                // IDs missing from the registry, child jobs and jobs not in a failed status are
                // dropped.
                jobs = jobIDs.Select(id => _jobs.TryGetValue(id, out var job) ? job : null).Where(job => job != null && !job.ParentJobID.HasValue && job.Status.IsFailedStatus()).ToArray();
            }
            finally
            {
                _jobsLock.ExitReadLock();
            }
            // Status may change between releasing the read lock and this call, so the
            // failed-status check runs again under the write lock; only jobs actually switched to
            // Enqueued are retried.
            jobs = UpdateJobsStatus(jobs, StatusCheckJobStatus.Enqueued, job => job.Status.IsFailedStatus());

            var jobTypeGroups = jobs.GroupBy(job => job.Type);
            foreach (var jobTypeGroup in jobTypeGroups)
            {
                switch (jobTypeGroup.Key)
                {
                    case StatusCheckJobType.Create:
                    case StatusCheckJobType.UpdateIfOutOfDate:
                    case StatusCheckJobType.Update:
                        _ = CreateAndUploadStatusCheckAsync(jobTypeGroup.ToArray());
                        break;
                    case StatusCheckJobType.Revoke:
                        _ = RevokeStatusChecksAsync(jobTypeGroup.ToArray());
                        break;
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Marks cancellable root jobs as Canceled under the write lock and then unregisters them.
        /// A worker that still holds such a job skips it because its switch to WaitingForResponse
        /// checks for Canceled.
        /// </summary>
        public Task CancelStatusCheckJobsAsync(IEnumerable<Guid> jobIDs)
        {
            StatusCheckJob[] jobs = null;
            try
            {
                _jobsLock.EnterWriteLock();
                jobs = jobIDs.Select(id => _jobs.TryGetValue(id, out var job) ? job : null).Where(job => job != null && !job.ParentJobID.HasValue && (job.Status == StatusCheckJobStatus.None || job.Status == StatusCheckJobStatus.Enqueued || job.Status.IsFailedStatus())).ToArray();

                // NOTE: Jobs that have already been sent to the server cannot be canceled
                foreach (var job in jobs)
                    job.Status = StatusCheckJobStatus.Canceled;
            }
            finally
            {
                _jobsLock.ExitWriteLock();
            }
            // Unregistering deletes the canceled root jobs from the store and map and raises
            // JobsRemoved.
            UnregisterJobs(jobs);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Deletes the persisted job row by ID. With a caller-supplied transaction, committing and
        /// disposing are left to the caller. The in-memory registry is not changed.
        /// </summary>
        public void RemoveStatusCheckJob(Guid jobID, Data.DataStores.IDataStoreTransaction transaction = null)
        {
            var isLocalTransaction = transaction == null;
            transaction ??= _dataStore.BeginTransaction();
            try
            {
                transaction.DeleteData(new DeleteDataCommand(DB.StatusCheckJobs_Table, Operation.Equal(new Identifier(DB.StatusCheckJobs_Table, DB.StatusCheckJobs_Table.Id_Column), jobID)));

                if (isLocalTransaction)
                    transaction.Commit();
            }
            catch (Exception e)
            {
                _logger.Warning($"Failed to remove status check job {jobID}:", e);
                throw;
            }
            finally
            {
                if (isLocalTransaction)
                    transaction.Dispose();
            }
        }

        /// <summary>
        /// Deletes every persisted child of the parent and then drops the matching children from
        /// the registry. The in-memory removal runs even when a caller-supplied transaction has not
        /// yet been committed.
        /// </summary>
        public void RemoveStatusCheckJobWithParentID(Guid parentJobID, Data.DataStores.IDataStoreTransaction transaction = null)
        {
            var isLocalTransaction = transaction == null;
            transaction ??= _dataStore.BeginTransaction();
            try
            {
                transaction.DeleteData(new DeleteDataCommand(DB.StatusCheckJobs_Table, Operation.Equal(new Identifier(DB.StatusCheckJobs_Table, DB.StatusCheckJobs_Table.ParentId_Column), parentJobID)));

                if (isLocalTransaction)
                    transaction.Commit();
            }
            catch (Exception e)
            {
                _logger.Warning($"Failed to remove status check job with parent ID {parentJobID}:", e);
                throw;
            }
            finally
            {
                if (isLocalTransaction)
                    transaction.Dispose();
            }
            StatusCheckJob[] childJobs = null;
            try
            {
                _jobsLock.EnterReadLock();
                childJobs = _jobs.Values.Where(job => job.ParentJobID == parentJobID).ToArray();
            }
            finally
            {
                _jobsLock.ExitReadLock();
            }
            // Children skip store deletion in UnregisterJobs because they have a parent, and their
            // rows were already deleted above.
            UnregisterJobs(childJobs);
        }

        #endregion

        #region Non-Public Methods

        /// <summary>
        /// Uploads create/update requests one job at a time. Setup failures such as configuration
        /// or data view errors reach the outer catch, while per-job errors only fail that job and
        /// the loop moves on.
        /// </summary>
        private async Task CreateAndUploadStatusCheckAsync(StatusCheckJob[] jobs)
        {
            try
            {
                var projectConfiguration = await _project.GetProjectConfigurationAsync().ConfigureAwait(false);
                // ToDictionary throws on duplicate template or card design IDs. The outer catch
                // then fails all jobs that are still Enqueued.
                var templateConfigurations = projectConfiguration.StatusCheckConfiguration.TemplateConfigurations.ToDictionary(template => template.ID, template => template);
                var cardDesignTemplateIDs = projectConfiguration.CardDesigns.ToDictionary(cardDesignInfo => cardDesignInfo.ID, cardDesignInfo => cardDesignInfo.StatusCheckTemplateID);
                Dictionary<long, long?> recordTemplateIDs;
                using (var dataView = await _project.GetDataViewAsync(jobs.Select(job => job.RecordID).ToArray()))
                {
                    // Example: a record with card design 4, where design 4 names template 12, maps
                    // to 12. A record with no card design, or an unknown one, maps to null.
                    recordTemplateIDs = dataView.RecordInfos.ToDictionary(recordInfo => recordInfo.ID, recordInfo => recordInfo.CardDesignID.HasValue && cardDesignTemplateIDs.TryGetValue(recordInfo.CardDesignID.Value, out var templateID) ? templateID : default(long?));
                }

                foreach (var job in jobs)
                {
                    // Checked before every job, so a Pause takes effect between jobs. A gate
                    // completed with false by Dispose ends the loop and leaves the remaining jobs
                    // Enqueued.
                    if (_pauseTCS is TaskCompletionSource<bool> pauseTCS && !await pauseTCS.Task.ConfigureAwait(false))
                        break;

                    try
                    {
                        var personRecord = (await _project.GetPersonRecordsAsync(new long[] { job.RecordID }).ConfigureAwait(false)).FirstOrDefault();

                        long? statusCheckTemplateID = null;
                        StatusCheckTemplateConfiguration statusCheckTemplateConfiguration = null;
                        var jobStatus = StatusCheckJobStatus.None;
                        // The checks run in order, and the first missing piece decides the status:
                        // no record gives MissingRecord, no template ID gives NoTemplateSelected,
                        // and an unknown template gives MissingTemplate.
                        if (personRecord == null)
                            jobStatus = StatusCheckJobStatus.MissingRecord;
                        else if (!recordTemplateIDs.TryGetValue(personRecord.ID, out statusCheckTemplateID) || statusCheckTemplateID == null)
                            jobStatus = StatusCheckJobStatus.NoTemplateSelected;
                        else if (!templateConfigurations.TryGetValue(statusCheckTemplateID.Value, out statusCheckTemplateConfiguration))
                            jobStatus = StatusCheckJobStatus.MissingTemplate;
                        // These jobs get a failed status but stay registered, so
                        // RetryStatusCheckJobsAsync can pick them up.
                        if (jobStatus != StatusCheckJobStatus.None)
                        {
                            _logger.Warning($"Failed to create/update Status Check job for record #{job.RecordID}: {jobStatus}.");
                            UpdateJobStatus(job, jobStatus);
                            continue;
                        }

                        var (data, images) = await CreateRequestDataTask(personRecord, statusCheckTemplateConfiguration, projectConfiguration).ConfigureAwait(false);

                        var currentComparisonData = CreateComparisonData(job.RecordID, statusCheckTemplateConfiguration, data, images);
                        // An UpdateIfOutOfDate job skips the comparison when the record is already
                        // flagged out of date or close to expiry, and always uploads in that case.
                        if (job.Type == StatusCheckJobType.UpdateIfOutOfDate && !IsStatusCheckOutOfDateOrExpired(job.RecordID))
                        {
                            var previousComparisonData = _statusCheckJobStore.GetStatusCheckComparisonData(job.RecordID);
                            // If the data differs from the last upload, the record is flagged out
                            // of date and the upload goes ahead; SaveStatusCheckUrl clears the
                            // flag again after success.
                            if (!Equals(previousComparisonData, currentComparisonData))
                                MarkStatusCheckAsOutOfDate(job.RecordID);
                            else
                            {
                                _logger.Info($"No action required for Status Check job for record #{job.RecordID}, Status Check is still up-to-date.");
                                // Nothing is sent. The job reports success with the URL already
                                // stored for the record.
                                job.ResponseCode = ResultCode.Success;
                                job.StatusCheckUrl = GetCurrentStatusCheckUrl(job.RecordID);
                                UpdateJobStatus(job, StatusCheckJobStatus.NoActionRequired);
                                UnregisterJobs(new[] { job });
                                continue;
                            }
                        }

                        // Checks for Canceled and sets the new status under one write lock, so a
                        // cancel cannot land between the check and the switch.
                        if (!UpdateJobStatus(job, StatusCheckJobStatus.WaitingForResponse, currentJob => currentJob.Status != StatusCheckJobStatus.Canceled))
                        {
                            _logger.Info($"Status Check job for record #{job.RecordID} has been canceled.");
                            continue;
                        }

                        var create = job.Type == StatusCheckJobType.Create;
                        // The template ID is non-null here because each earlier way it could be
                        // missing sets a failure status and continues.
                        var apiResponse = await _serviceConnection.UpdateStatusCheckAsync(job.JobID, projectConfiguration.ProjectID, job.RecordID, statusCheckTemplateID.Value, data, create, images, _licenseKey).ConfigureAwait(false);
                        _logger.Info($"Update Status Check response: {apiResponse.Result}.");

                        if (apiResponse.Result == ResultCode.Success)
                        {
                            job.ResponseCode = apiResponse.Result;
                            job.StatusCheckUrl = apiResponse.Data.StatusCheckUrl;
                            // The comparison data saved here is what a later UpdateIfOutOfDate job
                            // compares against.
                            if (currentComparisonData != null)
                                _statusCheckJobStore.SaveStatusCheckComparisonData(currentComparisonData);
                            else
                                _statusCheckJobStore.RemoveStatusCheckComparisonData(job.RecordID);
                            // If this database write throws, the per-job catch marks the job
                            // Failed, even though the service reported success.
                            SaveStatusCheckUrl(job.RecordID, apiResponse.Data.StatusCheckUrl, apiResponse.Data.DataExpiryDate);
                            UpdateJobStatus(job, StatusCheckJobStatus.Success);
                            UnregisterJobs(new[] { job });
                            CreditBalanceChanged?.Invoke(apiResponse.Data.Balance);
                            try
                            {
                                // Triggers get the new URL under StatusCheckUrlArgumentName. A
                                // trigger failure is only logged and does not change the job's
                                // Success status.
                                var argumentData = new Dictionary<string, string>() { { StatusCheckUrlArgumentName, job.StatusCheckUrl } };
                                await _project.ApplyTriggersAsync(TriggerCondition.AfterCreateOrUpdateStatusCheck, new long[] { job.RecordID }, argumentData).ConfigureAwait(false);
                            }
                            catch (Exception e)
                            {
                                _logger.Warning($"Failed to apply triggers after {(job.Type == StatusCheckJobType.Create ? "creating" : "updating")} a Status Check for record #{job.RecordID}:", e);
                            }
                        }
                        else
                        {
                            // The job keeps the service's result code and stays registered with
                            // Failed status, so it can be retried.
                            job.ResponseCode = apiResponse.Result;
                            UpdateJobStatus(job, StatusCheckJobStatus.Failed);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Warning($"Failed to create/update Status Check job for record #{job.RecordID}:", e);
                        UpdateJobStatus(job, StatusCheckJobStatus.Failed);
                    }
                }
            }
            catch (Exception e)
            {
                // Only jobs still Enqueued are marked Failed, which leaves finished or in-flight
                // statuses alone. The rethrow reaches awaiting callers; fire-and-forget starts
                // discard it.
                _logger.Warning($"An exception occurred while creating Status Checks for [{String.Join(", ", jobs.Select(job => job.RecordID))}]:", e);
                UpdateJobsStatus(jobs, StatusCheckJobStatus.Failed, job => job.Status == StatusCheckJobStatus.Enqueued);
                throw;
            }
        }

        /// <summary>
        /// Revokes a whole batch with one service call, after a single pause check. The per-record
        /// results are then applied group by group according to their result code.
        /// </summary>
        private async Task RevokeStatusChecksAsync(StatusCheckJob[] jobs)
        {
            try
            {
                // A gate completed with false by Dispose returns without changing any job, so the
                // jobs stay Enqueued.
                if (_pauseTCS is TaskCompletionSource<bool> pauseTCS && !await pauseTCS.Task.ConfigureAwait(false))
                    return;

                // Canceled jobs are dropped here, and only the jobs that were switched are sent to
                // the service.
                jobs = UpdateJobsStatus(jobs, StatusCheckJobStatus.WaitingForResponse, job => job.Status != StatusCheckJobStatus.Canceled);

                var projectID = (await _project.GetProjectConfigurationAsync().ConfigureAwait(false)).ProjectID;
                var revokeResponse = await _serviceConnection.RevokeStatusChecksAsync(projectID, jobs.Select(job => job.RecordID).ToArray(), _licenseKey);
                _logger.Info($"Revoke response: {revokeResponse.Result}.");

                if (revokeResponse.Result == ResultCode.Success)
                {
                    // The service answers with one result code per record ID. Grouping by code
                    // lets each group be stored and announced in one step.
                    foreach (var recordIDGroup in revokeResponse.Data.Results.GroupBy(kv => kv.Value))
                    {
                        var groupRecordIDs = recordIDGroup.Select(kv => kv.Key).ToArray();
                        // Record IDs must be unique within a batch. A duplicate makes ToDictionary
                        // throw, and the catch below then fails every job.
                        var jobsLookup = jobs.ToDictionary(job => job.RecordID, job => job);
                        var groupJobs = groupRecordIDs.Select(id => jobsLookup.TryGetValue(id, out var job) ? job : null).Where(job => job != null).ToArray();
                        switch (recordIDGroup.Key)
                        {
                            case ResultCode.Success:
                            case ResultCode.AlreadyRevoked:
                                // AlreadyRevoked counts as success, so in both cases the stored
                                // URL, expiry and out-of-date values are cleared before the jobs
                                // finish.
                                RemoveStatusCheckUrls(groupRecordIDs);
                                foreach (var job in groupJobs)
                                    job.ResponseCode = recordIDGroup.Key;
                                UpdateJobsStatus(groupJobs, StatusCheckJobStatus.Success);
                                UnregisterJobs(groupJobs);
                                try
                                {
                                    await _project.ApplyTriggersAsync(TriggerCondition.AfterRevokeStatusCheck, groupRecordIDs, null).ConfigureAwait(false);
                                }
                                catch (Exception e)
                                {
                                    _logger.Warning($"Failed to apply triggers after revoking Status Checks for records [{String.Join(", ", groupRecordIDs)}]:", e);
                                }
                                break;
                            // Any other per-record code fails only that group's jobs, which stay
                            // registered for retry.
                            default:
                                foreach (var job in groupJobs)
                                    job.ResponseCode = recordIDGroup.Key;
                                UpdateJobsStatus(groupJobs, StatusCheckJobStatus.Failed);
                                break;
                        }
                    }
                    CreditBalanceChanged?.Invoke(revokeResponse.Data.Balance);
                }
                else
                {
                    // When the whole call fails, every job in the batch gets the overall result
                    // code.
                    foreach (var job in jobs)
                        job.ResponseCode = revokeResponse.Result;
                    UpdateJobsStatus(jobs, StatusCheckJobStatus.Failed);
                }
            }
            catch (Exception e)
            {
                // Unlike the create path, every job in the batch is marked Failed here, whatever
                // its current status.
                _logger.Warning($"An exception occurred while revoking Status Checks for [{String.Join(", ", jobs.Select(job => job.RecordID))}]:", e);
                UpdateJobsStatus(jobs, StatusCheckJobStatus.Failed);
                throw;
            }
        }

        /// <summary>
        /// Sets each job to Enqueued, persists it, adds it to the map (replacing any entry with the
        /// same JobID) and raises JobsAdded. It returns the same array, and an empty array is
        /// returned without any event.
        /// </summary>
        private StatusCheckJob[] RegisterJobs(StatusCheckJob[] jobs)
        {
            if (!jobs.Any())
                return jobs;

            foreach (var job in jobs)
            {
                // The status is set outside the lock because these jobs are not yet in the map
                // that the lock guards.
                job.Status = StatusCheckJobStatus.Enqueued;
                _statusCheckJobStore.SaveJob(job);
            }

            try
            {
                _jobsLock.EnterWriteLock();
                foreach (var job in jobs)
                    _jobs[job.JobID] = job;
            }
            finally
            {
                _jobsLock.ExitWriteLock();
            }

            try
            {
                JobsAdded?.Invoke(jobs);
            }
            catch (Exception e)
            {
                _logger.Warning($"Failure caused by Status Check jobs-added event handler:", e);
            }
            return jobs;
        }

        /// <summary>
        /// Returns false only when the predicate rejects the job. Otherwise the new status is set
        /// even if the save or the event handler fails, since both failures are ignored.
        /// </summary>
        private bool UpdateJobStatus(StatusCheckJob job, StatusCheckJobStatus newStatus, Func<StatusCheckJob, bool> predicate = null)
        {
            try
            {
                _jobsLock.EnterWriteLock();
                // The predicate runs under the same write lock as the assignment, so status checks
                // and changes by other threads cannot interleave.
                if (predicate != null && !predicate(job))
                    return false;
                job.Status = newStatus;
            }
            finally
            {
                _jobsLock.ExitWriteLock();
            }

            try
            {
                _statusCheckJobStore.SaveJob(job);
            }
            catch (Exception)
            {
                // Ignore
            }

            try
            {
                JobsStatusChanged?.Invoke(new[] { job });
            }
            catch (Exception)
            {
                // Ignore
            }
            return true;
        }

        /// <summary>
        /// Applies the status job by job, each under its own short write lock, and returns only the
        /// jobs it changed. A store failure is ignored, but the job still counts as updated.
        /// </summary>
        private StatusCheckJob[] UpdateJobsStatus(IEnumerable<StatusCheckJob> jobs, StatusCheckJobStatus newStatus, Func<StatusCheckJob, bool> predicate = null)
        {
            var updatedJobs = new List<StatusCheckJob>();
            foreach (var job in jobs)
            {
                try
                {
                    try
                    {
                        _jobsLock.EnterWriteLock();
                        // Continue still releases the lock, because the finally block runs before
                        // the loop moves to the next job.
                        if (predicate != null && !predicate(job))
                            continue;
                        job.Status = newStatus;
                        updatedJobs.Add(job);
                    }
                    finally
                    {
                        _jobsLock.ExitWriteLock();
                    }

                    _statusCheckJobStore.SaveJob(job);
                }
                catch (Exception)
                {
                    // Ignore
                }
            }

            try
            {
                // The event lists every input job now at the new status. That can include jobs
                // that were already at it and were skipped by the predicate.
                JobsStatusChanged?.Invoke(jobs.Where(job => job.Status == newStatus).ToArray());
            }
            catch (Exception)
            {
                // Ignore
            }
            return updatedJobs.ToArray();
        }

        /// <summary>
        /// Drops jobs from the registry and raises JobsRemoved. Only root jobs are deleted from the
        /// store; child jobs remain, which lets CreateStatusChecksAsync find the last child attempt
        /// later.
        /// </summary>
        private void UnregisterJobs(StatusCheckJob[] jobs)
        {
            foreach (var job in jobs)
            {
                if (!job.ParentJobID.HasValue)
                    _statusCheckJobStore.RemoveJob(job.JobID);
            }

            try
            {
                _jobsLock.EnterWriteLock();
                foreach (var job in jobs)
                    _jobs.Remove(job.JobID);
            }
            finally
            {
                _jobsLock.ExitWriteLock();
            }

            try
            {
                JobsRemoved?.Invoke(jobs);
            }
            catch (Exception e)
            {
                _logger.Warning($"Failure caused by Status Check jobs-removed event handler:", e);
            }
        }

        private void SaveStatusCheckUrl(long recordID, string statusCheckUrl, DateTime newDataExpiryDate)
        {
            using (var transaction = _dataStore.BeginTransaction())
            {
                // Sets the URL and expiry and clears the out-of-date flag in one committed update.
                // A database error propagates to the caller before any event is raised.
                transaction.UpdateData(new UpdateDataCommand(DB.Person_Table, new Dictionary<string, object>() { [DB.Person_Table.StatusCheckExpiry_Column] = newDataExpiryDate, [DB.Person_Table.StatusCheckUrl_Column] = statusCheckUrl, [DB.Person_Table.StatusCheckOutOfDate_Column] = false }, Operation.Equal(new Identifier(DB.Person_Table, DB.Person_Table.Id_Column), recordID)));
                transaction.Commit();
            }

            try
            {
                StatusCheckUrlChanged?.Invoke(new long[] { recordID });
                StatusCheckExpiryDateChanged?.Invoke(new long[] { recordID });
            }
            catch (Exception e)
            {
                _logger.Warning($"Failure caused by event handler in reaction to Status Check url update:", e);
            }
        }

        private void RemoveStatusCheckUrls(long[] recordIDs)
        {
            using (var transaction = _dataStore.BeginTransaction())
            {
                // Example: 1200 IDs give three IN updates covering 500, 500 and 200 records, all
                // in one transaction. An empty array runs no update but still raises the events.
                const int chunkSize = 500;
                for (var start = 0; start < recordIDs.Length; start += chunkSize)
                    transaction.UpdateData(new UpdateDataCommand(DB.Person_Table, new Dictionary<string, object>() { [DB.Person_Table.StatusCheckExpiry_Column] = null, [DB.Person_Table.StatusCheckUrl_Column] = null, [DB.Person_Table.StatusCheckOutOfDate_Column] = null }, Operation.In(new Identifier(DB.Person_Table, DB.Person_Table.Id_Column), recordIDs.Skip(start).Take(chunkSize).ToArray())));
                transaction.Commit();
            }

            try
            {
                StatusCheckUrlChanged?.Invoke(recordIDs);
                StatusCheckExpiryDateChanged?.Invoke(recordIDs);
            }
            catch (Exception e)
            {
                _logger.Warning($"Failure caused by event handler in reaction to Status Check url removal:", e);
            }
        }

        private void MarkStatusCheckAsOutOfDate(long recordID)
        {
            // Runs directly against the store without a transaction.
            _dataStore.UpdateData(new UpdateDataCommand(DB.Person_Table, new Dictionary<string, object>() { [DB.Person_Table.StatusCheckOutOfDate_Column] = true }, Operation.Equal(new Identifier(DB.Person_Table, DB.Person_Table.Id_Column), recordID)));
        }

        /// <summary>
        /// Returns true when the out-of-date flag is set or the expiry is less than seven days from
        /// local now, past dates included. A missing row or a null flag counts as not out of date.
        /// </summary>
        private bool IsStatusCheckOutOfDateOrExpired(long recordID)
        {
            var data = _dataStore.SelectData(new SelectDataCommand(DB.Person_Table, new[] { DB.Person_Table.StatusCheckOutOfDate_Column, DB.Person_Table.StatusCheckExpiry_Column }, null, Operation.Equal(new Identifier(DB.Person_Table, DB.Person_Table.Id_Column), recordID)));
            if (data.Rows.Count == 0)
                return false;

            var outOfDate = data.Rows[0][0] != DBNull.Value && Convert.ToBoolean(data.Rows[0][0]);
            var expiryDate = data.Rows[0][1] != DBNull.Value ? (DateTime?) Convert.ToDateTime(data.Rows[0][1]) : null;
            // Example: an expiry 3 days ahead gives 3 < 7, so true; 10 days ahead gives false; a
            // null expiry with no flag gives false.
            return outOfDate || (expiryDate != null && (expiryDate.Value - DateTime.Now) < TimeSpan.FromDays(7));
        }

        /// <summary>
        /// Returns null when the record has no row or its URL column is null.
        /// </summary>
        private string GetCurrentStatusCheckUrl(long recordID)
        {
            var data = _dataStore.SelectData(new SelectDataCommand(DB.Person_Table, new[] { DB.Person_Table.StatusCheckUrl_Column }, null, Operation.Equal(new Identifier(DB.Person_Table, DB.Person_Table.Id_Column), recordID)));
            if (data.Rows.Count == 0 || data.Rows[0][0] == DBNull.Value)
                return null;
            return Convert.ToString(data.Rows[0][0]);
        }

        /// <summary>
        /// Builds the field values and image streams for one record from the template's bindings.
        /// Image bindings fetch their streams asynchronously.
        /// </summary>
        private async Task<(Dictionary<string, string>, Dictionary<StatusCheckImageType, System.IO.Stream>)> CreateRequestDataTask(PersonRecord record, StatusCheckTemplateConfiguration templateConfiguration, ProjectConfiguration projectConfiguration)
        {
            var data = new Dictionary<string, string>();
            var images = new Dictionary<StatusCheckImageType, System.IO.Stream>();

            var recordData = GetRecordData(record);
            foreach (var binding in templateConfiguration.Bindings.Values)
            {
                switch (binding.Source)
                {
                    case StatusCheckBindingSource.Column:
                        // A missing column gives null. DateTime values are sent as UTC round-trip
                        // ISO 8601 strings, and other values as their string form.
                        if (binding.Column == null || !recordData.TryGetValue(binding.Column.FullColumnName, out var value))
                            data[binding.Name] = null;
                        else if (value is DateTime dateTimeValue)
                            data[binding.Name] = dateTimeValue.ToUniversalTime().ToString("O");
                        else
                        {
                            var stringValue = value?.ToString();
                            // When mappings exist, the value is matched case-insensitively and an
                            // unmatched value becomes null. Example: mapping "yes" to "Active"
                            // turns "YES" into "Active" and "no" into null.
                            if (binding.ValueMappings.Any())
                                stringValue = binding.ValueMappings.FirstOrDefault(mapping => String.Equals(mapping.SourceValue, stringValue, StringComparison.CurrentCultureIgnoreCase))?.ToValue;
                            data[binding.Name] = stringValue;
                        }
                        break;
                    case StatusCheckBindingSource.StaticValue:
                        data[binding.Name] = binding.StaticValue;
                        break;
                    case StatusCheckBindingSource.Image:
                        if (binding.ImageType != null)
                        {
                            // Passport photos and signatures are fetched only when enabled in the
                            // project's biometric settings; any other image type is always
                            // fetched.
                            if ((binding.ImageType != BiometricImageType.PassportPhoto || projectConfiguration.BiometricSettings.PassportPhotosEnabled) && (binding.ImageType != BiometricImageType.Signature || projectConfiguration.BiometricSettings.SignaturesEnabled))
                            {
                                var imageStream = await _project.GetBiometricImageAsync(record.ID, binding.ImageType.Value).ConfigureAwait(false);
                                if (imageStream != null)
                                {
                                    // The field holds the image type's name, and the stream goes
                                    // into the images map. A null stream leaves the binding out of
                                    // both maps.
                                    data[binding.Name] = binding.ImageType.ToString();
                                    images[GetImageType(binding.ImageType.Value)] = imageStream;
                                }
                            }
                        }
                        break;
                }
            }

            return (data, images);
        }

        /// <summary>
        /// Maps each property's full column name to its value; if a name repeats, the last value
        /// wins.
        /// </summary>
        private static Dictionary<string, object> GetRecordData(PersonRecord personRecord)
        {
            var valuesByFullColumnName = new Dictionary<string, object>();
            foreach (var column in personRecord.Definition.Properties)
                valuesByFullColumnName[column.FullColumnName] = personRecord[column];
            return valuesByFullColumnName;
        }

        /// <summary>
        /// Any image type other than a signature is sent as a passport photo.
        /// </summary>
        private static StatusCheckImageType GetImageType(BiometricImageType biometricImageType)
        {
            return biometricImageType switch
            {
                BiometricImageType.PassportPhoto => StatusCheckImageType.PassportPhoto,
                BiometricImageType.Signature => StatusCheckImageType.Signature,
                _ => StatusCheckImageType.PassportPhoto
            };
        }

        /// <summary>
        /// Builds the snapshot used to tell whether a record changed since its last upload: column
        /// values plus SHA-256 hashes of the passport photo and signature.
        /// </summary>
        private static StatusCheckComparisonData CreateComparisonData(long recordID, StatusCheckTemplateConfiguration templateConfiguration, IDictionary<string, string> data, IDictionary<StatusCheckImageType, System.IO.Stream> images)
        {
            // Only used column bindings from non-Access sources take part. A binding missing from
            // the data compares as an empty string, while a null value stays null.
            var dataValues = templateConfiguration.Bindings.Values.Where(binding => binding.Source == StatusCheckBindingSource.Column && !binding.IsUnused && binding.Column.Table.DataSource.DatabaseType != DatabaseType.MSAccess).ToDictionary(binding => binding.Name, binding => data.TryGetValue(binding.Name, out var value) ? value : "");
            var passportPhotoData = images.TryGetValue(StatusCheckImageType.PassportPhoto, out var passportPhotoStream) ? new BiometricImageComparisonData(GetImageHash(passportPhotoStream), null) : null;
            var signatureData = images.TryGetValue(StatusCheckImageType.Signature, out var signatureStream) ? new BiometricImageComparisonData(GetImageHash(signatureStream), null) : null;
            return new StatusCheckComparisonData(recordID, dataValues, passportPhotoData, signatureData);
        }

        /// <summary>
        /// Rewinds a seekable stream before and after hashing, so the same stream can still be
        /// uploaded afterwards.
        /// </summary>
        private static byte[] GetImageHash(System.IO.Stream stream)
        {
            try
            {
                using var sha = SHA256.Create();

                if (stream.CanSeek)
                    stream.Seek(0, System.IO.SeekOrigin.Begin);
                return sha.ComputeHash(stream);
            }
            finally
            {
                if (stream.CanSeek)
                    stream.Seek(0, System.IO.SeekOrigin.Begin);
            }
        }

        #endregion

        #region Non-Public Constants

        /// <summary>
        /// Key under which the new URL is passed to triggers after a create or update.
        /// </summary>
        public static readonly string StatusCheckUrlArgumentName = "StatusCheckUrl";

        #endregion

        #region Non-Public Fields

        /// <summary>
        /// Guards the job map and the Status of jobs in it. Events and store calls are kept outside
        /// the lock.
        /// </summary>
        private readonly ReaderWriterLockSlim _jobsLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Active jobs keyed by JobID. Finished jobs leave it, while failed jobs stay until they
        /// are retried, replaced or canceled.
        /// </summary>
        private readonly Dictionary<Guid, StatusCheckJob> _jobs = new Dictionary<Guid, StatusCheckJob>();
        /// <summary>
        /// Non-null means paused. It is completed with true by Resume and with false by Dispose.
        /// </summary>
        private TaskCompletionSource<bool> _pauseTCS;
        private readonly IProject _project;
        private readonly OnlineServiceConnection _serviceConnection;
        private readonly Data.DataStores.IDataStore _dataStore;
        private readonly StatusCheckJobStore _statusCheckJobStore;
        private string _licenseKey;
        private readonly Logging.ILogger _logger;

        #endregion
    }
}
