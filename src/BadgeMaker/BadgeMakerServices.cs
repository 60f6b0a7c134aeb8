using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using CCI = CCIParser.Chip.CCI;

//BadgeMaker has an event model that is mediated by its IProject interface.
//
//Implementers of IProject should fire the following events from any context:
//
//ProjectClosed when their CloseAsync method is called
//PermissionsChanged when its permission settings have changed.
//ProjectConfigurationChanged when its configuration is successfully updated (in third-party implementations, this event can be raised any time)
//RecordsAdded when one or more records have been added to their store (in third-party implementations, this event can be raised any time that the set of records changes in a way that might affect open data views)
//RecordsDeleted when one or more records have been removed to their store (in third-party implementations, this event can be raised any time)
//RecordsEdited when one or more records have been changed (in third-party implementations, this event can be raised any time)
//CardsUpdated when one or more records are linked to a different card design
//BiometricImageUpdated when a record's passport photo or signature is added, replaced or removed
//TriggerApplied when triggers are applied
//DigitalIdJobStatusChanged when the status of a digital ID job changes
//DigitalIdJobsAdded when digital ID jobs are added
//DigitalIdJobsRemoved when digital ID jobs are removed
//DigitalIdProcessingStateChanged when digital ID job processing is paused or resumed
//StatusCheckJobsAdded when status check jobs are added
//StatusCheckJobsRemoved when status check jobs are removed
//StatusCheckJobsStatusChanged when the status of a status check jobs changes
//CreditBalanceChanged when the project credit balance changes

namespace BadgeMaker
{
	/// <summary>
	/// There is no success member; Unknown is 0, so an unset ProjectStoreError reads as Unknown.
	/// DisconnectedFromServer (13), NoPermission (14) and InvalidProjectConfiguration (10) also
	/// exist in ProjectError at different values (20, 21, 6). Convert between the two enums by
	/// name, never by casting the number.
	/// </summary>
	public enum ProjectStoreError
	{
		Unknown,
		UnknownProjectVersion,
		UnsupportedProjectVersion,
		ProjectDatabaseMigrationError,
		CantOpenProjectDatabase,
		ProjectAlreadyExists,
		SourceProjectDoesNotExist,
		ProjectDoesNotExist,
		ProjectIsLocked,
		InvalidProjectName,
		InvalidProjectConfiguration,
		ProjectsFolderNotFound,
		NetworkPathNotFound,
		DisconnectedFromServer,
		NoPermission,
	}

	/// <summary>
	/// Defines behavior when encoding a card.
	/// </summary>
	public enum PrintEncodingBehavior
	{
		/// <summary>
		/// Encode the print job's properties and the card's CCI.
		/// </summary>
		Encode,
		/// <summary>
		/// Don't encode any properties, but read the printed card's card serial number and store it in the print job.
		/// </summary>
		ReadCSN,
		/// <summary>
		/// Don't encode/read any properties.
		/// </summary>
		NoEncoding,
	}

	/// <summary>
	/// Unknown is 0 and there is no success member, so default(ProjectError) reports an unknown
	/// failure. Values are implicit from declaration order. Inserting a member renumbers every one
	/// after it.
	/// </summary>
	public enum ProjectError
	{
		Unknown,
		ProjectDatabaseCorrupted,
		ProjectConfigurationCorrupted,
		ProjectFolderUnavailable,
		DatabaseConnectionError,
		DatabaseQueryError,
		InvalidProjectConfiguration,
		FailedToUpdateCCIs,
		FailedToUpdateCardDesigns,
		TableIsReadOnly,
		ColumnConstraintViolation,
		InvalidFilename,
		ImageConversionError,
		UnableToLinkImagesToNewRecord,
		FailedToRemoveImage,
		ImageSourceReadOnly,
		CardDesignDoesNotExist,
		CardDesignCorrupted,
		CCIFileDoesNotExist,
		CCIFileCorrupted,
		DisconnectedFromServer,
		NoPermission,
	}

	/// <summary>
	/// None (0) means the name is valid, and it is also default(ProjectNameError). An uninitialised
	/// result therefore reads as a valid name.
	/// </summary>
	public enum ProjectNameError
	{
		/// <summary>
		/// Name is valid
		/// </summary>
		None,
		Unknown,
		IsEmpty,
		HasIllegalEndCharacter,
		ContainsIllegalCharacter,
		AlreadyExists,
		IllegalName,
	}

	/// <summary>
	/// ExtendValidityPeriod is 0, so an unset value extends the validity period rather than keeping
	/// it.
	/// </summary>
	public enum ManagedCredentialUpdateBehavior
	{
		/// <summary>
		/// Extend the validity period.
		/// </summary>
		ExtendValidityPeriod,
		/// <summary>
		/// Keep the original validity period.
		/// </summary>
		KeepOriginalValidityPeriod,
	}

