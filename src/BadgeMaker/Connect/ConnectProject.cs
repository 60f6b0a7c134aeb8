using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using BadgeMaker.Configuration;
using CCIParser.Data;
using Common;
using Common.Extensions;
using Data.DataStores;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Commands;
using Data.DataStores.Querying.Definitions;
using Data.FileStores;
using Logging;
using Operation = Data.DataStores.Querying.Operation;
using TriggerCondition = BadgeMaker.Configuration.TriggerCondition;

namespace BadgeMaker.Connect
{
    /// <summary>
    /// Represents a project.
    /// </summary>
    public class ConnectProject : ProjectBase
    {
        /// <summary>
        /// Guards _activeDataViews, which GetDataViewAsync and UnregisterDataView change from any
        /// thread.
        /// </summary>
        private object _activeDataViewsLock = new object();
        private List<ConnectProjectDataView> _activeDataViews;
        /// <summary>
        /// Incremented with Interlocked, so the first data view gets ID 1 and IDs stay unique
        /// across concurrent calls.
        /// </summary>
        private int _nextDataViewID;
        /// <summary>
        /// Each lazily created task below has its own lock. A task that ended faulted is replaced
        /// on the next request, so a failed load is retried instead of cached.
        /// </summary>
        private object _dataIndexLock = new object();
        private object _dataStoresLock = new object();
        private object _imageFileStoresLock = new object();
        /// <summary>
        /// System.Random is not thread-safe, so every use is under lock(_random).
        /// </summary>
        private Random _random;
        private Task<DataIndex> _getDataIndexTask;
        private Task<IDictionary<long, IDataStore>> _getDataStoresTask;
        private Task<IDictionary<BiometricImageType, IFileStore>> _getImageFileStoresTask;

        /// <inheritdoc />
        public override bool SupportsUndoRedo => false;

        internal ConnectProject(string name, ProjectPermissions permissions, ProjectStore projectStore,
            IDataStore localDataStore, IFileStore localFileStore, BMOnlineServices.OnlineServiceConnection onlineServiceConnection,
            string licenseKey, string walletPassTeamIdentifier, string cardDesignsFolder, ILogger logger)
            : base(name, permissions, projectStore, localDataStore, localFileStore, onlineServiceConnection, licenseKey, walletPassTeamIdentifier, cardDesignsFolder, new TaggedLogger("CONNECT_PROJECT", logger))
        {
            _activeDataViews = new List<ConnectProjectDataView>();
            _random = new Random();

            ProjectConfigurationChanged += OnProjectConfigurationChanged;
        }

