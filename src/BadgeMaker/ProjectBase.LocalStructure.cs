/*
 * Rebuilds the local person table when its column layout changes and loads project and data source
 * settings back out of the local store. ApplyLocalStructureChanges runs in one transaction:
 * DetectLocalStructureChanges decides whether the table must be altered, then new default values
 * are filled into blank cells and renamed enumeration values are rewritten. GetColumnDataType and
 * GetColumnType convert between the configuration column types and the store's column data types.
 * LoadDataSourceConfigurations reads the column, table and data source rows and joins them by ID
 * into nested configuration objects.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Data.DataStores;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Commands;
using Data.DataStores.Querying.Definitions;
using BadgeMaker.Configuration;
using Common.Extensions;
using Data.DataStores.Querying.Extensions;

namespace BadgeMaker
{
    public abstract partial class ProjectBase : IProject, IDisposable
    {
        /// <summary>
        /// Every step runs on the caller's transaction. The table is rebuilt only when a structural
        /// change is found. The default-value and enumeration passes run either way, after any
        /// rebuild, so they act on the altered table.
        /// </summary>
        private void ApplyLocalStructureChanges(IDataStoreTransaction transaction,
            TableConfiguration oldStructure, TableConfiguration newStructure,
            IEnumerable<ColumnModifications> columnModifications, string displayDateFormat)
        {
            if (DetectLocalStructureChanges(oldStructure, newStructure, columnModifications))
            {
                // The new definition lists the built-in person columns first, then the user
                // columns, in configuration order.
                var newPersonTable = new TableDefinition(newStructure.TableName);
                foreach (var column in DB.Person_Table.Columns)
                {
                    newPersonTable.AddColumn(column.ColumnName, column.DataType, false, false, false, column.DefaultValue);
                }

                // Only ReadWrite columns become physical columns; columns with any other
                // permission are left out of the rebuilt table.
                var userColumns = newStructure.Columns
                    .Where(col => col.Permission == ColumnPermission.ReadWrite);
                foreach (var column in userColumns)
                {
                    var value = column.DefaultValue;
                    // A DateTime default is turned into a fixed "yyyy-MM-dd HH:mm:ss" text before
                    // it is stored as the column default. Non-DateTime values are passed through
                    // unchanged.
                    if (column.DataType == ColumnType.Date || column.DataType == ColumnType.DateTime)
                    {
                        if (value is DateTime dateTime)
                        {
                            value = dateTime.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                    }
                    newPersonTable.AddColumn(column.ColumnName, GetColumnDataType(column.DataType), false, false,
                        column.IsAutoIncrement, value);
                }

                // The key name is "primary_key_" followed by the person table's ID column name.
                newPersonTable.SetPrimaryKey("primary_key_" + (string)DB.Person_Table.Id_Column, DB.Person_Table.Id_Column);

                // Maps each original column name to its new name; modifications with a null new
                // name are left out of the map. ToDictionary throws if two modifications share an
                // OriginalColumnName.
                var columnMappings = columnModifications
                    .Where(modification => modification.ColumnName != null)
                    .ToDictionary(modification => modification.OriginalColumnName, modification => modification.ColumnName);
                // Built-in columns always map to themselves, overwriting any modification entry
                // with the same name.
                foreach(var column in DB.Person_Table.Columns)
                {
                    columnMappings[column.ColumnName] = column.ColumnName;
                }
                transaction.AlterTable(new AlterTableCommand(newPersonTable, columnMappings));

                // Format date based values
                if (oldStructure != null && displayDateFormat != null)
                {
                    // The keys are old names, so the date check uses each column's old type. The
                    // selected values are the new names that the altered table now uses.
                    var columnsToUpdate = columnMappings
                        .Where(columnMapping => oldStructure.Columns.Any(column => column.ColumnName == columnMapping.Key
                            && (column.DataType == ColumnType.Date || column.DataType == ColumnType.DateTime)))
                        .Select(columnMapping => columnMapping.Value);
                    if (columnsToUpdate.Any())
                    {
                        var updatedColumnsWithData = new Dictionary<string, object>();
                        foreach (var columnName in columnsToUpdate)
                        {
                            // Each date column is set to a FormatDate expression over its own
                            // value with displayDateFormat. The update has no predicate, so it
                            // covers every row.
                            updatedColumnsWithData.Add(columnName, Operation.FormatDate(new Identifier(columnName), displayDateFormat));
                        }
                        transaction.UpdateData(new UpdateDataCommand(newPersonTable.TableName, updatedColumnsWithData));
                    }
                }

                // The triggers are created again after the alter for the "person" table.
                DBMigrationUtil.CreateTimestampTriggers(transaction, "person");
                DBMigrationUtil.CreateVersionTrigger(transaction, "person");
            }


            // ToArray runs the iterator to completion before any update is issued.
            foreach (var column in GetColumnsWithNewDefaultValues(oldStructure, newStructure, columnModifications).ToArray())
            {
                var valuesToUpdate = new Dictionary<string, object>
                {
                    { column.ColumnName, column.DefaultValue }
                };
                var personTableColumn = new Identifier(column.ColumnName);
                // Only cells that are NULL or the empty string receive the new default; cells that
                // already hold a value keep it.
                var predicate = Operation.Or(Operation.IsNull(personTableColumn), Operation.Equal(personTableColumn, ""));
                transaction.UpdateData(new UpdateDataCommand(DB.Person_Table, valuesToUpdate, predicate));
            }

            foreach (var modification in columnModifications.Where(modification => modification.ColumnName != null))
            {
                // Pairs that map a value to itself are dropped. For example, {A→A, B→C} leaves
                // only B→C.
                var enumValues = modification.EnumerationValueMapping
                    .Where(kv => kv.Key != kv.Value)
                    .ToDictionary(kv => kv.Key, kv => kv.Value);
                if (enumValues.Any())
                {
                    // 1. Perform the lookups (at most 2 lookups)
                    var newColumn = newStructure.Columns.FirstOrDefault(column => column.ColumnName.Equals(modification.ColumnName));
                    // Columns missing from the new structure or not of Enumeration type are
                    // skipped; no rows are changed for them.
                    if (newColumn == null || newColumn.DataType != ColumnType.Enumeration) continue;

                    // All matching IDs for every old value are collected before any update. This
                    // way a chain such as A→B, B→C moves the original A rows to B and the original
                    // B rows to C, and the rows just set to B are not matched a second time.
                    var originalEnumIDs = new Dictionary<string, long[]>();
                    foreach (var oldValue in enumValues.Keys)
                    {
                        // Rows are matched by the modification's original column name and each
                        // row's first field is parsed as a long ID.
                        originalEnumIDs.Add(oldValue, DB.Person_Table.Select(DB.Person_Table.Id_Column)
                            .Where(DB.Person_Table.Col(modification.OriginalColumnName).Equal(oldValue))
                            .Execute(transaction)
                            .Select(row => Parser.ParseInt64(row[0])).ToArray());
                    }

                    // 2. Update the table
                    foreach (var oldValue in originalEnumIDs.Keys)
                    {
                        var ids = originalEnumIDs[oldValue];
                        var newValue = enumValues[oldValue];
                        var valuesToUpdate = new Dictionary<string, object>
                        {
                            { newColumn.ColumnName, newValue }
                        };
                        // The IDs are split by GetBatches(500). Each batch issues one UPDATE whose
                        // predicate is an IN list over the ID column.
                        foreach (var idBatch in ids.GetBatches(500))
                        {
                            var predicate = new Operation(Operator.In, new Identifier(DB.Person_Table.Id_Column)).AddOperands(idBatch);
                            transaction.UpdateData(new UpdateDataCommand(DB.Person_Table, valuesToUpdate, predicate));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true as soon as any structural difference is found and false only when none is.
        /// A missing old structure always counts as a change.
        /// </summary>
        private static bool DetectLocalStructureChanges(
            TableConfiguration oldStructure,
            TableConfiguration newStructure,
            IEnumerable<ColumnModifications> columnModifications)
        {
            if (oldStructure == null) return true;

            // This also catches deletions recorded as a null new name, since null differs from the
            // original name. For example, three columns before and after with one renamed is
            // caught here, while the counts would not show it.
            if (columnModifications.Any(modification => modification.OriginalColumnName != modification.ColumnName))
            {
                return true;
            }

            var oldColumnCount = oldStructure.Columns.Count();
            var newColumnCount = newStructure.Columns.Count();
            // Column(s) added
            if (newColumnCount > oldColumnCount)
            {
                return true;
            }
            foreach (var oldColumn in oldStructure.Columns)
            {
                // Columns are matched by exact name. A renamed column has already returned true
                // above, so a missing name here means the column was removed.
                var newColumn = newStructure.Columns.FirstOrDefault(column => column.ColumnName == oldColumn.ColumnName);
                // Column deleted
                if (newColumn == null)
                {
                    return true;
                }
                // Column type or constraint changed
                if (oldColumn.DataType != newColumn.DataType || oldColumn.Constraint != newColumn.Constraint)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Integer, Numeric, Boolean, Binary, DateTime and Date map to their store types. Every
        /// other type, including Enumeration, is stored as Text.
        /// </summary>
        public static ColumnDataType GetColumnDataType(ColumnType columnType)
        {
            switch (columnType)
            {
                case ColumnType.Integer:
                    return ColumnDataType.Integer;
                case ColumnType.Numeric:
                    return ColumnDataType.Real;
                case ColumnType.Boolean:
                    return ColumnDataType.Boolean;
                case ColumnType.Binary:
                    return ColumnDataType.Binary;
                case ColumnType.DateTime:
                    return ColumnDataType.DateTime;
                case ColumnType.Date:
                    return ColumnDataType.Date;
                default:
                    return ColumnDataType.Text;
            }
        }

        /// <summary>
        /// DateTimeOffset also maps to DateTime, so converting it back with GetColumnDataType
        /// yields DateTime and not DateTimeOffset. Unlisted data types become Text.
        /// </summary>
        public static ColumnType GetColumnType(ColumnDataType columnDataType)
        {
            switch (columnDataType)
            {
                case ColumnDataType.Boolean:
                    return ColumnType.Boolean;
                case ColumnDataType.Integer:
                    return ColumnType.Integer;
                case ColumnDataType.Real:
                    return ColumnType.Numeric;
                case ColumnDataType.Date:
                    return ColumnType.Date;
                case ColumnDataType.DateTime:
                    return ColumnType.DateTime;
                case ColumnDataType.DateTimeOffset:
                    return ColumnType.DateTime;
                case ColumnDataType.Binary:
                    return ColumnType.Binary;
                default:
                    return ColumnType.Text;
            }
        }

        /// <summary>
        /// Yields new columns that have a non-null default which differs, by object.Equals, from
        /// the default of the old column they were renamed from. Columns with a null new name, or
        /// with no entry in columnModifications, are never yielded.
        /// </summary>
        private static IEnumerable<ColumnConfiguration> GetColumnsWithNewDefaultValues(
            TableConfiguration oldStructure, TableConfiguration newStructure,
            IEnumerable<ColumnModifications> columnModifications)
        {
            // Keyed by new name, so duplicate new names make ToDictionary throw.
            var reverseLookup = columnModifications
                .Where(modification => modification.ColumnName != null)
                .ToDictionary(modification => modification.ColumnName,
                    modification => modification.OriginalColumnName);
            foreach (var newColumn in newStructure.Columns)
            {
                if (newColumn.DefaultValue != null
                    && reverseLookup.ContainsKey(newColumn.ColumnName)
                    && !object.Equals(oldStructure.Columns.FirstOrDefault(col =>
                            col.ColumnName == reverseLookup[newColumn.ColumnName]).DefaultValue,
                        newColumn.DefaultValue))
                {
                    yield return newColumn;
                }
            }
        }

        private Guid LoadProjectID()
        {
            // Reads the value column of the metadata row named "project_id".
            var resultRow = _localDataStore.SelectData(new SelectDataCommand(DB.MetaData_Table,
                new[] { (string)DB.MetaData_Table.Value_Column },
                null,
                Operation.Equal(new Identifier(DB.MetaData_Table.Name_Column), "project_id"))
            ).Rows.Cast<DataRow>().FirstOrDefault();
            var id = resultRow?.Field<string>(DB.MetaData_Table.Value_Column);
            // With no matching row, id is null. Guid.Parse throws for null or for text that is not
            // a GUID.
            return Guid.Parse(id);
        }

        /// <summary>
        /// Three full-table reads are joined in memory: columns to tables through columnTableIDs,
        /// and tables to data sources through tableDataSourceIDs.
        /// </summary>
        private IEnumerable<DataSourceConfiguration> LoadDataSourceConfigurations()
        {
            var dataColumnRows = _localDataStore.SelectData(new SelectDataCommand(DB.DataColumn_Table))
                .Rows.Cast<DataRow>().ToArray();
            var dataTableRows = _localDataStore.SelectData(new SelectDataCommand(DB.DataTable_Table))
                .Rows.Cast<DataRow>().ToArray();
            var dataSourceRows = _localDataStore.SelectData(new SelectDataCommand(DB.DataSource_Table))
                .Rows.Cast<DataRow>().ToArray();

            // Used to map the primary and parent link to actual column IDs
            var columnTableIDs = dataColumnRows.ToDictionary(row => row.Field<long>(DB.DataColumn_Table.Id_Column),
                                                             row => row.Field<long>(DB.DataColumn_Table.DataSourceTableId_Column));
            var tableDataSourceIDs = dataTableRows.ToDictionary(row => row.Field<long>(DB.DataTable_Table.Id_Column),
                                                                row => row.Field<long>(DB.DataTable_Table.DataSourceId_Column));

            // Columns are sorted by display order once here. The per-table Where filters keep that
            // order, so each table lists its columns by display order.
            var columnConfigurations = dataColumnRows.OrderBy(row => row.Field<long>(DB.DataColumn_Table.DisplayOrder_Column)).Select(row =>
            {
                var id = row.Field<long>(DB.DataColumn_Table.Id_Column);
                var columnName = row.Field<string>(DB.DataColumn_Table.ColumnName_Column);
                var displayName = row.Field<string>(DB.DataColumn_Table.DisplayName_Column);
                var columnType = ParseTypeName(row.Field<string>(DB.DataColumn_Table.Type_Column));
                var typeProperties = row.Field<string>(DB.DataColumn_Table.TypeProperties_Column);
                // Auto-increment is found by substring, so any type-properties text containing
                // "autoincrement" sets it.
                bool isAutoIncrement = typeProperties != null && typeProperties.Contains("autoincrement");
                // Enum.Parse throws if the stored permission or constraint text names no enum
                // member, and the whole load fails.
                var permission = (ColumnPermission)Enum.Parse(typeof(ColumnPermission),
                    row.Field<string>(DB.DataColumn_Table.Permissions_Column));
                var constraint = (ColumnConstraint)Enum.Parse(typeof(ColumnConstraint),
                    row.Field<string>(DB.DataColumn_Table.Constraint_Column));
                var defaultValue = ParseDefaultValue(columnType,
                    row.Field<string>(DB.DataColumn_Table.DefaultValue_Column));
                // Enumeration values are sorted case-insensitively with the current culture's
                // rules, so their order can differ between cultures.
                var enumerationValues = ParseEnumerationValues(row.Field<string>(DB.DataColumn_Table.EnumerationValues_Column)).OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase).ToArray();
                var displayOrder = row.Field<long>(DB.DataColumn_Table.DisplayOrder_Column);

                return new ColumnConfiguration(id, columnName, displayName, columnType, isAutoIncrement, permission,
                    constraint, defaultValue, enumerationValues, displayOrder);
            }).ToArray();
            var tableConfigurations = dataTableRows.Select(row =>
            {
                var tableID = row.Field<long>(DB.DataTable_Table.Id_Column);
                var tableName = DeserializeIdentifier(row.Field<string>(DB.DataTable_Table.TableName_Column));
                var permissions = ParseTablePermissions(row.Field<string>(DB.DataTable_Table.Permissions_Column));
                var primaryColumnID = row.Field<long?>(DB.DataTable_Table.KeyColumnId_Column);
                var parentLinkColumnID = row.Field<long?>(DB.DataTable_Table.TargetColumnId_Column);
                // Only a stored value of 1 marks the table as primary; any other number is false.
                var isPrimary = row.Field<long>(DB.DataTable_Table.IsPrimary_Column) == 1;

                // This Where is lazy but runs over arrays that are already built, so every
                // evaluation gives the same columns.
                var columnsForTable = columnConfigurations.Where(
                    column => columnTableIDs[column.ID] == tableID);
                // A null primary or parent-link ID matches no column, leaving that link null.
                var primaryColumn = columnConfigurations.FirstOrDefault(
                    column => column.ID == primaryColumnID);
                var parentLinkColumn = columnConfigurations.FirstOrDefault(
                    column => column.ID == parentLinkColumnID);
                return new TableConfiguration(tableID, tableName, isPrimary, permissions,
                    columnsForTable, primaryColumn, parentLinkColumn);
            }).ToArray();

            var dataSourceConfigurations = dataSourceRows.Select(row =>
            {
                var dataSourceID = row.Field<long>(DB.DataSource_Table.Id_Column);
                var databaseType = (DatabaseType)Enum.Parse(typeof(DatabaseType),
                    row.Field<string>(DB.DataSource_Table.Type_Column));
                var server = row.Field<string>(DB.DataSource_Table.Server_Column);
                var portString = row.Field<string>(DB.DataSource_Table.Port_Column);
                var filename = row.Field<string>(DB.DataSource_Table.Filename_Column);
                var databaseName = row.Field<string>(DB.DataSource_Table.DatabaseName_Column);
                var username = row.Field<string>(DB.DataSource_Table.Username_Column);
                var password = row.Field<string>(DB.DataSource_Table.Password_Column);
                var rawConnectionString = row.Field<string>(DB.DataSource_Table.RawConnectionString_Column);

                // Decrypt the password [Windows only]
                string decryptingHeader = Convert.ToBase64String(new byte[] { 1, 0, 0, 0, 208, 140, 157, 223, 1 });
                // Decryption is tried when the password starts with the fixed header string or
                // when the platform reports Unix.
                if (password != null && (password.StartsWith(decryptingHeader) || Environment.OSVersion.Platform == PlatformID.Unix))
                {
                    try
                    {
                        password = Encoding.UTF8.GetString(
                            ProtectedData.Unprotect(
                                Convert.FromBase64String(password),
                                optionalEntropy: null, DataProtectionScope.LocalMachine));
                    }
                    catch (Exception ex)
                    {
                        // On any decryption failure the password is blanked and a warning is
                        // logged, so loading carries on.
                        password = "";
                        Logger.Warning("Failed to decrypt data source password:", ex);
                    }
                }

                int? port = null;
                // A missing or non-numeric port leaves Port null; no exception is raised.
                if (portString != null && int.TryParse(portString, out int p))
                {
                    port = p;
                }

                // Each table row's data source ID is looked up from the dictionary built from
                // those same rows, so every table has an entry.
                var tablesForDataSource = tableConfigurations.Where(
                    table => tableDataSourceIDs[table.ID] == dataSourceID);

                return new DataSourceConfiguration(dataSourceID, databaseType, tablesForDataSource)
                {
                    DatabaseType = databaseType,
                    Server = server,
                    Port = port,
                    Filename = filename,
                    DatabaseName = databaseName,
                    Username = username,
                    Password = password,
                    ConnectionString = rawConnectionString
                };
            }).ToArray();

            return dataSourceConfigurations;
        }
    }
}