	/// <summary>
	/// The sender is the store that found the project. ProjectInfo describes it; it is not an
	/// opened IProject.
	/// </summary>
	public delegate void ProjectAvailableEventHandler(IProjectStore sender, ProjectInfo project);
	public delegate void ProjectClosedEventHandler(IProject sender);
	public delegate void ProjectConfigurationChangedEventHandler(IProject sender, ProjectConfigurationChanges projectConfigurationChanges, Configuration.ProjectConfiguration projectConfiguration);
	/// <summary>
	/// Both the old and new permission sets are passed, so a handler can act only on the rights
	/// that actually changed without keeping its own copy.
	/// </summary>
	public delegate void ProjectPermissionsChangedEventHandler(IProject sender, ProjectPermissions oldPermissions, ProjectPermissions newPermissions);
	/// <summary>
	/// This mirrors ProjectPermissionsChangedEventHandler at store level. The sender is the
	/// IProjectStore, not a project.
	/// </summary>
	public delegate void ProjectStorePermissionsChangedEventHandler(IProjectStore sender, ProjectStorePermissions oldPermissions, ProjectStorePermissions newPermissions);
	/// <summary>
	/// Only the name is passed, so handlers must look the project up by name. Any IProject they
	/// still hold for it should be treated as closing.
	/// </summary>
	public delegate void ProjectUnavailableEventHandler(IProjectStore sender, string projectName);
	/// <summary>
	/// One event covers add, replace and remove of a single image type on a single record. The
	/// handler re-reads the image to learn which case applied.
	/// </summary>
	public delegate void RecordBiometricImageChangedEventHandler(IProject sender, long recordID, Configuration.BiometricImageType imageType);
	/// <summary>
	/// Only IDs are passed, never field values. An edit handler cannot tell which columns changed
	/// and must re-query or refresh the whole row.
	/// </summary>
	public delegate void RecordsChangedEventHandler(IProject sender, long[] recordIDs);
	/// <summary>
	/// cardDesignID is nullable, matching LinkPersonRecordsToCardDesignAsync, which takes the same
	/// nullable ID.
	/// </summary>
	public delegate void RecordsCardDesignChangedEventHandler(IProject sender, long[] recordIDs, long? cardDesignID);
	public delegate void StatusCheckJobsEventHandler(IProject sender, StatusCheck.StatusCheckJobInfo[] jobs);
	public delegate void TriggerAppliedEventHandler(IProject sender, long[] recordIDs);
}

namespace BadgeMaker
{
	/// <summary>
	/// The events may be raised from any thread or context, so handlers that touch UI must marshal
	/// back themselves. RecordsAdded, RecordsDeleted and RecordsEdited share one handler type that
	/// carries only record IDs.
	/// </summary>
	public interface IProject: IDisposable
	{
		///<summary>
		/// Raised when the project is closed. Project owners must manage closing projects themselves, as they might not individually know about projects they didn't open.
		///</summary>
		event ProjectClosedEventHandler ProjectClosed;

		///<summary>
		/// Raised when the current user's permissions have changed.
		///</summary>
		event ProjectPermissionsChangedEventHandler PermissionsChanged;

		///<summary>
		/// Raised when the project configuration changes.
		/// </summary>
		event ProjectConfigurationChangedEventHandler ProjectConfigurationChanged;

		///<summary>
		/// Raised when records are added.
		/// </summary>
		event RecordsChangedEventHandler RecordsAdded;

		///<summary>
		/// Raised when records are deleted.
		/// </summary>
		event RecordsChangedEventHandler RecordsDeleted;

		///<summary>
		/// Raised when records are edited
		/// Because of the data source agnostic design, we don't know which fields/columns have changed for a record,
		/// just that something has changed and thus the view should be refreshed.
		/// </summary>
		event RecordsChangedEventHandler RecordsEdited;

		///<summary>
		/// Raised when record card designs are changed.
		/// </summary>
		event RecordsCardDesignChangedEventHandler CardsUpdated;

		///<summary>
		/// Raised when records' passport photos or signatures are changed
		/// </summary>
		event RecordBiometricImageChangedEventHandler BiometricImageUpdated;

		///<summary>
		/// Raised when triggers have been applied
		/// </summary>
		event TriggerAppliedEventHandler TriggerApplied;

		///<summary>
		/// Raised when a digital ID job's status changes
		/// </summary>
		event DigitalIdJobStatusChangedEventHandler DigitalIdJobStatusChanged;

		///<summary>
		/// Raised when digital ID jobs are added
		/// </summary>
		event DigitalIdJobsChangedEventHandler DigitalIdJobsAdded;

		///<summary>
		/// Raised when digital ID jobs are removed
		/// </summary>
		event DigitalIdJobsChangedEventHandler DigitalIdJobsRemoved;

		///<summary>
		/// Raised when digital ID job processing is paused or resumed
		/// </summary>
		event DigitalProcessingStateChangedEventHandler DigitalIdProcessingStateChanged;

		///<summary>
		/// Raised when status check jobs are added
		/// </summary>
		event StatusCheckJobsEventHandler StatusCheckJobsAdded;

		///<summary>
		/// Raised when status check jobs are removed
		/// </summary>
		event StatusCheckJobsEventHandler StatusCheckJobsRemoved;

		///<summary>
		/// Raised when a status check job's status changes
		/// </summary>
		event StatusCheckJobsEventHandler StatusCheckJobsStatusChanged;

		///<summary>
		/// Raised when credit balance changes
		/// </summary>
		event CreditBalanceChangedEventHandler CreditBalanceChanged;

