/*
 * Defines the abstract base for an open badge-making project. It holds the project's local data
 * and file stores and its online connection, and it creates the status check, print job and
 * digital ID services that the project owns. The services' events are subscribed to in the
 * constructor and re-raised through this class's own events. The project configuration is cached
 * as a single shared loading task that is rebuilt on demand. Configuration updates are written
 * inside paired data store and file store transactions, then the cache is cleared, the
 * configuration is reloaded and ProjectConfigurationChanged is raised. Callers construct the
 * project, call Initialize, and finish with CloseAsync and Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using System.Data;

using Newtonsoft.Json;
using Logs = Logging;
using BMOnlineServices;
using Data.DataStores;
using Data.FileStores;
using BadgeMaker.Configuration;
using BadgeMaker.StatusCheck;
using BadgeMaker.Printing;
using BadgeMaker.DigitalIDs;


namespace BadgeMaker
{
	public abstract partial class ProjectBase: IProject, IDisposable
	{
		/// <summary>
		/// Backing field for Permissions; it is written only through the property setter so that
		/// every assignment raises PermissionsChanged.
		/// </summary>
		private ProjectPermissions _permissions;
		protected readonly ProjectStore _projectStore;
		protected readonly IDataStore _localDataStore;
		protected readonly IFileStore _localFileStore;
		protected readonly string _cardDesignsFolder;
		protected readonly OnlineServiceConnection _onlineServiceConnection;
		private string _licenseKey;
		private readonly string _walletPassTeamIdentifier;
		private StatusCheckService _statusCheckService;
		private PrintJobService _printJobStore;
		/// <summary>
		/// Guards every read and reset of _projectConfigurationLoadingTask so concurrent callers
		/// see one consistent cached task.
		/// </summary>
		private readonly object _projectConfigurationLoadingLock = new object();
		private DigitalIdService _digitalIdService;
		private CancellationTokenSource _digitalIdStatusCheckCancellationTokenSource;
		/// <summary>
		/// Holds the configuration most recently built by the loading task; it is assigned from
		/// inside that task, not under the lock.
		/// </summary>
		private ProjectConfiguration _projectConfiguration;
		/// <summary>
		/// Cached configuration load. A null value makes the next GetProjectConfigurationAsync call
		/// start a fresh load, and a faulted task is replaced on the next call, so a failed load
		/// can be retried.
		/// </summary>
		private Task<ProjectConfiguration> _projectConfigurationLoadingTask;


		public abstract bool SupportsUndoRedo { get; }

		public abstract Task<IProjectDataView> GetDataViewAsync(Data.DataStores.Querying.Operation filter, Data.DataStores.Querying.OrderTerm order);

		public abstract Task<IEnumerable<PersonRecord>> GetPersonRecordsAsync(IEnumerable<long> recordIDs);

		public abstract Task<long?> AddPersonRecordAsync(PersonRecord record, Stream passportPhoto, Stream signature, long? cardDesignID, bool applyCreateRecordTrigger = true);

		public abstract Task<IEnumerable<long?>> AddPersonRecordsAsync(IEnumerable<PersonRecord> records, long? cardDesignID, bool applyCreateRecordTrigger = true);

		public abstract Task<bool> DeletePersonRecordsAsync(IEnumerable<long> recordIDs);

		public abstract Task<bool> EditPersonRecordsAsync(IDictionary<long, RecordModifications> modifications);

		public abstract Task<bool> LinkPersonRecordsToCardDesignAsync(IEnumerable<long> recordIDs, long? cardDesignID);

		public abstract Task<IEnumerable<object>> GetDistinctValuesAsync(ColumnConfiguration column, int? limit = null);

		public abstract Task<IEnumerable<object>> GetDuplicateValuesAsync(ColumnConfiguration column);

		public abstract Task<Stream> GetBiometricImageAsync(long recordID, BiometricImageType imageType);

		public abstract Task<bool> SetBiometricImageAsync(long recordID, BiometricImageType imageType, Stream image, bool applyAddImageTrigger = true);

		public abstract Task<bool> DeleteBiometricImageAsync(long recordID, BiometricImageType imageType);

		protected abstract void OnDigitalIdStatusChanged((long recordID, DigitalIdType idType)[] ids, DigitalIdStatus newStatus);

		protected abstract void OnStatusCheckStatusChanged(long[] recordIDs);

		protected abstract void OnStatusCheckDataExpiryDateChanged(long[] recordIDs);

		public abstract Task<bool> ApplyTriggersAsync(TriggerCondition condition, IEnumerable<long> recordIDs, IDictionary<string, string> arguments = null);

		public event ProjectClosedEventHandler ProjectClosed;
		/// <summary>
		/// Each Raise helper uses the null-conditional invoke, so raising with no subscribers does
		/// nothing; handlers run synchronously on the raising thread, which for the update methods
		/// is a thread-pool thread.
		/// </summary>
		protected void RaiseProjectClosed()
		{
			ProjectClosed?.Invoke(this);
		}

		public event ProjectPermissionsChangedEventHandler PermissionsChanged;
		protected void RaisePermissionsChanged(ProjectPermissions oldPermissions, ProjectPermissions newPermissions)
		{
			PermissionsChanged?.Invoke(this, oldPermissions, newPermissions);
		}

		public event ProjectConfigurationChangedEventHandler ProjectConfigurationChanged;
		protected void RaiseProjectConfigurationUpdated(ProjectConfigurationChanges projectConfigurationChanges, ProjectConfiguration projectConfiguration)
		{
			ProjectConfigurationChanged?.Invoke(this, projectConfigurationChanges, projectConfiguration);
		}

		public event RecordsChangedEventHandler RecordsAdded;
		protected void RaiseRecordsAdded(long[] recordIDs)
		{
			RecordsAdded?.Invoke(this, recordIDs);
		}
		public event RecordsChangedEventHandler RecordsDeleted;
		protected void RaiseRecordsDeleted(long[] recordIDs)
		{
			RecordsDeleted?.Invoke(this, recordIDs);
		}
		public event RecordsChangedEventHandler RecordsEdited;
		protected void RaiseRecordsEdited(long[] recordIDs)
		{
			RecordsEdited?.Invoke(this, recordIDs);
		}
		public event RecordsCardDesignChangedEventHandler CardsUpdated;
		protected void RaiseCardsUpdated(long[] recordIDs, long? cardDesignID)
		{
			CardsUpdated?.Invoke(this, recordIDs, cardDesignID);
		}
		public event RecordBiometricImageChangedEventHandler BiometricImageUpdated;
		protected void RaiseBiometricImageUpdated(long recordID, BiometricImageType imageType)
		{
			BiometricImageUpdated?.Invoke(this, recordID, imageType);
		}

		public event TriggerAppliedEventHandler TriggerApplied;
		protected void RaiseTriggerApplied(long[] recordIDs)
		{
			TriggerApplied?.Invoke(this, recordIDs);
		}

		public event DigitalIdJobStatusChangedEventHandler DigitalIdJobStatusChanged;
		protected void RaiseDigitalIdJobStatusChanged(Guid jobID, DigitalIdJobStatus newStatus, Design.Rendering.Errors.RenderError renderError)
		{
			DigitalIdJobStatusChanged?.Invoke(this, jobID, newStatus, renderError);
		}
		public event DigitalIdJobsChangedEventHandler DigitalIdJobsAdded;
		protected void RaiseDigitalIdJobsAdded(DigitalIdJobInfo[] jobs)
		{
			DigitalIdJobsAdded?.Invoke(this, jobs);
		}
		public event DigitalIdJobsChangedEventHandler DigitalIdJobsRemoved;
		protected void RaiseDigitalIdJobsRemoved(DigitalIdJobInfo[] jobs)
		{
			DigitalIdJobsRemoved?.Invoke(this, jobs);
		}
		public event DigitalProcessingStateChangedEventHandler DigitalIdProcessingStateChanged;
		protected void RaiseDigitalIdProcessingStateChanged(bool isRunning)
		{
			DigitalIdProcessingStateChanged?.Invoke(this, isRunning);
		}

		public event StatusCheckJobsEventHandler StatusCheckJobsAdded;
		protected void RaiseStatusCheckJobsAdded(StatusCheckJobInfo[] jobs)
		{
			StatusCheckJobsAdded?.Invoke(this, jobs);
		}
		public event StatusCheckJobsEventHandler StatusCheckJobsRemoved;
		protected void RaiseStatusCheckJobsRemoved(StatusCheckJobInfo[] jobs)
		{
			StatusCheckJobsRemoved?.Invoke(this, jobs);
		}
		public event StatusCheckJobsEventHandler StatusCheckJobsStatusChanged;
		protected void RaiseStatusCheckJobsStatusChanged(StatusCheckJobInfo[] jobs)
		{
			StatusCheckJobsStatusChanged?.Invoke(this, jobs);
		}
		public event CreditBalanceChangedEventHandler CreditBalanceChanged;
		protected void RaiseCreditBalanceChanged(decimal newBalance)
		{
			CreditBalanceChanged?.Invoke(this, newBalance);
		}




		public string Name { get; private set; }

		public ProjectPermissions Permissions
		{
			get => _permissions;
			// The setter does not compare values, so assigning the same permissions still raises
			// PermissionsChanged with equal old and new values.
			private set
			{
				var oldPermissions = _permissions;
				_permissions = value;
				RaisePermissionsChanged(oldPermissions, value);
			}
		}

		protected Logs::ILogger Logger { get; private set; }




		/// <summary>
		/// The status check service is created first because both the print job service and the
		/// digital ID service are handed it. Services receive the logger parameter directly, since
		/// the Logger property is assigned only after they are built. Setting Permissions here
		/// raises PermissionsChanged with the field's default as the old value, but no handler can
		/// be attached yet. Every service subscription made here is matched by an unsubscription in
		/// Dispose.
		/// </summary>
		internal ProjectBase(string name, ProjectPermissions permissions, ProjectStore projectStore, IDataStore localDataStore, IFileStore localFileStore, OnlineServiceConnection onlineServiceConnection, string licenseKey, string walletPassTeamIdentifier, string cardDesignsFolder, Logs::ILogger logger)
		{
			Name = name;
			Permissions = permissions;
			_projectStore = projectStore;
			_localDataStore = localDataStore;
			_localFileStore = localFileStore;
			_cardDesignsFolder = cardDesignsFolder;
			_onlineServiceConnection = onlineServiceConnection;
			_licenseKey = licenseKey;
			_walletPassTeamIdentifier = walletPassTeamIdentifier;

			_statusCheckService = new StatusCheckService(this, _onlineServiceConnection, localDataStore, _licenseKey, logger);
			_statusCheckService.JobsAdded += StatusCheckService_JobsAdded;
			_statusCheckService.JobsRemoved += StatusCheckService_JobsRemoved;
			_statusCheckService.JobsStatusChanged += StatusCheckService_JobsStatusChanged;
			_statusCheckService.StatusCheckExpiryDateChanged += StatusCheckService_StatusCheckExpiryDateChanged;
			_statusCheckService.CreditBalanceChanged += StatusCheckService_CreditBalanceChanged;

			// The print job service is given the status check service but has no events subscribed
			// here.
			_printJobStore = new PrintJobService(_localDataStore, _statusCheckService, logger);

			_digitalIdService = new DigitalIdService(this, _onlineServiceConnection, _statusCheckService, _licenseKey, _walletPassTeamIdentifier, _localDataStore, localFileStore, logger);
			_digitalIdService.JobStatusChanged += DigitalIdService_JobStatusChanged;
			_digitalIdService.JobsAdded += DigitalIdService_JobsAdded;
			_digitalIdService.JobsRemoved += DigitalIdService_JobsRemoved;
			_digitalIdService.DigitalIdStatusChanged += DigitalIdService_DigitalIdStatusChanged;
			_digitalIdService.CreditBalanceChanged += DigitalIdService_CreditBalanceChanged;

			Logger = logger;

			// Subscribing to the store lets permission changes made through the store flow into
			// Permissions and out through PermissionsChanged.
			_projectStore.ProjectPermissionsChanged += ProjectStore_ProjectPermissionsChanged;
		}

		/// <summary>
		/// Undoes each subscription made by the constructor before disposing the service it belongs
		/// to, so handlers on this project are no longer referenced by the services.
		/// </summary>
		public void Dispose()
		{
			_statusCheckService.JobsAdded -= StatusCheckService_JobsAdded;
			_statusCheckService.JobsRemoved -= StatusCheckService_JobsRemoved;
			_statusCheckService.JobsStatusChanged -= StatusCheckService_JobsStatusChanged;
			_statusCheckService.StatusCheckExpiryDateChanged -= StatusCheckService_StatusCheckExpiryDateChanged;
			_statusCheckService.CreditBalanceChanged -= StatusCheckService_CreditBalanceChanged;
			_statusCheckService.Dispose();

			_digitalIdService.JobStatusChanged -= DigitalIdService_JobStatusChanged;
			_digitalIdService.JobsAdded -= DigitalIdService_JobsAdded;
			_digitalIdService.JobsRemoved -= DigitalIdService_JobsRemoved;
			_digitalIdService.DigitalIdStatusChanged -= DigitalIdService_DigitalIdStatusChanged;
			_digitalIdService.CreditBalanceChanged -= DigitalIdService_CreditBalanceChanged;
			_digitalIdService.Dispose();

			_projectStore.ProjectPermissionsChanged -= ProjectStore_ProjectPermissionsChanged;
		}

		/// <summary>
		/// Intended to run once after construction. It clears print jobs, lets both services
		/// restore unfinished jobs, and then blocks on the configuration load through Result. A
		/// load failure therefore surfaces here as an AggregateException wrapping the
		/// ProjectException produced by the loader.
		/// </summary>
		internal void Initialize()
		{
			_printJobStore.RemoveAllPrintJobs(null);

			_digitalIdService.RestoreUnfinishedJobs();
			_statusCheckService.RestoreUnfinishedJobs();

			var projectConfig = GetProjectConfigurationAsync().Result;
			// The periodic digital ID status check is started only when the loaded configuration
			// has digital IDs enabled; UpdateProjectConfigurationAsync starts or stops it later if
			// that flag changes.
			if (projectConfig.DigitalIdConfiguration.IsDigitalIdEnabled)
			{
				StartPeriodicDigitalIdStatusCheck();
			}
		}

		private void ProjectStore_ProjectPermissionsChanged(IProjectStore sender, ProjectPermissions newPermissions)
		{
			// Routes through the Permissions setter so that listeners on this project get
			// PermissionsChanged.
			Permissions = newPermissions;
		}

		/// <summary>
		/// Both services are disposed before the periodic check is stopped and the store is asked
		/// to close. ProjectClosed is raised only after CloseProjectAsync completes, and because of
		/// ConfigureAwait(false) it may be raised on a thread-pool thread.
		/// </summary>
		public async Task CloseAsync()
		{
			_digitalIdService.Dispose();
			_statusCheckService.Dispose();

			StopPeriodicDigitalIdStatusCheck();
			await _projectStore.CloseProjectAsync(this).ConfigureAwait(false);
			RaiseProjectClosed();
		}

		/// <summary>
		/// A cached task that is still running or has completed successfully is returned as is, so
		/// all callers share one load and one configuration object. The task is created cold and
		/// assigned to the field before Start, all inside the lock, so a second caller can never
		/// start a duplicate load. Start schedules the work on TaskScheduler.Current.
		/// </summary>
		public Task<ProjectConfiguration> GetProjectConfigurationAsync()
		{
			lock (_projectConfigurationLoadingLock)
			{
				if (_projectConfigurationLoadingTask != null && !_projectConfigurationLoadingTask.IsFaulted)
				{
					return _projectConfigurationLoadingTask;
				}

				_projectConfigurationLoadingTask = new Task<ProjectConfiguration>(() =>
				{
					Logger.Info("Loading project configuration.");

					try
					{
						// Load order matters: image sources are resolved against the
						// already-loaded data sources, and later parts resolve their columns
						// through the lookup built next.
						var projectID = LoadProjectID();

						var dataSources = LoadDataSourceConfigurations();
						var imageSources = LoadImageSourceConfigurations(dataSources);

						// Flattens every column of every table in every data source into one
						// lookup keyed by column ID. For example, data sources with tables holding
						// columns 3 and 7 yield {3, 7}. A duplicate ID makes ToDictionary throw an
						// ArgumentException, which the catch below turns into
						// ProjectConfigurationCorrupted.
						var columnConfigurations = dataSources
							.SelectMany(dataSourceConfig => dataSourceConfig.Tables
								.SelectMany(table => table.Columns))
							.ToDictionary(column => column.ID, column => column);

						var triggers = LoadTriggers(columnConfigurations);

						var cardDesignInfo = LoadCardDesignInformation(columnConfigurations);
						// The link configuration needs both the column lookup and the card designs
						// just loaded, so it must come after LoadCardDesignInformation.
						var cardDesignLinkConfiguration = LoadCardDesignLinkConfiguration(columnConfigurations, cardDesignInfo);

						var ccis = LoadCCIInformation(columnConfigurations);

						var standAloneEncodingConfiguration = LoadStandAloneEncodingConfiguration(columnConfigurations);

						var detailViewConfiguration = LoadDetailViewConfiguration(columnConfigurations);
						var galleryViewConfiguration = LoadGalleryViewConfiguration(columnConfigurations);

						var biometricSettings = LoadBiometricSettings();

						var digitalIdConfiguration = LoadDigitalIdConfiguration(columnConfigurations);
						var statusCheckConfiguration = LoadStatusCheckConfiguration(columnConfigurations);

						// The configuration is built with the project Name rather than a stored
						// name, so it reflects the name this instance was opened with.
						_projectConfiguration = new ProjectConfiguration(Name, projectID, dataSources, imageSources, triggers, cardDesignInfo, cardDesignLinkConfiguration, ccis, standAloneEncodingConfiguration, detailViewConfiguration, galleryViewConfiguration, biometricSettings, digitalIdConfiguration, statusCheckConfiguration);

						Logger.Info("Project configuration has been loaded.");

						return _projectConfiguration;
					}
					catch (Exception e)
					{
						Logger.Warning("Failed to load project configuration:", e);

						// Data store failures become DatabaseQueryError when GetProjectError
						// classifies them that way, and ProjectDatabaseCorrupted otherwise. Any
						// other failure, including duplicate column IDs, becomes
						// ProjectConfigurationCorrupted. Either way the task ends faulted, so the
						// next call to GetProjectConfigurationAsync reloads.
						if (e is DataStoreException)
						{
							throw new ProjectException(GetProjectError(e) == ProjectError.DatabaseQueryError ? ProjectError.DatabaseQueryError : ProjectError.ProjectDatabaseCorrupted, innerException: e);
						}
						else
						{
							throw new ProjectException(ProjectError.ProjectConfigurationCorrupted, innerException: e);
						}
					}
				});
				_projectConfigurationLoadingTask.ConfigureAwait(false);

				_projectConfigurationLoadingTask.Start();

				return _projectConfigurationLoadingTask;
			}
		}

		/// <summary>
		/// Runs on the thread pool and returns true on success; failures are thrown as
		/// ProjectException rather than returned as false. The old configuration comes from the
		/// cache and is used by every Save step for comparison. It is then replaced only after both
		/// transactions commit.
		/// </summary>
		public Task<bool> UpdateProjectConfigurationAsync(ProjectConfiguration newConfiguration, IEnumerable<ColumnModifications> columnModifications, IDictionary<string, Stream> cardDesignArchives, IDictionary<string, Stream> cciContents, string displayDateFormat = null)
		{
			return Task.Run(async () =>
			{
				try
				{
					Logger.Info("Updating project configuration.");

					//get the original configuration
					var oldConfiguration = await GetProjectConfigurationAsync().ConfigureAwait(false);
					ConfigurationChangeType changeType = ConfigurationChangeType.None;

					// Status check updates are needed only when at least one existing card design
					// has a status check template. For example, three designs with one template
					// set give true; no templates give false and skip both status check steps.
					var statusCheckOutOfDateUpdateRequired = oldConfiguration.CardDesigns.Any(cardDesignInfo => cardDesignInfo.StatusCheckTemplateID != null);

					StatusCheckAffectingChanges statusCheckAffectingChanges;
					if (statusCheckOutOfDateUpdateRequired)
					{
						// The affecting changes are computed before anything is written, while the
						// old configuration still describes the stored state.
						statusCheckAffectingChanges = await GetStatusCheckAffectingChangesAsync(oldConfiguration, newConfiguration, columnModifications).ConfigureAwait(false);
					}
					else
					{
						statusCheckAffectingChanges = null;
					}

					//begin a transaction
					using (var dataStoreTransaction = _localDataStore.BeginTransaction())
					using (var fileStoreTransaction = _localFileStore.BeginTransaction())
					{
						//apply the configuration changes
						if (SaveDataSources(dataStoreTransaction, newConfiguration.DataSources, oldConfiguration, columnModifications))
						{
							changeType |= ConfigurationChangeType.DataSources;
						}
						if (SaveImageSources(dataStoreTransaction, newConfiguration.ImageSources, oldConfiguration, newConfiguration))
						{
							changeType |= ConfigurationChangeType.ImageSources;
						}

						if (SaveBiometricSettings(dataStoreTransaction, newConfiguration.BiometricSettings, oldConfiguration))
						{
							changeType |= ConfigurationChangeType.BiometricSettings;
						}

						if (SaveViewConfigurations(dataStoreTransaction, newConfiguration.DetailViewConfiguration, newConfiguration.GalleryViewConfiguration, oldConfiguration))
						{
							changeType |= ConfigurationChangeType.ViewConfiguration;
						}

						if (SaveTriggers(dataStoreTransaction, newConfiguration.Triggers, oldConfiguration))
						{
							changeType |= ConfigurationChangeType.Triggers;
						}

						// CCIs and card designs are the steps that also write files, so they take
						// both transactions; the other steps take only the data store transaction.
						if (SaveCCIs(dataStoreTransaction, fileStoreTransaction, newConfiguration.CCIs, cciContents, oldConfiguration))
						{
							changeType |= ConfigurationChangeType.EncodingSettings;
						}

						if (SaveStandAloneEncodingConfiguration(dataStoreTransaction, newConfiguration.StandAloneEncodingConfiguration, oldConfiguration))
						{
							changeType |= ConfigurationChangeType.StandAloneEncoding;
						}

						if (SaveCardDesigns(dataStoreTransaction, fileStoreTransaction, newConfiguration.CardDesigns, cardDesignArchives, oldConfiguration, newConfiguration))
						{
							changeType |= ConfigurationChangeType.CardDesigns;
						}
						if (SaveCardDesignLinkConfiguration(dataStoreTransaction, newConfiguration.CardDesignLinkConfiguration, oldConfiguration.CardDesignLinkConfiguration))
						{
							//Card design column links also reference data columns
							changeType |= ConfigurationChangeType.CardDesigns | ConfigurationChangeType.DataSources;
						}

						if (SaveDigitalIdConfiguration(dataStoreTransaction, newConfiguration.DigitalIdConfiguration, oldConfiguration))
						{
							changeType |= ConfigurationChangeType.DigitalIdSettings;
						}

						if (SaveStatusCheckConfiguration(dataStoreTransaction, newConfiguration.StatusCheckConfiguration, oldConfiguration))
						{
							changeType |= ConfigurationChangeType.StatusCheckSettings;
						}

						// Table structure changes run last, inside the same transaction, after
						// every configuration part is saved. They use the column modifications and
						// the optional display date format.
						ApplyLocalStructureChanges(dataStoreTransaction, oldConfiguration?.GetLocalTableConfiguration(), newConfiguration.GetLocalTableConfiguration(), columnModifications, displayDateFormat);

						//commit the changes
						dataStoreTransaction.Commit();
						fileStoreTransaction.Commit();
					}

					Logger.Info($"Project configuration has been updated ({changeType}).");

					//clear the cached configuration
					lock (_projectConfigurationLoadingLock)
					{
						// Clearing the cached task forces the next call to reload from the stores
						// just committed.
						_projectConfigurationLoadingTask = null;
					}

					//notify about the change
					var updatedConfiguration = await GetProjectConfigurationAsync().ConfigureAwait(false);

					// Builds a rename map from original to new column name, skipping modifications
					// whose ColumnName is null. For example, renaming "Surname" to "LastName"
					// gives {"Surname": "LastName"}. A repeated or null OriginalColumnName among
					// those entries makes ToDictionary throw.
					var columnNameLookup = oldConfiguration == null ? null : columnModifications
						.Where(modification => modification.ColumnName != null)
						.ToDictionary(modification => modification.OriginalColumnName, modification => modification.ColumnName);
					RaiseProjectConfigurationUpdated(new ProjectConfigurationChanges(changeType, columnNameLookup), updatedConfiguration);
					
					//update any out-of date IDs/Templates if neccessary
					if (statusCheckOutOfDateUpdateRequired)
					{
						// Runs after the change event, using the affecting changes captured before
						// the write together with the reloaded configuration.
						await ApplyStatusCheckOutOfDateUpdateAsync(statusCheckAffectingChanges, oldConfiguration, updatedConfiguration).ConfigureAwait(false);
					}

					// The periodic digital ID check is only started or stopped when the enabled
					// flag actually differs between the old and new configuration.
					if (oldConfiguration.DigitalIdConfiguration.IsDigitalIdEnabled != newConfiguration.DigitalIdConfiguration.IsDigitalIdEnabled)
					{
						if (newConfiguration.DigitalIdConfiguration.IsDigitalIdEnabled)
						{
							StartPeriodicDigitalIdStatusCheck();
						}
						else
						{
							StopPeriodicDigitalIdStatusCheck();
						}
					}

					return true;
				}
				catch (Exception e)
				{
					Logger.Warning("Failed to update project configuration:", e);

					// ProjectExceptions, such as a failed reload, pass through unchanged. Data
					// store failures map as in the loader, and anything else is reported as
					// InvalidProjectConfiguration.
					if (e is ProjectException) { throw; }

					if (e is DataStoreException)
					{
						throw new ProjectException(GetProjectError(e) == ProjectError.DatabaseQueryError ? ProjectError.DatabaseQueryError : ProjectError.ProjectDatabaseCorrupted, innerException: e);
					}
					else
					{
						throw new ProjectException(ProjectError.InvalidProjectConfiguration, innerException: e);
					}
				}
			});
		}

		/// <summary>
		/// Replaces one existing card design, matched by exact, case-sensitive Name, inside the
		/// same paired transactions as a full configuration update. It blocks with
		/// GetAwaiter().GetResult(), which rethrows the original exception rather than an
		/// AggregateException. That way a ProjectException from loading reaches the rethrow below
		/// intact.
		/// </summary>
		public Task<bool> UpdateCardDesignAsync(CardDesignInfo cardDesignInfo, Stream cardDesignArchive)
		{
			return Task.Run(() =>
			{
				try
				{
					var oldConfiguration = GetProjectConfigurationAsync().GetAwaiter().GetResult();

					if (!oldConfiguration.CardDesigns.Any(cardDesign => cardDesign.Name == cardDesignInfo.Name))
					{
						// An unknown name is rejected before any transaction is opened, so nothing
						// is written.
						throw new ProjectException(ProjectError.CardDesignDoesNotExist, innerException: null);
					}

					//begin a transaction
					using (var dataStoreTransaction = _localDataStore.BeginTransaction())
					using (var fileStoreTransaction = _localFileStore.BeginTransaction())
					{
						//apply the configuration changes
						UpdateCardDesign(dataStoreTransaction, fileStoreTransaction, cardDesignInfo, cardDesignArchive, oldConfiguration);

						//commit the changes
						dataStoreTransaction.Commit();
						fileStoreTransaction.Commit();
					}

					//clear the cached configuration
					lock (_projectConfigurationLoadingLock)
					{
						// Clears the cache so the reload reflects the committed card design.
						_projectConfigurationLoadingTask = null;
					}
					var updatedConfiguration = GetProjectConfigurationAsync().GetAwaiter().GetResult();

					//notify about the change
					RaiseProjectConfigurationUpdated(new ProjectConfigurationChanges(ConfigurationChangeType.CardDesigns, new Dictionary<string, string>()), updatedConfiguration);

					return true;
				}
				catch (Exception e)
				{
					Logger.Warning("Failed to update card design:", e);

					// Anything other than a ProjectException, including data store failures, is
					// reported as FailedToUpdateCardDesigns.
					if (e is ProjectException) { throw; }

					throw new ProjectException(ProjectError.FailedToUpdateCardDesigns, innerException: e);
				}
			});
		}
	}
}
