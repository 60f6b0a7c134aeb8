/*
 * Rebuilds per-project settings from the local SQLite-backed data store and writes data-source
 * settings back to it. Each loader takes a dictionary of already-loaded column configurations
 * keyed by column ID and swaps stored column IDs for those objects; a few loaders raise a
 * KeyNotFoundException on an unknown ID, while others drop it or leave a null. Several loaders
 * read prefixed key/value rows through ReadMetaData and convert them with ParseMetaData or
 * ParseMetaDataEnum, passing a default as the last argument. The save path replaces the
 * data-source rows inside a caller-supplied transaction, then saves tables and columns, then
 * reports whether anything changed.
 */
using System;
using System.Text;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Data.SQLite;
using System.Collections.Generic;
using System.Security.Cryptography;
using BadgeMaker.Configuration;
using BadgeMaker.DigitalIDs;
using Data.DataStores;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Commands;
using Data.DataStores.Querying.Definitions;
using Common.Extensions;
using CCIParser.Data.Elements;
using CCIParser.Data.Elements.Wiegand;
using Newtonsoft.Json;

namespace BadgeMaker
{
    public abstract partial class ProjectBase : IProject, IDisposable
    {
        /// <summary>
        /// Builds one CCIInfo per row of the CCI table and attaches the bindings whose CCI ID
        /// matches that row's ID; a binding whose CCI ID has no CCI row is left out.
        /// </summary>
        private CCIInfo[] LoadCCIInformation(IDictionary<long, ColumnConfiguration> columns)
        {
            // Every binding row is read up front and mapped to its CCI ID and its parsed binding,
            // so each CCI row below can filter this set by ID.
            var dataBindings = _localDataStore.SelectData(new SelectDataCommand(DB.CciBindings_Table)).AsEnumerable();
            var allBindings = dataBindings.Select(row =>
            {
                var cciID = row.Field<long>(DB.CciBindings_Table.CciId_Column);
                var fieldName = row.Field<string>(DB.CciBindings_Table.FieldName_Column);
                var columnID = row.Field<long?>(DB.CciBindings_Table.DataColumnId_Column);
                var specialData = row.Field<string>(DB.CciBindings_Table.SpecialData_Column);
                return new { CCIID = cciID, Binding = LoadDataBinding(fieldName, columnID, specialData, columns) };
            });

            var cciData = _localDataStore.SelectData(new SelectDataCommand(DB.Cci_Table)).AsEnumerable();
            return cciData.Select(row =>
            {
                var id = row.Field<long>(DB.Cci_Table.Id_Column);
                var lastUpdated = row.Field<DateTime>(DB.Cci_Table.UpdatedAt_Column);
                var filename = row.Field<string>(DB.Cci_Table.Filename_Column);
                // The stored type text must match a CCIType member name exactly, because
                // Enum.Parse throws on unknown text.
                var cciType = (CCIType)Enum.Parse(typeof(CCIType), row.Field<string>(DB.Cci_Table.CciType_Column));
                var bindings = allBindings.Where(binding => binding.CCIID == id).Select(binding => binding.Binding);

                return new CCIInfo(id, lastUpdated, filename, cciType, bindings);
            }).ToArray();
        }
        private StandAloneEncodingConfiguration LoadStandAloneEncodingConfiguration(IDictionary<long, ColumnConfiguration> columns)
        {
            // Only metadata rows whose names start with this prefix are read; each setting below
            // is looked up by its full key.
            var metadata = ReadMetaData(_localDataStore, "standalone_encoding_");
            var enabled = ParseMetaData(metadata, "standalone_encoding_enabled", bool.Parse, false);
            var cardFrequency = ParseMetaDataEnum(metadata, "standalone_encoding_card_frequency", CardFrequency.HighFrequency);
            var cardIdentifierType = ParseMetaDataEnum(metadata, "standalone_encoding_card_identifier_type", CardIdentifierType.CardSerialNumber);
            var wiegandFormat = ParseMetaDataEnum(metadata, "standalone_encoding_wiegand_format", WiegandFormat.ThirtyFour);
            var customWiegandFormat = ParseMetaData(metadata, "standalone_encoding_custom_wiegand_format", DeserializeDataElement, null) as WiegandNumberElement;
            // The indexer throws a KeyNotFoundException if the stored ID is not a known column,
            // unlike the display columns below.
            var cardIdentifierColumn = ParseMetaData(metadata, "standalone_encoding_card_identifier_column", s => columns[long.Parse(s)], null);
            // The stored value is a comma-separated list of column IDs, and IDs without a loaded
            // column are dropped; for example "4,7,9" with column 7 missing yields the
            // configurations for 4 and 9 in that order.
            var cardDisplayColumns = ParseMetaData(metadata, "standalone_encoding_display_columns", s => s.Split(',').Select(long.Parse).Select(columnID =>
            {
                if (!columns.TryGetValue(columnID, out var column))
                    return null;

                return column;
            })
            .Where(column => column != null)
            .ToArray(),
            null);

            return new StandAloneEncodingConfiguration(enabled, cardFrequency, cardIdentifierType, wiegandFormat, customWiegandFormat, cardIdentifierColumn, cardDisplayColumns);
        }
        /// <summary>
        /// Splits detail-view rows into main-view columns (tab ID 0) and one tab per other tab ID;
        /// each tab holds up to eight left and eight right columns.
        /// </summary>
        private DetailViewConfiguration LoadDetailViewConfiguration(IDictionary<long, ColumnConfiguration> columns)
        {
            var tabData = _localDataStore.SelectData(new SelectDataCommand(DB.DetailViewTabs_Table)).AsEnumerable();
            var columnData = _localDataStore.SelectData(new SelectDataCommand(DB.DetailViewConfiguration_Table)).AsEnumerable();

            // Maps tab IDs to display names so that each group of column rows below can find its
            // tab's caption.
            var tabNames = tabData.ToDictionary(row => row.Field<long?>(DB.DetailViewTabs_Table.Id_Column), row => row.Field<string>(DB.DetailViewTabs_Table.DisplayName_Column));
            // Groups column rows by tab ID; a null tab ID forms its own group, which becomes a tab
            // with an empty name.
            var associations = columnData.ToLookup(row => row.Field<long?>(DB.DetailViewConfiguration_Table.TabId_Column), row => row);
            var tabs = associations.Where(group => group.Key != 0).Select(group =>
            {
                var tabName = group.Key != null && tabNames.ContainsKey(group.Key.Value) ? tabNames[group.Key.Value] : "";
                var tabColumns = group.Select(row =>
                {
                    var columnID = row.Field<long?>(DB.DetailViewConfiguration_Table.ColumnId_Column);
                    var height = row.Field<long?>(DB.DetailViewConfiguration_Table.Height_Column);
                    // A height of 0 hides the entry, so it becomes null here and is removed from
                    // the left side below.
                    if (height == 0)
                        return null;

                    return new DetailViewColumnConfiguration(
                        columnID != null && columns.ContainsKey(columnID.Value) ? columns[columnID.Value] : null,
                        height == null ? 1 : (int)height.Value);
                }).ToArray();
                // The first eight entries fill the left side, with hidden ones removed; entries
                // nine to sixteen fill the right side and keep their nulls, and anything past
                // sixteen is ignored. For example, with ten rows where the third has height 0,
                // left gets seven columns and right gets rows nine and ten.
                var left = tabColumns.Take(8).Where(column => column != null).ToArray();
                var right = tabColumns.Skip(8).Take(8).ToArray();

                return new DetailViewTabConfiguration(tabName, left, right);
            }).ToArray();

            // Main-view entries ignore height, and a missing or unknown column ID stays as a null
            // slot, so positions match the stored rows.
            var mainColumns = columnData.Where(row => row.Field<long?>(DB.DetailViewConfiguration_Table.TabId_Column) == 0).Select(row =>
            {
                var columnID = row.Field<long?>(DB.DetailViewConfiguration_Table.ColumnId_Column);

                if (columnID == null || !columns.ContainsKey(columnID.Value))
                    return null;

                return columns[columnID.Value];
            }).ToArray();

            return new DetailViewConfiguration(mainColumns, tabs);
        }
        /// <summary>
        /// Only the first two gallery rows matter; they give the two label columns.
        /// </summary>
        private GalleryViewConfiguration LoadGalleryViewConfiguration(IDictionary<long, ColumnConfiguration> columns)
        {
            var galleryViewRows = _localDataStore.SelectData(new SelectDataCommand(DB.GalleryViewConfiguration_Table)).AsEnumerable();
            var labelColumns = galleryViewRows.Select(row =>
            {
                var columnID = row.Field<long?>(DB.GalleryViewConfiguration_Table.ColumnId_Column);

                if (columnID == null || !columns.ContainsKey(columnID.Value))
                    return null;

                return columns[columnID.Value];
            }).ToArray();

            var firstColumn = labelColumns.FirstOrDefault();
            // With fewer than two rows, or an unknown column ID, the matching label is null.
            var secondColumn = labelColumns.Skip(1).FirstOrDefault();

            return new GalleryViewConfiguration(firstColumn, secondColumn);
        }
        /// <summary>
        /// Starts from fixed defaults (both features enabled, 3:4 passport photos, 5:1 signatures)
        /// and overrides each one from any matching metadata row.
        /// </summary>
        private BiometricSettings LoadBiometricSettings()
        {
            var enableSignatures = true;
            var enablePassportPhotos = true;
            var passportPhotoHorizontal = 3d;
            var passportPhotoVertical = 4d;
            var signatureHorizontal = 5d;
            var signatureVertical = 1d;

            // Scans the whole metadata table; names that are not recognised are ignored, and if a
            // name appears more than once the last row read wins.
            var data = _localDataStore.SelectData(new SelectDataCommand(DB.MetaData_Table)).AsEnumerable();
            foreach (var row in data)
            {
                var name = row.Field<string>(DB.MetaData_Table.Name_Column);
                var value = row.Field<string>(DB.MetaData_Table.Value_Column);

                if (name == "signatures_enabled")
                    enableSignatures = bool.Parse(value);
                else if (name == "passportphotos_enabled")
                    enablePassportPhotos = bool.Parse(value);
                else if (name == "passportphoto_aspect_horizontal")
                    passportPhotoHorizontal = double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                else if (name == "passportphoto_aspect_vertical")
                    passportPhotoVertical = double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                else if (name == "signature_aspect_horizontal")
                    signatureHorizontal = double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                else if (name == "signature_aspect_vertical")
                    signatureVertical = double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
            }

            return new BiometricSettings(enableSignatures, enablePassportPhotos, new AspectRatio(passportPhotoHorizontal, passportPhotoVertical), new AspectRatio(signatureHorizontal, signatureVertical));
        }
        private DigitalIdConfiguration LoadDigitalIdConfiguration(IDictionary<long, ColumnConfiguration> columns)
        {
            var metadata = ReadMetaData(_localDataStore, "digital_id_");
            var enabled = ParseMetaData(metadata, "digital_id_enabled", bool.Parse, false);
            // As with the stand-alone card identifier, an email column ID that does not match a
            // loaded column throws rather than giving null.
            var column = ParseMetaData(metadata, "digital_id_email_column_id", s => columns[long.Parse(s)], null);
            var type = ParseMetaDataEnum(metadata, "digital_id_type", DigitalIdType.ManagedCredential);

            return new DigitalIdConfiguration(enabled, column, type);
        }
        private StatusCheckConfiguration LoadStatusCheckConfiguration(IDictionary<long, ColumnConfiguration> columns)
        {
            var metadata = ReadMetaData(_localDataStore, "status_check_");
            var digitalIdIssuance = ParseMetaDataEnum(metadata, "status_check_digital_id_issuance", StatusCheckIssuance.AskUser);
            var printIssuance = ParseMetaDataEnum(metadata, "status_check_print_issuance", StatusCheckIssuance.AskUser);
            var bindingsData = _localDataStore.SelectData(new SelectDataCommand(DB.StatusCheckBindings_Table)).AsEnumerable();
            // Binding rows are grouped by template ID, giving one template configuration per
            // distinct ID. The grouping and the projections are deferred queries, so they run when
            // the result is enumerated.
            var bindings = bindingsData.GroupBy(row => row.Field<long>(DB.StatusCheckBindings_Table.TemplateId_Column)).Select(group =>
            {
                var propertyBindings = group.Select(row =>
                {
                    var propertyName = row.Field<string>(DB.StatusCheckBindings_Table.PropertyName_Column);
                    // The source text must name a StatusCheckBindingSource member, or Enum.Parse
                    // throws.
                    var bindingType = (StatusCheckBindingSource)Enum.Parse(typeof(StatusCheckBindingSource), row.Field<string>(DB.StatusCheckBindings_Table.Source_Column));
                    switch (bindingType)
                    {
                        case StatusCheckBindingSource.Column:
                            var columnID = row.Field<long?>(DB.StatusCheckBindings_Table.ColumnId_Column);
                            // An unknown or missing column ID keeps the binding but leaves its
                            // column null.
                            if (!columnID.HasValue || !columns.TryGetValue(columnID.Value, out var column))
                                column = null;

                            var mappings = Enumerable.Empty<StatusCheckValueMapping>();
                            // For column bindings the static-value field holds optional JSON value
                            // mappings as an array of pairs. For example,
                            // [["A","Active"],["I","Inactive"]] maps "A" to "Active" and "I" to
                            // "Inactive"; a one-element pair maps the value to itself, because
                            // FirstOrDefault and LastOrDefault return the same item.
                            if (!string.IsNullOrEmpty(row.Field<string>(DB.StatusCheckBindings_Table.StaticValue_Column)))
                            {
                                mappings = JsonConvert.DeserializeObject<string[][]>(row.Field<string>(DB.StatusCheckBindings_Table.StaticValue_Column))
                                                      .Select(pair => new StatusCheckValueMapping(pair.FirstOrDefault(), pair.LastOrDefault()));
                            }

                            return new StatusCheckPropertyBinding(propertyName, column, mappings);
                        case StatusCheckBindingSource.StaticValue:
                            var staticValue = row.Field<string>(DB.StatusCheckBindings_Table.StaticValue_Column);
                            return new StatusCheckPropertyBinding(propertyName, staticValue);
                        case StatusCheckBindingSource.Image:
                            // For image bindings the static-value field names a
                            // BiometricImageType; text that does not parse still yields a binding,
                            // with a null image type.
                            var imageType = row.Field<string>(DB.StatusCheckBindings_Table.StaticValue_Column);
                            if (Enum.TryParse<BiometricImageType>(imageType, out var type))
                                return new StatusCheckPropertyBinding(propertyName, type);
                            else
                                return new StatusCheckPropertyBinding(propertyName, (BiometricImageType?)null);

                        // Any other source value gives null, and that binding is filtered out
                        // below.
                        default:
                            return null;
                    }
                })
                .Where(binding => binding != null);

                return new StatusCheckTemplateConfiguration(group.Key, propertyBindings);
            });

            return new StatusCheckConfiguration(digitalIdIssuance, printIssuance, bindings);
        }