		///<summary>
		/// The project name. The name may differ from the underlying data source,
		/// so the IProjectStore implementation should handle this mapping.
		/// </summary>
		string Name { get; }

		/// <summary>
		/// The current user's permissions.
		/// </summary>
		ProjectPermissions Permissions { get; }

		/// <summary>
		/// Does the project support undo and redo?
		/// </summary>
		bool SupportsUndoRedo { get; }

		/// <summary>
		/// Close the project, releasing any locks or resources that it is holding.
		/// </summary>
		Task CloseAsync();

		/// <summary>
		/// Get the project configuration.
		/// </summary>
		Task<Configuration.ProjectConfiguration> GetProjectConfigurationAsync();

		/// <summary>
		/// Update the project configuration and card designs.
		/// </summary>
		/// <param name="newConfiguration">The new configuration.</param>
		/// <param name="columnModifications">Column name remappings.</param>
		/// <param name="cardDesignArchives">Any changed card designs; keys are card design names.</param>
		/// <param name="cciContents">Any changed card design components.</param>
		/// <param name="displayDateFormat">Display date format. If null, don't change it.</param>
		Task<bool> UpdateProjectConfigurationAsync(Configuration.ProjectConfiguration newConfiguration, IEnumerable<Configuration.ColumnModifications> columnModifications, IDictionary<string,Stream> cardDesignArchives, IDictionary<string,Stream> cciContents, string displayDateFormat=null);

		/// <summary>
		/// Update the card design and CCI for the specified card design.
		/// </summary>
		Task<bool> UpdateCardDesignAsync(CardDesignInfo cardDesignInfo, Stream cardDesignArchive);

		/// <summary>
		/// A record data view. By calling this method, projects can apply optimizations
		/// to the underlying data source, guaranteeing that any query made during the returned data view's lifetime reflect a consistent state.
		/// Projects could copy the specified records to cache or a scratch database, maintain a database transaction, etc.
		/// </summary>
		/// <param name="recordIDs">Specific record IDs to include. The order of these record IDs determines the row index for subsequent queries.
		/// Empty array is illegal.</param>
		Task<IProjectDataView> GetDataViewAsync(IEnumerable<long> recordIDs);

		/// <summary>
		/// An unordered data view including all records that match a filter. By calling this method, projects can apply optimizations
		/// to the underlying data source, guaranteeing that any query made during the returned data view's lifetime reflect a consistent state.
		/// Projects could copy the specified records to cache or a scratch database, maintain a database transaction, etc.
		/// Callers can filter and sort using a query passing in a filter and order term.
		/// Callers who want to guarantee that two data views will refer to the same record set should pick records by ID instead.
		/// </summary>
		Task<IProjectDataView> GetDataViewAsync(Data.DataStores.Querying.Operation filter=null, Data.DataStores.Querying.OrderTerm order=null);

		/// <summary>
		/// Returns all values for the specified record IDs.
		/// </summary>
		Task<IEnumerable<PersonRecord>> GetPersonRecordsAsync(IEnumerable<long> recordIDs);

		/// <summary>
		/// Add a single new person record. Record data excludes passport photo and signature.
		/// </summary>
		/// <param name="record">Person record info, excluding passport photo and signature.</param>
		/// <param name="passportPhoto">An optional passport photo.</param>
		/// <param name="signature">An optional signature.</param>
		/// <param name="cardDesignID">Optional card design override.</param>
		/// <param name="applyCreateRecordTrigger">Trigger "Create New Record" should be executed</param>
		Task<long?> AddPersonRecordAsync(PersonRecord record, Stream passportPhoto, Stream signature, long? cardDesignID=null, bool applyCreateRecordTrigger=true);

		/// <summary>
		/// Add new person records. Record data excludes passport photo and signature.
		/// </summary>
		/// <param name="records">Person record info, excluding passport photo and signature.</param>
		/// <param name="cardDesignID">Optional card design override.</param>
		/// <param name="applyCreateRecordTrigger">Trigger "Create New Record" should be executed</param>
		Task<IEnumerable<long?>> AddPersonRecordsAsync(IEnumerable<PersonRecord> records, long? cardDesignID=null, bool applyCreateRecordTrigger=true);

		/// <summary>
		/// Removes the specified records from the project.
		/// </summary>
		Task<bool> DeletePersonRecordsAsync(IEnumerable<long> recordIDs);

		/// <summary>
		/// Edits the specified records in the project.
		/// </summary>
		/// <param name="modifications">Specifies the records and how they should be modified. Modifications specify recordID, and the new column values</param>
		Task<bool> EditPersonRecordsAsync(IDictionary<long,RecordModifications> modifications);

		/// <summary>
		/// Links the specified records to a different card design ID.
		/// </summary>
		/// <param name="recordIDs">Card records</param>
		/// <param name="cardDesignID">Card design ID</param>
		Task<bool> LinkPersonRecordsToCardDesignAsync(IEnumerable<long> recordIDs, long? cardDesignID);

		/// <summary>
		/// Get a list of all distinct values in the specified column
		/// </summary>
		/// <param name="column">Column configuration</param>
		/// <param name="limit">Limit number of returned values. null = no limit.</param>
		Task<IEnumerable<object>> GetDistinctValuesAsync(Configuration.ColumnConfiguration column, int? limit=null);

