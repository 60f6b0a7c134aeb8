/*
 * Stores and maintains a project's person records on top of a local data store and file store. It
 * reads, adds, edits and deletes records, links them to card designs, keeps biometric images as
 * files tied to record columns, and runs configured triggers that write computed values into
 * records. Most public methods first load the project configuration, do their writes inside a
 * data-store transaction, then raise change events and refresh each registered data view by
 * re-running that view's own query. Data views are registered by GetDataViewAsync and stay in a
 * lock-guarded list until UnregisterDataView removes them. Failures are logged and surfaced as
 * ProjectException, with other exceptions wrapped through GetProjectError.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using BadgeMaker.Configuration;
using BadgeMaker.DigitalIDs;
using BadgeMaker.StatusCheck;
using CCIParser.Data;
using Common.Extensions;
using Data.DataStores;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Commands;
using Data.DataStores.Querying.Definitions;
using Data.FileStores;
using Logging;
using Path = System.IO.Path;
using TriggerCondition = BadgeMaker.Configuration.TriggerCondition;


namespace BadgeMaker
{
	/// <summary>
	/// Local-project implementation of ProjectBase. Callers may use it from several threads: the
	/// data-view list and the shared Random are each guarded by a lock, view IDs come from
	/// Interlocked, and most work is pushed onto Task.Run or awaited with ConfigureAwait(false).
	/// </summary>
	public class Project : ProjectBase
	{
		// MARK: - ProjectBase Members

		public override bool SupportsUndoRedo
		{
			get { return true; }
		}

		// MARK: - Members

		private readonly object _activeDataViewsLock = new object();
		/// <summary>
		/// Data views that are still open; each is refreshed after record changes. Read and write
		/// it only while holding _activeDataViewsLock, and use GetDataViews for a snapshot.
		/// </summary>
		private          List<ProjectDataView> _activeDataViews;
		/// <summary>
		/// Last view ID handed out; it starts at 0, so the first view gets ID 1 because
		/// Interlocked.Increment returns the new value.
		/// </summary>
		private          int _nextDataViewID;
		/// <summary>
		/// Shared by every SetRandomNumber trigger. System.Random is not thread-safe, so
		/// ApplyTrigger locks on this instance around each Next call.
		/// </summary>
		private          Random _random;


		// MARK: - Factory

		internal Project(string name,
			ProjectPermissions permissions,
			ProjectStore projectStore,
			IDataStore localDataStore,
			IFileStore localFileStore,
			BMOnlineServices.OnlineServiceConnection onlineServiceConnection,
			string licenseKey,
			string walletPassTeamIdentifier,
			string cardDesignsFolder,
			ILogger logger) :
			base(
				name,
				permissions,
				projectStore,
				localDataStore,
				localFileStore,
				onlineServiceConnection,
				licenseKey,
				walletPassTeamIdentifier,
				cardDesignsFolder,
				new TaggedLogger("PROJECT", logger))
		{
			_activeDataViews = new List<ProjectDataView>();
			_random = new Random();
		}

		// MARK: - Data Methods

		public override async Task<IProjectDataView> GetDataViewAsync(Operation filter,
			OrderTerm order)
		{
			try
			{
				// Atomic increment keeps IDs unique when views are created concurrently; the ID is
				// used only for logging and for the view itself.
				int dataViewID = Interlocked.Increment(ref _nextDataViewID);
				Logger.Info(
					$"Creating data view #{dataViewID} (filter: {(filter != null ? "yes" : "no")}, order: {(order != null ? "yes" : "no")}).");

				// Loads ID, version, card design and status information for every matching record
				// in the requested order; the view's row positions come from this list.
				var recordInfos = await GetPersonRecordsInfoAsync(filter, null, order);

				// The view is registered only after its initial query succeeds, so a failed query
				// leaves nothing in the active list. The caller must later dispose it so
				// UnregisterDataView drops it.
				var dataView = new ProjectDataView(this, dataViewID, filter, order, recordInfos);
				lock (_activeDataViewsLock)
				{
					_activeDataViews.Add(dataView);
				}

				return dataView;
			}
			catch (Exception ex)
			{
				Logger.Warning("Failed to create data view:", ex);
				// Errors that are already ProjectException keep their specific error code;
				// anything else is mapped to a project error, with Unknown as the fallback.
				if (ex is ProjectException) throw;
				throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
			}
		}

		public override async Task<IEnumerable<PersonRecord>> GetPersonRecordsAsync(
			IEnumerable<long> recordIDs)
		{
			// recordIDs is enumerated here and again by CreateIDFilters, so a lazy sequence with
			// side effects would run twice.
			Logger.Info("Loading person records [{0}].", string.Join(", ", recordIDs));
			try
			{
				var projectConfiguration = await GetProjectConfigurationAsync().ConfigureAwait(false);

				var personRecords = new List<PersonRecord>();
				// CreateIDFilters may split the IDs across several filters, so results are
				// gathered one filter at a time. Records come back in query order per filter, not
				// in the order of recordIDs, and IDs with no row are simply missing from the
				// result.
				foreach (var filter in CreateIDFilters(recordIDs, projectConfiguration.PrimaryTable.PrimaryColumn))
				{
					personRecords.AddRange(await GetPersonRecordsAsync(filter).ConfigureAwait(false));
				}

				return personRecords;
			}
			catch (Exception ex)
			{
				Logger.Warning("Failed to get person records:", ex);
				if (ex is ProjectException) throw;
				throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
			}
		}

		public override Task<long?> AddPersonRecordAsync(PersonRecord record,
			Stream passportPhoto,
			Stream signature,
			long? cardDesignID,
			bool applyCreateRecordTrigger = true)
		{
			Logger.Info("Adding new person record.");
			// Runs on the thread pool; the returned ID is null only if the whole method fails,
			// because an insert that yields no ID throws.
			return Task.Run(async () =>
			{
				try
				{
					using (var transaction = _localDataStore.BeginTransaction())
					{
						// Verify that unique constraints are satisfied
						foreach (var property in record.Definition.Properties.Where(property =>
							property.Constraint == ColumnConstraint.Unique))
						{
							// Counts existing rows whose value in this unique column equals the
							// new record's value. The SELECT COUNT always returns one row, so
							// Rows[0] is safe. A count of 1 or more stops the add before anything
							// is inserted.
							int count = Convert.ToInt32(transaction.SelectData(new SelectDataCommand(property.Table.TableName,
								new IResultColumn[] { new ExpressionAlias("count", new Operation(Operator.Count)) }, null,
								Operation.Equal(new Identifier(property.Table.TableName, property.ColumnName), record[property]))).Rows[0].ItemArray[0]);
							if (count > 0)
							{
								Logger.Warning(
									$"Failed to add record. Value '{record[property]}' not unique for column '{property.ColumnName}'.");
								// Throwing inside the using block leaves the transaction
								// uncommitted, so no partial insert is kept.
								throw new ProjectException(ProjectError.ColumnConstraintViolation);
							}
						}

						// Hidden columns are never written from the record. For auto-increment
						// columns, a null value is replaced with the next counter value. An
						// explicit value is kept and passed to UpdateAutoIncrementValue so the
						// counter accounts for it.
						var changedColumns = record.Definition.Properties
							.Where(property => property.Permission != ColumnPermission.Hidden).ToDictionary(property => property.ColumnName,
								property =>
								{
									var value = record[property];
									if (property.IsAutoIncrement)
									{
										if (value == null)
										{
											value = GetNextAutoIncrementValue(property, transaction);
										}
										else
										{
											UpdateAutoIncrementValue(property, Convert.ToInt64(value), transaction);
										}
									}

									return value;
								});
						// InsertRow returns the new row ID; a null result is treated as failure.
						var recordID = transaction.InsertRow(new InsertDataCommand(DB.Person_Table.TableName,
							changedColumns));
						if (recordID == null)
						{
							Logger.Warning("Failed to insert row for new person record.");
							throw new ProjectException(ProjectError.Unknown);
						}

						// The link goes through the same transaction as the insert, so the record
						// and its card-design row are committed together. The placeholder info has
						// no prior design, which lets LinkPersonRecordsToCardDesign compare
						// against the new design's status-check template.
						if (cardDesignID != null)
						{
							var projectConfiguration = await GetProjectConfigurationAsync();
							var recordInfo = new PersonRecordInfo(recordID.Value, 0, null, DigitalIdStatus.None,
								DigitalIdStatus.None, DigitalIdStatus.None, null, null);
							LinkPersonRecordsToCardDesign(new[] { recordInfo }, cardDesignID, projectConfiguration,
								transaction);
						}

						// The commit happens before images are stored, because image storage
						// updates the person row through the data store rather than this
						// transaction and needs the row to exist.
						transaction.Commit();

						if (passportPhoto != null)
						{
							// Data-view notification is suppressed here because
							// NotifyDataViewsAboutAddedRecords below reports the new record, image
							// included, in one pass.
							await SetBiometricImageAsync(recordID.Value, BiometricImageType.PassportPhoto, passportPhoto,
								applyAddImageTrigger: true,
								notifyDataViews: false).ConfigureAwait(false);
						}

						if (signature != null)
						{
							await SetBiometricImageAsync(recordID.Value, BiometricImageType.Signature, signature,
								applyAddImageTrigger: true,
								notifyDataViews: false).ConfigureAwait(false);
						}

						var addedRecordIDs = new[] { recordID.Value };
						if (applyCreateRecordTrigger)
						{
							// Create-record triggers run after images are stored. A photo or
							// signature trigger fired above may already have written to the same
							// columns.
							await ApplyTriggersToRecordsAsync(TriggerCondition.AfterCreateNewRecord, addedRecordIDs)
								.ConfigureAwait(false);
						}

						RaiseRecordsAdded(addedRecordIDs);
						// Each open view re-runs its query; the record appears only in views whose
						// filter it matches.
						NotifyDataViewsAboutAddedRecords(addedRecordIDs);

						Logger.Info($"New person record #{recordID} was created.");
						return recordID;
					}
				}
				catch (Exception ex)
				{
					Logger.Warning("Failed to add person record:", ex);
					if (ex is ProjectException) throw;
					throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
				}
			});
		}

		public override Task<IEnumerable<long?>> AddPersonRecordsAsync(IEnumerable<PersonRecord> records,
			long? cardDesignID,
			bool applyCreateRecordTrigger = true)
		{
			Logger.Info("Adding new person records.");
			// Each record is inserted in its own transaction, so earlier records stay committed
			// when a later one fails.
			return Task.Run<IEnumerable<long?>>(async () =>
			{
				try
				{
					var projectConfiguration = await GetProjectConfigurationAsync();

					var recordIDs = new List<long?>();
					// Holds the first insert failure. The loop stops there, but records already
					// added still get triggers, events and view updates before the error is
					// rethrown.
					Exception insertError = null;
					foreach (var record in records)
					{
						try
						{
							using (var transaction = _localDataStore.BeginTransaction())
							{
								// Because && binds tighter than ||, any property with a non-null
								// value is written whatever its permission. A null-valued property
								// is included only when it is auto-increment and not hidden, and
								// then it receives the next counter value.
								var changedColumns = record.Definition.Properties
									.Where(property => record[property] != null || property.IsAutoIncrement && property.Permission != ColumnPermission.Hidden).ToDictionary(property => property.ColumnName,
										property =>
										{
											var value = record[property];
											if (property.IsAutoIncrement)
											{
												if (value == null)
												{
													value = GetNextAutoIncrementValue(property, transaction);
												}
												else
												{
													UpdateAutoIncrementValue(property, Convert.ToInt64(value), transaction);
												}
											}

											return value;
										});
								var recordID = transaction.InsertRow(new InsertDataCommand(DB.Person_Table.TableName,
									changedColumns));

								// Linking is skipped when the insert gave no ID; such a record is
								// still committed and reported as a null entry in the result.
								if (cardDesignID != null && recordID != null)
								{
									var recordInfo = new PersonRecordInfo(recordID.Value, 0, null, DigitalIdStatus.None,
										DigitalIdStatus.None, DigitalIdStatus.None, null, null);
									LinkPersonRecordsToCardDesign(new[] { recordInfo }, cardDesignID, projectConfiguration,
										transaction);
								}

								transaction.Commit();
								// The result keeps one entry per record processed, in input order,
								// including nulls for failed inserts. Example: inputs A, B, C with
								// B's insert returning null give [5, null, 6].
								recordIDs.Add(recordID);

								if (recordID == null)
								{
									Logger.Warning("Failed to insert row for new person record.");
								}
							}
						}
						catch (Exception ex)
						{
							Logger.Warning("Failed to insert row for new person record:", ex);
							insertError = ex;
							// Later records are not attempted. Example: if the second of three
							// records throws, only the first ID is reported to views and the error
							// surfaces from the method.
							break;
						}
					}

					// Null IDs are dropped before triggers and notifications, so only rows that
					// really exist are reported.
					var addedRecordIDs = recordIDs.Where(recordID => recordID.HasValue).Select(recordID => recordID.Value).ToArray();
					if (applyCreateRecordTrigger)
					{
						await ApplyTriggersToRecordsAsync(TriggerCondition.AfterCreateNewRecord, addedRecordIDs)
							.ConfigureAwait(false);
					}

					RaiseRecordsAdded(addedRecordIDs);
					NotifyDataViewsAboutAddedRecords(addedRecordIDs);
					if (insertError != null)
					{
						// The exception is thrown only after events and views are updated, so
						// listeners still see the records that were committed.
						throw new ProjectException(GetProjectError(insertError, ProjectError.Unknown), innerException: insertError);
					}

					Logger.Info("New person records [" + string.Join(", ", recordIDs) + "] were created.");
					return recordIDs;
				}
				catch (Exception ex)
				{
					Logger.Warning("Failed to add person records:", ex);
					if (ex is ProjectException) throw;
					throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
				}
			});
		}

		public override async Task<bool> DeletePersonRecordsAsync(IEnumerable<long> recordIDs)
		{
			Logger.Info("Deleting person records [{0}].", string.Join(", ", recordIDs));
			try
			{
				var projectConfiguration =
					await GetProjectConfigurationAsync().ConfigureAwait(false);

				// Images are removed before the person rows are deleted. The filename-column path
				// reads the file names from those rows, and the internal-ID path deletes image
				// rows by person ID.
				RemoveBiometricImages(recordIDs, BiometricImageType.PassportPhoto, projectConfiguration);
				RemoveBiometricImages(recordIDs, BiometricImageType.Signature, projectConfiguration);

				long count = 0;
				foreach (var filter in CreateIDFilters(recordIDs, projectConfiguration.PrimaryTable.PrimaryColumn))
				{
					// No transaction is used here: each filter's delete commits on its own, so a
					// failure part-way leaves earlier batches deleted.
					count += _localDataStore.DeleteData(new DeleteDataCommand(DB.Person_Table, filter));
				}

				Logger.Info($"Deleted {count} of {recordIDs.Count()} records [{string.Join(", ", recordIDs)}].");

				// True when at least one row went. Example: deleting [1, 2] when only 1 exists
				// gives count 1, true, and events are still raised for both IDs.
				bool recordDeleted = count > 0;
				if (recordDeleted)
				{
					var removedRecordIDs = recordIDs.ToArray();
					// Card-design links are cleared only when some person row was deleted. They
					// are cleared for every requested ID.
					foreach (var filter in CreateIDFilters(removedRecordIDs, DB.Card_Table.PersonId_Column))
					{
						_localDataStore.DeleteData(new DeleteDataCommand(DB.Card_Table, filter));
					}

					RaiseRecordsDeleted(removedRecordIDs);
					// Only views that actually contain a deleted ID are told about it.
					NotifyDataViewsAboutDeletedRecords(removedRecordIDs);
				}

				return recordDeleted;
			}
			catch (Exception ex)
			{
				Logger.Warning("Failed to delete records:", ex);
				if (ex is ProjectException) throw;
				throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
			}
		}

		public override async Task<bool> EditPersonRecordsAsync(
			IDictionary<long, RecordModifications> modifications)
		{
			Logger.Info("Editing person records [" + string.Join(", ", modifications.Keys) + "].");
			try
			{
				var projectConfiguration =
					await GetProjectConfigurationAsync().ConfigureAwait(false);
				// First throws when no passport-photo or signature source is configured; the
				// exception ends up wrapped as a ProjectException.
				var passportPhotoImageSource =
					projectConfiguration.ImageSources.First(imageSource =>
						imageSource.ImageType == BiometricImageType.PassportPhoto);
				var signatureImageSource = projectConfiguration.ImageSources.First(imageSource =>
					imageSource.ImageType == BiometricImageType.Signature);
				var idColumn = projectConfiguration.PrimaryTable.PrimaryColumn;

				long numberOfUpdatedRecords = 0;
				// The data transaction is managed by hand rather than with using, so that the
				// optional file transaction can be disposed in the same finally block.
				var transaction = _localDataStore.BeginTransaction();
				// Opened lazily: only edits that touch a photo or signature ID column need file
				// moves, which are committed together after the data commit.
				IFileStoreTransaction fileTransaction = null;
				try
				{
					// Status-check information is read once for every edited record before any
					// update, so later checks see the values from before the edit.
					var originalRecordInfos = (await GetPersonRecordsInfoAsync(Operation.In(new Identifier(idColumn.Table.TableName, idColumn.ColumnName),
						                                                          modifications.Select(kv => kv.Key)))
					                                   .ConfigureAwait(false))
					.ToDictionary(recordInfo => recordInfo.ID, recordInfo => recordInfo);

					foreach (var recordID in modifications.Keys)
					{
						var modification = modifications[recordID];

						// These locate the modification's own column objects for the image-ID
						// columns; null means that image is not being changed for this record.
						var originalPhotoImageIDColumn = modification.Columns.FirstOrDefault(column =>
							column == passportPhotoImageSource.Column);
						var originalSignatureImageIDColumn = modification.Columns.FirstOrDefault(column =>
							column == signatureImageSource.Column);
						if (originalPhotoImageIDColumn != null ||
						    originalSignatureImageIDColumn != null)
						{
							if (fileTransaction == null)
							{
								fileTransaction = _localFileStore.BeginTransaction();
							}
						}

						// The update writes only the columns listed in the modification; other
						// columns keep their stored values.
						var changedColumns = modification.Modifications.ToDictionary(kv => kv.Column.ColumnName,
							kv => kv.Value);
						var filter = CreateIDFilter(recordID, idColumn);
						var versionedFilter = filter;
						// With a record version, the update matches only while the stored version
						// is unchanged. A record changed by someone else since it was read updates
						// 0 rows and is counted as not edited.
						if (modification.RecordVersion != null)
						{
							var versionFilter = Operation.Equal(new Identifier(DB.Person_Table.Version_Column),
								modification.RecordVersion.Value);
							versionedFilter = Operation.And(filter, versionFilter);
						}

						// A record already flagged out of date is left alone. Otherwise it is
						// flagged in the same update when any edited column is bound to its card
						// design's status-check template.
						if (originalRecordInfos.TryGetValue(recordID, out var recordInfo) &&
						    recordInfo.HasStatusCheck && recordInfo.IsStatusCheckOutOfDate != true)
						{
							var statusCheckTemplateConfig =
								projectConfiguration.GetStatusCheckTemplateConfigurationForDesignID(recordInfo.CardDesignID);
							if (statusCheckTemplateConfig != null &&
							    modification.Columns.Any(column => statusCheckTemplateConfig.HasBinding(column)))
							{
								changedColumns[DB.Person_Table.StatusCheckOutOfDate_Column] = true;
							}
						}

						object originalPhotoImageID     = null,
						       originalSignatureImageID = null;
						// The current image IDs must be read before the update overwrites them,
						// because the stored image file is named after the old ID and has to be
						// moved to a name built from the new one.
						if (originalPhotoImageIDColumn != null || originalSignatureImageIDColumn != null)
						{
							// When both image sources use the same column, Distinct stops it from
							// being selected twice.
							var originalImageIDColumnNames = originalPhotoImageIDColumn != null && originalSignatureImageIDColumn != null ?
								new[] { originalPhotoImageIDColumn.ColumnName, originalSignatureImageIDColumn.ColumnName }.Distinct().ToArray() :
								  originalPhotoImageIDColumn?.ColumnName != null ? new[] { originalPhotoImageIDColumn.ColumnName } :
								                                                     new[] { originalSignatureImageIDColumn.ColumnName };
							// Uses the plain ID filter, not the versioned one, so the old values
							// are read even if the versioned update later matches nothing.
							var originalImageIDs = transaction.SelectData(new SelectDataCommand(DB.Person_Table,
									originalImageIDColumnNames, filter: filter)).Rows.Cast<DataRow>().FirstOrDefault();
							if (originalImageIDs != null)
							{
								if (originalPhotoImageIDColumn != null)
								{
									originalPhotoImageID = originalImageIDs[originalPhotoImageIDColumn.ColumnName];
								}

								if (originalSignatureImageIDColumn != null)
								{
									originalSignatureImageID = originalImageIDs[originalSignatureImageIDColumn.ColumnName];
								}
							}
						}

						var editedRecordCount =
							transaction.UpdateData(new UpdateDataCommand(DB.Person_Table, changedColumns, versionedFilter));
						numberOfUpdatedRecords += editedRecordCount;
						// A failed edit is only logged; the loop goes on with the other records,
						// and the overall result becomes false.
						if (editedRecordCount == 0)
						{
							Logger.Info($"Failed to edit person record #{recordID}.");
						}
						else
						{
							if (originalPhotoImageIDColumn != null)
							{
								var imageFileID =
									GetLocalImageID(originalPhotoImageID, BiometricImageType.PassportPhoto,
										passportPhotoImageSource.ImageFormat);
								var newImageFileID =
									GetLocalImageID(modification.GetValue(originalPhotoImageIDColumn),
										BiometricImageType.PassportPhoto, passportPhotoImageSource.ImageFormat);

								try
								{
									// Renames the stored file from the old image ID to the new one
									// inside the file transaction.
									fileTransaction.MoveFile(imageFileID, newImageFileID);
								}
								catch (FileStoreException ex)
								{
									// A missing source file just means there was no image under
									// the old ID, so it is not an error. Any other file-store
									// failure aborts the whole edit.
									if (ex.Error != FileStoreError.ItemNotFound)
										throw;
								}
							}

							if (originalSignatureImageIDColumn != null)
							{
								var imageFileID =
									GetLocalImageID(originalSignatureImageID, BiometricImageType.Signature,
										signatureImageSource.ImageFormat);
								var newImageFileID =
									GetLocalImageID(modification.GetValue(originalSignatureImageIDColumn),
										BiometricImageType.Signature, signatureImageSource.ImageFormat);

								try
								{
									fileTransaction.MoveFile(imageFileID, newImageFileID);
								}
								catch (FileStoreException ex)
								{
									if (ex.Error != FileStoreError.ItemNotFound)
										throw;
								}
							}
						}

						// For each auto-increment column edited to a non-null value, the counter
						// is updated with that value, as on insert.
						foreach (var column in modification.Columns.Where(c => c.IsAutoIncrement))
						{
							var idValue = modification.GetValue(column);
							if (idValue != null)
							{
								var id = Convert.ToInt64(idValue);
								UpdateAutoIncrementValue(column, id, transaction);
							}
						}
					}

					// Data is committed before files. If the file commit then fails, the data
					// changes stay committed.
					transaction.Commit();
					if (fileTransaction != null)
					{
						fileTransaction.Commit();
					}
				}
				finally
				{
					// Runs on every path; uncommitted transactions are disposed without having
					// been committed.
					transaction.Dispose();
					transaction = null;
					if (fileTransaction != null)
					{
						fileTransaction.Dispose();
						fileTransaction = null;
					}
				}

				// True only if every modification updated exactly one row. Example: 3
				// modifications with one version conflict give 2 != 3, false, and no events or
				// view updates fire even though 2 records changed.
				bool recordEdited = numberOfUpdatedRecords == modifications.Count;
				if (recordEdited)
				{
					var modifiedRecordIDs = modifications.Keys.ToArray();
					RaiseRecordsEdited(modifiedRecordIDs);
					NotifyDataViewsAboutModifiedRecords(modifiedRecordIDs);
				}

				return recordEdited;
			}
			catch (Exception ex)
			{
				Logger.Warning("Failed to edit person records:", ex);
				if (ex is ProjectException) throw;
				throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
			}
		}

		public override async Task<bool> LinkPersonRecordsToCardDesignAsync(IEnumerable<long> recordIDs,
			long? cardDesignID)
		{
			Logger.Info(
				$"Linking person records [{string.Join(", ", recordIDs)}] to card design #{cardDesignID}.");
			try
			{
				var projectConfiguration = await GetProjectConfigurationAsync()
					.ConfigureAwait(false);

				// With automatic linking, a record's design comes from a column value mapped
				// through the mapping table, so manual links are refused and false is returned.
				if (projectConfiguration.CardDesignLinkConfiguration.IsAutomaticLinkingEnabled)
				{
					return false;
				}

				var recordInfos = new List<PersonRecordInfo>();
				// Record info is loaded for the requested IDs; IDs with no person row are not in
				// recordInfos, which affects the success check below.
				foreach (var filter in CreateIDFilters(recordIDs, 
				                                       new Identifier(DB.Person_Table,
				                                                      DB.Person_Table.Id_Column)))
				{
					recordInfos.AddRange(
						await GetPersonRecordsInfoAsync(filter).ConfigureAwait(false));
				}

				long numberOfUpdatedRecords = 0;
				using (var transaction = _localDataStore.BeginTransaction())
				{
					// Replaces any existing card link for these records and flags status checks,
					// all in one transaction.
					numberOfUpdatedRecords = LinkPersonRecordsToCardDesign(recordInfos, cardDesignID,
						projectConfiguration, transaction);
					transaction.Commit();
				}

				Logger.Info($"Linked {numberOfUpdatedRecords} person records to card design #{cardDesignID}.");

				// Unlinking counts the records that were found; linking counts the card rows
				// inserted. Example: linking [4, 5, 6] where all exist inserts 3 rows, 3 == 3,
				// true; unlinking [4, 9] where 9 does not exist gives 1 != 2, false.
				bool recordsEdited = (cardDesignID == null ? recordInfos.Count : numberOfUpdatedRecords) == recordIDs.Count();
				if (recordsEdited)
				{
					var modifiedRecordIDs = recordIDs.ToArray();
					// All three notifications use the full requested ID list, and they fire only
					// when the count matched.
					RaiseCardsUpdated(modifiedRecordIDs, cardDesignID);
					RaiseRecordsEdited(modifiedRecordIDs);
					NotifyDataViewsAboutModifiedRecords(modifiedRecordIDs);
				}

				return recordsEdited;
			}
			catch (Exception ex)
			{
				Logger.Warning("Failed to link person records to card design:", ex);
				if (ex is ProjectException) throw;
				throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
			}
		}

		/// <summary>
		/// Expects record infos carrying each record's current design, so it can tell whether the
		/// status-check template changes. Returns the number of deleted links when unlinking and
		/// the number of inserted links when linking.
		/// </summary>
		private long LinkPersonRecordsToCardDesign(IEnumerable<PersonRecordInfo> personRecordInfos,
			long? cardDesignID, ProjectConfiguration projectConfiguration, IDataStoreTransaction transaction)
		{
			// A lazy projection; it is enumerated again for the delete filters and for the insert
			// batches.
			var recordIDs = personRecordInfos.Select(recordInfo => recordInfo.ID);

			long numberOfUpdatedRecords = 0;
			// Every existing card row for these records is removed first, so each record ends with
			// at most the one link inserted below.
			foreach (var filter in CreateIDFilters(recordIDs, DB.Card_Table.PersonId_Column))
			{
				numberOfUpdatedRecords +=
					transaction.DeleteData(new DeleteDataCommand(DB.Card_Table, filter));
			}

			if (cardDesignID != null)
			{
				// When a design is given, the deletion count is discarded so the result reflects
				// new links only.
				numberOfUpdatedRecords = 0;
				// Inserts at most 250 rows per command. Replace makes a conflicting row be
				// overwritten instead of failing the batch.
				foreach (var batch in recordIDs.GetBatches(250))
				{
					numberOfUpdatedRecords += transaction.InsertData(new InsertDataCommand(DB.Card_Table,
						new string[] { DB.Card_Table.PersonId_Column, DB.Card_Table.LayoutId_Column },
						batch.Select(recordID => new object[] { recordID, cardDesignID.Value }),
						FailureClause.Replace));
				}
			}

			var newStatusCheckTemplateID = projectConfiguration
				.GetStatusCheckTemplateConfigurationForDesignID(cardDesignID)?.ID;
			// Flags a record out of date when its template changes. Old none and new some flags
			// it; old some and new different or none flags it; the same template ID does not.
			// Records already flagged or without a status check are skipped inside
			// UpdateStatusCheckOutOfDateStatus.
			UpdateStatusCheckOutOfDateStatus(personRecordInfos, recordInfo =>
			{
				var statusCheckTemplateConfig = projectConfiguration
					.GetStatusCheckTemplateConfigurationForDesignID(recordInfo.CardDesignID);
				return statusCheckTemplateConfig == null
					? newStatusCheckTemplateID != null
					: statusCheckTemplateConfig.ID != newStatusCheckTemplateID;
			}, transaction);

			return numberOfUpdatedRecords;
		}

		public override async Task<IEnumerable<object>> GetDistinctValuesAsync(ColumnConfiguration column,
			int? limit = null)
		{
			try
			{
				return await Task.Run(() =>
				{
					// A null limit reads every distinct value; otherwise the selection starts at 0
					// and is capped at the limit. DBNull comes back as a value like any other.
					var readCommand = new SelectDataCommand(DB.Person_Table,
						new[] { new Identifier(column.ColumnName) }, selection: limit != null ? new Selection(0, limit.Value): null, distinct: true);
					return _localDataStore.SelectData(readCommand)
						.Rows.Cast<DataRow>()
						.Select(row => row[column.ColumnName]).ToArray();
				});
			}
			catch (Exception ex)
			{
				Logger.Warning("Failed to get distinct values:", ex);
				if (ex is ProjectException) throw;
				throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
			}
		}

		public override async Task<IEnumerable<object>> GetDuplicateValuesAsync(
			ColumnConfiguration column)
		{
			try
			{
				return await Task.Run(() =>
				{
					var columnID = new Identifier(column.ColumnName);
					// Groups by the column and keeps groups with COUNT greater than 1, giving one
					// entry per value that occurs at least twice.
					var readCommand = new SelectDataCommand(DB.Person_Table, new[] { columnID },
						grouping: new Grouping(columnID, Operation.GreaterThan(new Operation(Operator.Count), 1)));
					return _localDataStore.SelectData(readCommand)
						.Rows.Cast<DataRow>()
						.Select(row => row[column.ColumnName]).ToArray();
				});
			}
			catch (Exception ex)
			{
				Logger.Warning("Failed to get duplicate values:", ex);
				if (ex is ProjectException) throw;
				throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
			}
		}

		/// <summary>
		/// Called when a data view is released; after removal the view gets no further change
		/// notifications. Removing a view that is not registered does nothing.
		/// </summary>
		internal void UnregisterDataView(ProjectDataView dataView)
		{
			Logger.Info("Disposing data view #{0}.", dataView.DataViewID);
			lock (_activeDataViewsLock)
			{
				_activeDataViews.Remove(dataView);
			}
		}

		/// <summary>
		/// Builds the lightweight per-record info that data views hold. Its two query shapes depend
		/// on whether card designs are linked manually through the card table or automatically
		/// through a mapping on a configured column.
		/// </summary>
		private async Task<IEnumerable<PersonRecordInfo>> GetPersonRecordsInfoAsync(Operation filter = null,
			Selection selection = null, OrderTerm order = null)
		{
			var projectConfiguration = await GetProjectConfigurationAsync().ConfigureAwait(false);

			var records = new List<PersonRecordInfo>();
			if (!projectConfiguration.CardDesignLinkConfiguration.IsAutomaticLinkingEnabled)
			{
				// Manual linking: left join to the card table so records without a link still
				// appear. The MAX aggregate together with grouping by person ID yields one row per
				// person even if several card rows exist.
				var dataTable = _localDataStore.SelectData(new SelectDataCommand(DB.Person_Table,
					new IResultColumn[]
					{
						new Identifier(DB.Person_Table, DB.Person_Table.Id_Column),
						new Identifier(DB.Person_Table, DB.Person_Table.Version_Column),
						new Identifier(DB.Person_Table, DB.Person_Table.DigitalIdStatus_Column),
						new Identifier(DB.Person_Table, DB.Person_Table.WalletPassStatus_Column),
						new Identifier(DB.Person_Table, DB.Person_Table.ManagedCredentialStatus_Column),
						new Identifier(DB.Person_Table, DB.Person_Table.StatusCheckExpiry_Column),
						new Identifier(DB.Person_Table.StatusCheckOutOfDate_Column),
						new Identifier(DB.Card_Table.LayoutId_Column),
						new ExpressionAlias("_",
						                    Operation.Max(new Identifier(DB.Card_Table, DB.Card_Table.Id_Column)))
					}, new[]
					{
						new JoinClause(JoinType.Left, DB.Card_Table,
						               new Identifier(DB.Person_Table, DB.Person_Table.Id_Column),
						               new Identifier(DB.Card_Table, DB.Card_Table.PersonId_Column))
					},
					filter,
					order != null ? new Ordering(order) : null, selection, grouping: new Grouping(new Identifier(DB.Person_Table, DB.Person_Table.Id_Column)))).Rows;
				foreach (DataRow row in dataTable)
				{
					var recordID = row.Field<long>(DB.Person_Table.Id_Column);
					var version = row.Field<long?>(DB.Person_Table.Version_Column) ?? 0;
					// Status columns are stored as text; a null, empty or unknown value fails to
					// parse and falls back to None.
					var digitalIdStatus = Enum.TryParse<DigitalIdStatus>(Convert.ToString(row[DB.Person_Table.DigitalIdStatus_Column]), out var didStatus) ? didStatus : DigitalIdStatus.None;
					var walletPassStatus = Enum.TryParse<DigitalIdStatus>(Convert.ToString(row[DB.Person_Table.WalletPassStatus_Column]), out var wpStatus) ? wpStatus : DigitalIdStatus.None;
					var managedCredentialStatus = Enum.TryParse<DigitalIdStatus>(Convert.ToString(row[DB.Person_Table.ManagedCredentialStatus_Column]), out var mcStatus) ? mcStatus : DigitalIdStatus.None;
					var cardDesignLayoutID = row.Field<long?>(DB.Card_Table.LayoutId_Column);
					var statusCheckExpiryDate = row.Field<DateTime?>(DB.Person_Table.StatusCheckExpiry_Column);
					var isStatusCheckOutOfDate = row.Field<bool?>(DB.Person_Table.StatusCheckOutOfDate_Column);
					// Records with no card row fall back to the configured default design, if
					// there is one, so views and status-check lookups see a design.
					if (cardDesignLayoutID == null && projectConfiguration.CardDesignLinkConfiguration.DefaultCardDesign != null)
					{
						cardDesignLayoutID = projectConfiguration.CardDesignLinkConfiguration.DefaultCardDesign.ID;
					}
					var recordInfo = new PersonRecordInfo(recordID, version, cardDesignLayoutID, digitalIdStatus, walletPassStatus, managedCredentialStatus, statusCheckExpiryDate, isStatusCheckOutOfDate);
					records.Add(recordInfo);
				}
			}
			else
			{
				// Automatic linking: the configured person column is joined to the mapping table's
				// value column, so each record's design follows its data.
				var dataTable = _localDataStore.SelectData(new SelectDataCommand(DB.Person_Table,
					new IResultColumn[]
					{
						new Identifier(DB.Person_Table, DB.Person_Table.Id_Column),
						new Identifier(DB.Person_Table, DB.Person_Table.Version_Column),
						new Identifier(DB.Person_Table, DB.Person_Table.DigitalIdStatus_Column),
						new Identifier(DB.Person_Table, DB.Person_Table.WalletPassStatus_Column),
						new Identifier(DB.Person_Table, DB.Person_Table.ManagedCredentialStatus_Column),
						new Identifier(DB.Person_Table, DB.Person_Table.StatusCheckExpiry_Column),
						new Identifier(DB.Person_Table, DB.Person_Table.StatusCheckOutOfDate_Column),
						new Identifier(DB.CardDesignMapping_Table, DB.CardDesignMapping_Table.CardDesignId_Column)
					}, new[]
					{
						new JoinClause(JoinType.Left, DB.CardDesignMapping_Table,
									   new Identifier(DB.Person_Table, projectConfiguration.CardDesignLinkConfiguration.CardDesignColumn.ColumnName),
									   new Identifier(DB.CardDesignMapping_Table, DB.CardDesignMapping_Table.Value_Column))
					}, filter,
					order != null ? new Ordering(order) : null, selection)).Rows;
				foreach (DataRow row in dataTable)
				{
					var recordID = row.Field<long>(DB.Person_Table.Id_Column);
					var version = row.Field<long?>(DB.Person_Table.Version_Column) ?? 0;
					var cardDesignLayoutID = row.Field<long?>(DB.CardDesignMapping_Table.CardDesignId_Column);
					var digitalIdStatus = Enum.TryParse<DigitalIdStatus>(Convert.ToString(row[DB.Person_Table.DigitalIdStatus_Column]), out var didStatus) ? didStatus : DigitalIdStatus.None;
					var walletPassStatus = Enum.TryParse<DigitalIdStatus>(Convert.ToString(row[DB.Person_Table.WalletPassStatus_Column]), out var wpStatus) ? wpStatus : DigitalIdStatus.None;
					var managedCredentialStatus = Enum.TryParse<DigitalIdStatus>(Convert.ToString(row[DB.Person_Table.ManagedCredentialStatus_Column]), out var mcStatus) ? mcStatus : DigitalIdStatus.None;
					var statusCheckExpiryDate = row.Field<DateTime?>(DB.Person_Table.StatusCheckExpiry_Column);
					var isStatusCheckOutOfDate = row.Field<bool?>(DB.Person_Table.StatusCheckOutOfDate_Column);
					if (cardDesignLayoutID == null && projectConfiguration.CardDesignLinkConfiguration.DefaultCardDesign != null)
					{
						cardDesignLayoutID = projectConfiguration.CardDesignLinkConfiguration.DefaultCardDesign.ID;
					}
					// A design ID of 0 is treated as no design; this also applies when the default
					// design's ID is 0.
					if (cardDesignLayoutID == 0) cardDesignLayoutID = null;
					var recordInfo = new PersonRecordInfo(recordID, version, cardDesignLayoutID, digitalIdStatus, walletPassStatus, managedCredentialStatus, statusCheckExpiryDate, isStatusCheckOutOfDate);
					records.Add(recordInfo);
				}
			}
			return records;
		}

		private async Task<IEnumerable<PersonRecord>> GetPersonRecordsAsync(
			Operation filter = null, Selection selection = null, OrderTerm order = null)
		{
			var projectConfiguration =
				await GetProjectConfigurationAsync().ConfigureAwait(false);
			// Selects the columns of the record definition in definition order, which is how
			// PersonRecord maps the ItemArray values.
			IEnumerable<string> personRecordProperties = projectConfiguration.PersonRecordDefinition.Properties.Select(property => property.ColumnName);
			// The version column is appended when the definition lacks it, so
			// optimistic-concurrency versions are always read. It sits after the definition's
			// columns in the ItemArray.
			if (!projectConfiguration.PersonRecordDefinition.Properties.Any(property =>
				    property.ColumnName == DB.Person_Table.Version_Column))
			{
				personRecordProperties = personRecordProperties.Concat(new string[]
					{ DB.Person_Table.Version_Column });
			}

			var readDataCommand = new SelectDataCommand(DB.Person_Table, personRecordProperties, filter: filter,
				order: order != null ? new Ordering(order) : null, selection: selection);
			var dataTable = _localDataStore.SelectData(readDataCommand);

			var records = new List<PersonRecord>(dataTable.Rows.Count);
			foreach (DataRow row in dataTable.Rows)
			{
				// The primary column is read as a non-nullable long; a row with a null ID would
				// throw here.
				long recordID = row.Field<long>(projectConfiguration.PrimaryTable.PrimaryColumn
					.ColumnName);
				var version = row.Field<long?>(DB.Person_Table.Version_Column) ?? 0;
				var record = new PersonRecord(recordID, version,
					projectConfiguration.PersonRecordDefinition, row.ItemArray);
				records.Add(record);
			}

			return records;
		}

		public override Task<Stream> GetBiometricImageAsync(long recordID,
			BiometricImageType imageType)
		{
			Logger.Info($"Loading {imageType} for person record #{recordID}.");
			// Returns null, not an error, when the record does not exist, has no image ID, or the
			// stored file is missing.
			return Task.Run(async () =>
			{
				try
				{
					var projectConfiguration = await GetProjectConfigurationAsync().ConfigureAwait(false);
					var imageSourceConfig = projectConfiguration.ImageSources.FirstOrDefault(config => config.ImageType == imageType);
					// Falls back to the built-in photo or signature ID column when the
					// configuration names no column for this image type.
					var imageColumn = imageSourceConfig?.Column?.ColumnName ??
					                    (string) (imageType == BiometricImageType.PassportPhoto ? DB.Person_Table.PhotoId_Column : DB.Person_Table.SignatureId_Column);

					var filter = new Operation(Operator.Equal, new Identifier(DB.Person_Table.Id_Column), recordID);
					var imageRow = _localDataStore.SelectData(new SelectDataCommand(DB.Person_Table, new[] { imageColumn },
						null, filter)).Rows.OfType<DataRow>().FirstOrDefault();
					if (imageRow == null)
					{
						Logger.Info($"Person record #{recordID} does not have a {imageType}.");
						return null;
					}

					object imageID = imageRow[imageColumn];
					// Both DBNull and null mean no image has been stored.
					if (object.Equals(imageID, DBNull.Value) || imageID == null)
					{
						Logger.Info($"Person record #{recordID} does not have a {imageType}.");
						return null;
					}

					// The file-store key is derived from the column value, the image type and the
					// configured format; the stream from GetFile goes to the caller.
					var localImageID = GetLocalImageID(imageID, imageType, imageSourceConfig.ImageFormat);
					return _localFileStore.GetFile(localImageID);
				}
				catch (FileStoreException ex)
				{
					// A missing file is treated like a missing image. Other file-store errors are
					// wrapped here and bypass the general catch below, so they are not logged.
					if (ex.Error == FileStoreError.ItemNotFound)
					{
						return null;
					}
					else
					{
						throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
					}
				}
				catch (Exception ex)
				{
					Logger.Warning("Failed to get biometric image:", ex);
					if (ex is ProjectException) throw;
					throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
				}
			});
		}

		public override async Task<bool> SetBiometricImageAsync(long recordID,
			BiometricImageType imageType,
			Stream image,
			bool applyAddImageTrigger = true)
		{
			// A null stream means "clear the image", so the call is routed to deletion.
			if (image == null)
			{
				return await DeleteBiometricImageAsync(recordID, imageType).ConfigureAwait(false);
			}

			// This calls the private overload with notifyDataViews set to true, so views are
			// refreshed once the image is stored.
			var success = await SetBiometricImageAsync(recordID, imageType, image, applyAddImageTrigger, true).ConfigureAwait(false);
			if (success)
			{
				// Runs only after a successful store, so a failed save never flags the status
				// check.
				await UpdateStatusCheckOutOfDateStatusAsync(recordID, imageType).ConfigureAwait(false);
			}

			return success;
		}

		public override async Task<bool> DeleteBiometricImageAsync(long recordID,
			BiometricImageType imageType)
		{
			try
			{
				var projectConfiguration = await GetProjectConfigurationAsync().ConfigureAwait(false);
				var imageSourceConfig = projectConfiguration.ImageSources.FirstOrDefault(config => config.ImageType == imageType);

				// An image source that uses the built-in photo or signature column stores images
				// under image-table row IDs. Any other column holds a file name, so removal
				// follows a different path.
				var defaultImageColumn = (imageType == BiometricImageType.PassportPhoto ? DB.Person_Table.PhotoId_Column : DB.Person_Table.SignatureId_Column);
				if (imageSourceConfig.Column.ColumnName == defaultImageColumn)
				{
					RemoveBiometricImagesWithInternalID(new[] { recordID }, imageType, imageSourceConfig.ImageFormat, imageSourceConfig.Column);
				}
				else
				{
					RemoveBiometricImagesWithFilenameColumnID(new[] { recordID }, imageType, imageSourceConfig.ImageFormat, imageSourceConfig.Column);
				}

				await UpdateStatusCheckOutOfDateStatusAsync(recordID, imageType).ConfigureAwait(false);

				// Views are refreshed and the event raised even if there was no image to remove;
				// the method returns true whenever nothing threw.
				NotifyDataViewsAboutModifiedRecords(new[] { recordID });
				RaiseBiometricImageUpdated(recordID, imageType);

				return true;
			}
			catch (Exception ex)
			{
				Logger.Warning("Failed to delete biometric image:", ex);
				if (ex is ProjectException) throw;
				throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
			}
		}

		/// <summary>
		/// Shared save path. notifyDataViews is false when the caller reports the record to views
		/// itself, as record creation does.
		/// </summary>
		private Task<bool> SetBiometricImageAsync(long recordID,
			BiometricImageType imageType,
			Stream image,
			bool applyAddImageTrigger = true,
			bool notifyDataViews = true)
		{
			Logger.Info($"Saving {imageType} for person record #{recordID}.");
			return Task.Run(async () =>
			{
				Stream convertedImage = null;
				try
				{
					var projectConfiguration =
						await GetProjectConfigurationAsync().ConfigureAwait(false);
					var imageSourceConfig = projectConfiguration.ImageSources.FirstOrDefault(config => config.ImageType == imageType);
					var defaultImageColumn = (imageType == BiometricImageType.PassportPhoto ? DB.Person_Table.PhotoId_Column : DB.Person_Table.SignatureId_Column);

					// Images in another format are converted to the configured one before storing.
					// Only the converted copy is disposed by this method; the caller's stream is
					// not.
					if (ImageUtil.DetermineImageFormat(image) != imageSourceConfig.ImageFormat)
					{
						convertedImage = ImageUtil.ConvertImage(image, imageSourceConfig.ImageFormat);
						image = convertedImage;
					}

					bool success = false;
					// The same column test as in deletion picks how the file key is obtained: a
					// new image-table row ID, or the file name already stored in the record.
					if (imageSourceConfig.Column.ColumnName == defaultImageColumn)
					{
						success = await SetBiometricImageWithInternalIDAsync(recordID, imageType, imageSourceConfig.ImageFormat, image, imageSourceConfig.Column, applyAddImageTrigger).ConfigureAwait(false);
					}
					else
					{
						success = await SetBiometricImageWithFilenameColumnIDAsync(recordID, imageType, imageSourceConfig.ImageFormat, image, imageSourceConfig.Column, applyAddImageTrigger).ConfigureAwait(false);
					}

					if (success)
					{
						if (notifyDataViews) NotifyDataViewsAboutModifiedRecords(new[] { recordID });
						// The image event fires on success even when view notification is
						// suppressed.
						RaiseBiometricImageUpdated(recordID, imageType);
					}

					return success;
				}
				catch (Exception ex)
				{
					Logger.Warning("Failed to set biometric image:", ex);
					if (ex is ProjectException) throw;
					throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
				}
				finally
				{
					convertedImage?.Dispose();
				}
			});
		}

		private async Task<bool> SetBiometricImageWithInternalIDAsync(long recordID, BiometricImageType imageType, ImageFormat imageFormat, Stream image, ColumnConfiguration imageIdColumn, bool applyAddImageTrigger)
		{
			// Inserts an image-table row to obtain a fresh ID; the type column separates photo
			// rows from signature rows.
			long? imageID = _localDataStore.InsertRow(new InsertDataCommand(DB.Image_Table,
				new Dictionary<string, object>
				{
					{ DB.Image_Table.PersonId_Column, recordID },
					{
						DB.Image_Table.Type_Column, (imageType == BiometricImageType.PassportPhoto) ? "photos" : "signatures"
					}
				}));
			if (imageID == null)
			{
				Logger.Info("Failed to insert image row for {0}, person record #{1}.", imageType,
					recordID);
				return false;
			}

			// The add-image triggers run before the file is stored and before the record points at
			// the new image.
			if (applyAddImageTrigger)
			{
				var triggerCondition = imageType == BiometricImageType.PassportPhoto ? TriggerCondition.AfterAddPassportPhoto : TriggerCondition.AfterAddSignature;
				await ApplyTriggersToRecordsAsync(triggerCondition, new[] { recordID }).ConfigureAwait(false);
			}

			// The file is stored under a key derived from the new row ID, then the record's image
			// column is set to that ID. Success means exactly one person row was updated.
			_localFileStore.StoreFile(GetLocalImageID(imageID.Value, imageType, imageFormat), image);

			return _localDataStore.UpdateData(new UpdateDataCommand(DB.Person_Table,
				new Dictionary<string, object>
				{
					{ imageIdColumn.ColumnName, imageID },
				}, filter: Operation.Equal(new Identifier(DB.Person_Table.Id_Column), recordID))) ==
			       1;
		}

		/// <summary>
		/// Here the image file name comes from a column the user fills in, so the record must
		/// already have a value there. Nothing in the person row is changed; only the file is
		/// written.
		/// </summary>
		private async Task<bool> SetBiometricImageWithFilenameColumnIDAsync(long recordID, BiometricImageType imageType, ImageFormat imageFormat, Stream image, ColumnConfiguration imageIdColumn, bool applyAddImageTrigger)
		{
			var filter = new Operation(Operator.Equal, new Identifier(DB.Person_Table.Id_Column),
				recordID);
			var imageRow = _localDataStore.SelectData(new SelectDataCommand(DB.Person_Table,
				new[] { imageIdColumn.ColumnName }, filter: filter)).Rows.OfType<DataRow>().FirstOrDefault();
			if (imageRow == null)
			{
				Logger.Warning($"No record found with ID #{recordID}, cannot save {imageType} image.");
				return false;
			}

			object filenameValue = imageRow[imageIdColumn.ColumnName];
			// With no file name there is no key to store under, so the save is refused and false
			// is returned.
			if (Equals(filenameValue, DBNull.Value) || filenameValue == null)
			{
				Logger.Warning($"Failed to store image for person record #{recordID}: filename column {imageIdColumn.ColumnName} is empty.");
				return false;
			}

			if (applyAddImageTrigger)
			{
				var triggerCondition = imageType == BiometricImageType.PassportPhoto ? TriggerCondition.AfterAddPassportPhoto : TriggerCondition.AfterAddSignature;
				await ApplyTriggersToRecordsAsync(triggerCondition, new[] { recordID }).ConfigureAwait(false);
			}

			// The stored value and the image settings produce the file-store key, so an existing
			// file under the same name is replaced by StoreFile.
			var imagefilename = GetLocalImageID(filenameValue, imageType, imageFormat);
			_localFileStore.StoreFile(imagefilename, image);

			return true;
		}

		/// <summary>
		/// Dispatches to the removal path that matches the configured image column. Any failure,
		/// including a ProjectException, becomes FailedToRemoveImage.
		/// </summary>
		private void RemoveBiometricImages(IEnumerable<long> recordIDs, BiometricImageType imageType, ProjectConfiguration projectConfiguration)
		{
			try
			{
				var imageSourceConfig = projectConfiguration.ImageSources.FirstOrDefault(config => config.ImageType == imageType);
				var defaultImageColumn = (imageType == BiometricImageType.PassportPhoto ? DB.Person_Table.PhotoId_Column : DB.Person_Table.SignatureId_Column);
				if (imageSourceConfig.Column.ColumnName == defaultImageColumn)
				{
					RemoveBiometricImagesWithInternalID(recordIDs, imageType, imageSourceConfig.ImageFormat, imageSourceConfig.Column);
				}
				else
				{
					RemoveBiometricImagesWithFilenameColumnID(recordIDs, imageType, imageSourceConfig.ImageFormat, imageSourceConfig.Column);
				}
			}
			catch (Exception ex)
			{
				throw new ProjectException(ProjectError.FailedToRemoveImage, innerException: ex);
			}
		}

		private void RemoveBiometricImagesWithInternalID(IEnumerable<long> recordIDs, BiometricImageType imageType, ImageFormat imageFormat, ColumnConfiguration imageIdColumn)
		{
			// Matches image rows of this type that belong to any of the records. The ID filters
			// are OR-ed into a single condition.
			var filter = Operation.And(Operation.Or(CreateIDFilters(recordIDs, DB.Image_Table.PersonId_Column)), Operation.Equal(new Identifier(DB.Image_Table.Type_Column), (imageType == BiometricImageType.PassportPhoto) ? "photos" : "signatures"));
			// IDs are collected before the rows are deleted, and only rows whose removed flag is
			// 0. Their files are deleted afterwards.
			var imageTable = _localDataStore.SelectData(new SelectDataCommand(DB.Image_Table,
				new string[] { DB.Image_Table.Id_Column },
				filter: Operation.And(Operation.Equal(new Identifier(DB.Image_Table.Removed_Column), 0), filter)));
			// Deleting no rows is only logged, since a record may simply never have had an image
			// of this type.
			if (_localDataStore.DeleteData(new DeleteDataCommand(DB.Image_Table, filter)) == 0)
			{
				Logger.Info($"Failed to unlink image row for {imageType}.");
			}

			foreach (DataRow row in imageTable.Rows)
			{
				var imageID = row[DB.Image_Table.Id_Column];
				_localFileStore.RemoveFile(GetLocalImageID(imageID, imageType, imageFormat));
			}
		}

		private void RemoveBiometricImagesWithFilenameColumnID(IEnumerable<long> recordIDs, BiometricImageType imageType, ImageFormat imageFormat, ColumnConfiguration imageIdColumn)
		{
			var filenameRows = new List<DataRow>();
			// Reads each record's file-name column before anything is removed; records not found
			// add no rows.
			foreach (var filter in CreateIDFilters(recordIDs, DB.Person_Table.Id_Column))
			{
				filenameRows.AddRange(_localDataStore.SelectData(new SelectDataCommand(
					DB.Person_Table,
					new[] { imageIdColumn.ColumnName },
					filter: filter)).Rows.Cast<DataRow>());
			}

			foreach (DataRow row in filenameRows)
			{
				object filenameValue = row[imageIdColumn.ColumnName];
				string imagefilename = GetLocalImageID(filenameValue, imageType, imageFormat);
				_localFileStore.RemoveFile(imagefilename);
			}
		}

		/// <summary>
		/// A status change for any digital ID type refreshes views for those records; the new
		/// status itself is read back by the view queries.
		/// </summary>
		protected override void OnDigitalIdStatusChanged((long recordID, DigitalIdType idType)[] ids,
		                                                 DigitalIdStatus                           newStatus)
		{
			NotifyDataViewsAboutModifiedRecords(ids.Select(id => id.recordID).ToArray());
		}

		protected override void OnStatusCheckStatusChanged(long[] recordIDs)
		{
			NotifyDataViewsAboutModifiedRecords(recordIDs);
		}

		protected override void OnStatusCheckDataExpiryDateChanged(long[] recordIDs)
		{
			NotifyDataViewsAboutModifiedRecords(recordIDs);
		}

		/// <summary>
		/// Public entry point: the triggers raise the applied event and also flag status checks. It
		/// returns true whenever no exception was thrown, even if no trigger is configured for the
		/// condition.
		/// </summary>
		public override async Task<bool> ApplyTriggersAsync(TriggerCondition condition, IEnumerable<long> recordIDs,
		                                                    IDictionary<string, string> arguments = null)
		{
			Logger.Info("Applying {0} triggers to records [{1}], arguments: [{2}].", condition,
						string.Join(", ", recordIDs),
			            arguments != null ?
				            string.Join(", ", arguments.Select(kv => "'" + kv.Key + "': '" + kv.Value + "'")) : "");
			try
			{
				// Materialised once, because the IDs are enumerated by several steps below.
				long[] recordIDsArray = recordIDs.ToArray();
				var appliedTriggerCount = await ApplyTriggersToRecordsAsync(condition, recordIDsArray, arguments, true, true).ConfigureAwait(false);
				// Views are refreshed only when at least one trigger exists for the condition.
				if (appliedTriggerCount > 0)
				{
					NotifyDataViewsAboutModifiedRecords(recordIDsArray);
				}
				return true;
			}
			catch (Exception ex)
			{
				Logger.Warning("Failed to apply triggers:", ex);
				if (ex is ProjectException) throw;
				throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
			}
		}

		/// <summary>
		/// Returns the number of triggers configured for the condition, not the number of records
		/// updated. All trigger writes for the condition share one transaction.
		/// </summary>
		private async Task<int> ApplyTriggersToRecordsAsync(TriggerCondition condition, IEnumerable<long> recordIDs,
			IDictionary<string, string> arguments = null, bool raiseTriggersAppliedEvent = false,
			bool updateStatusCheckOutOfDateFlag = false)
		{
			var projectConfiguration = await GetProjectConfigurationAsync().ConfigureAwait(false);

			var triggers = projectConfiguration.Triggers[condition];
			if (!triggers.Any())
			{
				return 0;
			}

			// Counter triggers change their in-memory State while they are applied. The states are
			// saved first so they can be put back if the transaction fails.
			var uncommittedStates = triggers.Select(trigger => trigger.State).ToArray();
			try
			{
				using (var transaction = _localDataStore.BeginTransaction())
				{
					foreach (var trigger in triggers)
					{
						// Triggers run in configuration order, so a later trigger writing the same
						// column overrides an earlier one.
						ApplyTrigger(transaction, trigger, recordIDs, arguments);
					}

					if (updateStatusCheckOutOfDateFlag) {
						// A record is flagged out of date when any trigger writes a column bound
						// to its design's status-check template. The write goes through the same
						// transaction as the trigger updates.
						var recordInfos = await GetPersonRecordsInfoAsync(Operation.In(
							new Identifier(DB.Person_Table, DB.Person_Table.Id_Column), recordIDs)).ConfigureAwait(false);
						UpdateStatusCheckOutOfDateStatus(recordInfos, (recordInfo) =>
						{
							var statusCheckTemplate =
								projectConfiguration.GetStatusCheckTemplateConfigurationForDesignID(recordInfo
									.CardDesignID);
							return statusCheckTemplate != null && triggers.Any(trigger =>
								statusCheckTemplate.HasBinding(trigger.Column));
						}, transaction);
					}

					transaction.Commit();
					// Cleared after the commit, so a failure after this point no longer rolls back
					// the counter states that were already persisted.
					uncommittedStates = null;
				}

				if (raiseTriggersAppliedEvent)
				{
					RaiseTriggerApplied(recordIDs.ToArray());
				}

				return triggers.Count();
			}
			catch (Exception ex)
			{
				// Restores counter states only while uncommittedStates is not null, which means
				// the transaction did not commit. Every error is rethrown as a ProjectException.
				for (int i = 0; uncommittedStates != null && i < triggers.Length; ++i)
				{
					triggers[i].State = uncommittedStates[i];
				}
				Logger.Warning($"Failed to apply {condition} triggers to records [{string.Join(", ", recordIDs)}]:",
					ex);
				throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
			}
		}

		/// <summary>
		/// Writes one trigger's value into trigger.Column for the given records. Most actions
		/// compute one value for all records; counters and random numbers are computed per record.
		/// </summary>
		private void ApplyTrigger(IDataStoreTransaction transaction, Trigger trigger, IEnumerable<long> recordIDs,
		                          IDictionary<string, string> arguments = null)
		{
			if (trigger.Action == TriggerAction.SetCounterValue)
			{
				// Each record gets the current counter, and the counter then advances by Value.
				// Example: State 100, Value 1, records [7, 8, 9] get 100, 101 and 102, and State
				// ends at 103.
				foreach (var recordID in recordIDs)
				{
					long state;
					// Locking on the trigger keeps two concurrent calls from handing out the same
					// counter value.
					lock (trigger)
					{
						state = trigger.State;
						trigger.State += trigger.Value;
					}
					transaction.UpdateData(new UpdateDataCommand(trigger.Column.Table.TableName, new Dictionary<string, object>
					{
						{ trigger.Column.ColumnName, state }
					}, filter: Operation.Equal(new Identifier(trigger.Column.Table.PrimaryColumn.ColumnName),
							recordID)));
				}

				// The advanced counter is saved in the triggers table within the same transaction,
				// so numbering continues after reload.
				transaction.UpdateData(new UpdateDataCommand(DB.Triggers_Table, new Dictionary<string, object>
				{
					{ DB.Triggers_Table.State_Column, trigger.State }
				}, filter: Operation.Equal(new Identifier(DB.Triggers_Table.Id_Column), trigger.ID)));
			}
			else if (trigger.Action == TriggerAction.SetRandomNumber)
			{
				foreach (var recordID in recordIDs)
				{
					int randomNum;
					// Random.Next excludes its upper bound, so 1 is added to include
					// MaximumRandomValue. Long arithmetic keeps this from overflowing at
					// int.MaxValue. Example: min 1, max 6 gives Next(1, 7), which returns 1 to 6.
					lock (_random) randomNum = _random.Next(trigger.MinimumRandomValue, (int)Math.Min(trigger.MaximumRandomValue + 1L, int.MaxValue));
					transaction.UpdateData(new UpdateDataCommand(trigger.Column.Table.TableName, new Dictionary<string, object>
					{
						{ trigger.Column.ColumnName, randomNum }
					}, filter: Operation.Equal(new Identifier(trigger.Column.Table.PrimaryColumn.ColumnName),
					recordID)));
				}
			}
			else
			{
				object value = null;
				if (trigger.Action == TriggerAction.SetCurrentDate)
				{
					// Uses local time; the optional increment moves the date forward or back by
					// the configured unit.
					var date = DateTime.Now;
					if (trigger.DateIncrementValue != 0L)
					{
						switch (trigger.DateIncrementUnit)
						{
							case DateUnit.Days:
								date = date.AddDays(trigger.DateIncrementValue);
								break;
							case DateUnit.Weeks:
								// Weeks are converted to days. Months and years are cast to int
								// because AddMonths and AddYears take int.
								date = date.AddDays(trigger.DateIncrementValue * 7);
								break;
							case DateUnit.Months:
								date = date.AddMonths((int) trigger.DateIncrementValue);
								break;
							case DateUnit.Years:
								date = date.AddYears((int) trigger.DateIncrementValue);
								break;
						}
					}

					value = date;
				}
				else if (trigger.Action == TriggerAction.AddValue)
				{
					// Builds an expression evaluated by the data store, so each record adds Value
					// to its own stored number and a null is treated as 0.
					value = Operation.Add(Operation.Coalesce(new Identifier(trigger.Column.ColumnName), 0),
						trigger.Value);
				}
				else if (trigger.Action == TriggerAction.SetConstantValue)
				{
					value = trigger.GetConstantValue();
				}
				else if (trigger.Action == TriggerAction.SetCardSerialNumber)
				{
					// If no serial number is supplied, value stays null and the column is cleared
					// for the records.
					if (arguments != null &&
					    arguments.TryGetValue(CardContextProperties.SerialNumber, out var cardSerialNumber))
					{
						if (trigger.InvertCardSerialNumber)
						{
							cardSerialNumber = InvertCardSerialNumber(cardSerialNumber);
						}

						if (trigger.UseDecimalCardSerialNumberFormat)
						{
							var cardSerialBytes = ParseHexString(cardSerialNumber);
							// BigInteger reads the bytes as little-endian two's complement. The
							// appended zero byte keeps the result non-negative. Example: byte 0xFF
							// alone would read as -1, but {0xFF, 0x00} reads as 255.
							cardSerialNumber = new BigInteger(cardSerialBytes.Concat(new byte[] {0}).ToArray())
								.ToString();
						}

						value = cardSerialNumber;
					}
				}
				else if (trigger.Action == TriggerAction.SetCardNumberField)
				{
					if (arguments != null && arguments.TryGetValue(trigger.CardNumberFieldName, out var cardNumber))
					{
						// A non-numeric argument makes Convert.ToInt64 throw, which aborts the
						// whole trigger transaction.
						value = Convert.ToInt64(cardNumber);
					}
				}
				else if (trigger.Action == TriggerAction.SetStatusCheckUrl)
				{
					if (arguments != null && arguments.TryGetValue(StatusCheckService.StatusCheckUrlArgumentName, out var url))
					{
						value = url;
					}
				}

				// The same value or expression is written to every record, batch by batch, matched
				// on the primary column of the trigger's table.
				foreach (var filter in CreateIDFilters(recordIDs, trigger.Column.Table.PrimaryColumn))
				{
					transaction.UpdateData(new UpdateDataCommand(trigger.Column.Table.TableName, new Dictionary<string, object>
					{
						{ trigger.Column.ColumnName, value }
					}, filter: filter));
				}
			}
		}

		/// <summary>
		/// Returns a copy so notifications run without holding the lock; a view may then unregister
		/// during notification without affecting the loop.
		/// </summary>
		private ProjectDataView[] GetDataViews()
		{
			lock (_activeDataViewsLock)
			{
				return _activeDataViews.ToArray();
			}
		}

		private void NotifyDataViewsAboutAddedRecords(long[] addedRecordIDs)
		{
			foreach (var dataView in GetDataViews())
			{
				// Re-runs the view's full query with its filter and order, blocking on the task.
				// The index of a record in this list becomes its position in the view.
				var recordInfos = GetPersonRecordsInfoAsync(dataView.Filter, null, dataView.Order).Result.ToArray();
				var recordIDs = new HashSet<long>(addedRecordIDs);
				var addedRecordInfos = new Dictionary<PersonRecordInfo, int>();
				for (int i = 0; i < recordInfos.Length; ++i)
				{
					var recordInfo = recordInfos[i];
					// Only added IDs that match the view's filter are reported. Removing each ID
					// after it is found keeps a repeated row from being reported twice.
					if (recordIDs.Contains(recordInfo.ID))
					{
						addedRecordInfos[recordInfo] = i;
						recordIDs.Remove(recordInfo.ID);
					}
				}

				if (addedRecordInfos.Any())
				{
					dataView.ModifyRecordIDs(addedRecordInfos, null, null);
				}
			}
		}

		private void NotifyDataViewsAboutModifiedRecords(long[] modifiedRecordIDs) {
			foreach (var dataView in GetDataViews()) {
				// IDs the view held before the change, used to tell records that newly match the
				// filter from records already shown.
				var originalRecordInfoIDs = new HashSet<long>(dataView.RecordInfos.Select(recordInfo => recordInfo.ID));
				var recordInfos = GetPersonRecordsInfoAsync(dataView.Filter, null, dataView.Order).Result.ToArray();
				var recordIDs   = new HashSet<long>(modifiedRecordIDs);
				var addedRecordInfos = new Dictionary<PersonRecordInfo, int>();
				var modifiedRecordInfos = new Dictionary<PersonRecordInfo, int>();
				for (int i = 0; i < recordInfos.Length; ++i) {
					var recordInfo = recordInfos[i];
					// A changed record found by the query is reported as modified if the view
					// already had it, or as added if it now matches the filter.
					if (recordIDs.Contains(recordInfo.ID)) {
						if (originalRecordInfoIDs.Contains(recordInfo.ID)) {
							modifiedRecordInfos[recordInfo] = i;
						}
						else {
							addedRecordInfos[recordInfo] = i;
						}

						recordIDs.Remove(recordInfo.ID);
					}
				}

				// IDs still in the set were not returned by the query: records that no longer
				// match the filter or no longer exist. They are reported as removed even if the
				// view never held them.
				var removedRecordIDs = recordIDs.ToArray();
				// A view is notified only if something changed for it; the two dictionaries map
				// each record info to its new position.
				if (addedRecordInfos.Any() || modifiedRecordInfos.Any() || removedRecordIDs.Any()) {
					dataView.ModifyRecordIDs(addedRecordInfos, modifiedRecordInfos, removedRecordIDs);
				}
			}
		}

		private void NotifyDataViewsAboutDeletedRecords(long[] removedRecordIDs)
		{
			foreach (var dataView in GetDataViews())
			{
				var dataViewRecordIDs = new HashSet<long>(dataView.RecordInfos.Select(recordInfo => recordInfo.ID));
				// Only deleted IDs the view currently holds are passed on; the view is not
				// re-queried.
				var recordIDs = removedRecordIDs.Where(recordID => dataViewRecordIDs.Contains(recordID)).ToArray();
				if (recordIDs.Any())
				{
					dataView.ModifyRecordIDs(null, null, recordIDs);
				}
			}
		}

		/// <summary>
		/// Builds a starting configuration for a local project: one local data source with the
		/// person table, PNG photo and signature sources on the built-in image columns, and
		/// otherwise empty defaults.
		/// </summary>
		public static ProjectConfiguration CreateProjectConfiguration(string projectName = null,
			IEnumerable<ColumnConfiguration> columns = null,
			DetailViewConfiguration detailViewConfiguration = null,
			GalleryViewConfiguration galleryViewConfiguration = null,
			IEnumerable<Trigger> triggers = null)
		{
			var personColumns = DB.Person_Table.Columns.Select(GetInternalColumnConfiguration).ToArray();
			// Caller columns come first, followed by the built-in person columns. IDs are then
			// reassigned 1 to n in that order, which overwrites any IDs the caller set, including
			// those given by GetInternalColumnConfiguration.
			var columnsArray = columns != null ? columns.Concat(personColumns).ToArray() : personColumns;
			for (int i = 0; i < columnsArray.Length; ++i)
			{
				columnsArray[i].ID = i + 1;
			}

			// The primary column is the built-in person ID column taken from the internal columns.
			var tableConfig = new TableConfiguration(1, DB.Person_Table, true,
				TablePermissions.All, columnsArray,
				personColumns.FirstOrDefault(column => column.ColumnName == DB.Person_Table.Id_Column),
				null);
			var dataSourceConfig = new DataSourceConfiguration(1, DatabaseType.LocalProject, new[] { tableConfig });
			var passportPhotoImageSourceConfig =
				new ImageSourceConfiguration(1, BiometricImageType.PassportPhoto, ImageFormat.Png,
					ImageSourceConfiguration.MaxImageSize300DPI,
					columnsArray.First(column => column.ColumnName == DB.Person_Table.PhotoId_Column),
					ImageSourceType.Local, ImageSourcePermissions.All, null, null);
			var signatureImageSourceConfig =
				new ImageSourceConfiguration(2, BiometricImageType.Signature, ImageFormat.Png,
					ImageSourceConfiguration.MaxImageSize300DPI,
					columnsArray.First(column => column.ColumnName == DB.Person_Table.SignatureId_Column),
					ImageSourceType.Local, ImageSourcePermissions.All, null, null);
			var triggerArray = triggers != null ? triggers.ToArray() : new Trigger[0];
			// Trigger IDs are likewise renumbered 1 to n in input order.
			for (int i = 0; i < triggerArray.Length; ++i)
			{
				triggerArray[i].ID = i + 1;
			}
			return new ProjectConfiguration(
				projectName ?? "",
				Guid.NewGuid(),
				new[] { dataSourceConfig },
				new[] { passportPhotoImageSourceConfig, signatureImageSourceConfig },
				triggerArray,
				new CardDesignInfo[0],
				new CardDesignLinkConfiguration(null, null, null),
				new CCIInfo[0],
				new StandAloneEncodingConfiguration(false, CardFrequency.HighFrequency,
					CardIdentifierType.CardSerialNumber, CCIParser.Data.Elements.Wiegand.WiegandFormat.Wiegand26, null, null, null),
				detailViewConfiguration ?? new DetailViewConfiguration(null, new[]
				{ new DetailViewTabConfiguration("", null, null) }),
				galleryViewConfiguration ?? new GalleryViewConfiguration(null, null),
				new BiometricSettings(true, true, null, null),
				new DigitalIdConfiguration(false, null, DigitalIdType.ManagedCredential),
				new StatusCheckConfiguration(StatusCheckIssuance.AskUser, StatusCheckIssuance.AskUser, null));
		}

		/// <summary>
		/// Used as a Select projection, so index is the column's position in the person table and
		/// the ID becomes index + 1. Built-in columns are always hidden from users.
		/// </summary>
		private static ColumnConfiguration GetInternalColumnConfiguration(ColumnDefinition column, int index)
		{
			string displayName = column.ColumnName;
			var columnType = GetColumnType(column.DataType);
			object defaultValue = column.DefaultValue;
			string[] choices = new string[0];
			// Both status columns share this list; their default None is the value
			// GetPersonRecordsInfoAsync also falls back to.
			string[] digitalIdChoices = new string[] { "None", "Preparing", "Available", "Active", "Revoked", "Rejected", "Expired" };
			if (column.ColumnName == "digital_id")
			{
				displayName = "Digital ID";
			}
			else if (column.ColumnName == "digital_id_status")
			{
				displayName = "Digital ID status";
				defaultValue = "None";
				choices = digitalIdChoices;
			}
			else if (column.ColumnName == "enrollment_id")
			{
				displayName = "Enrollment ID";
			}
			else if (column.ColumnName == "enrollment_status")
			{
				displayName = "Enrollment status";
			}
			else if (column.ColumnName == "wallet_pass_id")
			{
				displayName = "Wallet pass ID";
			}
			else if (column.ColumnName == "wallet_pass_status")
			{
				displayName = "Wallet pass status";
				defaultValue = "None";
				choices = digitalIdChoices;
			}

			// Unique wins over required, and required over optional, when choosing the constraint.
			return new ColumnConfiguration((long)index + 1, column.ColumnName,
				displayName, columnType, column.IsAutoIncrement,
				ColumnPermission.Hidden, column.IsUnique ? ColumnConstraint.Unique : column.IsRequired ? ColumnConstraint.Required : ColumnConstraint.Optional, defaultValue,
				choices, 0L);
		}

		/// <summary>
		/// Flags one record's status check out of date after its photo or signature changes. It
		/// writes directly to the data store, outside any transaction.
		/// </summary>
		private async Task UpdateStatusCheckOutOfDateStatusAsync(long recordID, BiometricImageType imageType)
		{
			var projectConfiguration = await GetProjectConfigurationAsync().ConfigureAwait(false);

			var filter = CreateIDFilter(recordID, DB.Person_Table.Id_Column);
			var recordInfo = (await GetPersonRecordsInfoAsync(filter).ConfigureAwait(false)).FirstOrDefault();
			// Skips records with no status check or already flagged; a missing record gives a null
			// info and is skipped too.
			if (recordInfo?.HasStatusCheck == true && recordInfo.IsStatusCheckOutOfDate != true)
			{
				var statusCheckTemplateConfig =
					projectConfiguration.GetStatusCheckTemplateConfigurationForDesignID(recordInfo?.CardDesignID);
				// Only flagged when the record's design template is bound to this image type;
				// changes to unbound images leave the status check valid.
				if (statusCheckTemplateConfig != null && statusCheckTemplateConfig.HasBinding(imageType))
				{
					_localDataStore.UpdateData(new UpdateDataCommand(DB.Person_Table,
					                                                 new Dictionary<string, object>
					                                                 {
						                                                 [DB.Person_Table.StatusCheckOutOfDate_Column] = true
					                                                 },
					                                                 filter));
				}
			}
		}

		/// <summary>
		/// Sets the out-of-date flag for each record that has a status check, is not yet flagged
		/// and satisfies the predicate. A transaction can be passed in so the flag commits together
		/// with the caller's other changes.
		/// </summary>
		private void UpdateStatusCheckOutOfDateStatus(IEnumerable<PersonRecordInfo> personRecordInfos,
			Func<PersonRecordInfo, bool> isOutOfDatePredicate, IDataStoreTransaction transaction = null)
		{
			long[] outOfDateRecordIDs = personRecordInfos.Where(recordInfo =>
		           recordInfo.HasStatusCheck && recordInfo.IsStatusCheckOutOfDate != true &&
		           isOutOfDatePredicate(recordInfo)).Select(recordInfo => recordInfo.ID).ToArray();
			if (outOfDateRecordIDs.Any())
			{
				// Creates and commits its own transaction only when none was passed in; a caller's
				// transaction is left for the caller to commit and dispose.
				bool ownTransaction = transaction == null;
				transaction = transaction ?? _localDataStore.BeginTransaction();
				try
				{
					// Updates at most 500 records per command, using an IN filter on the person
					// ID.
					foreach (var batch in outOfDateRecordIDs.GetBatches(500))
					{
						transaction.UpdateData(new UpdateDataCommand(DB.Person_Table,
						                                             new Dictionary<string, object>
						                                             {
							                                             [DB.Person_Table.StatusCheckOutOfDate_Column] = true
						                                             },
						                                             filter: Operation.In(
								                                             new Identifier(DB.Person_Table,
								                                                            DB.Person_Table.Id_Column),
								                                             batch)));
					}
					if (ownTransaction)
					{
						transaction.Commit();
					}
				}
				finally
				{
					if (ownTransaction)
					{
						transaction.Dispose();
					}
				}
			}
		}
	}
}