        /// <summary>
        /// Replaces every stored data source with the given set, then saves their tables and
        /// columns in the same transaction.
        /// </summary>
        private bool SaveDataSources(IDataStoreTransaction transaction, IEnumerable<DataSourceConfiguration> dataSources, ProjectConfiguration oldConfiguration, IEnumerable<ColumnModifications> columnModifications)
        {
            // IDs are assigned before the values are built, so the rows written below and the
            // tables that follow use the final IDs.
            ApplyUniqueIDs(dataSources);

            var dataSourceColumns = new[]
            {
                DB.DataSource_Table.Id_Column,
                DB.DataSource_Table.Type_Column,
                DB.DataSource_Table.Server_Column,
                DB.DataSource_Table.Port_Column,
                DB.DataSource_Table.Filename_Column,
                DB.DataSource_Table.DatabaseName_Column,
                DB.DataSource_Table.Username_Column,
                DB.DataSource_Table.Password_Column,
                DB.DataSource_Table.Offline_Column,
                DB.DataSource_Table.RawConnectionString_Column,
            };

            var dataSourceValues = dataSources.Select(dataSource => new object[]
            {
                dataSource.ID,
                dataSource.DatabaseType,
                dataSource.Server,
                dataSource.Port,
                dataSource.Filename,
                dataSource.DatabaseName,
                dataSource.Username,
                string.IsNullOrEmpty(dataSource.Password) ? null : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(dataSource.Password), null, DataProtectionScope.LocalMachine)),
                false,
                dataSource.ConnectionString
            }).ToArray();

            // Every existing row is deleted first, so sources left out of the new set are removed
            // rather than kept.
            transaction.DeleteData(new DeleteDataCommand(DB.DataSource_Table));
            InsertData(transaction, new InsertDataCommand(DB.DataSource_Table, dataSourceColumns, dataSourceValues, FailureClause.Undefined));

            // Tables and columns are collected from the same source objects, so they are saved in
            // the same order as their sources.
            var tables = dataSources.SelectMany(dataSource => dataSource.Tables);
            SaveTables(transaction, tables);

            var columns = tables.SelectMany(table => table.Columns);
            SaveColumns(transaction, columns, columnModifications);

            // With no previous configuration the result always counts as modified; otherwise the
            // old and new source lists are compared.
            return oldConfiguration == null || DetectDataSourceModifications(oldConfiguration.DataSources, dataSources);
        }
    }
}