		/// <summary>
		/// Get a list of distinct values in the specified column that occur more than once
		/// </summary>
		/// <param name="column">Column configuration</param>
		Task<IEnumerable<object>> GetDuplicateValuesAsync(Configuration.ColumnConfiguration column);

		/// <summary>
		/// Renders a card design preview from the stored card design. Thumbnail represents the card before merging record-specific data
		/// </summary>
		/// <param name="front">Preview front design component</param>
		Task<Stream> GetCardDesignThumbnailAsync(long cardDesignID, bool front);

		/// <summary>
		/// Renders a card design preview from the stored card design. Thumbnail represents the digital ID generated for the design, prior to record-specific data mapping.
		/// </summary>
		/// <param name="front">Preview front design component</param>
		Task<Stream> GetCardDesignDigitalIdPreviewAsync(long cardDesignID, bool front);

		/// <summary>
		/// Renders a card design preview from the specified card design, using the supplied record data and biometric images.
		/// </summary>
		/// <param name="front">Preview front design component</param>
		/// <param name="digitalID">Render for a digital ID</param>
		/// <param name="errorHandler">Receives render errors</param>
		Task<Stream> GenerateCardDesignPreviewAsync(long cardDesignID, bool front, bool digitalID, PersonRecord record, IDictionary<Configuration.BiometricImageType,Stream> biometricImages, Action<IEnumerable<Design.Rendering.Errors.RenderError>> errorHandler);

		/// <summary>
		/// Get a card design
		/// </summary>
		/// <param name="cardDesignID">Card design ID</param>
		Task<Stream> GetCardDesignAsync(long cardDesignID);

		/// <summary>
		/// Gets the specified record's biometric image.
		/// </summary>
		/// <param name="recordID">The record's unique ID.</param>
		/// <param name="imageType">The type of the image that is to be retrieved.</param>
		Task<Stream> GetBiometricImageAsync(long recordID, Configuration.BiometricImageType imageType);

		/// <summary>
		/// Sets the specified image type to image. Raises BiometricImageUpdated on success.
		/// </summary>
		/// <param name="recordID">The record's unique ID.</param>
		/// <param name="imageType">The type of the image that is to be set.</param>
		/// <param name="image">Image to set the image to.</param>
		Task<bool> SetBiometricImageAsync(long recordID, Configuration.BiometricImageType imageType, Stream image, bool applyAddImageTrigger=true);

		/// <summary>
		/// Deletes the specified record's image of the specified type. Raises BiometricImageUpdated on success.
		/// </summary>
		/// <param name="recordID">The record's unique ID.</param>
		/// <param name="imageType">The type of the image that is to be removed.</param>
		Task<bool> DeleteBiometricImageAsync(long recordID, Configuration.BiometricImageType imageType);

		/// <summary>
		/// Gets the CCI with the specified ID from the backing datasource.
		/// </summary>
		/// <returns>Deserialized CCI object.</returns>
		Task<CCI> GetCCIAsync(long cciID);

		/// <summary>
		/// Returns a Stream of the serialized CCI for the specified ID.
		/// </summary>
		/// <returns>Stream of the serialized CCI.</returns>
		Task<Stream> GetCCIStreamAsync(long cciID);

		/// <summary>
		/// Updates project license key.
		/// </summary>
		/// <param name="licenseKey">new license key</param>
		void UpdateLicenseKey(string licenseKey);

		/// <summary>
		/// Get all digital ID jobs
		/// </summary>
		Task<DigitalIDs.DigitalIdJobInfo[]> GetDigitalIdJobsAsync();

		/// <summary>
		/// Get the digital ID job of the specified type for a specific record
		/// </summary>
		/// <param name="recordID">Record ID for which to find the digital ID job</param>
		/// <param name="type">Digital ID job type</param>
		/// <returns>Digital ID job info</returns>
		Task<DigitalIDs.DigitalIdJobInfo> GetDigitalIdJobInfoAsync(long recordID, DigitalIDs.DigitalIdJobType type);

		/// <summary>
		/// Create a digital ID job
		/// </summary>
		/// <param name="recordIDs">Record IDs of records for which to create a Digital ID</param>
		/// <param name="types">Digital ID types to create</param>
		/// <param name="statusCheckIssuance">Status check issuance mode</param>
		/// <returns>Digital ID job info for created jobs</returns>
		Task<DigitalIDs.DigitalIdJobInfo[]> CreateDigitalIdsAsync(IEnumerable<long> recordIDs, DigitalIDs.DigitalIdType types, Configuration.StatusCheckIssuance statusCheckIssuance);

		/// <summary>
		/// Update digital ID jobs for records linked to a card design with ManagedCredential output enabled
		/// </summary>
		/// <param name="recordIDs">Card design's record IDs for which to update a Digital ID</param>
		/// <param name="statusCheckIssuance">Status check issuance mode</param>
		/// <returns>Digital ID job info for corresponding jobs</returns>
		Task<DigitalIDs.DigitalIdJobInfo[]> UpdateManagedCredentialDigitalIdsAsync(IEnumerable<long> recordIDs, Configuration.StatusCheckIssuance statusCheckIssuance);

