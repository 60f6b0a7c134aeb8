/*
 * Serves card design thumbnails, rendered previews, packed designs and CCI files, and forwards
 * digital ID, status check and print job requests to the services held in fields, relaying their
 * events to this class's events. The lookup methods read the configuration from
 * GetProjectConfigurationAsync and find the item by ID. When the ID is absent they throw a
 * ProjectException with a specific error, and they wrap other failures in a ProjectException whose
 * error comes from GetProjectError with a per-method fallback. The periodic digital ID status
 * check depends on one cancellation token source field: start creates it only when it is null, and
 * stop cancels it and clears it. A helper reserves auto-increment values in the local data store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BadgeMaker.Configuration;
using Data.DataStores;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Commands;
using Data.FileStores;
using BadgeMaker.DigitalIDs;
using BadgeMaker.Printing;
using BadgeMaker.StatusCheck;
using CCIParser.Chip;
using Logging;
using Design;
using Design.Rendering.Errors;
using Design.Rendering.Utilities;
using BiometricImageType = BadgeMaker.Configuration.BiometricImageType;

namespace BadgeMaker
{
    partial class ProjectBase
    {
        /// <summary>
        /// Returns the PNG already stored for one side of the design, read from the local file
        /// store rather than rendered. A missing file yields null instead of an error, and any
        /// other file store failure is reported as CardDesignCorrupted.
        /// </summary>
        public async Task<Stream> GetCardDesignThumbnailAsync(long cardDesignID, bool front)
        {
            // Declared outside the try so the catch blocks can log the design name; it is still
            // null if loading the configuration failed, hence the info?.Name in the messages.
            CardDesignInfo info = null;
            try
            {
                Logger.Info($"Loading card design #{cardDesignID} thumbnail ({(front ? "front" : "back")}).");

                var configuration = await GetProjectConfigurationAsync().ConfigureAwait(false);

                info = configuration.CardDesigns.FirstOrDefault(cardDesign => (cardDesign.ID == cardDesignID));
                if (info == null)
                {
                    Logger.Warning($"Card design #{cardDesignID} does not exist.");
                    throw new ProjectException(ProjectError.CardDesignDoesNotExist);
                }

                // Builds the path with literal backslashes. For example, a design named Staff with
                // front false reads "CardDesigns\Staff\BackPreview.png".
                return _localFileStore.GetFile("CardDesigns\\" + info.Name + (front ? "\\FrontPreview.png" : "\\BackPreview.png"));
            }
            catch (FileStoreException ex) when (ex.Error == FileStoreError.ItemNotFound)
            {
                // The filtered ItemNotFound clause comes before the general FileStoreException
                // clause, so a missing preview means "no thumbnail" and never reaches the
                // corrupted-design path.
                return null;
            }
            catch (FileStoreException ex)
            {
                Logger.Warning($"Failed to load card design '{info?.Name}' (#{cardDesignID}) thumbnail with error {ex.Error}:", ex);
                throw new ProjectException(ProjectError.CardDesignCorrupted);
            }
            catch (Exception ex)
            {
                Logger.Warning($"Failed to load card design '{info?.Name}' (#{cardDesignID}) thumbnail");
                // The general catch also catches the CardDesignDoesNotExist thrown above;
                // rethrowing it unchanged keeps that error instead of rewrapping it through
                // GetProjectError.
                if (ex is ProjectException) throw;
                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), null, ex);
            }
        }

        /// <summary>
        /// Unlike the thumbnail, this opens the .scd design file and renders the Digital ID
        /// previews on each call. Asking for the back of a single-sided design returns null rather
        /// than failing.
        /// </summary>
        public async Task<Stream> GetCardDesignDigitalIdPreviewAsync(long cardDesignID, bool front)
        {
            CardDesignInfo info = null;
            try
            {
                Logger.Info($"Loading card design #{cardDesignID} Digital ID preview ({(front ? "front" : "back")}).");

                var configuration = await GetProjectConfigurationAsync().ConfigureAwait(false);

                info = configuration.CardDesigns.FirstOrDefault(designInfo => designInfo.ID == cardDesignID);
                if (info == null)
                {
                    Logger.Warning($"Card design #{cardDesignID} does not exist.");
                    throw new ProjectException(ProjectError.CardDesignDoesNotExist);
                }

                // The design lives in a folder named after the design under _cardDesignsFolder,
                // with a file of the same name: for a design named Staff, this is Staff\Staff.scd.
                var cardDesignFolder = Path.Combine(_cardDesignsFolder, info.Name);
                var cardDesign = CardPreview.OpenCardDesign(Path.Combine(cardDesignFolder, $"{info.Name}.scd"));

                if (cardDesign.IsSingleSided && !front)
                {
                    return null;
                }

                // Both sides are generated even when only one is requested; index 0 is the front
                // and index 1 is the back.
                var previewStreams = CardPreview.GenerateDigitalIDPreviews(cardDesignFolder, cardDesign);

                // The length checks make short arrays yield null. An empty array gives null for
                // either side, and a one-element array gives the front but null for the back.
                if ((previewStreams.Length > 0) && front)
                {
                    return previewStreams[0];
                }

                if ((previewStreams.Length > 1) && !front)
                {
                    return previewStreams[1];
                }

                return null;
            }
            catch (FileStoreException ex) when (ex.Error == FileStoreError.ItemNotFound)
            {
                return null;
            }
            catch (FileStoreException ex)
            {
                Logger.Warning($"Failed to load card design '{info?.Name}' (#{cardDesignID}) Digital ID preview with error {ex.Error}:", ex);
                throw new ProjectException(ProjectError.CardDesignCorrupted);
            }
            catch (Exception ex)
            {
                Logger.Warning($"Failed to load card design '{info?.Name}' (#{cardDesignID}) Digital ID preview");
                if (ex is ProjectException) throw;
                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), null, ex);
            }
        }

        /// <summary>
        /// A null record returns null before anything is logged or loaded. Unlike the Digital ID
        /// preview, requesting the back of a single-sided design throws CardDesignCorrupted. Render
        /// problems do not throw; they arrive through the callback passed to GeneratePreview.
        /// </summary>
        public async Task<Stream> GenerateCardDesignPreviewAsync(
            long cardDesignID, bool front, bool digitalID, PersonRecord record,
            IDictionary<BiometricImageType, Stream> biometricImages, Action<IEnumerable<RenderError>> errorHandler)
        {
            if (record == null)
            {
                return null;
            }

            Logger.Info("Generating card design preview #{0} ({1}) for record #{2}.", cardDesignID, front ? "front" : "back", record.ID);

            try
            {
                var configuration = await GetProjectConfigurationAsync().ConfigureAwait(false);

                var info = configuration.CardDesigns.FirstOrDefault(cardDesign => (cardDesign.ID == cardDesignID));
                if (info == null)
                {
                    throw new ProjectException(ProjectError.CardDesignDoesNotExist);
                }

                var cardDesignFolder = Path.Combine(_cardDesignsFolder, info.Name);
                var cardDesign = CardPreview.OpenCardDesign(Path.Combine(cardDesignFolder, $"{info.Name}.scd"));

                if (cardDesign.IsSingleSided && !front)
                {
                    throw new ProjectException(ProjectError.CardDesignCorrupted);
                }

                // The callback first logs every render error as one warning, joined with ", "
                // through GetRenderErrorLogMessage. It then hands the same collection to the
                // caller's handler.
                return CardPreview.GeneratePreview(info, cardDesignFolder, cardDesign, record, biometricImages, front, digitalID, Logger,
                    errors =>
                    {
                        Logger.Warning("Errors encountered while generating card design preview #{0} ({1}) for record #{2}: [{3}].",
                            cardDesignID, front ? "front" : "back", record.ID,
                            string.Join(", ", errors.Select(CardPreview.GetRenderErrorLogMessage)));

                        // Exception types, messages and stack traces are logged only when the
                        // logger's level is Debug or lower, and only for errors that carry an
                        // exception.
                        if (Logger.LogLevel <= LogLevel.Debug)
                        {
                            foreach (var error in errors)
                            {
                                if (error.Exception != null)
                                {
                                    Logger.Debug($"{error.ErrorType}: {error.Exception.GetType().Name}: '{error.Exception.Message}'\n{error.Exception.StackTrace}");
                                }
                            }
                        }

                        // The caller's handler is optional; when it is null, the errors are only
                        // logged.
                        errorHandler?.Invoke(errors);
                    });
            }
            catch (Exception ex)
            {
                // Also receives the CardDesignDoesNotExist and CardDesignCorrupted exceptions
                // thrown above, which are rethrown unchanged.
                Logger.Warning($"Failed to generate card design preview #{cardDesignID}:");
                if (ex is ProjectException) throw;
                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), null, ex);
            }
        }

        /// <summary>
        /// Packs the design's .scd file into a stream with CardDesignPacker. Unclassified failures
        /// fall back to CardDesignCorrupted rather than Unknown, so a packing error is reported as
        /// a damaged design.
        /// </summary>
        public async Task<Stream> GetCardDesignAsync(long cardDesignID)
        {
            Logger.Info($"Loading card design #{cardDesignID}.");
            try
            {
                var configuration = await GetProjectConfigurationAsync().ConfigureAwait(false);

                var info = configuration.CardDesigns.FirstOrDefault(cardDesign => (cardDesign.ID == cardDesignID));
                if (info == null)
                {
                    throw new ProjectException(ProjectError.CardDesignDoesNotExist);
                }

                return CardDesignPacker.Pack(Path.Combine(_cardDesignsFolder, info.Name, $"{info.Name}.scd"), true);
            }
            catch (Exception ex)
            {
                if (ex is ProjectException) throw;
                throw new ProjectException(GetProjectError(ex, ProjectError.CardDesignCorrupted), null, ex);
            }
        }

        /// <summary>
        /// Example: imageID 42 with Signature and Jpg gives "images\signatures\42.jpg". The ID is
        /// formatted through string interpolation. The extension is resolved first, so a bad format
        /// throws before the image type is checked.
        /// </summary>
        protected string GetLocalImageID(object imageID, BiometricImageType imageType, ImageFormat imageFormat)
        {
            string extension = GetExtension(imageFormat);

            // Save the image as the index in the record now since using local storage in this project.
            switch (imageType)
            {
                case BiometricImageType.PassportPhoto:
                    return $"images\\photos\\{imageID}{extension}";

                case BiometricImageType.Signature:
                    return $"images\\signatures\\{imageID}{extension}";

                default:
                    // Only PassportPhoto and Signature have storage folders; any other image type
                    // is rejected.
                    throw new ArgumentException($"Invalid image type: {imageType}", nameof(imageType));
            }
        }

        /// <summary>
        /// Maps each format to its extension with a leading dot; any other enum value throws
        /// ArgumentException.
        /// </summary>
        protected string GetExtension(ImageFormat imageFormat)
        {
            switch (imageFormat)
            {
                case ImageFormat.Png:
                    return ".png";

                case ImageFormat.Jpg:
                    return ".jpg";

                case ImageFormat.Bmp:
                    return ".bmp";

                default:
                    throw new ArgumentException($"Invalid image format: {imageFormat}", nameof(imageFormat));
            }
        }

        /// <summary>
        /// Loads and parses a CCI by ID. Both an unknown ID and a missing file throw
        /// CCIFileDoesNotExist. Other failures fall back to CCIFileCorrupted, so a parse error is
        /// reported as a damaged file.
        /// </summary>
        public async Task<CCI> GetCCIAsync(long cciID)
        {
            CCIInfo info = null;
            try
            {
                Logger.Info("Loading CCI #{0}.", cciID);

                // No ConfigureAwait(false) here, so the rest of the method resumes on the captured
                // context, if there is one.
                var configuration = await GetProjectConfigurationAsync();

                info = configuration.CCIs.FirstOrDefault(cci => (cci.ID == cciID));
                if (info == null)
                {
                    Logger.Info("CCI #{0} does not exist.", cciID);
                    throw new ProjectException(ProjectError.CCIFileDoesNotExist);
                }

                // Path.Combine gives a relative path such as "ccis\Badge.cci" for a CCI named
                // Badge. A null stream is treated the same as an unknown ID.
                var cciStream = _localFileStore.GetFile(Path.Combine("ccis", $"{info.Name}.cci"));
                if (cciStream == null)
                {
                    Logger.Info("CCI #{0} ('{1}') does not exist.", cciID, info.Name);
                    throw new ProjectException(ProjectError.CCIFileDoesNotExist);
                }

                return CCI.LoadFromCCIStream(cciStream);
            }
            catch (Exception ex)
            {
                // Every failure is logged here, including the not-found cases, before
                // ProjectExceptions are rethrown unchanged.
                Logger.Warning($"Failed to parse CCI #{cciID} ('{info?.Name}'):", ex);
                if (ex is ProjectException) throw;
                throw new ProjectException(GetProjectError(ex, ProjectError.CCIFileCorrupted), null, ex);
            }
        }

        /// <summary>
        /// Returns the raw CCI stream without parsing it. Whatever GetFile returns, null included,
        /// is passed through, and unclassified failures map to Unknown.
        /// </summary>
        public async Task<Stream> GetCCIStreamAsync(long cciID)
        {
            try
            {
                Logger.Info("Loading CCI #{0} stream.", cciID);

                var configuration = await GetProjectConfigurationAsync();

                var info = configuration.CCIs.FirstOrDefault(cci => (cci.ID == cciID));
                if (info == null)
                {
                    Logger.Info("CCI #{0} does not exist.", cciID);
                    throw new ProjectException(ProjectError.CCIFileDoesNotExist);
                }

                return _localFileStore.GetFile(Path.Combine("ccis", $"{info.Name}.cci"));
            }
            catch (Exception ex)
            {
                if (ex is ProjectException) throw;
                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), null, ex);
            }
        }

        /// <summary>
        /// Stores the key and then pushes the same value to both the digital ID service and the
        /// status check service.
        /// </summary>
        public void UpdateLicenseKey(string licenseKey)
        {
            _licenseKey = licenseKey;
            _digitalIdService.UpdateLicenseKey(licenseKey);
            _statusCheckService.UpdateLicenseKey(licenseKey);
        }

        #region Digital IDs

        /// <summary>
        /// This method is not async, so an exception from the service is thrown to the caller
        /// directly, wrapped in a ProjectException, rather than inside a faulted task.
        /// </summary>
        public Task<DigitalIdJobInfo[]> GetDigitalIdJobsAsync()
        {
            try
            {
                return Task.FromResult(_digitalIdService.GetDigitalIdJobInfos());
            }
            catch (Exception ex)
            {
                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), null, ex);
            }
        }

        /// <summary>
        /// Returns null in the task when the service has no job for this record and job type; when
        /// there are several, only the first is returned.
        /// </summary>
        public Task<DigitalIdJobInfo> GetDigitalIdJobInfoAsync(long recordID, DigitalIdJobType type)
        {
            try
            {
                return Task.FromResult(_digitalIdService.GetDigitalIdJobInfos(recordID, type).FirstOrDefault());
            }
            catch (Exception ex)
            {
                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), null, ex);
            }
        }

        /// <summary>
        /// The try only covers exceptions thrown while the service call starts; if the returned
        /// task faults later, its exception reaches the awaiting caller unwrapped.
        /// </summary>
        public Task<DigitalIdJobInfo[]> CreateDigitalIdsAsync(IEnumerable<long> recordIDs, DigitalIdType types, StatusCheckIssuance statusCheckIssuance)
        {
            try
            {
                return _digitalIdService.CreateDigitalIdsAsync(recordIDs, types, statusCheckIssuance);
            }
            catch (Exception ex)
            {
                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), null, ex);
            }
        }

        public Task<DigitalIdJobInfo[]> UpdateManagedCredentialDigitalIdsAsync(IEnumerable<long> recordIDs, StatusCheckIssuance statusCheckIssuance)
        {
            try
            {
                return _digitalIdService.UpdateManagedCredentialsAsync(recordIDs, statusCheckIssuance);
            }
            catch (Exception ex)
            {
                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), null, ex);
            }
        }

        public Task<DigitalIdJobInfo[]> RevokeDigitalIdsAsync(IEnumerable<long> recordIDs, DigitalIdType types)
        {
            try
            {
                return _digitalIdService.RevokeDigitalIdsAsync(recordIDs, types);
            }
            catch (Exception ex)
            {
                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), null, ex);
            }
        }

        public Task RetryDigitalIdJobsAsync(IEnumerable<Guid> jobIDs)
        {
            try
            {
                _digitalIdService.RetryJobs(jobIDs);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), null, ex);
            }
        }

        public Task CancelDigitalIdsAsync(IEnumerable<Guid> jobIDs)
        {
            try
            {
                _digitalIdService.CancelJobs(jobIDs);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), null, ex);
            }
        }

        /// <summary>
        /// A null digital ID service is reported as paused.
        /// </summary>
        public Task<bool> IsDigitalIdJobProcessingPausedAsync()
        {
            try
            {
                return Task.FromResult(_digitalIdService?.IsPaused ?? true);
            }
            catch (Exception ex)
            {
                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), null, ex);
            }
        }

        /// <summary>
        /// Pausing stops both the digital ID and the status check services. The raised state is
        /// read back from the digital ID service afterwards, passing true when processing is still
        /// active.
        /// </summary>
        public Task PauseDigitalIdJobProcessingAsync()
        {
            try
            {
                _digitalIdService?.Pause();
                _statusCheckService?.Pause();

                RaiseDigitalIdProcessingStateChanged(!_digitalIdService.IsPaused);

                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), null, ex);
            }
        }

        /// <summary>
        /// Mirrors the pause method: it resumes both services and raises the state read back from
        /// the digital ID service.
        /// </summary>
        public Task ResumeDigitalIdJobProcessingAsync()
        {
            try
            {
                _digitalIdService?.Resume();
                _statusCheckService?.Resume();

                RaiseDigitalIdProcessingStateChanged(!_digitalIdService.IsPaused);

                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), null, ex);
            }
        }

        public async Task CheckDigitalIdStatusUpdatesAsync()
        {
            try
            {
                var configuration = await GetProjectConfigurationAsync().ConfigureAwait(false);
                // A missing DigitalIdConfiguration or a null flag counts as disabled, so
                // synchronisation runs only when IsDigitalIdEnabled is exactly true.
                if (configuration.DigitalIdConfiguration?.IsDigitalIdEnabled != true)
                {
                    return;
                }
                await _digitalIdService.SynchronizeDigitalIdStatusesWithServerAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), null, ex);
            }
        }

        /// <summary>
        /// Adapts the service event to the job-ID-based event raised by this class.
        /// </summary>
        private void DigitalIdService_JobStatusChanged(DigitalIdJob job, DigitalIdJobStatus newStatus, RenderError renderError)
        {
            RaiseDigitalIdJobStatusChanged(job.JobID, newStatus, renderError);
        }

        private void DigitalIdService_JobsAdded(DigitalIdJob[] jobs)
        {
            // Each service job is converted to a DigitalIdJobInfo before the event is raised, with
            // this instance as the sender.
            DigitalIdJobsAdded?.Invoke(this, jobs.Select(job => new DigitalIdJobInfo(job)).ToArray());
        }

        private void DigitalIdService_JobsRemoved(DigitalIdJob[] jobs)
        {
            DigitalIdJobsRemoved?.Invoke(this, jobs.Select(job => new DigitalIdJobInfo(job)).ToArray());
        }

        /// <summary>
        /// RecordsEdited is raised first with one entry per changed ID, so a record appears once
        /// per document type that changed. The follow-up runs on the thread pool and is not
        /// awaited, which keeps the service's event call from waiting for it.
        /// </summary>
        private void DigitalIdService_DigitalIdStatusChanged((long RecordID, DigitalIdType DocumentType)[] ids, DigitalIdStatus newStatus)
        {
            RecordsEdited?.Invoke(this, ids.Select(id => id.RecordID).ToArray());

            Task.Run(() => OnDigitalIdStatusChanged(ids, newStatus));
        }

        private void DigitalIdService_CreditBalanceChanged(decimal newBalance)
        {
            RaiseCreditBalanceChanged(newBalance);
        }

        #region DigitalIdStatusCheck

        /// <summary>
        /// The null check makes repeated starts a no-op while a check is scheduled. The sync is
        /// scheduled every hour, and the task returned by ExecutePeriodicallyAsync is not awaited.
        /// </summary>
        private void StartPeriodicDigitalIdStatusCheck()
        {
            if (_digitalIdStatusCheckCancellationTokenSource != null)
            {
                return;
            }

            _digitalIdStatusCheckCancellationTokenSource = new CancellationTokenSource();

            ExecutePeriodicallyAsync(CheckForDigitalIdStatusUpdates, TimeSpan.FromHours(1), _digitalIdStatusCheckCancellationTokenSource.Token);
        }

        /// <summary>
        /// Clearing the field after Cancel lets a later start create a fresh source instead of
        /// returning early.
        /// </summary>
        private void StopPeriodicDigitalIdStatusCheck()
        {
            _digitalIdStatusCheckCancellationTokenSource?.Cancel();
            _digitalIdStatusCheckCancellationTokenSource = null;
        }

        /// <summary>
        /// Starts a server sync and returns without awaiting it. Unlike
        /// CheckDigitalIdStatusUpdatesAsync, it does not check whether digital IDs are enabled.
        /// </summary>
        private void CheckForDigitalIdStatusUpdates(CancellationToken cancellationToken)
        {
            _digitalIdService.SynchronizeDigitalIdStatusesWithServerAsync();
        }

        #endregion

        #endregion

        #region StatusCheck

        /// <summary>
        /// Same wrapping as the digital ID job list: this method is not async, so service
        /// exceptions are thrown synchronously as ProjectException.
        /// </summary>
        public Task<StatusCheckJobInfo[]> GetStatusCheckJobsAsync()
        {
            try
            {
                return Task.FromResult(_statusCheckService.GetStatusCheckJobInfos());
            }
            catch (Exception ex)
            {
                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), null, ex);
            }
        }

        /// <summary>
        /// Forwards straight to the service without the ProjectException wrapping, so callers see
        /// the service's own exceptions.
        /// </summary>
        public Task<StatusCheckJobInfo[]> CreateStatusChecksAsync(IEnumerable<long> recordIDs, StatusCheckIssuance issuanceMode)
        {
            return _statusCheckService.CreateStatusChecksAsync(recordIDs, issuanceMode);
        }

        public Task<StatusCheckJobInfo[]> RevokeStatusChecksAsync(IEnumerable<long> recordIDs)
        {
            return _statusCheckService.RevokeStatusChecksAsync(recordIDs);
        }

        /// <summary>
        /// Retry and cancel also pass the service's task through unchanged, with no wrapping.
        /// </summary>
        public Task RetryStatusCheckJobsAsync(IEnumerable<Guid> jobIDs)
        {
            return _statusCheckService.RetryStatusCheckJobsAsync(jobIDs);
        }

        public Task CancelStatusCheckJobsAsync(IEnumerable<Guid> jobIDs)
        {
            return _statusCheckService.CancelStatusCheckJobsAsync(jobIDs);
        }

        /// <summary>
        /// The added, removed and status-changed handlers each convert service jobs to
        /// StatusCheckJobInfo before raising the matching event.
        /// </summary>
        private void StatusCheckService_JobsAdded(StatusCheckJob[] jobs)
        {
            StatusCheckJobsAdded?.Invoke(this, jobs.Select(job => new StatusCheckJobInfo(job)).ToArray());
        }

        private void StatusCheckService_JobsRemoved(StatusCheckJob[] jobs)
        {
            StatusCheckJobsRemoved?.Invoke(this, jobs.Select(job => new StatusCheckJobInfo(job)).ToArray());
        }

        private void StatusCheckService_JobsStatusChanged(StatusCheckJob[] jobs)
        {
            StatusCheckJobsStatusChanged?.Invoke(this, jobs.Select(job => new StatusCheckJobInfo(job)).ToArray());
        }

        private void StatusCheckService_StatusCheckExpiryDateChanged(long[] recordIDs)
        {
            // Add the records to be updated to the project update queue.
            RecordsEdited?.Invoke(this, recordIDs);

            // Runs the expiry follow-up on the thread pool without awaiting it, after the records
            // have been queued through RecordsEdited.
            Task.Run(() => OnStatusCheckDataExpiryDateChanged(recordIDs));
        }

        private void StatusCheckService_CreditBalanceChanged(decimal newBalance)
        {
            RaiseCreditBalanceChanged(newBalance);
        }

        #endregion

        #region Printing

        /// <summary>
        /// Builds the PrintJobInfo with null as its last argument and registers it in the print job
        /// store. It returns that same instance in a completed task.
        /// </summary>
        public Task<PrintJobInfo> RegisterPrintJobAsync(Guid printJobID, long recordID, StatusCheckIssuance? statusCheckIssuance)
        {
            var jobInfo = new PrintJobInfo(printJobID, recordID, statusCheckIssuance, null);

            _printJobStore.RegisterPrintJob(jobInfo);

            return Task.FromResult(jobInfo);
        }

        /// <summary>
        /// Creating the status check is left entirely to the print job store, keyed by the
        /// registered job ID.
        /// </summary>
        public Task<StatusCheckJobInfo> CreateStatusCheckForPrintJobAsync(Guid printJobID)
        {
            return _printJobStore.CreateStatusCheckForPrintJobAsync(printJobID);
        }

        /// <summary>
        /// Removes the job from the store and completes synchronously.
        /// </summary>
        public Task UnregisterPrintJobAsync(Guid printJobID)
        {
            _printJobStore.RemovePrintJob(printJobID);
            return Task.CompletedTask;
        }

        #endregion

        /// <summary>
        /// Reserves the column's next auto-increment value. It reads NextIncrementNumber for the
        /// column's row, adds 1 in the store and commits. For example, a stored 7 returns 7 and
        /// leaves 8. The transaction is begun on the caller's transaction when one is given,
        /// otherwise on the local data store.
        /// </summary>
        protected long? GetNextAutoIncrementValue(ColumnConfiguration column, IDataStoreTransaction transaction = null)
        {
            using (var localTransaction = (transaction ?? _localDataStore).BeginTransaction())
            {
                // Get the next increment number.
                var incrementDataTable = localTransaction.SelectData(new SelectDataCommand(DB.DataColumn_Table,
                                                                                           new string[]
                                                                                           {
                                                                                               DB.DataColumn_Table.NextIncrementNumber_Column
                                                                                           },
                                                                                           null,
                                                                                           Operation.Equal(new Identifier(DB.DataColumn_Table.Id_Column), column.ID)));
                
                // Update the next increment number.
                localTransaction.UpdateData(new UpdateDataCommand(DB.DataColumn_Table,
                                                                  new Dictionary<string, object>
                                                                  {
                                                                      {
                                                                          DB.DataColumn_Table.NextIncrementNumber_Column,
                                                                          Operation.Add(new Identifier(DB.DataColumn_Table.NextIncrementNumber_Column), 1)
                                                                      }
                                                                  },
                                                                  Operation.Equal(new Identifier(DB.DataColumn_Table.Id_Column), column.ID)));

                // The select runs before the update, so the value read is the one before the
                // increment. The increment is persisted only through this commit; an exception
                // before it leaves the using block without committing.
                localTransaction.Commit();

                // No row for the column, or a database null, yields null. Otherwise
                // Convert.ToInt64 accepts whatever numeric type the provider returned for the
                // column.
                return (incrementDataTable.Rows.Count == 0 || incrementDataTable.Rows[0][0] == DBNull.Value) ? null : (long?)Convert.ToInt64(incrementDataTable.Rows[0][0]);
            }
        }
    }
}
