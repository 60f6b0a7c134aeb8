using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using BadgeMaker.Configuration;
using Data.DataStores;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Commands;
using Data.DataStores.Querying.Definitions;
using Newtonsoft.Json;

namespace BadgeMaker
{
    /// <summary>Represents the model portion of the current badge designer/printer system.</summary>
    public abstract partial class ProjectBase : IProject, IDisposable
    {
        #region methods

        /// <summary>Detects the modifications made to the configuration.</summary>
        /// <param name="oldDataSources">The old data sources.</param>
        /// <param name="newDataSources">The new data sources.</param>
        /// <returns><c>true</c> if there are changes; otherwise, <c>false</c>.</returns>
        private static bool DetectDataSourceModifications(IEnumerable<DataSourceConfiguration> oldDataSources, IEnumerable<DataSourceConfiguration> newDataSources)
        {
            // Make sure that the size of the collections are the same
            if (oldDataSources.Count() != newDataSources.Count())
                return true;

            // Walk each of the data sources
            for (int dataSourceIndex = 0; dataSourceIndex < oldDataSources.Count(); dataSourceIndex++)
            {
                // Compare the two data sources
                DataSourceConfiguration oldDataSource = oldDataSources.Skip(dataSourceIndex).First();
                // Data sources, tables and columns are matched by position, so a reordering counts
                // as a modification. Each Skip(i).First() walks the sequence again from the start.
                DataSourceConfiguration newDataSource = newDataSources.Skip(dataSourceIndex).First();

                // Password and ConnectionString are part of the comparison, so a change of
                // credentials alone counts as a modification.
                if (oldDataSource.DatabaseType != newDataSource.DatabaseType ||
                    oldDataSource.Server != newDataSource.Server ||
                    oldDataSource.Port != newDataSource.Port ||
                    oldDataSource.Filename != newDataSource.Filename ||
                    oldDataSource.DatabaseName != newDataSource.DatabaseName ||
                    oldDataSource.Username != newDataSource.Username ||
                    oldDataSource.Password != newDataSource.Password ||
                    oldDataSource.ConnectionString != newDataSource.ConnectionString ||
                    oldDataSource.Tables.Count() != newDataSource.Tables.Count())
                    // We found a modification here
                    return true;

                // Walk each of the tables
                for (int tableIndex = 0; tableIndex < oldDataSource.Tables.Count(); tableIndex++)
                {
                    // Compare the tables
                    TableConfiguration oldTable = oldDataSource.Tables.Skip(tableIndex).First();
                    TableConfiguration newTable = newDataSource.Tables.Skip(tableIndex).First();

                    // PrimaryColumn and ParentLinkColumn are compared by presence here and by
                    // ColumnName below.
                    if (oldTable.TableName != newTable.TableName ||
                        oldTable.IsPrimary != newTable.IsPrimary ||
                        oldTable.Permissions != newTable.Permissions ||
                        oldTable.Columns.Count() != newTable.Columns.Count() ||
                        ((oldTable.PrimaryColumn == null) != (newTable.PrimaryColumn == null)) ||
                        ((oldTable.ParentLinkColumn == null) != (newTable.ParentLinkColumn == null)))
                        // We found a modification here
                        return true;

                    // If the tables have primary columns, check them
                    if (oldTable.PrimaryColumn != null && newTable.PrimaryColumn != null && oldTable.PrimaryColumn.ColumnName != newTable.PrimaryColumn.ColumnName)
                        // We found a modification here
                        return true;

                    // If the tables have parent link columns, check them
                    if (oldTable.ParentLinkColumn != null && newTable.ParentLinkColumn != null && oldTable.ParentLinkColumn.ColumnName != newTable.ParentLinkColumn.ColumnName)
                        // We found a modification here
                        return true;

                    // Walk each of the columns
                    for (int columnIndex = 0; columnIndex < oldTable.Columns.Count(); columnIndex++)
                    {
                        // Get an easy reference to the columns we're checking
                        ColumnConfiguration oldColumn = oldTable.Columns.Skip(columnIndex).First();
                        ColumnConfiguration newColumn = newTable.Columns.Skip(columnIndex).First();

                        // Column IDs are not compared, since ApplyUniqueIDs renumbers them by
                        // position on every save.
                        if (oldColumn.ColumnName != newColumn.ColumnName ||
                            oldColumn.DisplayName != newColumn.DisplayName ||
                            oldColumn.DataType != newColumn.DataType ||
                            oldColumn.IsAutoIncrement != newColumn.IsAutoIncrement ||
                            oldColumn.Permission != newColumn.Permission ||
                            oldColumn.Constraint != newColumn.Constraint ||
                            oldColumn.DisplayOrder != newColumn.DisplayOrder ||
                            (oldColumn.DefaultValue == null) != (newColumn.DefaultValue == null))
                            // We found a modification here
                            return true;

                        // DefaultValue is compared with object.Equals, so equal numbers of
                        // different boxed types, such as 1 and 1L, count as different.
                        if (oldColumn.DefaultValue != null && newColumn.DefaultValue != null && !oldColumn.DefaultValue.Equals(newColumn.DefaultValue))
                            // We found a modification here
                            return true;

                        if ((oldColumn.EnumerationValues == null) != (newColumn.EnumerationValues == null))
                            // We found a modification in nothingness
                            return true;

                        // Enumeration values are compared in order, so the same values in a
                        // different order count as a change.
                        if (oldColumn.EnumerationValues != null && newColumn.EnumerationValues != null && !oldColumn.EnumerationValues.SequenceEqual(newColumn.EnumerationValues))
                            // We found a modification in enumeration values
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>Applies the unique IDs to the collection of data sources.</summary>
        /// <param name="dataSources">The data sources.</param>
        private void ApplyUniqueIDs(IEnumerable<DataSourceConfiguration> dataSources)
        {
            // Arbitrarily keep things unique
            DataSourceConfiguration[] dataSourcesArray = dataSources.ToArray();
            // IDs are 1-based positions. Table and column IDs run across all data sources rather
            // than restarting, so two sources with 2 and 3 tables give table IDs 1 to 5.
            // SaveTables and SaveColumns write these IDs as keys, so they read the values set
            // here.
            for (int index = 0; index < dataSourcesArray.Length; index++)
                dataSourcesArray[index].ID = index + 1;

            // Also arbitrarily keep things unique
            TableConfiguration[] tablesArray = dataSources.SelectMany(dataSource => dataSource.Tables).ToArray();
            for (int index = 0; index < tablesArray.Length; index++)
                tablesArray[index].ID = index + 1;

            // Also arbitrarily keep things unique
            ColumnConfiguration[] columnsArray = tablesArray.SelectMany(table => table.Columns).ToArray();
            for (int index = 0; index < columnsArray.Length; index++)
                columnsArray[index].ID = index + 1;
        }

        /// <summary>Saves the tables.</summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="tables">The tables.</param>
        private void SaveTables(IDataStoreTransaction transaction, IEnumerable<TableConfiguration> tables)
        {
            string[] columnNameArray = new string[]
            {
                DB.DataTable_Table.Id_Column,
                DB.DataTable_Table.DataSourceId_Column,
                DB.DataTable_Table.TableName_Column,
                DB.DataTable_Table.Permissions_Column,
                DB.DataTable_Table.IsPrimary_Column,
                DB.DataTable_Table.KeyColumnId_Column,
                DB.DataTable_Table.TargetColumnId_Column
            };

            // A missing primary or parent-link column is stored as null; otherwise its ID is
            // stored, which relies on column IDs already being assigned.
            object[][] valueArrayArray = tables
                .Select(table => new object[]
                {
                    table.ID,
                    table.DataSource.ID,
                    SerializeIdentifier(table.TableName),
                    GetRepresentation(table.Permissions),
                    table.IsPrimary,
                    table.PrimaryColumn != null ? (object)table.PrimaryColumn.ID : null,
                    table.ParentLinkColumn != null ? (object)table.ParentLinkColumn.ID : null
                })
                .ToArray();

            transaction.DeleteData(new DeleteDataCommand(DB.DataTable_Table, null));
            InsertData(transaction, new InsertDataCommand(DB.DataTable_Table, columnNameArray, valueArrayArray, FailureClause.Ignore));
        }

        /// <summary>Serializes the identifier into a suitable string representation.</summary>
        /// <param name="identifier">The identifier.</param>
        /// <returns>The serialized string representation of the identifier.</returns>
        private static string SerializeIdentifier(Identifier identifier)
        {
            // Check to see if the most simple form will work
            if (identifier.Parts.Count == 1)
                return identifier.Parts[0];

            // We'll need to serialize this as JSON
            return JsonConvert.SerializeObject(identifier.Parts);
        }

        /// <summary>Saves the columns.</summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="columns">The columns.</param>
        /// <param name="columnModifications">The column modifications.</param>
        private void SaveColumns(IDataStoreTransaction transaction, IEnumerable<ColumnConfiguration> columns, IEnumerable<ColumnModifications> columnModifications)
        {
            // The stored NextIncrementNumber values are read before the table is deleted further
            // down. Moving the delete ahead of this select would lose every stored counter, and
            // all columns would restart at 1.
            string[] columnArray = new string[]
            {
                DB.DataColumn_Table.Id_Column,
                DB.DataColumn_Table.DataSourceTableId_Column,
                DB.DataColumn_Table.ColumnName_Column,
                DB.DataColumn_Table.DisplayName_Column,
                DB.DataColumn_Table.Type_Column,
                DB.DataColumn_Table.TypeProperties_Column,
                DB.DataColumn_Table.EnumerationValues_Column,
                DB.DataColumn_Table.Constraint_Column,
                DB.DataColumn_Table.Permissions_Column,
                DB.DataColumn_Table.DisplayOrder_Column,
                DB.DataColumn_Table.NextIncrementNumber_Column,
                DB.DataColumn_Table.DefaultValue_Column
            };

            // Get the current auto increments for each column, if any
            DataTable autoIncrementTable = transaction.SelectData(new SelectDataCommand(
                from: DB.DataColumn_Table,
                columns: new IResultColumn[]
                {
                    new Identifier(DB.DataColumn_Table, DB.DataColumn_Table.DisplayName_Column),
                    new Identifier(DB.DataColumn_Table, DB.DataColumn_Table.ColumnName_Column),
                    new Identifier(DB.DataColumn_Table, DB.DataColumn_Table.NextIncrementNumber_Column),
                    new Identifier(DB.DataSource_Table, DB.DataSource_Table.Type_Column)
                },
                joins: new JoinClause[]
                {
                    new JoinClause(JoinType.Left, DB.DataTable_Table, Operation.Equal(
                        new Identifier(DB.DataColumn_Table, DB.DataColumn_Table.DataSourceTableId_Column),
                        new Identifier(DB.DataTable_Table, DB.DataTable_Table.Id_Column))
                    ),
                    new JoinClause(JoinType.Left, DB.DataSource_Table, Operation.Equal(
                        new Identifier(DB.DataTable_Table, DB.DataTable_Table.DataSourceId_Column),
                        new Identifier(DB.DataSource_Table, DB.DataSource_Table.Id_Column)
                    ))
                },
                filter: Operation.Equal(new Identifier(DB.DataSource_Table, DB.DataSource_Table.Type_Column), DatabaseType.LocalProject)
            ));

            // Build the mapping table of original columns names to new column names
            Dictionary<string, string> columnNameMapping = columnModifications
                .Where(mod => mod.ColumnName != null)
                .ToDictionary(mod => mod.ColumnName, mod => mod.OriginalColumnName);
            // Maps each current column name to the name under which its row was stored. A renamed
            // column maps to its original name, and an untouched column maps to itself. A column
            // whose name is the original name of any modification is left out, so it does not take
            // over a counter stored under that name. Duplicate new names among the modifications
            // make ToDictionary throw.
            foreach (ColumnConfiguration column in columns.Where(column => !columnNameMapping.ContainsKey(column.ColumnName) && !columnModifications.Any(mod => mod.OriginalColumnName == column.ColumnName)))
                columnNameMapping[column.ColumnName] = column.ColumnName;

            // Build a mapping table of which columns are auto-increments, too
            Dictionary<string, bool> isAutoIncrement = columns
                .Where(column => column.Table.DataSource.DatabaseType == DatabaseType.LocalProject && columnNameMapping.ContainsKey(column.ColumnName))
                .ToDictionary(column => columnNameMapping[column.ColumnName], column => column.IsAutoIncrement);

            // Build a mapping table of the original column names to the last auto increment value we had
            Dictionary<string, long> autoIncrementData = autoIncrementTable.Rows.Cast<DataRow>().ToDictionary(row => row.Field<string>(DB.DataColumn_Table.ColumnName_Column), row =>
            {
                // Get the real auto increment value from the database
                long autoIncrement = row.Field<long>(DB.DataColumn_Table.NextIncrementNumber_Column);

                // Determine if we need to check the actual database for the current max.
                DatabaseType tableType = (DatabaseType)Enum.Parse(typeof(DatabaseType), row.Field<string>(DB.DataSource_Table.Type_Column));
                // The stored rows carry the old names, and isAutoIncrement is keyed by mapped old
                // names, so the two match here. Duplicate stored names across local tables would
                // make ToDictionary throw.
                string columnName = row.Field<string>(DB.DataColumn_Table.ColumnName_Column);
                // Only auto-increment columns of local project sources are checked against the
                // actual data. Every other column keeps its stored counter.
                if (tableType == DatabaseType.LocalProject && isAutoIncrement.ContainsKey(columnName) && isAutoIncrement[columnName])
                {
                    // Query the actual table
                    try
                    {
                        // Check to see what the next auto increment could be, picking the appropriate one
                        long max = Convert.ToInt64(transaction.SelectData(new SelectDataCommand(
                            from: DB.Person_Table,
                            columns: new IResultColumn[]
                            {
                                new ExpressionAlias("mx", Operation.Max(new Identifier(columnName)))
                            }
                        )).Rows[0][0]);
                        // The next number is the larger of the stored counter and the current
                        // maximum plus one. A stored 5 with a maximum of 9 gives 10, and a stored
                        // 12 with a maximum of 9 keeps 12. On an empty table MAX returns DBNull,
                        // which Convert.ToInt64 rejects, so the catch below keeps the stored
                        // counter.
                        autoIncrement = Math.Max(autoIncrement, max + 1);
                    }
                    catch (Exception)
                    {
                        // Its likely the Person_Table hasn't been defined yet
                    }
                }

                return autoIncrement;
            });
            
            // Build the array of values to insert
            object[][] valueArrayArray = columns
                .Select(column => new object[]
                {
                    column.ID,
                    column.Table.ID,
                    column.ColumnName,
                    column.DisplayName,
                    GetRepresentation(column.DataType),
                    column.IsAutoIncrement ? "autoincrement" : null,
                    column.DataType == ColumnType.Enumeration ? GetEnumerationValueString(column.EnumerationValues) : String.Empty,
                    column.Constraint,
                    column.Permission,
                    column.DisplayOrder,
                    columnNameMapping.ContainsKey(column.ColumnName) && autoIncrementData.ContainsKey(columnNameMapping[column.ColumnName]) ? autoIncrementData[columnNameMapping[column.ColumnName]] : 1,
                    column.DefaultValue
                })
                .ToArray();

            // Look for insert data
            transaction.DeleteData(new DeleteDataCommand(DB.DataColumn_Table, null));
            // Columns with no stored counter under their mapped name start at 1. TypeProperties
            // holds "autoincrement" only for auto-increment columns, and EnumerationValues is an
            // empty string for types other than enumerations.
            InsertData(transaction, new InsertDataCommand(DB.DataColumn_Table, columnArray, valueArrayArray, FailureClause.Ignore));
        }

        /// <summary>Gets the enumeration value string.</summary>
        /// <param name="enumerationValues">The enumeration values.</param>
        /// <returns>The enumeration value string.</returns>
        private static string GetEnumerationValueString(IEnumerable<string> enumerationValues)
        {
            // Check for nothing
            if (enumerationValues == null)
                return string.Empty;

            // Remove duplicate values
            HashSet<string> hashSet = new HashSet<string>(enumerationValues);

            // Join and escape the values together
            return string.Join(",", hashSet.Select(value => value.Replace("\\", "\\\\").Replace(",", "\\,")));
        }

        /// <summary>Gets the representation.</summary>
        /// <param name="tablePermissions">The table permissions.</param>
        /// <returns>The string representation of these permissions.</returns>
        private static string GetRepresentation(TablePermissions tablePermissions)
        {
            // Build the list of permissions
            List<string> permissions = new List<string>();
            // The stored names differ from the flag names: CreateRows is written as "CreateRow",
            // EditRows as "EditRow", and DeleteRows as "RemoveRow". Read with EditRows gives
            // "Read, EditRow", and no flags give an empty string.
            if (tablePermissions.HasFlag(TablePermissions.Read))
                permissions.Add("Read");

            if (tablePermissions.HasFlag(TablePermissions.CreateRows))
                permissions.Add("CreateRow");

            if (tablePermissions.HasFlag(TablePermissions.EditRows))
                permissions.Add("EditRow");

            if (tablePermissions.HasFlag(TablePermissions.DeleteRows))
                permissions.Add("RemoveRow");

            // Join the list of permissions together
            return string.Join(", ", permissions);
        }

        /// <summary>Gets the representation.</summary>
        /// <param name="columnType">The column type.</param>
        /// <returns>The string representation of the column type.</returns>
        private static string GetRepresentation(ColumnType columnType)
        {
            // Numeric is stored as "Decimal". Any type without a case is stored as "Text", the
            // same as Text itself.
            switch (columnType)
            {
                case ColumnType.Integer: return "Integer";
                case ColumnType.Numeric: return "Decimal";
                case ColumnType.Text: return "Text";
                case ColumnType.Enumeration: return "Enum";
                case ColumnType.Boolean: return "Bool";
                case ColumnType.Binary: return "Binary";
                case ColumnType.DateTime: return "DateTime";
                case ColumnType.Date: return "Date";
                default: return "Text";
            }
        }

        /// <summary>Saves the image sources.</summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="imageSources">The image sources.</param>
        /// <param name="oldConfiguration">The old configuration.</param>
        /// <param name="newConfiguration">The new configuration.</param>
        /// <returns><c>true</c> if the image sources were modified; otherwise, <c>false</c>.</returns>
        private bool SaveImageSources(IDataStoreTransaction transaction, IEnumerable<ImageSourceConfiguration> imageSources, ProjectConfiguration oldConfiguration, ProjectConfiguration newConfiguration)
        {
            // Apply unique IDs to each of the image sources
            ImageSourceConfiguration[] imageSourceArray = imageSources.ToArray();
            // Image source IDs are 1-based positions and are reassigned on every save.
            for (int index = 0; index < imageSourceArray.Length; index++)
                imageSourceArray[index].ID = index + 1;

            string[] columnNameArray = new string[]
            {
                DB.ImageSource_Table.Id_Column,
                DB.ImageSource_Table.ImageType_Column,
                DB.ImageSource_Table.ImageFormat_Column,
                DB.ImageSource_Table.MaxImageSize_Column,
                DB.ImageSource_Table.ColumnId_Column,
                DB.ImageSource_Table.Type_Column,
                DB.ImageSource_Table.Permissions_Column,
                DB.ImageSource_Table.UrlPrefix_Column,
                DB.ImageSource_Table.UrlPostfix_Column
            };

            object[][] valueArrayArray = imageSources
                .Select(imageSource =>
                {
                    // Figure out what column we're going to use
                    ColumnConfiguration column = imageSource.Column;
                    // The fallback column goes only into the stored row, and imageSource.Column
                    // stays null. Passport photos fall back to the local table's PhotoId column,
                    // and every other image type falls back to SignatureId. First throws if the
                    // local table lacks that column.
                    if (column == null)
                    {
                        // Use the default columns
                        if (imageSource.ImageType == BiometricImageType.PassportPhoto)
                            column = newConfiguration.GetLocalTableConfiguration().Columns.First(localColumn => localColumn.ColumnName == DB.Person_Table.PhotoId_Column);
                        else
                            column = newConfiguration.GetLocalTableConfiguration().Columns.First(localColumn => localColumn.ColumnName == DB.Person_Table.SignatureId_Column);
                    }

                    // Build the hash table of values
                    return new object[]
                    {
                        imageSource.ID,
                        imageSource.ImageType,
                        imageSource.ImageFormat,
                        imageSource.MaxImageSize,
                        column == null ? null : (object)column.ID,
                        imageSource.SourceType,
                        imageSource.Permissions,
                        imageSource.UrlPrefix,
                        imageSource.UrlPostfix
                    };
                })
                .ToArray();

            transaction.DeleteData(new DeleteDataCommand(DB.ImageSource_Table, null));
            InsertData(transaction, new InsertDataCommand(DB.ImageSource_Table, columnNameArray, valueArrayArray, FailureClause.Ignore));

            // Check to see if we need to invalidate all portrait caches
            return oldConfiguration == null || DetectImageSourceModifications(oldConfiguration.ImageSources, imageSources);
        }

        /// <summary>Detects the modifications made to the image source configuration.</summary>
        /// <param name="oldImageSources">The old image sources.</param>
        /// <param name="newImageSources">The new image sources.</param>
        /// <returns><c>true</c> if there are changes; otherwise, <c>false</c>.</returns>
        private static bool DetectImageSourceModifications(IEnumerable<ImageSourceConfiguration> oldImageSources, IEnumerable<ImageSourceConfiguration> newImageSources)
        {
            // Make sure that the size of the collections are the same
            if (oldImageSources.Count() != newImageSources.Count())
                return true;

            // Walk each of the image sources
            for (int imageSourceIndex = 0; imageSourceIndex < oldImageSources.Count(); imageSourceIndex++)
            {
                // Compare the two image sources
                ImageSourceConfiguration oldImageSource = oldImageSources.Skip(imageSourceIndex).First();
                // Image sources are matched by position. Columns are compared by ColumnName only,
                // so an ID change alone is not a modification.
                ImageSourceConfiguration newImageSource = newImageSources.Skip(imageSourceIndex).First();

                if (oldImageSource.ImageType != newImageSource.ImageType ||
                    oldImageSource.ImageFormat != newImageSource.ImageFormat ||
                    oldImageSource.MaxImageSize != newImageSource.MaxImageSize ||
                    (oldImageSource.Column == null) != (newImageSource.Column == null) ||
                    oldImageSource.SourceType != newImageSource.SourceType ||
                    oldImageSource.Permissions != newImageSource.Permissions ||
                    oldImageSource.UrlPrefix != newImageSource.UrlPrefix ||
                    oldImageSource.UrlPostfix != newImageSource.UrlPostfix)
                    // We found a modification here
                    return true;

                if (oldImageSource.Column != null && newImageSource.Column != null && oldImageSource.Column.ColumnName != newImageSource.Column.ColumnName)
                    return true;
            }

            return false;
        }
        #endregion
    }
}