		/// <summary>
		/// Revoke digital ID jobs
		/// </summary>
		/// <param name="recordIDs">Card's record IDs for which to revoke a Digital ID</param>
		/// <param name="types">Digital ID types to revoke</param>
		/// <returns>Digital ID job info for corresponding jobs</returns>
		Task<DigitalIDs.DigitalIdJobInfo[]> RevokeDigitalIdsAsync(IEnumerable<long> recordIDs, DigitalIDs.DigitalIdType types);

		/// <summary>
		/// Retry digital ID jobs
		/// </summary>
		/// <param name="jobIDs">IDs of the digital ID jobs to retry</param>
		Task RetryDigitalIdJobsAsync(IEnumerable<Guid> jobIDs);

		/// <summary>
		/// Cancel digital ID jobs
		/// </summary>
		/// <param name="jobIDs">IDs of the digital ID jobs to cancel</param>
		Task CancelDigitalIdsAsync(IEnumerable<Guid> jobIDs);

		/// <summary>
		/// Tells whether digital ID jobs are paused
		/// </summary>
		Task<bool> IsDigitalIdJobProcessingPausedAsync();

		/// <summary>
		/// Pause processing digital ID jobs.
		/// </summary>
		Task PauseDigitalIdJobProcessingAsync();

		/// <summary>
		/// Resume processing digital ID jobs
		/// </summary>
		Task ResumeDigitalIdJobProcessingAsync();

		///<summary>
		/// Checks for digital ID status updates
		/// </summary>
		Task CheckDigitalIdStatusUpdatesAsync();

		/// <summary>
		/// Get all status check jobs
		/// </summary>
		Task<StatusCheck.StatusCheckJobInfo[]> GetStatusCheckJobsAsync();

		/// <summary>
		/// Create a status check job
		/// </summary>
		/// <param name="recordIDs">Record IDs of records for which to create a status check</param>
		/// <param name="issuanceMode">Status check issuance mode</param>
		/// <returns>Status check job info for created jobs</returns>
		Task<StatusCheck.StatusCheckJobInfo[]> CreateStatusChecksAsync(IEnumerable<long> recordIDs, Configuration.StatusCheckIssuance issuanceMode);

		/// <summary>
		/// Revoke status check jobs
		/// </summary>
		/// <param name="recordIDs">Card's record IDs for which to revoke a status check</param>
		/// <returns>Status check job info for corresponding jobs</returns>
		Task<StatusCheck.StatusCheckJobInfo[]> RevokeStatusChecksAsync(IEnumerable<long> recordIDs);

		/// <summary>
		/// Retry status check jobs
		/// </summary>
		/// <param name="jobIDs">IDs of the status check jobs to retry</param>
		Task RetryStatusCheckJobsAsync(IEnumerable<Guid> jobIDs);

		/// <summary>
		/// Cancel status check jobs
		/// </summary>
		/// <param name="jobIDs">IDs of the status check jobs to cancel</param>
		Task CancelStatusCheckJobsAsync(IEnumerable<Guid> jobIDs);

		/// <summary>
		/// Registers a print job that is printed via third-party driver.
		/// </summary>
		/// <param name="printJobID">Print job ID</param>
		/// <param name="recordID">Record ID</param>
		/// <param name="statusCheckIssuance">Status check issuance mode</param>
		/// <returns>Print job info</returns>
		Task<Printing.PrintJobInfo> RegisterPrintJobAsync(Guid printJobID, long recordID, Configuration.StatusCheckIssuance? statusCheckIssuance);

		/// <summary>
		/// Create status check job for registered print job
		/// </summary>
		/// <param name="printJobID">Print job ID</param>
		/// <returns>Status check job info</returns>
		Task<StatusCheck.StatusCheckJobInfo> CreateStatusCheckForPrintJobAsync(Guid printJobID);

		/// <summary>
		/// Unregister a print job
		/// </summary>
		/// <param name="printJobID">Print job ID</param>
		Task UnregisterPrintJobAsync(Guid printJobID);

		/// <summary>
		/// Apply triggers of the specified condition
		/// </summary>
		/// <param name="condition">Trigger condition</param>
		/// <param name="recordIDs">Record IDs whose records should be updated</param>
		/// <param name="arguments">Trigger arguments</param>
		Task<bool> ApplyTriggersAsync(Configuration.TriggerCondition condition, IEnumerable<long> recordIDs, IDictionary<string,string> arguments=null);
	}
}

namespace BadgeMaker
{
	/// <summary>
	/// A filtered subset of the project's records.
	/// Callers must dispose or otherwise signal that the context expires, so that the project can release resources.
	/// </summary>
	public interface IProjectDataView: IDisposable
	{
		/// <summary>
		/// When the view's filter changes, or the project database changes.
		/// </summary>
		event DataViewChangedEventHandler ViewChanged;

		/// <summary>
		/// ID of the data view.
		/// </summary>
		int DataViewID { get; }

		/// <summary>
		/// Underlying project
		/// </summary>
		IProject Project { get; }

		/// <summary>
		/// Optional filter operation tree that was used to create this data view. Null if no filter was applied when the view was created.
		/// </summary>
		Data.DataStores.Querying.Operation Filter { get; }

		/// <summary>
		/// Optional order term tree that was used to create this data view. Null if no order was applied when the view was created.
		/// </summary>
		Data.DataStores.Querying.OrderTerm Order { get; }

