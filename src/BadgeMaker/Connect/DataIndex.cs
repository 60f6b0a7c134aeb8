/*
 * Keeps an in-memory index of person records that spans a primary table and a tree of linked
 * tables, possibly in several data stores, so views can be filtered and sorted without loading
 * full records. GetSortedDataIndexRecords does the core work: it walks the table tree level by
 * level, joins rows through parent link values, applies sorting and filter flags, and hands the
 * result to GetRecordInfos for version, status and card design data. Initialize must run first;
 * later calls update the shared lookup and full view under one reader-writer lock. String record
 * IDs are mapped to sequential numeric IDs, which are stored in the local project store.
 */
using BadgeMaker.Configuration;
using BadgeMaker.DigitalIDs;
using Common;
using Data.DataStores;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Commands;
using Data.DataStores.Querying.Definitions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace BadgeMaker.Connect
{
    /// <summary>
    /// Initialize must be called before IndexOf, AddRecords or EditRecords, because they read
    /// _recordInfos and _dataIndexRecordDefinition, which only Initialize sets.
    /// </summary>
    internal class DataIndex
    {

        #region Members

        // constructor params
        private PersonRecordDefinition _personRecordDefinition;
        /// <summary>
        /// GetRecordInfos reads IsAutomaticLinkingEnabled to choose between the local card table
        /// and a configured card design column.
        /// </summary>
        private CardDesignLinkConfiguration _cardDesignLinkConfiguration;
        /// <summary>
        /// ResolveColumn, GetPrimaryTable and GetLinkedTables search these in array order, so when
        /// several tables or columns could match, the first one wins.
        /// </summary>
        private DataSourceConfiguration[] _dataSourceConfigurations;
        /// <summary>
        /// Keyed by data source ID, which lets each table find its store through
        /// table.DataSource.ID.
        /// </summary>
        private IDictionary<long, IDataStore> _dataStores;
        /// <summary>
        /// Holds the Person, Card and ExternalIdMapping tables that GetRecordInfos and the ID
        /// mapping methods read and write.
        /// </summary>
        private IDataStore _localDataStore;
        private Logging.ILogger _logger;

        /// <summary>
        /// Maps numeric record ID to its index record; reads and writes go through _recordsLock.
        /// </summary>
        private Dictionary<long, DataIndexRecord> _recordLookup;
        /// <summary>
        /// Sets the order of FullView. Initialize replaces it with sorted results, while AddRecords
        /// appends new entries at the end without re-sorting.
        /// </summary>
        private PersonRecordInfo[] _recordInfos;
        /// <summary>
        /// Built by Initialize from the table tree with no filter rules; AddRecords and EditRecords
        /// reuse it.
        /// </summary>
        private DataIndexRecordDefinition _dataIndexRecordDefinition;
        /// <summary>
        /// Maps an external string ID to its local numeric ID. _numericIDMapping is the reverse
        /// direction, and both are updated together.
        /// </summary>
        private Dictionary<string, long> _actualIDMapping;
        private Dictionary<long, string> _numericIDMapping;
        /// <summary>
        /// Lets LoadExternalMappingIDs read the persisted mapping table once, the first time a
        /// string ID is seen.
        /// </summary>
        private bool _externalMappingIDsLoaded;

        #endregion

        #region Events

        /// <summary>
        /// CreateView raises this with the numeric IDs it found that were not yet in _recordLookup.
        /// </summary>
        public event Action<DataIndex, long[]> NewRecordsDetected;

        /// <summary>
        /// Copying the delegate to a local means a handler removed between the null check and the
        /// call cannot cause a null reference.
        /// </summary>
        private void RaiseNewRecordsDetected(long[] recordIDs)
        {
            var outerEventHandler = NewRecordsDetected;
            if (outerEventHandler != null)
            {
                outerEventHandler(this, recordIDs);
            }
        }

        /// <summary>
        /// Raised only after an unfiltered CreateView query, since a filtered query cannot show
        /// that a record is gone.
        /// </summary>
        public event Action<DataIndex, long[]> RemovedRecordsDetected;

        private void RaiseRemovedRecordsDetected(long[] recordIDs)
        {
            var outerEventHandler = RemovedRecordsDetected;
            if (outerEventHandler != null)
            {
                outerEventHandler(this, recordIDs);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Guards _recordLookup, _recordInfos and FullView replacement. ReaderWriterLockSlim does
        /// not allow recursion by default, so code that holds the write lock must not call
        /// GetDataIndexRecord.
        /// </summary>
        private ReaderWriterLockSlim _recordsLock = new ReaderWriterLockSlim();

        public bool IsInitialized { get; private set; }
        /// <summary>
        /// True only while Initialize runs inside the write lock, and reset in its finally block.
        /// </summary>
        public bool IsInitializing { get; private set; }
        /// <summary>
        /// Rebuilt from _recordInfos, with no filter or sort, by every method that changes the
        /// record set.
        /// </summary>
        public DataIndexView FullView { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Throws if no data source has DatabaseType.LocalProject, or if dataStores has no entry
        /// for that source's ID.
        /// </summary>
        public DataIndex(PersonRecordDefinition personRecordDefinition, CardDesignLinkConfiguration cardDesignLinkConfiguration, IEnumerable<DataSourceConfiguration> dataSourceConfigurations, IDictionary<long, IDataStore> dataStores, Logging.ILogger logger)
        {
            _personRecordDefinition = personRecordDefinition;
            _cardDesignLinkConfiguration = cardDesignLinkConfiguration;
            // A null collection becomes empty. The local store lookup below still needs a
            // LocalProject source, so a null value makes the constructor throw.
            _dataSourceConfigurations = dataSourceConfigurations != null ? dataSourceConfigurations.ToArray() : new DataSourceConfiguration[0];
            // The dictionary is copied, so the caller adding or removing entries later does not
            // change this index.
            _dataStores = dataStores != null ? dataStores.ToDictionary(kv => kv.Key, kv => kv.Value) : new Dictionary<long, IDataStore>();

            // Figure out which data store is local
            _localDataStore = _dataStores[_dataSourceConfigurations.First(dataSource => dataSource.DatabaseType == DatabaseType.LocalProject).ID];

            _logger = logger;

            _recordLookup = new Dictionary<long, DataIndexRecord>();
            _actualIDMapping = new Dictionary<string, long>();
            _numericIDMapping = new Dictionary<long, string>();
        }

        #endregion

        #region Methods

        #region Public

        /// <summary>
        /// Loads the unfiltered, unsorted index and replaces the lookup, record infos, record
        /// definition and full view all at once. If the token is cancelled or the load throws,
        /// IsInitialized keeps its previous value.
        /// </summary>
        public void Initialize(CancellationToken? cancellationToken = null)
        {
            try
            {
                // The write lock is held for the whole data store query, so readers such as
                // GetDataIndexRecord block until the index is complete.
                using (Locking.Write(_recordsLock))
                {
                    IsInitializing = true;

                    var sortedResult = GetSortedDataIndexRecords(null, null, cancellationToken);

                    _recordLookup = sortedResult.DataIndexRecordLookup;
                    _recordInfos = sortedResult.SortedRecordInfos;
                    _dataIndexRecordDefinition = sortedResult.RecordDefinition;
                    FullView = new DataIndexView(this, null, null, _recordInfos, _recordInfos.Length);

                    IsInitialized = true;
                }
            }
            finally
            {
                // Runs even when the load throws or is cancelled, so IsInitializing never stays
                // true after a failure.
                IsInitializing = false;
            }
        }

        /// <summary>
        /// Runs the query without holding the lock and then merges the results into _recordLookup.
        /// The returned view is separate, and FullView and _recordInfos are left unchanged.
        /// </summary>
        public DataIndexView CreateView(Operation filter, OrderTerm sortOrder, CancellationToken? cancellationToken = null)
        {
            var sortedResult = GetSortedDataIndexRecords(filter, sortOrder, cancellationToken);
            // Every CreateView call doubles as a refresh. New IDs are added and, for an unfiltered
            // view, missing IDs are removed, with events raised to match.
            DetectExternalRecordChanges(sortedResult.DataIndexRecordLookup, filter);

            var recordInfos = sortedResult.SortedRecordInfos;
            return new DataIndexView(this, filter, sortOrder, recordInfos, recordInfos.Length);
        }

        /// <summary>
        /// Builds full PersonRecord objects for the given numeric IDs. It queries the primary table
        /// and then each linked table with an IN filter on the key values already held in the index
        /// records.
        /// </summary>
        public IEnumerable<PersonRecord> LoadRecords(IEnumerable<long> recordIDs)
        {
            var primaryTable = GetPrimaryTable();
            // GetAllLinkedTables yields each parent before its descendants, so a parent's link
            // values are registered before any child table's rows are matched against them.
            var allTables = new[] { primaryTable }.Concat(GetAllLinkedTables(primaryTable)).ToArray();

            DataIndexRecord[] dataIndexRecords = null;
            using (Locking.Read(_recordsLock))
            {
                // IDs missing from the index are dropped here, so they produce no record in the
                // result.
                dataIndexRecords = recordIDs
                    .Where(recordID => _recordLookup.ContainsKey(recordID))
                    .Select(recordID => _recordLookup[recordID])
                    .ToArray();
            }

            var personRecords = new Dictionary<long, PersonRecord>();
            // Keyed by column ID. Each inner dictionary maps a key value in that column to the
            // PersonRecord it belongs to, which is how a child row finds its record through its
            // parent's link column.
            var tableColumnRecordLookup = new Dictionary<long, Dictionary<object, PersonRecord>>();
            tableColumnRecordLookup[primaryTable.PrimaryColumn.ID] = new Dictionary<object, PersonRecord>();

            foreach (var table in allTables)
            {
                // Loads the primary key, every non-hidden column and, for local project tables,
                // the version column, which the record needs even when it is hidden.
                var columns = table.Columns
                    .Where(column => column == table.PrimaryColumn || column.Permission != ColumnPermission.Hidden || table.DataSource.DatabaseType == DatabaseType.LocalProject && column.ColumnName == DB.Person_Table.Version_Column)
                    .Select(column => column.ColumnName)
                    .ToArray();
                // Each index record stores this table's key value for its person. A null means no
                // linked row, so that record is left out of this table's query.
                var recordIDsForTable = dataIndexRecords.Select(dataIndexRecord => dataIndexRecord[table.PrimaryColumn]).Where(id => id != null).ToArray();

                if (recordIDsForTable.Any())
                {
                    var joinFilter = Operation.In(new Identifier(table.PrimaryColumn.ColumnName), recordIDsForTable);

                    var loadDataTable = LoadDataFromTable(
                        table: table,
                        columns: columns,
                        filterColumns: null,
                        joinFilter: joinFilter,
                        orderTerm: null,
                        selection: null
                    );

                    // Only primary table rows create PersonRecord objects. Rows from linked tables
                    // fill in records that already exist.
                    if (table == primaryTable)
                    {
                        var primaryRecordLookup = tableColumnRecordLookup[primaryTable.PrimaryColumn.ID];
                        foreach (DataRow row in loadDataTable.Rows)
                        {
                            var id = ParseRowID(row[primaryTable.PrimaryColumn.ColumnName]);
                            var numericID = GetNumericRecordID(id);
                            // Version starts at 0 and is set below from the version column when
                            // the table belongs to the local project.
                            var record = new PersonRecord(numericID, 0, _personRecordDefinition);
                            personRecords[numericID] = record;
                            primaryRecordLookup[id] = record;
                        }
                    }

                    // The primary table matches rows by its own key. A linked table matches them
                    // by the parent's link column, whose values equal this table's key.
                    var recordLookup = tableColumnRecordLookup[table == primaryTable ? table.PrimaryColumn.ID : table.ParentLinkColumn.ID];
                    // These are the columns in this table that child tables link to. Their lookups
                    // must exist before rows are read so each row can register its link values.
                    var linkingColumns = GetLinkedTables(table).Select(linkedTable => linkedTable.ParentLinkColumn).ToArray();
                    foreach (var linkingColumn in linkingColumns)
                    {
                        if (!tableColumnRecordLookup.ContainsKey(linkingColumn.ID))
                        {
                            tableColumnRecordLookup[linkingColumn.ID] = new Dictionary<object, PersonRecord>();
                        }
                    }

                    var usingExternalMapping = table.DataSource.DatabaseType == DatabaseType.LocalProject;
                    var versionColumn = usingExternalMapping
                        ? table.Columns.FirstOrDefault(column => column.ColumnName == DB.Person_Table.Version_Column)
                        : null;

                    foreach (DataRow row in loadDataTable.Rows)
                    {
                        var id = ParseRowID(row[table.PrimaryColumn.ColumnName]);
                        // Local project tables store numeric local IDs, so the row ID is mapped
                        // back to the external ID that the parent link values use as keys.
                        var actualID = usingExternalMapping ? GetActualRecordID(Convert.ToInt64(id)) : id;
                        var record = recordLookup[actualID];

                        // Hidden columns are loaded (the key and the version) but are not copied
                        // into the record.
                        foreach (var column in table.Columns.Where(column => column.Permission != ColumnPermission.Hidden))
                        {
                            record[column] = row[column.ColumnName];
                        }

                        if (usingExternalMapping)
                        {
                            record.Version = Convert.ToInt64(row[versionColumn.ColumnName]);
                        }

                        foreach (var linkingColumn in linkingColumns)
                        {
                            // Registers this row's link values so that matching rows in child
                            // tables resolve to the same PersonRecord.
                            var linkID = ParseRowID(row[linkingColumn.ColumnName]);
                            if (linkID != null)
                            {
                                tableColumnRecordLookup[linkingColumn.ID][linkID] = record;
                            }
                        }
                    }
                }
            }

            // Results follow the caller's ID order. IDs whose primary row was not loaded are
            // skipped, so the result can be shorter than the input.
            return recordIDs
                .Where(recordID => personRecords.ContainsKey(recordID))
                .Select(recordID => personRecords[recordID])
                .ToArray();
        }

        /// <summary>
        /// A linear scan over the full view order that returns -1 when the ID is absent; it depends
        /// on Initialize having set _recordInfos.
        /// </summary>
        public int IndexOf(long recordID)
        {
            for (int i = 0; i < _recordInfos.Length; i++)
            {
                if (_recordInfos[i].ID == recordID)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Takes actual IDs, which may be external strings, and maps them to numeric IDs, creating
        /// and persisting new mappings if needed. It then indexes them and appends them to the full
        /// view.
        /// </summary>
        public long[] AddRecords(IEnumerable<object> recordIDs)
        {
            var numericIDs = recordIDs.Select(recordID => GetNumericRecordID(recordID)).ToArray();
            // The data store query runs before the write lock is taken, so readers are not blocked
            // during it.
            var loadedRecords = LoadDataIndexRecords(_dataIndexRecordDefinition, numericIDs);
            using (Locking.Write(_recordsLock))
            {
                // Version, status and card design data are read from the local store while the
                // write lock is held.
                var newRecordInfos = GetRecordInfos(numericIDs);
                _recordInfos = _recordInfos.Concat(newRecordInfos).ToArray();
                foreach (var kv in loadedRecords)
                {
                    _recordLookup[kv.Key] = kv.Value;
                }
                FullView = new DataIndexView(this, null, null, _recordInfos, _recordInfos.Length);
            }
            return numericIDs;
        }

        /// <summary>
        /// Reloads index data for records that are already indexed. IDs that no longer match the
        /// primary table are not returned by the load and so are skipped.
        /// </summary>
        public void EditRecords(IEnumerable<long> recordIDs)
        {
            var loadedRecords = LoadDataIndexRecords(_dataIndexRecordDefinition, recordIDs);
            using (Locking.Write(_recordsLock))
            {
                foreach (var loadedRecordKeyValuePair in loadedRecords)
                {
                    // Throws KeyNotFoundException if a reloaded ID was never added to the index.
                    var existingRecord = _recordLookup[loadedRecordKeyValuePair.Key];
                    var newRecord = loadedRecordKeyValuePair.Value;
                    foreach (var column in _dataIndexRecordDefinition.Columns)
                    {
                        // Values are copied into the existing object, so instances already handed
                        // out by GetDataIndexRecord show the new link values and filter flags.
                        existingRecord[column] = newRecord[column];
                    }
                }
                // Record infos are not reloaded here, so version and status in the full view keep
                // their earlier values.
                FullView = new DataIndexView(this, null, null, _recordInfos, _recordInfos.Length);
            }
        }

        /// <summary>
        /// Removes records from both the full view order and the lookup. IDs that are not present
        /// are ignored.
        /// </summary>
        public void RemoveRecords(IEnumerable<long> recordIDs)
        {
            using (Locking.Write(_recordsLock))
            {
                // The hash set keeps the filter over _recordInfos at one lookup per entry rather
                // than a scan of recordIDs for each.
                var recordIDsSet = new HashSet<long>(recordIDs);
                _recordInfos = _recordInfos.Where(recordInfo => !recordIDsSet.Contains(recordInfo.ID)).ToArray();
                foreach (var recordID in recordIDs)
                {
                    _recordLookup.Remove(recordID);
                }
                FullView = new DataIndexView(this, null, null, _recordInfos, _recordInfos.Length);
            }
        }

        #endregion

        #region Internal

        /// <summary>
        /// Returns null instead of throwing for unknown IDs, and takes the read lock so it can run
        /// alongside other readers.
        /// </summary>
        internal DataIndexRecord GetDataIndexRecord(long recordID)
        {
            using (Locking.Read(_recordsLock))
            {
                if (!_recordLookup.ContainsKey(recordID)) return null;
                return _recordLookup[recordID];
            }
        }

        #endregion

        #region Private

        /// <summary>
        /// Runs one single-table select with no joins. Named columns come first in the result, then
        /// any filter expressions aliased as computed columns.
        /// </summary>
        private DataTable LoadDataFromTable(TableConfiguration table, IEnumerable<string> columns, IDictionary<string, Operation> filterColumns, Operation joinFilter, OrderTerm orderTerm, Selection selection)
        {
            var dataStore = _dataStores[table.DataSource.ID];

            var resultColumns = new IResultColumn[0];
            if (columns != null && columns.Any())
            {
                // An empty or null column list adds nothing, so the select may carry only the
                // filter aliases.
                resultColumns = resultColumns.Concat(columns.Select(column => new Identifier(column))).ToArray();
            }
            if (filterColumns != null && filterColumns.Any())
            {
                // Each alias becomes a result column whose value is the database's evaluation of
                // that rule for the row.
                resultColumns = resultColumns.Concat(filterColumns.Select(kv => new ExpressionAlias(kv.Key, kv.Value))).ToArray();
            }

            var ordering = orderTerm != null
                ? new Ordering(orderTerm)
                : null;

            // joinFilter is the only WHERE condition. Index loads pass null and so read every row
            // of the table.
            var dataTable = dataStore.SelectData(new SelectDataCommand(
                from: table.TableName,
                columns: resultColumns,
                joins: null,
                filter: joinFilter,
                order: ordering,
                selection: selection,
                distinct: false,
                grouping: null
            ));

            return dataTable;
        }

        /// <summary>
        /// Loads key and link columns plus one computed match column per filter rule that belongs
        /// to this table. Rules for other tables are ignored here.
        /// </summary>
        private DataTable LoadIndexDataFromTable(TableConfiguration table, IEnumerable<ColumnConfiguration> requiredColumns, IDictionary<long, Operation[]> filterRulesPerTable = null, OrderTerm sortOrder = null)
        {
            var columns = requiredColumns.Select(column => column.ColumnName).ToArray();

            var filterColumns = new Dictionary<string, Operation>();
            if (filterRulesPerTable != null && filterRulesPerTable.ContainsKey(table.ID))
            {
                for (var i = 0; i < filterRulesPerTable[table.ID].Length; i++)
                {
                    var filterRule = filterRulesPerTable[table.ID][i];
                    // The alias encodes the table ID and the rule's position, for example table 7
                    // with two rules gives matches_filter_7_0 and matches_filter_7_1.
                    // GetSortedDataIndexRecords reads them back by the same name, so the two
                    // formats must stay in step.
                    filterColumns["matches_filter_" + table.ID + "_" + i] = filterRule;
                }
            }

            // Filters are never sent as WHERE clauses. Every row is returned with its match flags,
            // and records are pruned later by MatchesFilter.
            return LoadDataFromTable(table, columns, filterColumns, null, sortOrder, null);
        }

        /// <summary>
        /// Reloads index records for specific numeric IDs by running the full pipeline with an IN
        /// filter on the primary key. The result is keyed by numeric ID.
        /// </summary>
        private IDictionary<long, DataIndexRecord> LoadDataIndexRecords(DataIndexRecordDefinition recordDefinition, IEnumerable<long> recordIDs)
        {
            // Uses the first property whose table is primary. The column is qualified with its
            // table name so ResolveColumn can place the IN rule on the primary table.
            var primaryColumn = _personRecordDefinition.Properties.Select(column => column.Table).FirstOrDefault(table => table.IsPrimary).PrimaryColumn;
            var actualIDs = recordIDs.Select(id => GetActualRecordID(id));
            var filter = Operation.In(new Identifier(primaryColumn.Table.TableName, primaryColumn.ColumnName), actualIDs);
            // The IN rule becomes a computed match column over the whole primary table, and
            // records outside the list are dropped by MatchesFilter.
            var sortedResult = GetSortedDataIndexRecords(filter, null, null);
            return sortedResult.DataIndexRecordLookup;
        }

        /// <summary>
        /// Accepts And/Or groups made only of nested operations, checked recursively, and leaf
        /// rules whose first operand is a column identifier and whose other operands contain no
        /// further identifiers.
        /// </summary>
        private static void ThrowIfFilterIsInvalid(Operation filter)
        {
            if (filter == null) return;

            if (filter.Operator == Operator.And || filter.Operator == Operator.Or)
            {
                var wrongOperands = filter.Operands.Where(operand => !(operand is Operation));
                if (wrongOperands.Any())
                {
                    throw new NotSupportedException(string.Format("Filter groups must contain valid filter expressions: {0}.", filter));
                }

                foreach (Operation operand in filter.Operands.Cast<Operation>())
                {
                    ThrowIfFilterIsInvalid(operand);
                }
            }
            else
            {
                // A leaf with no operands, or whose first operand is a literal, is rejected
                // because the rule could not be assigned to a table.
                if (!filter.Operands.Any() || !(filter.Operands.First() is Identifier))
                {
                    throw new NotSupportedException(string.Format("Filter rules must contain a reference to a column: {0}.", filter));
                }

                var columnRefOperands = filter.Operands.Skip(1).Where(operand => operand is Identifier);
                if (columnRefOperands.Any())
                {
                    throw new NotSupportedException(string.Format("Filter rules must not reference multiple columns: {0}.", filter));
                }
            }
        }

        /// <summary>
        /// Sorting is accepted only on a bare column identifier, since the sort table is found by
        /// resolving that column.
        /// </summary>
        private static void ThrowIfSortOrderIsInvalid(OrderTerm sortOrder)
        {
            if (sortOrder != null && !(sortOrder.Expression is Identifier))
            {
                throw new NotSupportedException(string.Format("Only sorting on column names is supported. Complex expressions cannot be used for sorting: {0}.", sortOrder.Expression));
            }
        }

        /// <summary>
        /// Flattens an And/Or tree into its leaf rules, depth first. For example, And(Or(a, b), c)
        /// yields a, b, c. Any group operand that is not an Operation makes Cast throw.
        /// </summary>
        private static IEnumerable<Operation> GetFilterRules(Operation filter)
        {
            if (filter.Operator == Operator.And || filter.Operator == Operator.Or)
            {
                foreach (Operation operand in filter.Operands.Cast<Operation>())
                {
                    foreach (var filterRule in GetFilterRules(operand))
                    {
                        yield return filterRule;
                    }
                }
            }
            else
            {
                yield return filter;
            }
        }

        /// <summary>
        /// Groups the filter's leaf rules by the table of the column each one references, keeping
        /// first-seen order within a table. A null filter gives an empty dictionary.
        /// </summary>
        private IDictionary<long, Operation[]> GetFilterRulesPerTable(Operation filter)
        {
            var filterRulesPerTable = new Dictionary<long, Operation[]>();

            if (filter != null)
            {
                // Distinct stops a rule that repeats in the tree from getting two match columns
                // and two flags.
                var filterRules = GetFilterRules(filter).Distinct();

                foreach (var filterRule in filterRules)
                {
                    object operand = filterRule.Operands.First();
                    // When the first operand is itself an operation wrapping a field, the column
                    // is taken from that operation's first operand, one level deep.
                    Operation fieldAggregateOperation = operand as Operation;
                    if (fieldAggregateOperation != null)
                    {
                        operand = fieldAggregateOperation.Operands.First();
                    }

                    var identifier = (Identifier)operand;
                    var column = ResolveColumn(identifier);

                    if (column == null)
                    {
                        // An unresolvable column stops the whole query, because its rule could not
                        // be evaluated against any table.
                        throw new ArgumentException("Unable to resolve column '" + identifier.ParentName + "'.'" + identifier.Name + "'.");
                    }

                    var tableID = column.Table.ID;
                    if (filterRulesPerTable.ContainsKey(tableID))
                    {
                        // Arrays are rebuilt on each append. A rule's index in this array is the
                        // index used in its match column alias.
                        filterRulesPerTable[tableID] = filterRulesPerTable[tableID].Concat(new[] { filterRule }).ToArray();
                    }
                    else
                    {
                        filterRulesPerTable[tableID] = new[] { filterRule };
                    }
                }
            }

            return filterRulesPerTable;
        }

        /// <summary>
        /// Returns the first column whose table claims the identifier through IsParentOf and whose
        /// name matches exactly, using ordinal, case-sensitive string equality. Returns null if
        /// nothing matches.
        /// </summary>
        private ColumnConfiguration ResolveColumn(Identifier identifier)
        {
            foreach (var dataSourceConfiguration in _dataSourceConfigurations)
            {
                foreach (var tableConfiguration in dataSourceConfiguration.Tables)
                {
                    if (tableConfiguration.TableName.IsParentOf(identifier))
                    {
                        foreach (var columnConfiguration in tableConfiguration.Columns)
                        {
                            if (columnConfiguration.ColumnName == identifier.Name)
                            {
                                return columnConfiguration;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first table flagged primary in configuration order, or null if none is
        /// flagged.
        /// </summary>
        private TableConfiguration GetPrimaryTable()
        {
            return _dataSourceConfigurations
                .SelectMany(dataSource => dataSource.Tables)
                .FirstOrDefault(table => table.IsPrimary);
        }

        /// <summary>
        /// Direct children only: tables whose parent link column belongs to parentTable.
        /// </summary>
        private IEnumerable<TableConfiguration> GetLinkedTables(TableConfiguration parentTable)
        {
            return _dataSourceConfigurations
                .SelectMany(dataSource => dataSource.Tables)
                .Where(table => table.ParentLinkColumn != null && table.ParentLinkColumn.Table == parentTable);
        }

        /// <summary>
        /// Pre-order depth-first walk. Each table is yielded before its own descendants.
        /// </summary>
        private IEnumerable<TableConfiguration> GetAllLinkedTables(TableConfiguration parentTable)
        {
            foreach (var linkedTable in GetLinkedTables(parentTable))
            {
                yield return linkedTable;
                foreach (var nestedTable in GetAllLinkedTables(linkedTable))
                {
                    yield return nestedTable;
                }
            }
        }

        /// <summary>
        /// Builds index records for the whole table tree and returns them keyed by numeric ID, with
        /// record infos in final sorted order and the record definition used. The filter is applied
        /// in memory from per-row match flags, while sorting is done by the data store on the one
        /// table that holds the sort column.
        /// </summary>
        private SortedDataIndexResult GetSortedDataIndexRecords(Operation filter, OrderTerm sortOrder, CancellationToken? cancellationToken)
        {
            var filterRulesPerTable = GetFilterRulesPerTable(filter);
            // The sort column's table decides where the order comes from. It may be the primary
            // table or any linked table.
            var sortOrderTable = sortOrder != null ? ResolveColumn(sortOrder.Expression as Identifier).Table : null;

            // Process all tables sequentially in batches, collecting the data
            // index records and potentially sorting the output

            var dataIndexRecordLookup = new Dictionary<long, Dictionary<object, DataIndexRecord>>();
            // Holds actual IDs in final order. It is filled from the primary table, or from the
            // sort table when sorting on a linked table.
            var recordIDs = new object[0];
            // Holds primary table IDs in the order the data store returned them. Null keys leave
            // null slots.
            var currentSortedIDBatch = new object[0];

            var primaryTable = GetPrimaryTable();
            // Each index record holds every primary key and parent link column in the tree, plus
            // one flag per filter rule.
            var dataIndexRecordDefinition = new DataIndexRecordDefinition(
                new[] { primaryTable }.Concat(GetAllLinkedTables(primaryTable))
                    .SelectMany(table => new[] { table.PrimaryColumn, table.ParentLinkColumn })
                    .Where(column => column != null)
                    .Distinct()
                    .ToArray(),
                filterRulesPerTable.Values.SelectMany(filterRule => filterRule)
            );

            var usingExternalMapping = false;
            // Breadth-first: each pass handles one level of the tree, so a table's parent has
            // always been processed in an earlier pass and its link lookup is filled.
            var nextTables = new[] { GetPrimaryTable() };
            while (nextTables.Any())
            {
                foreach (var table in nextTables)
                {
                    var isSortOrderTable = table == sortOrderTable;
                    // This table's own key plus the columns in it that child tables link through.
                    var requiredColumns = new[] { table.PrimaryColumn }.Concat(GetLinkedTables(table).Select(linkedTable => linkedTable.ParentLinkColumn)).Distinct().ToArray();
                    var filterRules = filterRulesPerTable.ContainsKey(table.ID) ? filterRulesPerTable[table.ID] : null;

                    var sortedTable = LoadIndexDataFromTable(table, requiredColumns, filterRulesPerTable, isSortOrderTable ? sortOrder : null);
                    // Cancellation is checked after each table query, so a cancelled run stops
                    // between tables rather than during one.
                    if (cancellationToken.HasValue)
                    {
                        cancellationToken.Value.ThrowIfCancellationRequested();
                    }

                    // The primary table creates one index record per non-null key, and its row
                    // order is the default sort order.
                    if (table == primaryTable)
                    {
                        var primaryColumn = table.PrimaryColumn;
                        var primaryLookup = new Dictionary<object, DataIndexRecord>();
                        dataIndexRecordLookup[primaryColumn.ID] = primaryLookup;

                        currentSortedIDBatch = new object[sortedTable.Rows.Count];
                        for (var rowIndex = 0; rowIndex < sortedTable.Rows.Count; rowIndex++)
                        {
                            var row = sortedTable.Rows[rowIndex];
                            var id = ParseRowID(row[primaryColumn.ColumnName]);
                            // The first string key switches on external ID mapping for the rest of
                            // the run, including how local project rows are translated below.
                            if (!usingExternalMapping && id is string)
                            {
                                usingExternalMapping = true;
                            }
                            if (id != null)
                            {
                                primaryLookup[id] = new DataIndexRecord(dataIndexRecordDefinition);
                                currentSortedIDBatch[rowIndex] = id;
                            }
                        }

                        if (usingExternalMapping)
                        {
                            // Assigns local numeric IDs to any new string keys now, so later
                            // lookups have a mapping ready.
                            UpdateExternalIDMapping(currentSortedIDBatch);
                        }

                        // With no sort, or a sort on the primary table, the primary order is
                        // final. Otherwise an empty array of the same size is created for the sort
                        // table to fill.
                        recordIDs = isSortOrderTable || sortOrderTable == null
                            ? currentSortedIDBatch
                            : new object[sortedTable.Rows.Count];
                    }

                    var usingExternalMappingForDataSource = table.DataSource.DatabaseType == DatabaseType.LocalProject;
                    // For the primary table the parent lookup is its own key lookup, so its rows
                    // match the records just created.
                    var parentLinkColumn = table.ParentLinkColumn ?? table.PrimaryColumn;
                    // This must be captured before the loop below resets the lookups. For the
                    // primary table, the parent lookup is the dictionary that loop replaces.
                    var parentRowColumnLookup = dataIndexRecordLookup[parentLinkColumn.ID];

                    // Create dictionary entries for identifying the column in this
                    // table and the parent link column to the corresponding row
                    foreach (var column in requiredColumns)
                    {
                        // Starts fresh lookups for this table's key and link columns. They are
                        // refilled row by row, so only matched rows are registered.
                        dataIndexRecordLookup[column.ID] = new Dictionary<object, DataIndexRecord>();
                    }

                    var sortedRecordIndex = 0;

                    // Go through all of the rows in this table, updating the row lookup for all relevant columns
                    for (var rowIndex = 0; rowIndex < sortedTable.Rows.Count; rowIndex++)
                    {
                        var row = sortedTable.Rows[rowIndex];
                        var id = ParseRowID(row[table.PrimaryColumn.ColumnName]);
                        if (id != null)
                        {
                            // Only when the primary keys are strings and this table belongs to the
                            // local project is its stored numeric ID translated back to the
                            // external ID key.
                            var actualID = usingExternalMappingForDataSource & usingExternalMapping ? GetActualRecordID(Convert.ToInt64(id)) : id;
                            DataIndexRecord record = null;
                            // Rows with no matching parent record are skipped, so orphaned linked
                            // rows have no effect on the index.
                            if (parentRowColumnLookup.TryGetValue(actualID, out record))
                            {
                                foreach (var column in requiredColumns)
                                {
                                    var columnID = ParseRowID(row[column.ColumnName]);
                                    record[column] = columnID;
                                    if (columnID != null)
                                    {
                                        dataIndexRecordLookup[column.ID][columnID] = record;
                                    }
                                }

                                if (filterRules != null)
                                {
                                    for (var filterRuleIndex = 0; filterRuleIndex < filterRules.Length; filterRuleIndex++)
                                    {
                                        var filterRule = filterRules[filterRuleIndex];
                                        var matchesFilterValue = row["matches_filter_" + table.ID + "_" + filterRuleIndex];
                                        // The database returns the rule result as a number. For
                                        // example, 1 gives true, while 0, null and DBNull all give
                                        // false.
                                        var matchesFilter = matchesFilterValue != null && !Object.Equals(matchesFilterValue, DBNull.Value) && Convert.ToInt32(matchesFilterValue) != 0;
                                        record[filterRule] = matchesFilter;
                                    }
                                }

                                // When sorting on a linked table, that table's row order decides
                                // the record order, so each matched row appends its person's
                                // primary key.
                                if (isSortOrderTable && table != primaryTable)
                                {
                                    recordIDs[sortedRecordIndex++] = record[primaryTable.PrimaryColumn];
                                }
                            }
                        }
                    }

                    var correctlySortedRecordCount = sortedRecordIndex;
                    // Records with no matched row in the sort table go after the sorted ones when
                    // ascending and before them when descending, in primary order. For example,
                    // primary A, B, C with sort rows for C then A gives C, A, B ascending and B,
                    // C, A descending.
                    if (isSortOrderTable && table != primaryTable && correctlySortedRecordCount < recordIDs.Length)
                    {
                        var actuallySortedRecordIDs = new HashSet<object>(recordIDs.Take(correctlySortedRecordCount));
                        var uncorrectlySortedRecordIDs = currentSortedIDBatch.Where(recordID => !actuallySortedRecordIDs.Contains(recordID)).ToArray();
                        if (sortOrder.Direction == OrderDirection.Ascending)
                        {
                            recordIDs = recordIDs.Take(correctlySortedRecordCount).Concat(uncorrectlySortedRecordIDs).ToArray();
                        }
                        else
                        {
                            recordIDs = uncorrectlySortedRecordIDs.Concat(recordIDs.Take(correctlySortedRecordCount)).ToArray();
                        }
                    }
                }

                // The next level is the children of every table just processed.
                nextTables = nextTables.SelectMany(table => GetLinkedTables(table)).ToArray();
            }

            var rootLookup = dataIndexRecordLookup[primaryTable.PrimaryColumn.ID];

            // Keeps records whose flags satisfy the full And/Or filter, keeping their sorted
            // order, and shrinks the root lookup to match. Null slots from null keys are dropped
            // here.
            if (filter != null)
            {
                // Filter out records that don't match the filter

                var newRootLookup = new Dictionary<object, DataIndexRecord>();

                var filteredRecordIDs = new List<object>();
                foreach (var recordID in recordIDs)
                {
                    DataIndexRecord record;
                    if (recordID != null && rootLookup.TryGetValue(recordID, out record) && record.MatchesFilter(filter))
                    {
                        newRootLookup[recordID] = record;
                        filteredRecordIDs.Add(recordID);
                    }
                }

                recordIDs = filteredRecordIDs.ToArray();

                rootLookup = newRootLookup;
            }

            if (cancellationToken.HasValue)
            {
                cancellationToken.Value.ThrowIfCancellationRequested();
            }

            // Makes sure every remaining string ID has a numeric mapping before conversion.
            UpdateExternalIDMapping(recordIDs);

            // Numeric IDs that occur more than once are left out completely, and the lookup is cut
            // down to the same set.
            var sortedUniqueNumericIDs = GetUniqueIDs(recordIDs.Select(id => GetNumericRecordID(id))).ToArray();
            var numericIDsHash = new HashSet<long>(sortedUniqueNumericIDs);
            var sortedRecordLookup = rootLookup
                .Select(kv => new { ID = GetNumericRecordID(kv.Key), Record = kv.Value })
                .Where(item => numericIDsHash.Contains(item.ID))
                .ToDictionary(item => item.ID, item => item.Record);
            // Logs the full actual-to-numeric ID list whenever fewer unique numeric IDs remain
            // than records found.
            if (numericIDsHash.Count < rootLookup.Count)
            {
                _logger.Warning("Duplicate IDs detected: [" + string.Join(", ", recordIDs.Select(id => string.Format("{0} -> {1}", Convert.ToString(id), GetNumericRecordID(id)))) + "]");
            }
            var sortedRecordInfos = GetRecordInfos(sortedUniqueNumericIDs);

            return new SortedDataIndexResult(sortedRecordLookup, sortedRecordInfos, dataIndexRecordDefinition);
        }

        /// <summary>
        /// Removes every copy of a repeated ID rather than keeping the first one. For example, [5,
        /// 7, 5] gives [7]. The input is enumerated twice, and the result is lazy.
        /// </summary>
        private IEnumerable<long> GetUniqueIDs(IEnumerable<long> recordIDs)
        {
            var seenIDsHash = new HashSet<long>();
            var duplicates = new HashSet<long>();
            foreach (var recordID in recordIDs)
            {
                if (seenIDsHash.Contains(recordID))
                {
                    duplicates.Add(recordID);
                }
                seenIDsHash.Add(recordID);
            }
            return recordIDs.Where(recordID => !duplicates.Contains(recordID));
        }

        /// <summary>
        /// Builds PersonRecordInfo objects in the order of recordIDs, combining version and status
        /// data from the local Person table with a card design ID chosen by the linking mode.
        /// </summary>
        private PersonRecordInfo[] GetRecordInfos(IEnumerable<long> recordIDs)
        {
            // Reads the whole Person table once, rather than one query per ID, and keys it by ID.
            var statusTable = _localDataStore.SelectData(new SelectDataCommand(
                from: DB.Person_Table,
                columns: new string[] { DB.Person_Table.Id_Column, DB.Person_Table.Version_Column, DB.Person_Table.DigitalIdStatus_Column, DB.Person_Table.WalletPassStatus_Column, DB.Person_Table.ManagedCredentialStatus_Column, DB.Person_Table.StatusCheckExpiry_Column, DB.Person_Table.StatusCheckOutOfDate_Column }
            ));
            var versionAndStatusCheckLookup = statusTable.Rows.Cast<DataRow>().ToDictionary(
                row => row.Field<long>(DB.Person_Table.Id_Column),
                row => {
                    DigitalIdStatus digitalIDStatus;
                    DigitalIdStatus walletPassStatus;
                    DigitalIdStatus managedCredentialStatus;
                    // Status text that is null or does not parse as a DigitalIdStatus becomes
                    // None.
                    return (
                        version: row.Field<long>(DB.Person_Table.Version_Column),
                        digitalIDStatus: Enum.TryParse(Convert.ToString(row[DB.Person_Table.DigitalIdStatus_Column]), out digitalIDStatus) ? digitalIDStatus : DigitalIdStatus.None,
                        walletPassStatus: Enum.TryParse(Convert.ToString(row[DB.Person_Table.WalletPassStatus_Column]), out walletPassStatus) ? walletPassStatus : DigitalIdStatus.None,
                        managedCredentialStatus: Enum.TryParse(Convert.ToString(row[DB.Person_Table.ManagedCredentialStatus_Column]), out managedCredentialStatus) ? managedCredentialStatus : DigitalIdStatus.None,
                        statusCheckExpiry: row.Field<DateTime?>(DB.Person_Table.StatusCheckExpiry_Column),
                        statusCheckOutOfDate: row.Field<Boolean?>(DB.Person_Table.StatusCheckOutOfDate_Column)
                    );
                }
            );

            // Manual linking uses the local Card table, which maps person IDs to layout IDs.
            if (!_cardDesignLinkConfiguration.IsAutomaticLinkingEnabled)
            {
                var linkTable = _localDataStore.SelectData(new SelectDataCommand(
                    from: DB.Card_Table,
                    columns: new string[] { DB.Card_Table.PersonId_Column, DB.Card_Table.LayoutId_Column }
                ));
                // When a person has several card rows, the last one in the query result supplies
                // the layout.
                var cardDesignIDLookup = linkTable.Rows.Cast<DataRow>().GroupBy(row => row.Field<long>(DB.Card_Table.PersonId_Column)).ToDictionary(
                    group => group.Key,
                    group => group.Last().Field<long>(DB.Card_Table.LayoutId_Column)
                );

                return recordIDs.Select(
                    recordID => {
                        long? cardDesignID = cardDesignIDLookup.ContainsKey(recordID) ? cardDesignIDLookup[recordID] : (long?)null;
                        // A person with no card row gets the configured default design, or null
                        // when no default is set.
                        if (!cardDesignID.HasValue && _cardDesignLinkConfiguration.DefaultCardDesign != null)
                        {
                            cardDesignID = _cardDesignLinkConfiguration.DefaultCardDesign.ID;
                        }

                        var version = 0L;
                        var digitalIDStatus = DigitalIdStatus.None;
                        var walletPassStatus = DigitalIdStatus.None;
                        var managedCredentialStatus = DigitalIdStatus.None;
                        DateTime? statusCheckExpiry = null;
                        Boolean? statusCheckOutOfDate = null;
                        // IDs missing from the Person table get version 0, status None and null
                        // check values.
                        if (versionAndStatusCheckLookup.TryGetValue(recordID, out var statusAndVersion))
                        {
                            version = statusAndVersion.version;
                            digitalIDStatus = statusAndVersion.digitalIDStatus;
                            walletPassStatus = statusAndVersion.walletPassStatus;
                            managedCredentialStatus = statusAndVersion.managedCredentialStatus;
                            statusCheckExpiry = statusAndVersion.statusCheckExpiry;
                            statusCheckOutOfDate = statusAndVersion.statusCheckOutOfDate;
                        }
                        return new PersonRecordInfo(recordID, version, cardDesignID, digitalIDStatus, walletPassStatus, managedCredentialStatus, statusCheckExpiry, statusCheckOutOfDate);
                    }
                ).ToArray();
            }
            else
            {
                // Automatic linking reads a design value from a configured column, which may live
                // in another data store, and maps it to a design through GetCardDesignInfo.
                var cardDesignColumn = _cardDesignLinkConfiguration.CardDesignColumn;
                var primaryColumn = cardDesignColumn.Table.PrimaryColumn;
                var designTable = _dataStores[cardDesignColumn.Table.DataSource.ID].SelectData(new SelectDataCommand(
                    from: cardDesignColumn.Table.TableName,
                    columns: new string[] { primaryColumn.ColumnName, cardDesignColumn.ColumnName }
                ));
                var cardDesignValueLookup = new Dictionary<long, string>();
                foreach (DataRow row in designTable.Rows)
                {
                    // Keys are converted to numeric IDs, so string keys in that table can create
                    // and persist new mappings here.
                    var id = GetNumericRecordID(row[primaryColumn.ColumnName]);
                    var value = row.Field<string>(cardDesignColumn.ColumnName);
                    cardDesignValueLookup[id] = value;
                }

                return recordIDs.Select(
                    recordID => {
                        var cardDesignValue = cardDesignValueLookup.ContainsKey(recordID) ? cardDesignValueLookup[recordID] : null;
                        // A person with no row passes null, and GetCardDesignInfo decides what
                        // that maps to.
                        var cardDesignInfo = _cardDesignLinkConfiguration.GetCardDesignInfo(cardDesignValue);
                        long? cardDesignID = cardDesignInfo != null ? cardDesignInfo.ID : (long?)null;

                        var version = 0L;
                        var digitalIDStatus = DigitalIdStatus.None;
                        var walletPassStatus = DigitalIdStatus.None;
                        var managedCredentialStatus = DigitalIdStatus.None;
                        DateTime? statusCheckExpiry = null;
                        Boolean? statusCheckOutOfDate = null;
                        if (versionAndStatusCheckLookup.TryGetValue(recordID, out var statusAndVersion))
                        {
                            version = statusAndVersion.version;
                            digitalIDStatus = statusAndVersion.digitalIDStatus;
                            walletPassStatus = statusAndVersion.walletPassStatus;
                            managedCredentialStatus = statusAndVersion.managedCredentialStatus;
                            statusCheckExpiry = statusAndVersion.statusCheckExpiry;
                            statusCheckOutOfDate = statusAndVersion.statusCheckOutOfDate;
                        }
                        return new PersonRecordInfo(recordID, version, cardDesignID, digitalIDStatus, walletPassStatus, managedCredentialStatus, statusCheckExpiry, statusCheckOutOfDate);
                    }
                ).ToArray();
            }
        }

        /// <summary>
        /// Merges freshly loaded index records into _recordLookup, replacing existing entries. It
        /// collects newly seen IDs and, for unfiltered queries, IDs that have disappeared, then
        /// raises events for each.
        /// </summary>
        private void DetectExternalRecordChanges(Dictionary<long, DataIndexRecord> newDataIndexRecords, Operation filter)
        {
            var newlyAddedRecordIDs = new List<long>();
            var externallyRemovedRecordIDs = new long[0];
            using (Locking.Write(_recordsLock))
            {
                foreach (var kv in newDataIndexRecords)
                {
                    var recordID = kv.Key;
                    var newRecord = kv.Value;
                    // Checked before the assignment below, since afterwards every key in the new
                    // results is already present.
                    if (!_recordLookup.ContainsKey(recordID)) newlyAddedRecordIDs.Add(recordID);
                    _recordLookup[recordID] = newRecord;
                }
                // After the merge the lookup holds every new key, so a larger count means some old
                // keys were not returned. For example, 10 stored and 8 returned means at least 2
                // are gone.
                if (filter == null && newDataIndexRecords.Count < _recordLookup.Count)
                {
                    // Since it is an unfiltered query, if there are fewer
                    // records now than before then they have been
                    // externally removed
                    externallyRemovedRecordIDs = _recordLookup.Keys.Where(recordID => !newDataIndexRecords.ContainsKey(recordID)).ToArray();
                    foreach (var recordID in externallyRemovedRecordIDs)
                    {
                        _recordLookup.Remove(recordID);
                    }
                }
            }
            // Events are raised after the write lock is released, so handlers can call
            // GetDataIndexRecord without a lock recursion error.
            if (newlyAddedRecordIDs.Any()) RaiseNewRecordsDetected(newlyAddedRecordIDs.ToArray());
            if (externallyRemovedRecordIDs.Any()) RaiseRemovedRecordsDetected(externallyRemovedRecordIDs);
        }

        /// <summary>
        /// Normalises a key value: null and DBNull become null, strings and longs are returned
        /// unchanged, and other numeric types become long, so int 42 becomes 42L. Values that
        /// cannot convert, such as a Guid, become their string form.
        /// </summary>
        private object ParseRowID(object value)
        {
            if (value == null || Object.Equals(value, DBNull.Value))
            {
                return null;
            }
            else if (value is string || value is long)
            {
                return value;
            }
            else
            {
                try
                {
                    return Convert.ToInt64(value);
                }
                catch (Exception)
                {
                    return value.ToString();
                }
            }
        }

        /// <summary>
        /// Non-string IDs are converted directly. A null object converts to 0, and a value that
        /// cannot be converted gives -1. String IDs go through the external mapping, even
        /// numeric-looking ones such as "12", and are registered on demand.
        /// </summary>
        private long GetNumericRecordID(object actualID)
        {
            var externalID = actualID as string;
            if (externalID == null)
            {
                try
                {
                    return Convert.ToInt64(actualID);
                }
                catch (Exception)
                {
                    return -1;
                }
            }
            else
            {
                if (!_actualIDMapping.ContainsKey(externalID))
                {
                    UpdateExternalIDMapping(new[] { actualID });
                }
                return _actualIDMapping[externalID];
            }
        }

        /// <summary>
        /// Reverses the external mapping. An ID with no mapping is returned as a boxed long, so
        /// callers must handle both string and long results.
        /// </summary>
        internal object GetActualRecordID(long numericID)
        {
            if (_numericIDMapping.ContainsKey(numericID))
            {
                return _numericIDMapping[numericID];
            }
            else
            {
                return numericID;
            }
        }

        /// <summary>
        /// Assigns and persists local numeric IDs for string IDs that have none yet. Whether to
        /// skip is decided from the first element alone, so a sequence starting with a long is
        /// ignored entirely.
        /// </summary>
        private void UpdateExternalIDMapping(IEnumerable<object> ids)
        {
            if (!ids.Any()) return;

            var firstValue = ids.First();
            if (firstValue is long) return;

            // The persisted mapping is loaded before any new numbers are assigned, so new IDs
            // continue after those already stored.
            if (!_externalMappingIDsLoaded)
            {
                LoadExternalMappingIDs();
                _externalMappingIDsLoaded = true;
            }

            var newIDs = new Dictionary<string, long>();
            foreach (var actualID in ids)
            {
                var externalID = Convert.ToString(actualID);
                if (!_actualIDMapping.ContainsKey(externalID))
                {
                    // New IDs take one more than the current maximum, starting from 1. For
                    // example, with 1 to 3 mapped, "abc" gets 4 and the next new string gets 5.
                    // The maximum is recomputed for each new ID.
                    var localID = _numericIDMapping.Any()
                        ? _numericIDMapping.Select(kv => kv.Key).Max() + 1
                        : 1;
                    _actualIDMapping[externalID] = localID;
                    _numericIDMapping[localID] = externalID;
                    newIDs[externalID] = localID;
                }
            }

            // Only the mappings created in this call are inserted, so existing rows are not
            // written again.
            SaveExternalMappingIDs(newIDs);
        }

        /// <summary>
        /// Fills both directions of the mapping from every row of the local mapping table.
        /// </summary>
        private void LoadExternalMappingIDs()
        {
            var mappingTable = _localDataStore.SelectData(new SelectDataCommand(
                from: DB.ExternalIdMapping_Table,
                columns: new string[] { DB.ExternalIdMapping_Table.ExternalId_Column, DB.ExternalIdMapping_Table.LocalId_Column }
            ));

            foreach (DataRow row in mappingTable.Rows)
            {
                var localID = Convert.ToInt64(row[DB.ExternalIdMapping_Table.LocalId_Column]);
                var externalID = Convert.ToString(row[DB.ExternalIdMapping_Table.ExternalId_Column]);
                _numericIDMapping[localID] = externalID;
                _actualIDMapping[externalID] = localID;
            }
        }

        private void SaveExternalMappingIDs(IDictionary<string, long> ids)
        {
            if (!ids.Any()) return;

            var values = ids.Select(kv => new [] { kv.Key, (object)kv.Value }).ToArray();
            // Rows are inserted in groups of 250. For example, 600 new mappings take three inserts
            // of 250, 250 and 100 rows.
            var chunkSize = 250;
            for (var offset = 0; offset < ids.Count; offset += chunkSize)
            {
                _localDataStore.InsertData(new InsertDataCommand(
                    into: DB.ExternalIdMapping_Table,
                    columns: new string[] { DB.ExternalIdMapping_Table.ExternalId_Column, DB.ExternalIdMapping_Table.LocalId_Column },
                    values: values.Skip(offset).Take(chunkSize),
                    failureClause: FailureClause.Abort
                ));
            }
        }

        #endregion

        #endregion

    }
}