        /// <summary>
        /// Handles the configuration change event. Exceptions are logged rather than raised back to
        /// the code that changed the configuration.
        /// </summary>
        private void OnProjectConfigurationChanged(IProject sender, ProjectConfigurationChanges projectConfigurationChanges, ProjectConfiguration projectConfiguration)
        {
            try
            {
                var changeType = projectConfigurationChanges.ChangeType;

                if (changeType.HasFlag(ConfigurationChangeType.DataSources))
                {
                    // Must be cleared before the reloads below. Both rebuild through
                    // GetDataStoresAsync, which would otherwise hand them the stores of the old
                    // data sources.
                    _getDataStoresTask = null;
                }

                if (changeType.HasFlag(ConfigurationChangeType.DataSources)
                    || changeType.HasFlag(ConfigurationChangeType.CardDesigns))
                {
                    // Not awaited. A failed reload surfaces when a caller next uses
                    // GetDataIndexAsync, which then starts a fresh one.
                    ReloadDataIndexAsync();
                }

                if (changeType.HasFlag(ConfigurationChangeType.DataSources)
                    || changeType.HasFlag(ConfigurationChangeType.ImageSources))
                {
                    // Image file stores are rebuilt on data source changes too, because Blob
                    // stores wrap a data store of the image table's source.
                    ReloadImageFileStoresAsync();
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("Failed to handle project configuration change:", ex);
            }
        }

        /// <inheritdoc cref="IProject.GetDataViewAsync" />
        public override Task<IProjectDataView> GetDataViewAsync(Operation filter, OrderTerm order)
        {
            // The blocking .Result calls below run on a pool thread inside Task.Run, not on the
            // caller's thread.
            return Task.Run<IProjectDataView>(() =>
            {
                try
                {
                    int dataViewID = Interlocked.Increment(ref _nextDataViewID);

                    Logger.Info("Creating data view #{0} (filter: {1}, order: {2}).",
                        dataViewID, filter, order);

                    var dataIndex = GetDataIndexAsync().Result;
                    var dataIndexView = dataIndex.CreateView(filter, order);

                    var dataView = new ConnectProjectDataView(this, dataViewID, filter, order, dataIndexView);

                    lock (_activeDataViewsLock)
                    {
                        // Registered so that later adds, edits and deletes can update this view;
                        // UnregisterDataView removes it again.
                        _activeDataViews.Add(dataView);
                    }

                    return dataView;
                }
                catch (Exception ex)
                {
                    Logger.Warning("Failed to create data view:", ex);

                    // A ProjectException passes through unchanged; any other exception is mapped
                    // to a ProjectError and wrapped. The other public methods follow the same
                    // pattern.
                    if (ex is ProjectException)
                        throw;

                    throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
                }
            });
        }

        /// <inheritdoc cref="IProject.GetPersonRecordsAsync(IEnumerable{long})" />
        public override Task<IEnumerable<PersonRecord>> GetPersonRecordsAsync(IEnumerable<long> recordIDs)
        {
            // recordIDs is enumerated here for the log and again inside the task, so it should be
            // a collection that can be read twice.
            Logger.Info("Loading person records [{0}].", string.Join(", ", recordIDs));

            return Task.Run<IEnumerable<PersonRecord>>(() =>
            {
                try
                {
                    var personRecords = GetDataIndexAsync().Result.LoadRecords(recordIDs);

                    return personRecords;
                }
                catch (Exception ex)
                {
                    Logger.Warning("Failed to get person records:", ex);

                    if (ex is ProjectException)
                        throw;

                    throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
                }
            });
        }

        /// <inheritdoc cref="IProject.AddPersonRecordAsync" />
        public override async Task<long?> AddPersonRecordAsync(PersonRecord record, Stream passportPhoto, Stream signature, long? cardDesignID, bool applyCreateRecordTrigger = true)
        {
            // Adds one record and then stores its images. Image triggers from
            // SetBiometricImageAsync run first, then the create-record trigger.
            try
            {
                // The create trigger is suppressed here and applied below, after the images are
                // stored, so it runs only once.
                var insertedRecordIDs = await AddPersonRecordsAsync(new PersonRecord[] { record }, cardDesignID, false);
                // Null both when nothing was returned and when the inserted record's ID could not
                // be determined.
                var insertedRecordID = insertedRecordIDs.FirstOrDefault();

                if (insertedRecordID != null)
                {
                    var projectConfiguration = await GetProjectConfigurationAsync();
                    var recordID = insertedRecordIDs.First().Value;

                    if (passportPhoto != null)
                        _ = SetBiometricImageAsync(recordID, BiometricImageType.PassportPhoto, passportPhoto).Result;

                    if (signature != null)
                        _ = SetBiometricImageAsync(recordID, BiometricImageType.Signature, signature).Result;

                    if (applyCreateRecordTrigger)
                        await ApplyTriggersAsync(TriggerCondition.AfterCreateNewRecord, new long[] { recordID }).ConfigureAwait(false);

                    return recordID;
                }
                else if (passportPhoto == null && signature == null)
                {
                    return null;
                }
                else
                {
                    // The record itself is already committed when this is thrown.
                    throw new ProjectException(ProjectError.UnableToLinkImagesToNewRecord,
                        "Unable to determine inserted record ID, failed to link images to new record.");
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("Failed to add person record:", ex);

                if (ex is ProjectException)
                    throw;

                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
            }
        }

        /// <inheritdoc cref="IProject.AddPersonRecordsAsync" />
        public override Task<IEnumerable<long?>> AddPersonRecordsAsync(IEnumerable<PersonRecord> records, long? cardDesignID, bool applyCreateRecordTrigger = true)
        {
            // Inserts each record into every writable linked table, using one transaction per data
            // source, then registers the new IDs with the data index. The result has one entry per
            // input record, with null where no ID was found.
            Logger.Info("Adding new person records.");
            return Task.Run<IEnumerable<long?>>(() =>
            {
                // Every transaction is disposed in finally, whether or not the commits below ran.
                var transactions = new Dictionary<long, IDataStoreTransaction>();
                try
                {
                    var projectConfiguration = GetProjectConfigurationAsync().Result;
                    var dataIndex = GetDataIndexAsync().Result;
                    var dataStoresByIDs = GetDataStoresAsync().Result;
                    var primaryTable = projectConfiguration.PrimaryTable;
                    // AllLinkedTables yields the primary table first and Where keeps that order.
                    // The primary row, and any auto-increment ID read back from it, therefore
                    // exists before linked tables use record[ParentLinkColumn]. Tables whose
                    // columns are all hidden, or that lack CreateRows, are skipped.
                    var allTables = AllLinkedTables(projectConfiguration)
                        .Where(table => table.Columns.Any(column => column.Permission != ColumnPermission.Hidden))
                        .Where(table => table.Permissions.HasFlag(TablePermissions.CreateRows))
                        .ToArray();
                    // The local project source is always added, so localTransaction exists for
                    // auto-increment counters even when no local table is written. Without a
                    // LocalProject source the First call below throws.
                    var dataSources = allTables
                        .Select(table => table.DataSource)
                        .Concat(projectConfiguration.DataSources
                            .Where(dataSource => dataSource.DatabaseType == DatabaseType.LocalProject))
                        .Distinct()
                        .ToArray();
                    foreach (var dataSource in dataSources)
                    {
                        var dataStore = dataStoresByIDs[dataSource.ID];
                        transactions[dataSource.ID] = dataStore.BeginTransaction();
                    }

                    var localTransaction = transactions[dataSources.First(dataSource => dataSource.DatabaseType == DatabaseType.LocalProject).ID];

                    // records is enumerated several times (here, in the loop and by Count), so it
                    // must yield the same items each time.
                    var missingRecordIDs = records.Any(record => record[primaryTable.PrimaryColumn] == null);
                    // Existing IDs are read before any insert, so that new IDs can be found
                    // afterwards as a set difference.
                    HashSet<object> usedIDs = null;
                    if (missingRecordIDs)
                    {
                        usedIDs = new HashSet<object>(
                            transactions[primaryTable.DataSource.ID]
                                .SelectData(new SelectDataCommand(primaryTable.TableName, columns: new[] { primaryTable.PrimaryColumn.ColumnName }))
                                .Rows.Cast<DataRow>()
                                .Select(row => row[0]));
                    }

                    var recordIDs = new List<object>();
                    foreach (var record in records)
                    {
                        foreach (var table in allTables)
                        {
                            // && binds tighter than ||. Local auto-increment columns are always
                            // included so they get a value. Other columns are included only when
                            // the record has a non-null value and they are not auto-increment.
                            // Auto-increment columns of other sources are left to their database.
                            var allColumns = table.Columns
                                .Where(column => column.Table.DataSource.DatabaseType == DatabaseType.LocalProject && column.IsAutoIncrement
                                    || record[column] != null && !column.IsAutoIncrement);

                            // ToDictionary throws if two selected columns share a ColumnName.
                            var values = allColumns.ToDictionary(column => column.ColumnName,
                                column =>
                                {
                                    var value = record[column];

                                    if (column.IsAutoIncrement)
                                    {
                                        if (value == null)
                                        {
                                            value = GetNextAutoIncrementValue(column, localTransaction);
                                        }
                                        else
                                        {
                                            // A value that cannot be converted to long is still
                                            // inserted as given; only the counter update is
                                            // skipped.
                                            try
                                            {
                                                UpdateAutoIncrementValue(column, Convert.ToInt64(value), localTransaction);
                                            }
                                            catch (Exception)
                                            {
                                            }
                                        }
                                    }

                                    return value;
                                });

                            // A linked table's key is the parent's link value, replacing any value
                            // taken from the record.
                            if (table.ParentLinkColumn != null)
                            {
                                values[table.PrimaryColumn.ColumnName] = record[table.ParentLinkColumn];
                            }

                            // A table with no values gets no row for this record.
                            if (values.Any())
                            {
                                var transaction = transactions[table.DataSource.ID];
                                transaction.InsertRow(new InsertDataCommand(table.TableName, values));

                                // The key is taken from the last row the select on the link column
                                // returns. It is null when that table is empty.
                                if (primaryTable.PrimaryColumn.IsAutoIncrement)
                                {
                                    var linkColumn = table == primaryTable ? table.PrimaryColumn : table.ParentLinkColumn;
                                    var linkTransaction = transactions[linkColumn.Table.DataSource.ID];

                                    record[table.PrimaryColumn] = linkTransaction.SelectData(new SelectDataCommand(
                                        linkColumn.Table.TableName, new[] { linkColumn.ColumnName })).Rows.Cast<DataRow>().LastOrDefault()?[0];
                                }
                            }
                        }

                        // Can be null when no ID was supplied or read back.
                        var recordID = record[primaryTable.PrimaryColumn];

                        recordIDs.Add(recordID);
                    }

                    // Example: 2 IDs existed, 3 records were inserted and 5 IDs now exist, so the
                    // 3 new ones replace the per-record values. On any other count the per-record
                    // values are kept.
                    if (missingRecordIDs)
                    {
                        var insertedRecordIDs = transactions[primaryTable.DataSource.ID]
                            .SelectData(new SelectDataCommand(primaryTable.TableName, columns: new[] { primaryTable.PrimaryColumn.ColumnName }))
                            .Rows.Cast<DataRow>()
                            .Select(row => row[0])
                            .Except(usedIDs)
                            .ToArray();
                        if (insertedRecordIDs.Length == records.Count())
                        {
                            recordIDs = insertedRecordIDs.ToList();
                        }
                    }

                    foreach (var transaction in transactions.Values)
                    {
                        transaction.Commit();
                    }

                    long[] addedRecordIDs = new long[0];
                    if (recordIDs.Any(recordID => recordID != null))
                    {
                        // AddRecords must return one ID per non-null input, in the same order,
                        // because the mapping loop below relies on it.
                        addedRecordIDs = dataIndex.AddRecords(recordIDs.Where(recordID => recordID != null));

                        if (cardDesignID.HasValue)
                        {
                            // Uses a separate local transaction, opened after the data rows are
                            // committed.
                            using (var cardDesignLinkTransaction = _localDataStore.BeginTransaction())
                            {
                                LinkPersonRecordsToCardDesign(addedRecordIDs, cardDesignID, cardDesignLinkTransaction);
                                cardDesignLinkTransaction.Commit();
                            }
                        }

                        RaiseRecordsAdded(addedRecordIDs);

                        NotifyDataViewsAboutAddedRecords(dataIndex, addedRecordIDs);

                        if (applyCreateRecordTrigger)
                            ApplyTriggers(TriggerCondition.AfterCreateNewRecord, addedRecordIDs);
                    }

                    // Fast path when every record produced an ID.
                    if (addedRecordIDs.Length == recordIDs.Count)
                    {
                        return addedRecordIDs.Cast<long?>().ToArray();
                    }

                    // Re-inserts nulls at their input positions. Example: recordIDs [a, null, b]
                    // with addedRecordIDs [7, 9] gives [7, null, 9].
                    var returnedRecordIDs = new List<long?>();
                    var j = 0;
                    for (var i = 0; i < recordIDs.Count; i++)
                    {
                        if (recordIDs[i] != null)
                        {
                            returnedRecordIDs.Add(addedRecordIDs[j++]);
                        }
                        else
                        {
                            returnedRecordIDs.Add(null);
                        }
                    }

                    return returnedRecordIDs;
                }
                catch (Exception ex)
                {
                    Logger.Warning("Failed to add person records:", ex);

                    if (ex is ProjectException)
                        throw;

                    throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
                }
                finally
                {
                    foreach (var transaction in transactions.Values)
                    {
                        transaction.Dispose();
                    }
                }
            });
        }

        /// <inheritdoc cref="IProject.DeletePersonRecordsAsync" />
        public override Task<bool> DeletePersonRecordsAsync(IEnumerable<long> recordIDs)
        {
            Logger.Info("Deleting person records [{0}].", string.Join(", ", recordIDs));
            return Task.Run(() =>
            {
                var transactions = new Dictionary<long, IDataStoreTransaction>();
                try
                {
                    var recordIDsArray = recordIDs.ToArray();
                    var projectConfiguration = GetProjectConfigurationAsync().Result;
                    var dataIndex = GetDataIndexAsync().Result;
                    var dataStoresByIDs = GetDataStoresAsync().Result;
                    // Reversed so that linked tables are deleted before the primary table, which
                    // AllLinkedTables yields first. Tables without DeleteRows keep their rows.
                    var allTables = AllLinkedTables(projectConfiguration)
                        .Where(table => table.Permissions.HasFlag(TablePermissions.DeleteRows))
                        .Reverse().ToArray();
                    // Looked up before any deletion, while the index still holds the row IDs for
                    // each table.
                    var dataIndexRecords = recordIDsArray.Select(recordID => dataIndex.GetDataIndexRecord(recordID)).ToArray();
                    var dataSources = allTables.Select(table => table.DataSource).Distinct().ToArray();
                    foreach (var dataSource in dataSources)
                    {
                        var dataStore = dataStoresByIDs[dataSource.ID];
                        transactions[dataSource.ID] = dataStore.BeginTransaction();
                    }

                    foreach (var table in allTables)
                    {
                        // Records without a row in this table contribute nothing, and an empty
                        // list skips the delete.
                        var rowIDs = dataIndexRecords.Select(dataIndexRecord => dataIndexRecord[table.PrimaryColumn]).Where(rowID => rowID != null).ToArray();
                        if (rowIDs.Any())
                        {
                            var rowIDsFilter = Operation.In(new Identifier(table.PrimaryColumn.ColumnName), rowIDs);
                            transactions[table.DataSource.ID].DeleteData(new DeleteDataCommand(table.TableName, rowIDsFilter));
                        }
                    }

                    foreach (var transaction in transactions.Values)
                    {
                        transaction.Commit();
                    }

                    // The index and views are updated only after every commit has returned.
                    dataIndex.RemoveRecords(recordIDsArray);
                    RaiseRecordsDeleted(recordIDsArray);

                    NotifyDataViewsAboutDeletedRecords(recordIDsArray);

                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Warning("Failed to delete records:", ex);
                    if (ex is ProjectException)
                        throw;
                    throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
                }
                finally
                {
                    foreach (var transaction in transactions.Values)
                    {
                        transaction.Dispose();
                    }
                }
            });
        }

        /// <inheritdoc cref="IProject.EditPersonRecordsAsync" />
        public override Task<bool> EditPersonRecordsAsync(IDictionary<long, RecordModifications> modifications)
        {
            // Applies per-record column changes. It returns false with nothing committed when any
            // record's version no longer matches the database. A read-only table among the
            // modified ones fails the whole call.
            Logger.Info("Editing person records [{0}].", string.Join(", ", modifications.Keys));

            return Task.Run(() =>
            {
                var transactions = new Dictionary<long, IDataStoreTransaction>();
                try
                {
                    var projectConfiguration = GetProjectConfigurationAsync().Result;
                    var dataIndex = GetDataIndexAsync().Result;
                    var dataStoresByIDs = GetDataStoresAsync().Result;
                    // Every table touched by any record. Each record below loops over all of them
                    // and skips tables it has no values for.
                    var modifiedTables = modifications.Values.SelectMany(recordModifications => recordModifications.Columns).Distinct().ToArray().Select(column => column.Table).Distinct().ToArray();
                    var dataSources = modifiedTables.Select(table => table.DataSource).Distinct().ToArray();
                    var localDataSource = projectConfiguration.DataSources.First(dataSource => dataSource.DatabaseType == DatabaseType.LocalProject);
                    // The first table of the local source is read and written with DB.Person_Table
                    // column names.
                    var localTable = localDataSource.Tables.First();
                    foreach (var dataSource in dataSources)
                    {
                        var dataStore = dataStoresByIDs[dataSource.ID];
                        transactions[dataSource.ID] = dataStore.BeginTransaction();
                    }

                    // The local transaction is always needed, for the version check and the
                    // UpdatedAt stamp, even when no local column changes.
                    if (!transactions.ContainsKey(localDataSource.ID))
                    {
                        var dataStore = dataStoresByIDs[localDataSource.ID];
                        transactions[localDataSource.ID] = dataStore.BeginTransaction();
                    }

                    var localTransaction = transactions[localDataSource.ID];

                    foreach (var record in modifications)
                    {
                        var recordID = record.Key;
                        var recordModifications = record.Value;

                        var dataIndexRecord = dataIndex.GetDataIndexRecord(recordID);

                        // A null RecordVersion, or no person row yet, skips the check.
                        if (recordModifications.RecordVersion != null)
                        {
                            // Check if person record row was modified in the database before changes were being applied.
                            var filter = Operation.Equal(new Identifier(DB.Person_Table.Id_Column), recordID);
                            var versionTable = localTransaction.SelectData(new SelectDataCommand(DB.Person_Table, new string[] { DB.Person_Table.Version_Column }, filter: filter));
                            if (versionTable.Rows.Count > 0)
                            {
                                var versionFromDatabase = Convert.ToInt64(versionTable.Rows[0][DB.Person_Table.Version_Column]);
                                if (recordModifications.RecordVersion.Value != versionFromDatabase)
                                {
                                    Logger.Info("Failed to edit person record #{0} due to row version mismatch (v{1} vs current v{2}).",
                                        recordID, recordModifications.RecordVersion.Value, versionFromDatabase);
                                    // Nothing is committed before the loop ends, so returning here
                                    // commits none of the records in this call, including those
                                    // already processed.
                                    return false;
                                }
                            }
                        }

                        // When no local column changes, the local row still gets UpdatedAt set, or
                        // is created with version 1 if the record has none.
                        if (!recordModifications.Columns.Any(column => column.Table == localTable))
                        {
                            var localRowID = dataIndexRecord[localTable.PrimaryColumn];
                            if (localRowID != null)
                            {
                                localTransaction.UpdateData(new UpdateDataCommand(localTable.TableName, new Dictionary<string, object>()
                                {
                                    { DB.Person_Table.UpdatedAt_Column, DateTime.Now }
                                }, Operation.Equal(new Identifier(DB.Person_Table.Id_Column), localRowID)));
                            }
                            else
                            {
                                localTransaction.InsertData(new InsertDataCommand(localTable.TableName, new Dictionary<string, object>()
                                {
                                    { DB.Person_Table.Version_Column, 1 },
                                    { localTable.PrimaryColumn.ColumnName, recordID }
                                }));
                            }
                        }

                        foreach (var table in modifiedTables)
                        {
                            // Only a permission of exactly Read is refused; a combined flag value
                            // passes.
                            if (table.Permissions == TablePermissions.Read)
                            {
                                throw new ProjectException(ProjectError.TableIsReadOnly, "The table is read-only.");
                            }

                            var transaction = transactions[table.DataSource.ID];
                            var columns = recordModifications.Columns.Where(column => column.Table == table && column != table.PrimaryColumn);
                            // A null new value is written as DBNull, so the column is cleared.
                            var values = columns.ToDictionary(column => column.ColumnName, column => recordModifications.GetValue(column) ?? DBNull.Value);
                            if (values.Count == 0)
                            {
                                continue;
                            }

                            // An existing row is updated by its key. Otherwise a row is inserted,
                            // keyed by the record ID for the local table (starting at version 1)
                            // or by the parent link value for other tables.
                            var rowID = dataIndexRecord[table.PrimaryColumn];
                            if (rowID != null)
                            {
                                var rowIDFilter = Operation.Equal(new Identifier(table.PrimaryColumn.ColumnName), rowID);
                                transaction.UpdateData(new UpdateDataCommand(table.TableName, values, rowIDFilter));
                            }
                            else
                            {
                                if (table == localTable)
                                {
                                    values[table.PrimaryColumn.ColumnName] = recordID;
                                    values[DB.Person_Table.Version_Column] = 1;
                                }
                                else
                                {
                                    values[table.PrimaryColumn.ColumnName] = dataIndexRecord[table.ParentLinkColumn];
                                }

                                transaction.InsertData(new InsertDataCommand(table.TableName, values));
                            }

                            // Every auto-increment value in the modification is passed to
                            // UpdateAutoIncrementValue. Convert.ToInt64 throws on a non-numeric
                            // value and fails the edit, whereas adding ignores such values.
                            if (table.DataSource.DatabaseType == DatabaseType.LocalProject)
                            {
                                foreach (var autoIncrementColumn in recordModifications.Columns.Where(c => c.IsAutoIncrement))
                                {
                                    var value = recordModifications.GetValue(autoIncrementColumn);
                                    if (value != null)
                                    {
                                        var valueToStore = Convert.ToInt64(value);
                                        UpdateAutoIncrementValue(autoIncrementColumn, valueToStore, transaction);
                                    }
                                }
                            }
                        }
                    }

                    foreach (var transaction in transactions.Values)
                    {
                        transaction.Commit();
                    }

                    var recordIDs = modifications.Keys.ToArray();
                    dataIndex.EditRecords(recordIDs);
                    RaiseRecordsEdited(recordIDs);

                    NotifyDataViewsAboutModifiedRecords(dataIndex, recordIDs);

                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Warning("Failed to edit person records:", ex);

                    if (ex is ProjectException)
                        throw;

                    throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
                }
                finally
                {
                    foreach (var transaction in transactions.Values)
                    {
                        transaction.Dispose();
                    }
                }
            });
        }

        /// <inheritdoc />
        public override Task<bool> LinkPersonRecordsToCardDesignAsync(IEnumerable<long> recordIDs, long? cardDesignID)
        {
            // Replaces the card design of each record, or removes it when cardDesignID is null.
            Logger.Info("Linking person records [{0}] to card design #{1}.", string.Join(", ", recordIDs), cardDesignID);

            return Task.Run(() =>
            {
                try
                {
                    var projectConfiguration = GetProjectConfigurationAsync().Result;

                    // Manual linking is refused while automatic linking is on.
                    if (projectConfiguration.CardDesignLinkConfiguration.IsAutomaticLinkingEnabled)
                    {
                        return false;
                    }

                    long recordsProcessed = 0;
                    using (var transaction = _localDataStore.BeginTransaction())
                    {
                        recordsProcessed = LinkPersonRecordsToCardDesign(recordIDs, cardDesignID, transaction);
                        transaction.Commit();
                    }

                    Logger.Info("Linked {0} person records to card design #{1}.", recordsProcessed, cardDesignID);

                    // Removing always counts as success. Linking needs one inserted row per ID:
                    // with 5 IDs and 4 rows inserted the result is false and no events are raised,
                    // although the 4 links are committed.
                    var success = cardDesignID == null || recordsProcessed == recordIDs.Count();
                    if (success)
                    {
                        var dataIndex = GetDataIndexAsync().Result;
                        var recordIDsArray = recordIDs.ToArray();
                        RaiseCardsUpdated(recordIDsArray, cardDesignID);
                        RaiseRecordsEdited(recordIDsArray);
                        NotifyDataViewsAboutModifiedRecords(dataIndex, recordIDsArray);
                    }

                    return success;
                }
                catch (Exception ex)
                {
                    Logger.Warning("Failed to link person records to card design:", ex);

                    if (ex is ProjectException)
                        throw;

                    throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
                }
            });
        }

        /// <summary>
        /// Returns the number of rows inserted when linking, or the number deleted when unlinking.
        /// </summary>
        private long LinkPersonRecordsToCardDesign(IEnumerable<long> recordIDs, long? cardDesignID, IDataStoreTransaction transaction)
        {
            long recordsProcessed = 0;
            // Old links are deleted first, so a record keeps at most the one design inserted
            // below.
            foreach (var idsFilter in CreateIDFilters(recordIDs, DB.Card_Table.PersonId_Column))
            {
                recordsProcessed += transaction.DeleteData(new DeleteDataCommand(DB.Card_Table, idsFilter));
            }

            if (cardDesignID != null)
            {
                recordsProcessed = 0;
                foreach (var idsBatch in recordIDs.GetBatches(250))
                {
                    // Inserts 250 rows per command, with FailureClause.Ignore, so failing rows do
                    // not abort the batch.
                    var insertCommand = new InsertDataCommand(DB.Card_Table, new string[] { DB.Card_Table.PersonId_Column, DB.Card_Table.LayoutId_Column },
                        idsBatch.Select(recordID => new object[] { recordID, cardDesignID.Value }), FailureClause.Ignore);
                    recordsProcessed += transaction.InsertData(insertCommand);
                }
            }

            return recordsProcessed;
        }

        /// <inheritdoc cref="IProject.GetDistinctValues" />
        public override async Task<IEnumerable<object>> GetDistinctValuesAsync(ColumnConfiguration column, int? limit = null)
        {
            try
            {
                var projectConfiguration = await GetProjectConfigurationAsync();
                IDataStore dataStore;
                // A column whose data source is outside the current configuration gets a newly
                // created store. A local source always maps to _localDataStore.
                if (projectConfiguration.DataSources.Contains(column.Table.DataSource))
                {
                    var dataStores = await GetDataStoresAsync();
                    dataStore = dataStores[column.Table.DataSource.ID];
                }
                else
                {
                    dataStore = CreateDataStore(column.Table.DataSource);
                }

                var table = column.Table.TableName;
                // With a limit, only the first limit distinct values are returned; null means no
                // limit.
                var selection = limit != null ? new Selection(0, limit.Value) : null;
                var dataTable = dataStore.SelectData(new SelectDataCommand(table,
                    new IResultColumn[] { new Identifier(column.ColumnName) }, distinct: true, selection: selection));

                var distinctValues = dataTable.Rows.Cast<DataRow>().Select(row => row[column.ColumnName]).ToArray();

                return distinctValues;
            }
            catch (Exception ex)
            {
                Logger.Warning("Failed to get distinct values:", ex);

                if (ex is ProjectException)
                    throw;

                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
            }
        }

        /// <inheritdoc cref="IProject.GetDuplicateValues" />
        public override async Task<IEnumerable<object>> GetDuplicateValuesAsync(ColumnConfiguration column)
        {
            try
            {
                var projectConfiguration = await GetProjectConfigurationAsync();
                IDataStore dataStore;
                if (projectConfiguration.DataSources.Contains(column.Table.DataSource))
                {
                    var dataStores = await GetDataStoresAsync();
                    dataStore = dataStores[column.Table.DataSource.ID];
                }
                else
                {
                    dataStore = CreateDataStore(column.Table.DataSource);
                }

                var identifier = new Identifier(column.ColumnName);
                var countColumn = Operation.Count(identifier);
                // Groups by the column and keeps groups whose count is above 1, so each duplicated
                // value appears once.
                var dataTable = dataStore.SelectData(new SelectDataCommand(column.Table.TableName,
                    new IResultColumn[] { identifier }, distinct: false,
                    grouping: new Grouping(identifier, Operation.GreaterThan(countColumn, 1))));

                var duplicateValues = dataTable.Rows.Cast<DataRow>().Select(row => row[column.ColumnName]).ToArray();

                return duplicateValues;
            }
            catch (Exception ex)
            {
                Logger.Warning("Failed to get duplicate values:", ex);

                if (ex is ProjectException)
                    throw;

                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
            }
        }

        internal void UnregisterDataView(ConnectProjectDataView dataView)
        {
            Logger.Info("Disposing data view #{0}.", dataView.DataViewID);

            lock (_activeDataViewsLock)
            {
                _activeDataViews.Remove(dataView);
            }
        }

        /// <inheritdoc cref="IProject.GetBiometricImageAsync" />
        public override Task<Stream> GetBiometricImageAsync(long recordID, BiometricImageType imageType)
        {
            // Returns null when the record, its image row or its filename is missing, or when a
            // Path or Url file is not found.
            Logger.Info("Loading {0} for person record #{1}.", imageType, recordID);

            // Task.Run with an async lambda returns the inner Task<Stream>, not a nested task.
            return Task.Run(async () =>
            {
                try
                {
                    var fileStores = await GetImageFileStoresAsync();
                    var fileStore = fileStores[imageType];

                    var projectConfiguration = await GetProjectConfigurationAsync();
                    // First throws when no image source is configured for this type.
                    var imageSourceConfiguration = projectConfiguration.ImageSources.First(imageSource => imageSource.ImageType == imageType);

                    var dataIndex = await GetDataIndexAsync();
                    var dataIndexRecord = dataIndex.GetDataIndexRecord(recordID);
                    if (dataIndexRecord == null)
                    {
                        Logger.Info("Data index record #{0} does not exist.", recordID);
                        return null;
                    }

                    var imageSourceTable = imageSourceConfiguration.Column.Table;
                    var imageRowID = dataIndexRecord[imageSourceTable.PrimaryColumn];
                    if (imageRowID == null)
                    {
                        Logger.Info("Data index record #{0} does not contain a row for the {1} table ('{2}').", recordID, imageType, imageSourceTable.TableName);
                        return null;
                    }

                    // Blob images are addressed by the image row's key.
                    if (imageSourceConfiguration.SourceType == ImageSourceType.Blob)
                    {
                        var imageStream = fileStore.GetFile(imageRowID.ToString());
                        return imageStream;
                    }

                    var filter = Operation.Equal(new Identifier(imageSourceConfiguration.Column.Table.PrimaryColumn.ColumnName), imageRowID);
                    var dataStores = await GetDataStoresAsync();
                    var dataStore = dataStores[imageSourceTable.DataSource.ID];
                    var dataTable = dataStore.SelectData(new SelectDataCommand(imageSourceTable.TableName,
                        new[] { imageSourceConfiguration.Column.ColumnName }, filter: filter));

                    if (dataTable.Rows.Count == 0)
                    {
                        Logger.Info("No row found for record #{0} in {1} table '{2}'.", recordID, imageType, imageSourceTable.TableName);
                        return null;
                    }
                    else if (dataTable.Rows.Count > 1)
                    {
                        Logger.Info("Multiple rows found for record #{0} in {1} table '{2}', only the first will be used.", recordID, imageType, imageSourceTable.TableName);
                    }

                    var filename = dataTable.Rows[0][imageSourceConfiguration.Column.ColumnName];
                    if (object.Equals(DBNull.Value, filename) || filename == null)
                    {
                        Logger.Info("Filename for {0} in record #{1} is empty.", imageType, recordID);
                        return null;
                    }

                    // Local sources keep a numeric image ID in the filename column, and the file
                    // ID is derived from it.
                    if (imageSourceConfiguration.SourceType == ImageSourceType.Local)
                    {
                        var localID = GetLocalImageID(Convert.ToInt64(filename), imageType, imageSourceConfiguration.ImageFormat);
                        var image = fileStore.GetFile(localID);
                        return image;
                    }
                    else
                    {
                        // Path and Url sources use the stored filename plus UrlPostfix.
                        try
                        {
                            var fileID = filename + imageSourceConfiguration.UrlPostfix;
                            var image = fileStore.GetFile(fileID);
                            return image;
                        }
                        catch (FileStoreException ex)
                        {
                            if (ex.Error == FileStoreError.ItemNotFound)
                            {
                                // Return null if image does not exist.
                                return null;
                            }

                            // Re-throw the exception.
                            throw;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warning("Failed to get biometric image:", ex);

                    if (ex is ProjectException)
                        throw;

                    throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
                }
            });
        }

        /// <inheritdoc cref="IProject.SetBiometricImageAsync" />
        public override Task<bool> SetBiometricImageAsync(long recordID, BiometricImageType imageType, Stream image,
            bool applyAddImageTrigger = true)
        {
            // The caller's stream is not disposed; only a converted copy is.
            Logger.Info("Saving {0} for person record #{1}.", imageType, recordID);

            return Task.Run(async () =>
            {
                try
                {
                    var fileStores = await GetImageFileStoresAsync().ConfigureAwait(false);
                    var fileStore = fileStores[imageType];

                    var projectConfiguration = await GetProjectConfigurationAsync().ConfigureAwait(false);
                    var imageSourceConfiguration = projectConfiguration.ImageSources.First(imageSource => imageSource.ImageType == imageType);

                    if (imageSourceConfiguration.SourceType == ImageSourceType.Url)
                    {
                        Logger.Warning("Cannot save image to an url image store.");
                        throw new ProjectException(ProjectError.ImageSourceReadOnly);
                    }

                    var imageFormat = ImageUtil.DetermineImageFormat(image);

                    Stream imageToUseOnFinally = null;

                    // The converted stream is created here and disposed in the finally below.
                    if (imageFormat != imageSourceConfiguration.ImageFormat)
                    {
                        Logger.Info("Converting image from {0} to {1}.", imageFormat, imageSourceConfiguration.ImageFormat);
                        imageToUseOnFinally = ImageUtil.ConvertImage(image, imageSourceConfiguration.ImageFormat);
                        image = imageToUseOnFinally;
                    }

                    try
                    {
                        Logger.Info("Saving {0} image for person record #{1} to {2} file store.", imageType, recordID, imageSourceConfiguration.SourceType);

                        var success = false;

                        // The same index instance is used for the record lookup and for the update
                        // afterwards.
                        var dataIndexBeforeImage = await GetDataIndexAsync().ConfigureAwait(false);

                        // Local sources need only the record ID, while Path and Blob need the
                        // record's row keys. Any other type leaves success false.
                        if (imageSourceConfiguration.SourceType == ImageSourceType.Local)
                        {
                            success = await SetLocalBiometricImage(imageSourceConfiguration, fileStore, recordID, imageType, image).ConfigureAwait(false);
                        }
                        else
                        {
                            var dataIndexRecord = dataIndexBeforeImage.GetDataIndexRecord(recordID);

                            if (imageSourceConfiguration.SourceType == ImageSourceType.Path)
                            {
                                success = await SetPathBiometricImage(imageSourceConfiguration, fileStore, recordID, dataIndexRecord, imageType, image).ConfigureAwait(false);
                            }
                            else if (imageSourceConfiguration.SourceType == ImageSourceType.Blob)
                            {
                                success = await SetBlobBiometricImage(imageSourceConfiguration, fileStore, recordID, dataIndexRecord, imageType, image).ConfigureAwait(false);
                            }
                        }

                        if (!success)
                        {
                            Logger.Warning("Failed to save {0} image for person record #{1}.", imageType, recordID);
                            return false;
                        }

                        // Triggers run before the index is edited and the views are notified.
                        if (applyAddImageTrigger)
                        {
                            var triggerCondition = imageType == BiometricImageType.PassportPhoto ? TriggerCondition.AfterAddPassportPhoto : TriggerCondition.AfterAddSignature;
                            ApplyTriggers(triggerCondition, new[] { recordID });
                        }

                        dataIndexBeforeImage.EditRecords(new[] { recordID });
                        NotifyDataViewsAboutModifiedRecords(dataIndexBeforeImage, new[] { recordID });
                        RaiseBiometricImageUpdated(recordID, imageType);

                        return true;
                    }
                    finally
                    {
                        if (imageToUseOnFinally != null)
                        {
                            imageToUseOnFinally.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warning("Failed to set biometric image:", ex);
                    if (ex is ProjectException)
                        throw;
                    throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
                }
            });
        }

        /// <inheritdoc cref="IProject.DeleteBiometricImageAsync" />
        public override async Task<bool> DeleteBiometricImageAsync(long recordID, BiometricImageType imageType)
        {
            try
            {
                var fileStores = await GetImageFileStoresAsync().ConfigureAwait(false);
                var imageFileStore = fileStores[imageType];

                var projectConfiguration = await GetProjectConfigurationAsync().ConfigureAwait(false);
                var imageSourceConfiguration = projectConfiguration.ImageSources.First(imageSource => imageSource.ImageType == imageType);

                var dataIndexBeforeImage = await GetDataIndexAsync().ConfigureAwait(false);

                // The index, views and event below are updated for every source type handled here.
                switch (imageSourceConfiguration.SourceType)
                {
                    case ImageSourceType.Local:
                        DeleteLocalBiometricImage(imageSourceConfiguration, imageFileStore, recordID, imageType);
                        break;

                    case ImageSourceType.Path:
                        var dataIndexRecord = dataIndexBeforeImage.GetDataIndexRecord(recordID);
                        await DeletePathBiometricImageAsync(imageSourceConfiguration, imageFileStore, recordID, dataIndexRecord, imageType).ConfigureAwait(false);
                        break;

                    case ImageSourceType.Url:
                        Logger.Warning("Cannot delete image from an url image store.");
                        throw new ProjectException(ProjectError.ImageSourceReadOnly);

                    case ImageSourceType.Blob:
                        dataIndexRecord = dataIndexBeforeImage.GetDataIndexRecord(recordID);
                        await DeleteBlobBiometricImageAsync(imageSourceConfiguration, imageFileStore, recordID, dataIndexRecord, imageType).ConfigureAwait(false);
                        break;
                }

                dataIndexBeforeImage.EditRecords(new[] { recordID });
                NotifyDataViewsAboutModifiedRecords(dataIndexBeforeImage, new[] { recordID });
                RaiseBiometricImageUpdated(recordID, imageType);

                return true;
            }
            catch (Exception ex)
            {
                Logger.Warning("Failed to delete biometric image:", ex);
                if (ex is ProjectException)
                    throw;
                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
            }
        }

        /// <summary>
        /// Links the image row of the given type to the person row in one local transaction,
        /// creating either row when absent. It then stores the file under the local image ID.
        /// </summary>
        private async Task<bool> SetLocalBiometricImage(ImageSourceConfiguration imageSourceConfiguration,
            IFileStore imageFileStore, long recordID, BiometricImageType imageType, Stream image)
        {
            try
            {
                using (var localTransaction = _localDataStore.BeginTransaction())
                {
                    // Image rows are told apart by this type string, and DeleteLocalBiometricImage
                    // uses the same values.
                    var photoType = imageType == BiometricImageType.PassportPhoto ? "photos" : "signatures";
                    var imageIDFilter = Operation.And(CreateIDFilter(recordID, DB.Image_Table.PersonId_Column),
                        Operation.Equal(new Identifier(DB.Image_Table.Type_Column), photoType));
                    var imageTable = localTransaction.SelectData(new SelectDataCommand(DB.Image_Table, new string[] { DB.Image_Table.Id_Column }, filter: imageIDFilter));
                    // The cast needs the ID column to come back as a boxed long; another numeric
                    // type throws InvalidCastException.
                    long? imageIdFromDb = (long?)imageTable.Rows.Cast<DataRow>().FirstOrDefault()?[DB.Image_Table.Id_Column];

                    if (imageIdFromDb == null)
                    {
                        imageIdFromDb = localTransaction.InsertRow(new InsertDataCommand(DB.Image_Table, new Dictionary<string, object>()
                        {
                            { DB.Image_Table.PersonId_Column, recordID },
                            { DB.Image_Table.Type_Column, photoType }
                        }));
                    }
                    else
                    {
                        var imageRowFilter = CreateIDFilter(imageIdFromDb.Value, DB.Image_Table.Id_Column);
                        localTransaction.UpdateData(new UpdateDataCommand(DB.Image_Table, new Dictionary<string, object>()
                        {
                            { DB.Image_Table.PersonId_Column, recordID },
                            { DB.Image_Table.Type_Column, photoType }
                        }, imageRowFilter));
                    }

                    // InsertRow returned no ID, so nothing can be linked.
                    if (imageIdFromDb == null)
                    {
                        return false;
                    }

                    var typeColumn = imageType == BiometricImageType.PassportPhoto ? DB.Person_Table.PhotoId_Column : DB.Person_Table.SignatureId_Column;
                    var updateCount = localTransaction.UpdateData(new UpdateDataCommand(DB.Person_Table, new Dictionary<string, object>()
                    {
                    { typeColumn, imageIdFromDb }
                    }, Operation.Equal(new Identifier(DB.Person_Table.Id_Column), recordID)));

                    // No person row exists yet, so one is created with just the ID and the image
                    // link.
                    if (updateCount == 0)
                    {
                        localTransaction.InsertRow(new InsertDataCommand(DB.Person_Table, new Dictionary<string, object>()
                        {
                            { DB.Person_Table.Id_Column, recordID },
                            { typeColumn, imageIdFromDb }
                        }));
                    }

                    // The file is written before Commit, so a failed commit leaves the file in the
                    // store.
                    imageFileStore.StoreFile(GetLocalImageID(imageIdFromDb.Value, imageType, imageSourceConfiguration.ImageFormat), image);

                    localTransaction.Commit();

                    return true;
                }
            }
            catch (DataStoreException ex)
            {
                Logger.Warning($"Failed to set {imageType} image for person record #{recordID} ({ex.Error}):", ex);
                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
            }
            catch (FileStoreException ex)
            {
                Logger.Warning($"Failed to set {imageType} image for person record #{recordID} ({ex.Error}):", ex);
                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
            }
        }

        private void DeleteLocalBiometricImage(
            ImageSourceConfiguration imageSourceConfiguration, IFileStore imageFileStore, long recordID, BiometricImageType imageType)
        {
            try
            {
                using (var localTransaction = _localDataStore.BeginTransaction())
                {
                    var photoType = imageType == BiometricImageType.PassportPhoto ? "photos" : "signatures";
                    var imageColumn = imageType == BiometricImageType.PassportPhoto ? DB.Person_Table.PhotoId_Column : DB.Person_Table.SignatureId_Column;

                    // Check the DB for existing image ID.
                    var personImageIDFilter = CreateIDFilter(recordID, DB.Person_Table.Id_Column);
                    var personTable = localTransaction.SelectData(new SelectDataCommand(DB.Person_Table, new IResultColumn[] { new Identifier(imageColumn) }, filter: personImageIDFilter));
                    // Nothing is deleted when the person row or its image link is missing.
                    if (personTable.Rows.Count == 0)
                        return;
                    var imageIdFromDb = personTable.Rows[0][imageColumn];
                    if (object.Equals(DBNull.Value, imageIdFromDb) || imageIdFromDb == null)
                        return;

                    var imageIDFilter = Operation.And(
                        CreateIDFilter(recordID, DB.Image_Table.PersonId_Column),
                        Operation.Equal(new Identifier(DB.Image_Table.Type_Column), photoType));

                    // Deletes every image row of this type for the person, not only the linked
                    // one.
                    localTransaction.DeleteData(new DeleteDataCommand(DB.Image_Table, imageIDFilter));

                    localTransaction.UpdateData(new UpdateDataCommand(DB.Person_Table,
                       new Dictionary<string, object>() { { imageColumn, DBNull.Value } },
                       CreateIDFilter(recordID, DB.Person_Table.Id_Column)));

                    // For Local sources the image file store is _localFileStore (see
                    // CreateImageFileStore), so this removes the file that SetLocalBiometricImage
                    // stored.
                    _localFileStore.RemoveFile(GetLocalImageID(imageIdFromDb, imageType, imageSourceConfiguration.ImageFormat));

                    localTransaction.Commit();
                }
            }
            catch (DataStoreException ex)
            {
                Logger.Warning($"Failed to delete {imageType} image for person record #{recordID} ({ex.Error}):", ex);
                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
            }
            catch (FileStoreException ex)
            {
                Logger.Warning($"Failed to delete {imageType} image for person record #{recordID} ({ex.Error}):", ex);
                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
            }
        }

        /// <summary>
        /// Overwrites the file named by the image row. Returns false when there is no row or no
        /// filename, because no filename is created here.
        /// </summary>
        private async Task<bool> SetPathBiometricImage(ImageSourceConfiguration imageSourceConfiguration,
            IFileStore imageFileStore, long recordID, DataIndexRecord dataIndexRecord, BiometricImageType imageType, Stream image)
        {
            try
            {
                var imageSourceTable = imageSourceConfiguration.Column.Table;
                var imageRowID = dataIndexRecord[imageSourceTable.PrimaryColumn];
                var dataStores = await GetDataStoresAsync();
                var dataStore = dataStores[imageSourceTable.DataSource.ID];
                object imageFileName = null;

                if (imageRowID == null)
                {
                    return false;
                }

                var filter = Operation.Equal(new Identifier(imageSourceTable.PrimaryColumn.ColumnName), imageRowID);
                var dataTable = dataStore.SelectData(new SelectDataCommand(imageSourceTable.TableName,
                    new[] { imageSourceConfiguration.Column.ColumnName }, filter: filter));

                if (dataTable.Rows.Count == 0)
                {
                    return false;
                }

                imageFileName = dataTable.Rows[0][imageSourceConfiguration.Column.ColumnName];
                if (object.Equals(DBNull.Value, imageFileName) || imageFileName == null)
                {
                    return false;
                }

                imageFileStore.StoreFile(imageFileName + imageSourceConfiguration.UrlPostfix, image);
                return true;
            }
            catch (FileStoreException ex)
            {
                Logger.Warning($"Failed to set {imageType} image for person record #{recordID} ({ex.Error}):", ex);
                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
            }
        }

        private async Task DeletePathBiometricImageAsync(ImageSourceConfiguration imageSourceConfiguration,
            IFileStore imageFileStore, long recordID, DataIndexRecord dataIndexRecord, BiometricImageType imageType)
        {
            try
            {
                var imageSourceTable = imageSourceConfiguration.Column.Table;
                var imageRowID = dataIndexRecord[imageSourceTable.PrimaryColumn];
                var dataStores = await GetDataStoresAsync();
                var dataStore = dataStores[imageSourceTable.DataSource.ID];
                object imageFileName = null;

                // A missing row or filename makes this a silent no-op.
                if (imageRowID != null)
                {
                    var filter = Operation.Equal(new Identifier(imageSourceTable.PrimaryColumn.ColumnName), imageRowID);
                    var dataTable = dataStore.SelectData(new SelectDataCommand(imageSourceTable.TableName,
                        new[] { imageSourceConfiguration.Column.ColumnName }, filter: filter));

                    if (dataTable.Rows.Count == 0)
                    {
                        return;
                    }

                    imageFileName = dataTable.Rows[0][imageSourceConfiguration.Column.ColumnName];
                    if (!object.Equals(DBNull.Value, imageFileName) && imageFileName != null)
                    {
                        imageFileStore.RemoveFile(imageFileName + imageSourceConfiguration.UrlPostfix);
                    }
                }
            }
            catch (FileStoreException ex)
            {
                Logger.Warning($"Failed to delete {imageType} image for person record #{recordID} ({ex.Error}):", ex);
                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
            }
        }

        private async Task<bool> SetBlobBiometricImage(ImageSourceConfiguration imageSourceConfiguration,
            IFileStore imageFileStore, long recordID, DataIndexRecord dataIndexRecord, BiometricImageType imageType, Stream image)
        {
            try
            {
                var imageSourceTable = imageSourceConfiguration.Column.Table;
                // Without a row in the image table, the parent link value becomes the key of a new
                // row.
                var imageRowID = dataIndexRecord[imageSourceTable.PrimaryColumn] ?? dataIndexRecord[imageSourceTable.ParentLinkColumn];
                var dataStores = await GetDataStoresAsync();
                var dataStore = dataStores[imageSourceTable.DataSource.ID];
                if (dataIndexRecord[imageSourceTable.PrimaryColumn] == null)
                {
                    dataStore.InsertRow(new InsertDataCommand(imageSourceTable.TableName,
                        new Dictionary<string, object>()
                        {
                            { imageSourceTable.PrimaryColumn.ColumnName, imageRowID },
                            { imageSourceConfiguration.Column.ColumnName, image.ToArray() }
                        }));
                }
                else
                {
                    var filter = Operation.Equal(new Identifier(imageSourceTable.PrimaryColumn.ColumnName), imageRowID);
                    dataStore.UpdateData(new UpdateDataCommand(imageSourceTable.TableName,
                        new Dictionary<string, object>()
                        {
                            { imageSourceConfiguration.Column.ColumnName, image.ToArray() }
                        }, filter: filter));
                }

                return true;

            }
            catch (DataStoreException ex)
            {
                Logger.Warning($"Failed to set {imageType} image for person record #{recordID} ({ex.Error}):", ex);
                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
            }
        }

        private async Task DeleteBlobBiometricImageAsync(ImageSourceConfiguration imageSourceConfiguration,
            IFileStore imageFileStore, long recordID, DataIndexRecord dataIndexRecord, BiometricImageType imageType)
        {
            try
            {
                var imageSourceTable = imageSourceConfiguration.Column.Table;
                var imageRowID = dataIndexRecord[imageSourceTable.PrimaryColumn];
                if (imageRowID != null)
                {
                    var dataStores = await GetDataStoresAsync();
                    var dataStore = dataStores[imageSourceTable.DataSource.ID];
                    var filter = Operation.Equal(new Identifier(imageSourceTable.PrimaryColumn.ColumnName), imageRowID);
                    // Clears the image column and keeps the row.
                    dataStore.UpdateData(new UpdateDataCommand(imageSourceTable.TableName,
                            new Dictionary<string, object>()
                            {
                            { imageSourceConfiguration.Column.ColumnName, DBNull.Value }
                            }, filter: filter));
                }
            }
            catch (DataStoreException ex)
            {
                Logger.Warning($"Failed to delete {imageType} image for person record #{recordID} ({ex.Error}):", ex);
                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
            }
        }

        /// <inheritdoc />
        protected override async void OnDigitalIdStatusChanged((long recordID, BadgeMaker.DigitalIDs.DigitalIdType idType)[] ids, BadgeMaker.DigitalIDs.DigitalIdStatus newStatus)
        {
            // This is async void, so an exception would not reach any caller; every one is caught
            // and logged. The two handlers below do the same.
            try
            {
                var dataIndex = await GetDataIndexAsync().ConfigureAwait(false);
                NotifyDataViewsAboutModifiedRecords(dataIndex, ids.Select(id => id.recordID).ToArray());
            }
            catch (Exception ex)
            {
                Logger.Warning("Failed to handle digital ID status change:", ex);
            }
        }

        /// <inheritdoc />
        protected override async void OnStatusCheckStatusChanged(long[] recordIDs)
        {
            try
            {
                var dataIndex = await GetDataIndexAsync().ConfigureAwait(false);
                NotifyDataViewsAboutModifiedRecords(dataIndex, recordIDs);
            }
            catch (Exception ex)
            {
                Logger.Warning("Failed to handle status check status change:", ex);
            }
        }

        protected override async void OnStatusCheckDataExpiryDateChanged(long[] recordIDs)
        {
            try
            {
                var dataIndex = await GetDataIndexAsync().ConfigureAwait(false);
                NotifyDataViewsAboutModifiedRecords(dataIndex, recordIDs);
            }
            catch (Exception ex)
            {
                Logger.Warning("Failed to handle status check expiry date change:", ex);
            }
        }

        /// <inheritdoc cref="IProject.ApplyTriggersAsync" />
        public override Task<bool> ApplyTriggersAsync(TriggerCondition condition, IEnumerable<long> recordIDs,
            IDictionary<string, string> arguments = null)
        {
            Logger.Info("Applying {0} triggers to records [{1}], arguments: [{2}].", condition,
                string.Join(", ", recordIDs),
                arguments != null ? string.Join(", ", arguments.Select(kv => $"'{kv.Key}': '{kv.Value}'")) : "");

            return Task.Run(() =>
            {
                try
                {
                    // Only this public entry raises TriggerApplied; calls from adding records or
                    // images pass false.
                    return ApplyTriggers(condition, recordIDs, arguments, true);
                }
                catch (Exception ex)
                {
                    Logger.Warning("Failed to apply triggers:", ex);

                    if (ex is ProjectException)
                        throw;

                    throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
                }
            });
        }

        /// <summary>
        /// Evaluates the triggers of one condition for each record and writes the results, with one
        /// transaction per data source. Returns true at once when there are none.
        /// </summary>
        private bool ApplyTriggers(TriggerCondition condition, IEnumerable<long> recordIDs,
            IDictionary<string, string> arguments = null, bool raiseTriggersAppliedEvent = false)
        {
            var projectConfiguration = GetProjectConfigurationAsync().Result;
            var dataIndex = GetDataIndexAsync().Result;
            var dataStoresByIDs = GetDataStoresAsync().Result;
            var triggers = projectConfiguration.Triggers[condition];
            if (!triggers.Any())
            {
                return true;
            }

            try
            {
                // Triggers are grouped by data source and then by table, so each table row gets
                // one insert or update carrying all its trigger columns.
                var triggersByDataSource = triggers.ToLookup(trigger => trigger.Column.Table.DataSource, trigger => trigger);

                var dataIndexRecords = recordIDs.Select(recordID => dataIndex.GetDataIndexRecord(recordID)).ToArray();

                foreach (var dataSourceTriggers in triggersByDataSource)
                {
                    var dataSource = dataSourceTriggers.Key;
                    var dataStore = dataStoresByIDs[dataSource.ID];
                    IDataStoreTransaction localTransaction = null;
                    // Counter state is written to the local project store, so a remote source
                    // needs a second transaction there. For the local source the counter update
                    // shares the main transaction.
                    if (dataSource.DatabaseType != DatabaseType.LocalProject)
                    {
                        var localDataSourceID = projectConfiguration.DataSources.First(dSource => dSource.DatabaseType == DatabaseType.LocalProject).ID;
                        var localDataStore = dataStoresByIDs[localDataSourceID];
                        localTransaction = localDataStore.BeginTransaction();
                    }

                    IDataStoreTransaction transaction = dataStore.BeginTransaction();
                    try
                    {
                        // using accepts a null localTransaction.
                        using (localTransaction)
                        {
                            var triggersByTable = dataSourceTriggers.GroupBy(dataSourceTrigger => dataSourceTrigger.Column.Table);
                            foreach (var tableTriggers in triggersByTable)
                            {
                                var table = tableTriggers.Key;

                                // Uses the table's own row key or, for a linked table without a
                                // row yet, the parent link value as its new key.
                                var rowIDs = dataIndexRecords.Select(dataIndexRecord => dataIndexRecord[table.PrimaryColumn] ?? dataIndexRecord[table.ParentLinkColumn]).ToArray();
                                foreach (var rowID in rowIDs)
                                {
                                    var isNew = transaction.SelectData(new SelectDataCommand(table.TableName,
                                        new[] { table.PrimaryColumn.ColumnName },
                                        filter: Operation.Equal(new Identifier(table.PrimaryColumn.ColumnName), rowID)))
                                    .Rows.Count == 0;

                                    // Evaluated per row, so counters advance per record. Example:
                                    // state 10 and value 1 give three records 11, 12 and 13.
                                    var values = tableTriggers.ToDictionary(trigger => trigger.Column.ColumnName,
                                        trigger => GetTriggerResult(trigger, localTransaction ?? transaction, arguments));

                                    if (isNew)
                                    {
                                        values[table.PrimaryColumn.ColumnName] = rowID;
                                        transaction.InsertData(new InsertDataCommand(table.TableName, values));
                                    }
                                    else
                                    {
                                        transaction.UpdateData(new UpdateDataCommand(table.TableName, values,
                                            Operation.Equal(new Identifier(table.PrimaryColumn.ColumnName), rowID)));
                                    }
                                }
                            }

                            // Local counter state is committed before the target rows.
                            localTransaction?.Commit();
                            transaction.Commit();
                        }
                    }
                    finally
                    {
                        if (transaction != null)
                        {
                            transaction.Dispose();
                        }
                    }
                }

                var recordIDsArray = recordIDs.ToArray();
                dataIndex.EditRecords(recordIDsArray);
                if (raiseTriggersAppliedEvent)
                {
                    RaiseTriggerApplied(recordIDsArray);
                }

                NotifyDataViewsAboutModifiedRecords(dataIndex, recordIDsArray);

                return true;
            }
            catch (Exception ex)
            {
                Logger.Warning($"Failed to apply {condition} trigger to records [{string.Join(", ", recordIDs)}]:", ex);
                throw new ProjectException(GetProjectError(ex, ProjectError.Unknown), innerException: ex);
            }
        }

        private object GetTriggerResult(Trigger trigger, IDataStoreTransaction localTransaction, IDictionary<string, string> arguments = null)
        {
            switch (trigger.Action)
            {
                case TriggerAction.SetCounterValue:

                    long state;
                    // State is advanced in memory under a lock before the row is written, and a
                    // failed commit does not roll it back.
                    lock (trigger) state = trigger.State += trigger.Value;

                    localTransaction.UpdateData(new UpdateDataCommand(DB.Triggers_Table, new Dictionary<string, object>()
                    {
                    { DB.Triggers_Table.State_Column, state }
                    }, Operation.Equal(new Identifier(DB.Triggers_Table.Id_Column), trigger.ID)));

                    return state;

                case TriggerAction.SetRandomNumber:

                    // Next excludes its upper bound, so 1 is added to include the maximum.
                    // Computing in long avoids overflow, and the clamp means int.MaxValue itself
                    // is never drawn. Example: min 1 and max 6 give Next(1, 7), with values 1 to
                    // 6.
                    lock (_random) return _random.Next(trigger.MinimumRandomValue, (int)Math.Min(trigger.MaximumRandomValue + 1L, int.MaxValue));

                case TriggerAction.SetCurrentDate:

                    // Local date at midnight, then shifted by the increment. AddMonths clamps the
                    // day, so one month after 31 January is the last day of February.
                    var date = DateTime.Now.Date;
                    if (trigger.DateIncrementValue != 0)
                    {
                        switch (trigger.DateIncrementUnit)
                        {
                            case DateUnit.Days:
                                date = date.AddDays(trigger.DateIncrementValue);
                                break;
                            case DateUnit.Weeks:
                                // Weeks are converted to days.
                                date = date.AddDays(trigger.DateIncrementValue * 7);
                                break;
                            case DateUnit.Months:
                                date = date.AddMonths((int)trigger.DateIncrementValue);
                                break;
                            case DateUnit.Years:
                                date = date.AddYears((int)trigger.DateIncrementValue);
                                break;
                        }
                    }

                    return date;

                case TriggerAction.AddValue:

                    // Returns an expression built from the current column value rather than a
                    // value, so a null column counts as 0.
                    return Operation.Add(Operation.Coalesce(new Identifier(trigger.Column.ColumnName), 0), trigger.Value);

                case TriggerAction.SetConstantValue:

                    return trigger.GetConstantValue();

                case TriggerAction.SetCardSerialNumber:

                    if (arguments != null
                        && arguments.TryGetValue(CardContextProperties.SerialNumber, out var cardSerialNumber))
                    {
                        if (trigger.InvertCardSerialNumber)
                        {
                            cardSerialNumber = ProjectBase.InvertCardSerialNumber(cardSerialNumber);
                        }

                        if (trigger.UseDecimalCardSerialNumberFormat)
                        {
                            var rawBytes = ProjectBase.ParseHexString(cardSerialNumber);
                            // BigInteger reads bytes little-endian as two's complement, and the
                            // extra zero byte on top keeps the value non-negative. Example: {0xFF}
                            // alone is -1, while {0xFF, 0x00} is 255.
                            var rawBytesPositive = rawBytes.Concat(new byte[] { 0 }).ToArray();

                            var value = new BigInteger(rawBytesPositive);

                            return value.ToString();
                        }

                        return cardSerialNumber;
                    }

                    break;

                case TriggerAction.SetCardNumberField:

                    if (arguments != null
                        && arguments.TryGetValue(trigger.CardNumberFieldName, out var numberFieldValue))
                    {
                        // Convert.ToInt64 throws FormatException on a non-numeric argument, which
                        // fails the trigger run.
                        return Convert.ToInt64(numberFieldValue);
                    }

                    break;

                case TriggerAction.SetStatusCheckUrl:

                    if (arguments != null
                        && arguments.TryGetValue(StatusCheck.StatusCheckService.StatusCheckUrlArgumentName, out var statusCheckUrlValue))
                    {
                        return statusCheckUrlValue;
                    }

                    break;
            }

            // A missing argument yields null, so the column is set to null.
            return null;
        }

        /// <summary>
        /// Copies under the lock, so notifications run outside it and a view can unregister in the
        /// meantime.
        /// </summary>
        private ConnectProjectDataView[] GetDataViews()
        {
            lock (_activeDataViewsLock)
            {
                return _activeDataViews.ToArray();
            }
        }

        private void NotifyDataViewsAboutAddedRecords(DataIndex dataIndex, long[] addedRecordIDs)
        {
            var dataViews = GetDataViews();
            foreach (var dataView in dataViews)
            {
                // The view is recomputed from the current index, and index is each record's
                // position in it.
                var dataIndexView = dataIndex.CreateView(dataView.Filter, dataView.Order);
                var addedRecordIDsSet = new HashSet<long>(addedRecordIDs);
                var addedRecordsInfos = new Dictionary<PersonRecordInfo, int>();
                var index = 0;
                foreach (var recordInfo in dataIndexView.RecordInfos)
                {
                    if (addedRecordIDsSet.Contains(recordInfo.ID))
                    {
                        addedRecordsInfos[recordInfo] = index;
                        // Removed so that a record is reported only once.
                        addedRecordIDsSet.Remove(recordInfo.ID);
                    }

                    index++;
                }

                if (addedRecordsInfos.Any())
                {
                    dataView.ModifyRecordIDs(addedRecordsInfos, null, null);
                }
            }
        }

        private void NotifyDataViewsAboutModifiedRecords(DataIndex dataIndex, long[] modifiedRecordIDs)
        {
            var dataViews = GetDataViews();
            foreach (var dataView in dataViews)
            {
                var dataViewRecordIDs = new HashSet<long>(dataView.RecordInfos.Select(recordInfo => recordInfo.ID));

                var dataIndexView = dataIndex.CreateView(dataView.Filter, dataView.Order);
                var modifiedRecordIDsSet = new HashSet<long>(modifiedRecordIDs);
                var addedRecordsInfos = new Dictionary<PersonRecordInfo, int>();
                var modifiedRecordsInfos = new Dictionary<PersonRecordInfo, int>();
                var index = 0;
                foreach (var recordInfo in dataIndexView.RecordInfos)
                {
                    // A record already in the view is reported as modified; one new to the view is
                    // reported as added.
                    if (modifiedRecordIDsSet.Contains(recordInfo.ID))
                    {
                        if (dataViewRecordIDs.Contains(recordInfo.ID))
                        {
                            modifiedRecordsInfos[recordInfo] = index;
                        }
                        else
                        {
                            addedRecordsInfos[recordInfo] = index;
                        }

                        modifiedRecordIDsSet.Remove(recordInfo.ID);
                    }

                    index++;
                }

                // IDs left over are no longer in the view after the change, and this can include
                // IDs the view never held.
                long[] removedRecordIDs = modifiedRecordIDsSet.ToArray();

                if (addedRecordsInfos.Any() || modifiedRecordsInfos.Any() || removedRecordIDs.Any())
                {
                    dataView.ModifyRecordIDs(addedRecordsInfos, modifiedRecordsInfos, removedRecordIDs);
                }
            }
        }

        private void NotifyDataViewsAboutDeletedRecords(long[] removedRecordIDs)
        {
            var dataViews = GetDataViews();
            foreach (var dataView in dataViews)
            {
                var dataViewRecordIDs = new HashSet<long>(dataView.RecordInfos.Select(recordInfo => recordInfo.ID));

                // Only IDs the view currently holds are passed on.
                var removedRecordIDsFromView = removedRecordIDs.Where(recordID => dataViewRecordIDs.Contains(recordID)).ToArray();

                if (removedRecordIDsFromView.Any())
                {
                    dataView.ModifyRecordIDs(null, null, removedRecordIDsFromView);
                }
            }
        }

        private Task<DataIndex> GetDataIndexAsync()
        {
            lock (_dataIndexLock)
            {
                // Created lazily, and a faulted task is replaced so the next call retries.
                if (_getDataIndexTask == null || _getDataIndexTask.IsFaulted)
                {
                    _getDataIndexTask = InitializeDataIndexAsync();
                }
            }

            return _getDataIndexTask;
        }

        private Task<DataIndex> InitializeDataIndexAsync()
        {
            return Task.Run<DataIndex>(() =>
            {
                var projectConfiguration = GetProjectConfigurationAsync().Result;
                var dataStores = GetDataStoresAsync().Result;
                var dataIndex = new DataIndex(projectConfiguration.PersonRecordDefinition, projectConfiguration.CardDesignLinkConfiguration,
                    projectConfiguration.DataSources, dataStores, Logger);
                dataIndex.Initialize();
                // ReloadDataIndexAsync detaches these handlers from the index it replaces.
                dataIndex.NewRecordsDetected += DataIndex_NewRecordsDetected;
                dataIndex.RemovedRecordsDetected += DataIndex_RemovedRecordsDetected;
                return dataIndex;
            });
        }

        private Task<DataIndex> ReloadDataIndexAsync()
        {
            lock (_dataIndexLock)
            {
                if (_getDataIndexTask != null)
                {
                    // Detaches the old index's events once its task ends, because the old task can
                    // still be running.
                    _getDataIndexTask.ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                        {
                            // Marks the old task's exception as handled, so it does not surface as
                            // an unobserved task exception.
                            t.Exception.Handle(ex => true);
                            return;
                        }

                        var oldDataIndex = t.Result;
                        if (oldDataIndex == null)
                            return;

                        oldDataIndex.NewRecordsDetected -= DataIndex_NewRecordsDetected;
                        oldDataIndex.RemovedRecordsDetected -= DataIndex_RemovedRecordsDetected;
                    });
                }

                // The new index starts loading at once, without waiting for the old one.
                _getDataIndexTask = InitializeDataIndexAsync();
            }

            return _getDataIndexTask;
        }

        private void DataIndex_NewRecordsDetected(DataIndex dataIndex, long[] recordIDs)
        {
            RaiseRecordsAdded(recordIDs);
        }

        private void DataIndex_RemovedRecordsDetected(DataIndex dataIndex, long[] recordIDs)
        {
            RaiseRecordsDeleted(recordIDs);
        }

        private Task<IDictionary<long, IDataStore>> GetDataStoresAsync()
        {
            lock (_dataStoresLock)
            {
                // OnProjectConfigurationChanged resets this to null when data sources change.
                if (_getDataStoresTask == null || _getDataStoresTask.IsFaulted)
                {
                    _getDataStoresTask = Task.Run(async () =>
                    {
                        var projectConfiguration = await GetProjectConfigurationAsync();
                        var dataStoresByIDs = CreateDataStores(projectConfiguration);

                        return dataStoresByIDs;
                    });
                }
            }

            return _getDataStoresTask;
        }

        private IDictionary<long, IDataStore> CreateDataStores(ProjectConfiguration projectConfiguration)
        {
            return projectConfiguration.DataSources.ToDictionary(dataSource => dataSource.ID, dataSource => CreateDataStore(dataSource));
        }

        private IDataStore CreateDataStore(DataSourceConfiguration dataSource)
        {
            if (dataSource.DatabaseType == DatabaseType.LocalProject)
            {
                // The local project always shares the one local data store, while every other
                // source gets a new store per call.
                return _localDataStore;
            }

            return LocalConnectEnvironment.CreateDataStore(dataSource, Logger);
        }

        private Task<IDictionary<BiometricImageType, IFileStore>> GetImageFileStoresAsync()
        {
            lock (_imageFileStoresLock)
            {
                if (_getImageFileStoresTask == null || _getImageFileStoresTask.IsFaulted)
                {
                    _getImageFileStoresTask = Task.Run(async () =>
                    {
                        var projectConfiguration = await GetProjectConfigurationAsync();
                        var dataStores = await GetDataStoresAsync();
                        var fileStoresByImageTypes = CreateImageFileStores(projectConfiguration, dataStores);

                        return fileStoresByImageTypes;
                    });
                }
            }

            return _getImageFileStoresTask;
        }

        private Task<IDictionary<BiometricImageType, IFileStore>> ReloadImageFileStoresAsync()
        {
            lock (_imageFileStoresLock)
            {
                // Replaced unconditionally, unlike in GetImageFileStoresAsync.
                _getImageFileStoresTask = Task.Run(async () =>
                {
                    var projectConfiguration = await GetProjectConfigurationAsync();
                    var dataStores = await GetDataStoresAsync();
                    var fileStoresByImageTypes = CreateImageFileStores(projectConfiguration, dataStores);

                    return fileStoresByImageTypes;
                });
            }

            return _getImageFileStoresTask;
        }

        private IDictionary<BiometricImageType, IFileStore> CreateImageFileStores(ProjectConfiguration projectConfiguration,
            IDictionary<long, IDataStore> dataStores)
        {
            var fileStores = projectConfiguration.ImageSources.ToDictionary(imageSource => imageSource.ImageType,
                imageSource => CreateImageFileStore(imageSource, dataStores));
            return fileStores;
        }

        private IFileStore CreateImageFileStore(ImageSourceConfiguration imageSource, IDictionary<long, IDataStore> dataStores)
        {
            switch (imageSource.SourceType)
            {
                case ImageSourceType.Local:
                    return _localFileStore;

                case ImageSourceType.Path:
                    {
                        return new FileSystemFileStore(imageSource.UrlPrefix);
                    }

                case ImageSourceType.Url:
                    {
                        return new WebServerFileStore(imageSource.UrlPrefix);
                    }
                case ImageSourceType.Blob:
                    {
                        var table = imageSource.Column.Table;
                        // Blob images are read from the image table through the data store of its
                        // source.
                        return new DatabaseFileStore(dataStores[table.DataSource.ID],
                            table.TableName, table.PrimaryColumn.ColumnName, imageSource.Column.ColumnName);
                    }

                default:
                    throw new NotSupportedException(string.Format("Unknown image store type: {0}.", imageSource.SourceType));
            }
        }

        internal override object GetExternalRecordID(long recordID)
        {
            return GetDataIndexAsync().Result.GetActualRecordID(recordID);
        }

        /// <summary>
        /// Yields the primary table first. Adding relies on that order, and deleting reverses it.
        /// </summary>
        private static IEnumerable<TableConfiguration> AllLinkedTables(ProjectConfiguration projectConfiguration)
        {
            yield return projectConfiguration.PrimaryTable;

            foreach (var table in projectConfiguration.GetLinkedTables(projectConfiguration.PrimaryTable, true))
            {
                yield return table;
            }
        }
    }
}