		/// <summary>
		/// Record count.
		/// </summary>
		int RecordCount { get; }

		/// <summary>
		/// Returns ID and project-specific primary key for the record.
		/// </summary>
		IEnumerable<PersonRecordInfo> RecordInfos { get; }

		/// <summary>
		/// Get the records indicated by the selection.
		/// </summary>
		Task<IEnumerable<PersonRecord>> GetPersonRecordsAsync(Data.DataStores.Querying.Selection selection);
	}

	/// <summary>
	/// A store that creates, opens and manages projects.
	/// </summary>
	public interface IProjectStore: IDisposable
	{
		/// <summary>
		/// Raised when the current user's store permissions have changed.
		/// </summary>
		event ProjectStorePermissionsChangedEventHandler PermissionsChanged;

		/// <summary>
		/// Raised when a project becomes available.
		/// </summary>
		event ProjectAvailableEventHandler ProjectAvailable;

		/// <summary>
		/// Raised when a project becomes unavailable.
		/// </summary>
		event ProjectUnavailableEventHandler ProjectUnavailable;

		/// <summary>
		/// The current user's store permissions.
		/// </summary>
		ProjectStorePermissions Permissions { get; }

		/// <summary>
		/// Create a new project.
		/// </summary>
		Task<IProject> CreateProjectAsync(Configuration.ProjectConfiguration projectConfiguration, IDictionary<string,Stream> cardDesignArchives, IDictionary<string,Stream> cciContents);

		/// <summary>
		/// Copy an existing project, optionally without its data.
		/// </summary>
		Task<IProject> CopyProjectAsync(string newProjectName, string sourceProjectName, bool structureOnly);

		/// <summary>
		/// Open a project.
		/// </summary>
		Task<IProject> OpenProjectAsync(string projectName);

		/// <summary>
		/// Delete a project.
		/// </summary>
		Task<bool> DeleteProjectAsync(string projectName);

		/// <summary>
		/// Get information about all projects.
		/// </summary>
		Task<IEnumerable<ProjectInfo>> GetProjectsListAsync();

		/// <summary>
		/// Get information about a project.
		/// </summary>
		Task<ProjectInfo> GetProjectInfoAsync(string projectName);

		/// <summary>
		/// Tells whether a project exists.
		/// </summary>
		Task<bool> ProjectExistsAsync(string projectName);

		/// <summary>
		/// Validate a project name.
		/// </summary>
		Task<ProjectNameError> ValidateProjectNameAsync(string projectName);
	}
}

namespace BadgeMaker.Configuration
{
	/// <summary>
	/// PassportPhoto is 0 and is the default, so an unset image type refers to the passport photo.
	/// </summary>
	public enum BiometricImageType
	{
		PassportPhoto,
		Signature,
	}

	/// <summary>
	/// None (0) is the default and means the card has no CCI type.
	/// </summary>
	public enum CCIType
	{
		None,
		MifareClassic,
		MifarePlus,
		MifareDesfire,
		UhfGen2,
		IClass,
		Hitag2,
		ProxCard,
	}

	public enum CardFrequency
	{
		LowFrequency,
		HighFrequency,
		UltraHighFrequency,
	}

	public enum CardIdentifierType
	{
		CardSerialNumber,
		WiegandNumber,
	}

	public enum CardSerialNumberFormat
	{
		Hexadecimal,
		Decimal,
	}

	/// <summary>
	/// Defines how to identify field errors
	/// </summary>
	public enum ColumnConstraint
	{
		Optional, //The column can be a null value.
		Required, //The column cannot be null.
		Unique, //The column cannot be null, and all non-null values must differ.
	}

	/// <summary>
	/// Values rise with access: Hidden 0, ReadOnly 1, ReadWrite 2. Reordering the members would
	/// renumber them.
	/// </summary>
	public enum ColumnPermission
	{
		Hidden,
		ReadOnly,
		ReadWrite,
	}

	/// <summary>
	/// Date and DateTime are separate types, so a column value checked as Date is a distinct case
	/// from one checked as DateTime.
	/// </summary>
	public enum ColumnType
	{
		Integer,
		Numeric,
		Text,
		Enumeration,
		Boolean,
		Binary,
		DateTime,
		Date,
	}

	/// <summary>
	/// None (0) means no error and is the default. Any other value marks the column value as
	/// rejected.
	/// </summary>
	public enum DataError
	{
		None,
		ValueRequired,
		UniqueValueRequired,
		InvalidEnumerationValue,
		ValueIsNotInteger,
		ValueIsNotNumeric,
		IntegerValueTooSmall,
		IntegerValueTooLarge,
		NumericValueTooSmall,
		NumericValueTooLarge,
		ValueIsNotADate,
		InvalidValue,
	}

	public enum DatabaseType
	{
		LocalProject,
		SQLServer,
		MSAccess,
		MySQL,
		Oracle,
		Ingres,
		ODBC,
	}

	public enum DateUnit
	{
		Days,
		Weeks,
		Months,
		Years,
	}

	public enum ImageFormat
	{
		Png,
		Jpg,
		Bmp,
	}

	/// <summary>
	/// This type has no zero member, so default(ImageSourcePermissions) is an unnamed 0 that grants
	/// nothing. All is 0x0F (1|2|4|8 = 15).
	/// </summary>
	[Flags]
	public enum ImageSourcePermissions
	{
		Read = 0x01,
		CreateImage = 0x02,
		ReplaceImage = 0x04,
		RemoveImage = 0x08,
		/// <summary>
		/// A source that can only be read is just Read (1). Test single rights with &amp; or
		/// HasFlag rather than comparing to All.
		/// </summary>
		All = Read|CreateImage|ReplaceImage|RemoveImage,
	}

	public enum ImageSourceType
	{
		Local,
		Path,
		Url,
		Blob,
	}

	public enum StatusCheckBindingSource
	{
		Column,
		StaticValue,
		Image,
	}

	/// <summary>
	/// ReplaceExisting (0) is the default. Positions do not line up with StatusCheckJobType; for
	/// example, AskUser and Revoke are both 3. A numeric cast between the two enums does not carry
	/// meaning.
	/// </summary>
	public enum StatusCheckIssuance
	{
		ReplaceExisting,
		UpdateExisting,
		UpdateExistingIfOutOfDate,
		AskUser,
	}

	/// <summary>
	/// None (0) is the default and grants nothing. All is 0x0F (1|2|4|8 = 15), so a read-only table
	/// is Read alone, value 1.
	/// </summary>
	[Flags]
	public enum TablePermissions
	{
		None = 0,
		Read = 0x01,
		CreateRows = 0x02,
		EditRows = 0x04,
		DeleteRows = 0x08,
		All = Read|CreateRows|EditRows|DeleteRows,
	}

	public enum TriggerAction
	{
		SetCurrentDate,
		SetRandomNumber,
		AddValue,
		SetCounterValue,
		SetConstantValue,
		SetCardSerialNumber,
		SetCardNumberField,
		SetStatusCheckUrl,
	}

	/// <summary>
	/// AfterAddPassportPhoto and AfterAddSignature pair with the two BiometricImageType members.
	/// Values are implicit from order, so a new condition should be appended rather than inserted.
	/// </summary>
	public enum TriggerCondition
	{
		BeforePrinting,
		AfterPrinting,
		AfterCreateNewRecord,
		AfterAddPassportPhoto,
		AfterAddSignature,
		AfterExportRecord,
		AfterEncoding,
		AfterPrintingFailed,
		AfterCreateNewDigitalID,
		AfterUpdateDigitalID,
		AfterRevokeDigitalID,
		AfterCreateOrUpdateStatusCheck,
		AfterRevokeStatusCheck,
	}
}

namespace BadgeMaker.Connect
{
	/// <summary>
	/// Each method takes the connection details as an argument, so no connection state is held
	/// between calls. Folder and file methods take paths as strings.
	/// </summary>
	public interface IConnectEnvironment
	{
		/// <summary>
		/// Test the specified data source connection
		/// </summary>
		/// <param name="dataSourceConfiguration">Connection details</param>
		Task TestDatabaseConnectionAsync(Configuration.DataSourceConfiguration dataSourceConfiguration);

		/// <summary>
		/// Get information about a data source's tables
		/// </summary>
		/// <param name="dataSourceConfiguration">Connection details</param>
		Task<IEnumerable<Data.DataStores.Schema.TableInfo>> GetTablesAsync(Configuration.DataSourceConfiguration dataSourceConfiguration);

		/// <summary>
		/// Get a table's schema
		/// </summary>
		/// <param name="dataSourceConfiguration">Connection details</param>
		Task<Data.DataStores.Schema.TableSchema> GetTableSchemaAsync(Configuration.DataSourceConfiguration dataSourceConfiguration, Data.DataStores.Querying.Identifier tableName);

		/// <summary>
		/// Get a list of connectable ODBC driver names
		/// </summary>
		Task<IEnumerable<string>> GetODBCDriverNamesAsync();

		/// <summary>
		/// Get a list of available ODBC data sources
		/// </summary>
		Task<IEnumerable<string>> GetODBCDataSourceNamesAsync();

		/// <summary>
		/// Get a list of root folders available for browsing to user
		/// </summary>
		Task<IEnumerable<string>> GetFileSystemRoots();

		/// <summary>
		/// Get folders contained in a folder
		/// </summary>
		/// <param name="folderPath">Folder to search</param>
		Task<IEnumerable<string>> GetFolders(string folderPath);

		/// <summary>
		/// Get files contained in a folder
		/// </summary>
		/// <param name="folderPath">Folder to search</param>
		/// <param name="searchPattern">Only retrieve files matching this search. May not include wildcards on all environments</param>
		Task<IEnumerable<FileInformation>> GetFiles(string folderPath, string searchPattern=null);
	}
}

namespace BadgeMaker.DigitalIDs
{
	/// <summary>
	/// None (0) is the default for a job whose status was never set. The names ending in Failed,
	/// Missing or InsufficientCredits, plus Canceled, are statuses a job can stop at.
	/// </summary>
	public enum DigitalIdJobStatus
	{
		None,
		Enqueued,
		LoadingRecordData,
		RecordDataLoaded,
		MissingContactInformation,
		RecordDataLoadingFailed,
		StatusCheckCreationFailed,
		GeneratingDocument,
		DocumentGenerated,
		DocumentGeneratingFailed,
		MissingDesignComponent,
		Uploading,
		UploadConfirmed,
		UploadFailed,
		InsufficientCredits,
		Canceled,
	}

	/// <summary>
	/// This delegate is internal and reports the new status next to the job itself, together with
	/// any render error from that step.
	/// </summary>
	internal delegate void DigitalIdJobStatusChangedHandler(DigitalIdJob job, DigitalIdJobStatus newStatus, Design.Rendering.Errors.RenderError renderError);

	/// <summary>
	/// Type of digital ID job
	/// </summary>
	public enum DigitalIdJobType
	{
		CreateDigitalID,
		UpdateDigitalID,
		RevokeDigitalID,
	}

	/// <summary>
	/// None (0) is the default before any digital ID status has been received.
	/// </summary>
	public enum DigitalIdStatus
	{
		None,
		Available,
		NotificationFailure,
		Active,
		Revoked,
		Rejected,
		Expired,
	}

	[Flags]
	public enum DigitalIdType
	{
		/// <summary>
		/// None is 0, the default of the type, and means no digital ID types at all. A mix such as
		/// PDF|WalletPass is 3 and has no name of its own.
		/// </summary>
		None = 0,
		/// <summary>
		/// All is declared before the members it combines, which C# allows. It equals 0x07 (PDF 1 |
		/// WalletPass 2 | ManagedCredential 4), so adding a new type means widening All as well.
		/// Enum.HasFlag(DigitalIdType.None) is true for every value, so test for None with ==
		/// instead.
		/// </summary>
		All = PDF|WalletPass|ManagedCredential,
		PDF = 0x01,
		WalletPass = 0x02,
		ManagedCredential = 0x04,
	}
}

namespace BadgeMaker.Native
{
	/// <summary>
	/// ODBC32 interop wrapper
	/// </summary>
	internal static class Odbc32
	{
		/// <summary>
		/// SQLAllocEnv returns a raw short instead of Result; compare it with 0 for success. The
		/// handle in EnvironmentHandle is unmanaged memory the garbage collector never frees. Every
		/// handle it hands out must be passed to SQLFreeEnv exactly once.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("odbc32.dll")]
		public static extern short		SQLAllocEnv(out IntPtr EnvironmentHandle);
		[System.Runtime.InteropServices.DllImport("odbc32.dll")]
		public static extern short		SQLFreeEnv(IntPtr EnvironmentHandle);

		/// <summary>
		/// The underlying type is short because ODBC calls return a 16-bit code.
		/// SQL_SUCCESS_WITH_INFO has no initializer, so it takes 1 from its place after
		/// SQL_SUCCESS. Inserting a member between them would change that value. Both SQL_SUCCESS
		/// and SQL_SUCCESS_WITH_INFO mean the call worked.
		/// </summary>
		public enum Result : short
		{
			SQL_SUCCESS = 0,
			SQL_SUCCESS_WITH_INFO,
			/// <summary>
			/// SQL_NO_DATA (100) is how an enumeration reports that no entries are left, so it is
			/// an end condition and not a failure.
			/// </summary>
			SQL_NO_DATA = 100,
			SQL_ERROR = -1,
			SQL_INVALID_HANDLE = -2,
		}

		/// <summary>
		/// ServerName and Description are caller-sized buffers that are marshalled as ANSI text.
		/// BufferLength1 and BufferLength2 must not exceed their capacities. The ref lengths
		/// receive the full name lengths. Under ODBC, a longer name is truncated and the call
		/// returns SQL_SUCCESS_WITH_INFO, so compare the returned length with the buffer size.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("odbc32.dll", CharSet=System.Runtime.InteropServices.CharSet.Ansi)]
		public static extern Result		SQLDataSources(
			IntPtr EnvironmentHandle,
			Direction Direction,
			System.Text.StringBuilder ServerName,
			short BufferLength1,
			ref short NameLength1Ptr,
			System.Text.StringBuilder Description,
			short BufferLength2,
			ref short NameLength2Ptr
			);

		/// <summary>
		/// The values are fixed by the ODBC standard and must not be renumbered. The first call
		/// uses one of the FIRST directions (FIRST_USER and FIRST_SYSTEM limit the list to user or
		/// system data sources). Later calls use SQL_FETCH_NEXT until SQL_NO_DATA.
		/// </summary>
		public enum Direction : short
		{
			SQL_FETCH_NEXT = 1,
			SQL_FETCH_FIRST = 2,
			SQL_FETCH_FIRST_USER = 31,
			SQL_FETCH_FIRST_SYSTEM = 32,
		}
	}
}

namespace BadgeMaker.StatusCheck
{
	/// <summary>
	/// None (0) is the default before a status check job has been given any status.
	/// </summary>
	public enum StatusCheckJobStatus
	{
		None,
		Enqueued,
		WaitingForResponse,
		NoActionRequired,
		Success,
		MissingRecord,
		NoTemplateSelected,
		MissingTemplate,
		Failed,
		Canceled,
	}

	/// <summary>
	/// Create is 0 and is the default job type. Values follow declaration order.
	/// </summary>
	public enum StatusCheckJobType
	{
		Create,
		Update,
		UpdateIfOutOfDate,
		Revoke,
	}
}
