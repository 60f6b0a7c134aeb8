/*
 * Creates the project database schema in one pass, or moves an existing database forward one
 * schema version at a time. Migrate checks each step from 1.2 to 1.13 in ascending order. For each
 * step that applies it opens a transaction, runs the matching MigrateToVersion method, writes that
 * step's version into the meta_data db_version row through SetDatabaseVersion, and commits. Most
 * steps either create tables or rebuild an existing table from a full TableDefinition plus a map
 * of columns carried across by name, then create the timestamp and version triggers again through
 * DBMigrationUtil. The person table is rebuilt from its live schema rather than a fixed column
 * list, and several steps pass data changes to DBMigrationUtil helpers, some of which also receive
 * the project folder.
 */
using BadgeMaker.Configuration;
using Data.DataStores;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Commands;
using Data.DataStores.Querying.Definitions;
using Data.DataStores.Schema;
using System;
using System.Collections.Generic;
using System.Data;

namespace BadgeMaker
{
    /// <summary>Provides static functions for wrapping database operations.</summary>
    public static class DBOperations
    {
        #region Functions

        /// <summary>Creates the database schema.</summary>
        /// <param name="transaction">The transaction to create the schema in.</param>
        public static void CreateSchema(IQueryable transaction)
        {
            // NOTE: NEVER modify this method for schema changes. Create a migration instead.

            transaction.CreateTable(new CreateTableCommand(DB.Card_Table));
            // Each table is created from its DB definition in a single pass. Unlike the migration
            // steps below, this method makes no CreateTimestampTriggers, CreateVersionTrigger or
            // SetDatabaseVersion call, so it produces only the bare tables, all inside the
            // caller's transaction.
            transaction.CreateTable(new CreateTableCommand(DB.DataColumn_Table));
            transaction.CreateTable(new CreateTableCommand(DB.DataSource_Table));
            transaction.CreateTable(new CreateTableCommand(DB.DataTable_Table));
            transaction.CreateTable(new CreateTableCommand(DB.Image_Table));
            transaction.CreateTable(new CreateTableCommand(DB.ImageSource_Table));
            transaction.CreateTable(new CreateTableCommand(DB.Layout_Table));
            transaction.CreateTable(new CreateTableCommand(DB.MetaData_Table));
            transaction.CreateTable(new CreateTableCommand(DB.Person_Table));
            // The gallery table here matches by name the table the 1.9 step produces by trimming
            // view_configuration and renaming it, so a schema created by this method starts
            // directly with that name.
            transaction.CreateTable(new CreateTableCommand(DB.GalleryViewConfiguration_Table));
            transaction.CreateTable(new CreateTableCommand(DB.Triggers_Table)); // Added in v1.4
            transaction.CreateTable(new CreateTableCommand(DB.Cci_Table)); // Added in v1.5
            transaction.CreateTable(new CreateTableCommand(DB.CciBindings_Table)); // Added in v1.5
            transaction.CreateTable(new CreateTableCommand(DB.BarcodeEncryption_Table)); // Added in v1.7
            transaction.CreateTable(new CreateTableCommand(DB.CardDesignMapping_Table)); // Added in v1.9
            transaction.CreateTable(new CreateTableCommand(DB.DetailViewConfiguration_Table)); // Added in v1.9
            transaction.CreateTable(new CreateTableCommand(DB.DetailViewTabs_Table)); // Added in v1.9
            // The external id mapping table created by the 1.9.2 step has no id, timestamps or
            // version column, unlike most tables in this list.
            transaction.CreateTable(new CreateTableCommand(DB.ExternalIdMapping_Table)); // Added in v1.9.2
            transaction.CreateTable(new CreateTableCommand(DB.LayoutBindings_Table)); // Added in v1.9.5
            // The status check tables that follow match, by name, the tables the 1.11 step
            // creates. Some of them carry no integer id.
            transaction.CreateTable(new CreateTableCommand(DB.StatusCheckBindings_Table)); // Added in v1.11
            transaction.CreateTable(new CreateTableCommand(DB.StatusCheckJobs_Table)); // Added in v1.11
            transaction.CreateTable(new CreateTableCommand(DB.DigitalIdJobs_Table)); // Added in v1.11
            transaction.CreateTable(new CreateTableCommand(DB.PrintJobs_Table)); // Added in v1.11
            transaction.CreateTable(new CreateTableCommand(DB.StatusCheckComparisonData_Table)); // Added in v1.11
        }

        /// <summary>
        /// Migrates the database from one version to another.
        /// </summary>
        /// <param name="projectFolder">The project folder where the database resides.</param>
        /// <param name="db">The database handle.</param>
        /// <param name="currentVersion">The existing version of the database.</param>
        /// <param name="targetVersion">The desired version of the database.</param>
        public static void Migrate(string projectFolder, IQueryable db, Version currentVersion, Version targetVersion)
        {
            // A block runs when the stored version is below that step and the target reaches it.
            // currentVersion is never updated between blocks, which works because the blocks are
            // in ascending order. With current 1.9.2 and target 1.11, the blocks for 1.9.3, 1.9.4,
            // 1.9.5, 1.9.6, 1.10, 1.10.1 and 1.11 run in turn and every other block is skipped. A
            // target at or below the current version runs nothing, so there is no downgrade path.
            if ((currentVersion < new Version(1, 2)) && (targetVersion >= new Version(1, 2)))
            {
                // Every step gets its own transaction. If a later step throws, steps already
                // committed stay applied. The using block disposes the open transaction without
                // reaching Commit, and the stored version then names the last step that did
                // commit.
                using (IDataStoreTransaction transaction = db.BeginTransaction())
                {
                    // The step receives the transaction, not db. Its table rebuilds, data copies
                    // and trigger creation therefore happen in the same unit as the version write
                    // on the next line.
                    MigrateToVersion1_2(projectFolder, transaction);
                    // The version is written inside the step's transaction, before Commit. The
                    // schema change and the recorded version are therefore committed together or
                    // not at all.
                    SetDatabaseVersion(transaction, new Version(1, 2));
                    // Commit is the last statement in the block, so an exception from the step or
                    // from SetDatabaseVersion skips it.
                    transaction.Commit();
                }
            }

            if ((currentVersion < new Version(1, 3)) && (targetVersion >= new Version(1, 3)))
            {
                using (IDataStoreTransaction transaction = db.BeginTransaction())
                {
                    // The 1.3 step changes only data_column, so a database at 1.2 takes just this
                    // one rebuild before the 1.4 block is checked.
                    MigrateToVersion1_3(projectFolder, transaction);
                    SetDatabaseVersion(transaction, new Version(1, 3));
                    transaction.Commit();
                }
            }

            if ((currentVersion < new Version(1, 4)) && (targetVersion >= new Version(1, 4)))
            {
                using (IDataStoreTransaction transaction = db.BeginTransaction())
                {
                    MigrateToVersion1_4(projectFolder, transaction);
                    SetDatabaseVersion(transaction, new Version(1, 4));
                    transaction.Commit();
                }
            }

            if ((currentVersion < new Version(1, 5)) && (targetVersion >= new Version(1, 5)))
            {
                using (IDataStoreTransaction transaction = db.BeginTransaction())
                {
                    // The 1.5 step creates cci and cci_bindings before rebuilding layout, all
                    // inside this one transaction.
                    MigrateToVersion1_5(projectFolder, transaction);
                    SetDatabaseVersion(transaction, new Version(1, 5));
                    transaction.Commit();
                }
            }

            if ((currentVersion < new Version(1, 6)) && (targetVersion >= new Version(1, 6)))
            {
                using (IDataStoreTransaction transaction = db.BeginTransaction())
                {
                    MigrateToVersion1_6(projectFolder, transaction);
                    SetDatabaseVersion(transaction, new Version(1, 6));
                    transaction.Commit();
                }
            }

            if ((currentVersion < new Version(1, 7)) && (targetVersion >= new Version(1, 7)))
            {
                using (IDataStoreTransaction transaction = db.BeginTransaction())
                {
                    MigrateToVersion1_7(projectFolder, transaction);
                    SetDatabaseVersion(transaction, new Version(1, 7));
                    transaction.Commit();
                }
            }

            if ((currentVersion < new Version(1, 8)) && (targetVersion >= new Version(1, 8)))
            {
                using (IDataStoreTransaction transaction = db.BeginTransaction())
                {
                    // The 1.8 step rebuilds fourteen tables in one transaction, so either all of
                    // them gain the version column or, if any rebuild throws, none of this step is
                    // committed.
                    MigrateToVersion1_8(projectFolder, transaction);
                    SetDatabaseVersion(transaction, new Version(1, 8));
                    transaction.Commit();
                }
            }

            if ((currentVersion < new Version(1, 9)) && (targetVersion >= new Version(1, 9)))
            {
                using (IDataStoreTransaction transaction = db.BeginTransaction())
                {
                    MigrateToVersion1_9(projectFolder, transaction);
                    SetDatabaseVersion(transaction, new Version(1, 9));
                    transaction.Commit();
                }
            }

            // A two-part Version such as 1.9 has an undefined build, which System.Version orders
            // below any defined build, so 1.9 < 1.9.0 < 1.9.1. A database recorded as 1.9
            // therefore runs this block. One recorded as 1.9.0 skips the 1.9 block, because 1.9.0
            // is not below 1.9.
            if ((currentVersion < new Version(1, 9, 1)) && (targetVersion >= new Version(1, 9, 1)))
            {
                using (IDataStoreTransaction transaction = db.BeginTransaction())
                {
                    MigrateToVersion1_9_1(projectFolder, transaction);
                    SetDatabaseVersion(transaction, new Version(1, 9, 1));
                    transaction.Commit();
                }
            }

            if ((currentVersion < new Version(1, 9, 2)) && (targetVersion >= new Version(1, 9, 2)))
            {
                using (IDataStoreTransaction transaction = db.BeginTransaction())
                {
                    MigrateToVersion1_9_2(projectFolder, transaction);
                    SetDatabaseVersion(transaction, new Version(1, 9, 2));
                    transaction.Commit();
                }
            }

            if ((currentVersion < new Version(1, 9, 3)) && (targetVersion >= new Version(1, 9, 3)))
            {
                using (IDataStoreTransaction transaction = db.BeginTransaction())
                {
                    // The 1.9.3 step reads a data_source row before it writes anything. If that
                    // read throws, this block never commits, and the stored version stays at
                    // 1.9.2.
                    MigrateToVersion1_9_3(projectFolder, transaction);
                    SetDatabaseVersion(transaction, new Version(1, 9, 3));
                    transaction.Commit();
                }
            }

            if ((currentVersion < new Version(1, 9, 4)) && (targetVersion >= new Version(1, 9, 4)))
            {
                using (IDataStoreTransaction transaction = db.BeginTransaction())
                {
                    MigrateToVersion1_9_4(projectFolder, transaction);
                    SetDatabaseVersion(transaction, new Version(1, 9, 4));
                    transaction.Commit();
                }
            }

            if ((currentVersion < new Version(1, 9, 5)) && (targetVersion >= new Version(1, 9, 5)))
            {
                using (IDataStoreTransaction transaction = db.BeginTransaction())
                {
                    // From here on, some steps hand projectFolder to DBMigrationUtil helpers, so
                    // the migration also depends on the project folder and not only on the
                    // database.
                    MigrateToVersion1_9_5(projectFolder, transaction);
                    SetDatabaseVersion(transaction, new Version(1, 9, 5));
                    transaction.Commit();
                }
            }

            if ((currentVersion < new Version(1, 9, 6)) && (targetVersion >= new Version(1, 9, 6)))
            {
                using (IDataStoreTransaction transaction = db.BeginTransaction())
                {
                    MigrateToVersion1_9_6(projectFolder, transaction);
                    SetDatabaseVersion(transaction, new Version(1, 9, 6));
                    transaction.Commit();
                }
            }

            // Version compares each part as a number, so 1.10 comes after 1.9.6 because 10 > 9.
            // The strings that SetDatabaseVersion writes would order the other way as plain text
            // ("1.10" before "1.9.6"), so these comparisons need parsed Version values.
            if ((currentVersion < new Version(1, 10)) && (targetVersion >= new Version(1, 10)))
            {
                using (IDataStoreTransaction transaction = db.BeginTransaction())
                {
                    MigrateToVersion1_10(projectFolder, transaction);
                    SetDatabaseVersion(transaction, new Version(1, 10));
                    transaction.Commit();
                }
            }

            if ((currentVersion < new Version(1, 10, 1)) && (targetVersion >= new Version(1, 10, 1)))
            {
                using (IDataStoreTransaction transaction = db.BeginTransaction())
                {
                    MigrateToVersion1_10_1(projectFolder, transaction);
                    SetDatabaseVersion(transaction, new Version(1, 10, 1));
                    transaction.Commit();
                }
            }

            if ((currentVersion < new Version(1, 11)) && (targetVersion >= new Version(1, 11)))
            {
                using (IDataStoreTransaction transaction = db.BeginTransaction())
                {
                    MigrateToVersion1_11(projectFolder, transaction);
                    SetDatabaseVersion(transaction, new Version(1, 11));
                    transaction.Commit();
                }
            }

            if ((currentVersion < new Version(1, 12)) && (targetVersion >= new Version(1, 12)))
            {
                using (IDataStoreTransaction transaction = db.BeginTransaction())
                {
                    MigrateToVersion1_12(projectFolder, transaction);
                    SetDatabaseVersion(transaction, new Version(1, 12));
                    transaction.Commit();
                }
            }

            // This is the last block. A target above 1.13 runs every pending step up to 1.13 and
            // records 1.13, not the target itself.
            if ((currentVersion < new Version(1, 13)) && (targetVersion >= new Version(1, 13)))
            {
                using (IDataStoreTransaction transaction = db.BeginTransaction())
                {
                    MigrateToVersion1_13(projectFolder, transaction);
                    SetDatabaseVersion(transaction, new Version(1, 13));
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Migrates the database to a chosen version.
        /// </summary>
        /// <param name="projectFolder">The project folder.</param>
        /// <param name="transaction">The database transaction.</param>
        private static void MigrateToVersion1_2(string projectFolder, IQueryable transaction)
        {
            // Create the initial tables.
            TableDefinition cardTable = new TableDefinition("card");
            // AddColumn's trailing arguments are isNotNull, isUnique, isPrimary and defaultValue,
            // as the inline markers later in this class show. Here id is the only column marked
            // primary, and SetPrimaryKey below also declares a named key on it.
            cardTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            cardTable.AddColumn("created_at", ColumnDataType.DateTime);
            cardTable.AddColumn("updated_at", ColumnDataType.DateTime);
            // removed is an integer 0/1 flag that defaults to 0, so a row inserted without it
            // counts as not removed. For layout only, the 1.9.1 step deletes the rows set to 1 and
            // then drops the column.
            cardTable.AddColumn("removed", ColumnDataType.Integer, false, false, false, /*defaultValue*/0);
            cardTable.AddColumn("printed_at", ColumnDataType.DateTime);
            // person_id and layout_id are plain integers, and no foreign key is declared for them
            // in this method.
            cardTable.AddColumn("person_id", ColumnDataType.Integer);
            cardTable.AddColumn("layout_id", ColumnDataType.Integer);
            // The key constraint gets a fixed name, card_primary_key. The 1.8 rebuild of card
            // declares it again under the same name.
            cardTable.SetPrimaryKey("card_primary_key", "id");
            transaction.CreateTable(new CreateTableCommand(cardTable));

            TableDefinition dataColumnTable = new TableDefinition("data_column");
            dataColumnTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            dataColumnTable.AddColumn("created_at", ColumnDataType.DateTime);
            dataColumnTable.AddColumn("updated_at", ColumnDataType.DateTime);
            dataColumnTable.AddColumn("data_source_table_id", ColumnDataType.Integer);
            dataColumnTable.AddColumn("column_name", ColumnDataType.Text);
            dataColumnTable.AddColumn("display_name", ColumnDataType.Text);
            dataColumnTable.AddColumn("type", ColumnDataType.Text);
            dataColumnTable.AddColumn("type_properties", ColumnDataType.Text);
            dataColumnTable.AddColumn("enumeration_values", ColumnDataType.Text);
            dataColumnTable.AddColumn("constraint", ColumnDataType.Text);
            dataColumnTable.AddColumn("permissions", ColumnDataType.Text);
            // display_order is an integer, while type, permissions, constraint and
            // enumeration_values are all stored as text.
            dataColumnTable.AddColumn("display_order", ColumnDataType.Integer);
            dataColumnTable.AddColumn("next_increment_number", ColumnDataType.Integer);
            dataColumnTable.SetPrimaryKey("data_column_primary_key", "id");
            transaction.CreateTable(new CreateTableCommand(dataColumnTable));

            TableDefinition dataSourceTable = new TableDefinition("data_source");
            dataSourceTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            dataSourceTable.AddColumn("created_at", ColumnDataType.DateTime);
            dataSourceTable.AddColumn("updated_at", ColumnDataType.DateTime);
            dataSourceTable.AddColumn("type", ColumnDataType.Text);
            dataSourceTable.AddColumn("server", ColumnDataType.Text);
            dataSourceTable.AddColumn("port", ColumnDataType.Text);
            dataSourceTable.AddColumn("filename", ColumnDataType.Text);
            dataSourceTable.AddColumn("database_name", ColumnDataType.Text);
            dataSourceTable.AddColumn("username", ColumnDataType.Text);
            dataSourceTable.AddColumn("password", ColumnDataType.Text);
            // offline is stored as an integer, in the same 0/1 style as removed and is_primary. No
            // Boolean column type is used in this step; Boolean first appears in the 1.9 rebuild
            // of triggers.
            dataSourceTable.AddColumn("offline", ColumnDataType.Integer);
            dataSourceTable.SetPrimaryKey("data_source_primary_key", "id");
            transaction.CreateTable(new CreateTableCommand(dataSourceTable));

            TableDefinition dataTableTable = new TableDefinition("data_table");
            dataTableTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            dataTableTable.AddColumn("created_at", ColumnDataType.DateTime);
            dataTableTable.AddColumn("updated_at", ColumnDataType.DateTime);
            dataTableTable.AddColumn("data_source_id", ColumnDataType.Integer);
            dataTableTable.AddColumn("table_name", ColumnDataType.Text);
            dataTableTable.AddColumn("permissions", ColumnDataType.Text);
            dataTableTable.AddColumn("is_primary", ColumnDataType.Integer);
            dataTableTable.AddColumn("key_column_id", ColumnDataType.Integer);
            dataTableTable.AddColumn("target_column_id", ColumnDataType.Integer);
            dataTableTable.SetPrimaryKey("data_table_primary_key", "id");
            transaction.CreateTable(new CreateTableCommand(dataTableTable));

            TableDefinition imageTable = new TableDefinition("image");
            imageTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            imageTable.AddColumn("created_at", ColumnDataType.DateTime);
            imageTable.AddColumn("updated_at", ColumnDataType.DateTime);
            imageTable.AddColumn("removed", ColumnDataType.Integer, false, false, false, /*defaultValue*/0);
            imageTable.AddColumn("type", ColumnDataType.Text);
            imageTable.AddColumn("person_id", ColumnDataType.Integer);
            imageTable.SetPrimaryKey("image_primary_key", "id");
            transaction.CreateTable(new CreateTableCommand(imageTable));

            TableDefinition imageSourceTable = new TableDefinition("image_source");
            imageSourceTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            imageSourceTable.AddColumn("created_at", ColumnDataType.DateTime);
            imageSourceTable.AddColumn("updated_at", ColumnDataType.DateTime);
            imageSourceTable.AddColumn("image_type", ColumnDataType.Text);
            imageSourceTable.AddColumn("column_id", ColumnDataType.Integer);
            imageSourceTable.AddColumn("type", ColumnDataType.Text);
            imageSourceTable.AddColumn("permissions", ColumnDataType.Text);
            imageSourceTable.AddColumn("url_prefix", ColumnDataType.Text);
            imageSourceTable.AddColumn("url_postfix", ColumnDataType.Text);
            imageSourceTable.SetPrimaryKey("image_source_primary_key", "id");
            transaction.CreateTable(new CreateTableCommand(imageSourceTable));

            TableDefinition layoutTable = new TableDefinition("layout");
            layoutTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            layoutTable.AddColumn("created_at", ColumnDataType.DateTime);
            layoutTable.AddColumn("updated_at", ColumnDataType.DateTime);
            layoutTable.AddColumn("removed", ColumnDataType.Integer, false, false, false, /*defaultValue*/0);
            // path is declared unique (isNotNull false, isUnique true), so two layout rows cannot
            // share the same path value.
            layoutTable.AddColumn("path", ColumnDataType.Text, false, true);
            layoutTable.SetPrimaryKey("layout_primary_key", "id");
            transaction.CreateTable(new CreateTableCommand(layoutTable));

            TableDefinition metaDataTable = new TableDefinition("meta_data");
            metaDataTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            metaDataTable.AddColumn("created_at", ColumnDataType.DateTime);
            metaDataTable.AddColumn("updated_at", ColumnDataType.DateTime);
            // name is unique. SetDatabaseVersion relies on this to match a single db_version row
            // by name.
            metaDataTable.AddColumn("name", ColumnDataType.Text, false, true);
            metaDataTable.AddColumn("value", ColumnDataType.Text);
            metaDataTable.SetPrimaryKey("meta_data_primary_key", "id");
            transaction.CreateTable(new CreateTableCommand(metaDataTable));

            TableDefinition personTable = new TableDefinition("person");
            personTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            personTable.AddColumn("created_at", ColumnDataType.DateTime);
            personTable.AddColumn("updated_at", ColumnDataType.DateTime);
            personTable.AddColumn("photo_id", ColumnDataType.Integer);
            personTable.AddColumn("signature_id", ColumnDataType.Integer);
            personTable.SetPrimaryKey("person_primary_key", "id");
            transaction.CreateTable(new CreateTableCommand(personTable));

            // view_configuration holds rows for more than one view, told apart by the view text
            // column. The 1.9 step filters on view equal to "detail" to split them into a separate
            // table.
            TableDefinition viewConfigurationTable = new TableDefinition("view_configuration");
            viewConfigurationTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            viewConfigurationTable.AddColumn("created_at", ColumnDataType.DateTime);
            viewConfigurationTable.AddColumn("updated_at", ColumnDataType.DateTime);
            viewConfigurationTable.AddColumn("view", ColumnDataType.Text);
            viewConfigurationTable.AddColumn("column_id", ColumnDataType.Integer);
            viewConfigurationTable.SetPrimaryKey("view_configuration_primary_key", "id");
            transaction.CreateTable(new CreateTableCommand(viewConfigurationTable));

            // The ten names must stay in step with the tables created above. Triggers are created
            // only after all of those tables exist.
            string[] tableNames = { "card", "data_column", "data_source", "data_table", "image", "image_source", "layout", "meta_data", "person", "view_configuration" };
            foreach (string tableName in tableNames)
            {
                // Each table gets its timestamp triggers here. Later steps call the same helper
                // again for every table they rebuild or create.
                DBMigrationUtil.CreateTimestampTriggers(transaction, tableName);
            }
        }

        /// <summary>
        /// Migrates the database to a chosen version.
        /// </summary>
        /// <param name="projectFolder">The project folder.</param>
        /// <param name="transaction">The database transaction.</param>
        private static void MigrateToVersion1_3(string projectFolder, IQueryable transaction)
        {
            // Rebuild the data_column table to accommodate the new 'default_value' column.
            TableDefinition dataColumnTable = new TableDefinition("data_column");
            // The full column list is restated, not just the new column, because AlterTable
            // rebuilds the table from this definition. It has to match the 1.2 data_column
            // definition exactly, except for default_value at the end.
            dataColumnTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            dataColumnTable.AddColumn("created_at", ColumnDataType.DateTime);
            dataColumnTable.AddColumn("updated_at", ColumnDataType.DateTime);
            dataColumnTable.AddColumn("data_source_table_id", ColumnDataType.Integer);
            dataColumnTable.AddColumn("column_name", ColumnDataType.Text);
            dataColumnTable.AddColumn("display_name", ColumnDataType.Text);
            dataColumnTable.AddColumn("type", ColumnDataType.Text);
            dataColumnTable.AddColumn("type_properties", ColumnDataType.Text);
            dataColumnTable.AddColumn("enumeration_values", ColumnDataType.Text);
            dataColumnTable.AddColumn("constraint", ColumnDataType.Text);
            dataColumnTable.AddColumn("permissions", ColumnDataType.Text);
            dataColumnTable.AddColumn("display_order", ColumnDataType.Integer);
            dataColumnTable.AddColumn("next_increment_number", ColumnDataType.Integer);
            dataColumnTable.AddColumn("default_value", ColumnDataType.Text);
            dataColumnTable.SetPrimaryKey("data_column_primary_key", "id");
            // The map lists the columns carried across by name. In every map in this class each
            // key equals its value, so no column is renamed. default_value is absent because the
            // old table has no such column to take data from.
            Dictionary<string, string> sharedColumns = new Dictionary<string, string>
            {
                {"id", "id"},
                {"created_at", "created_at"},
                {"updated_at", "updated_at"},
                {"data_source_table_id", "data_source_table_id"},
                {"column_name", "column_name"},
                {"display_name", "display_name"},
                {"type", "type"},
                {"type_properties", "type_properties"},
                {"enumeration_values", "enumeration_values"},
                {"constraint", "constraint"},
                {"permissions", "permissions"},
                {"display_order", "display_order"},
                {"next_increment_number", "next_increment_number"},
            };
            // AlterTable receives both the target definition and the shared-column map. Which
            // existing data lives on in the rebuilt table depends on the columns named in the map.
            transaction.AlterTable(new AlterTableCommand(dataColumnTable, sharedColumns));
            // The timestamp triggers are created again right after the rebuild, on the table that
            // now has the new shape.
            DBMigrationUtil.CreateTimestampTriggers(transaction, "data_column");
        }

        /// <summary>
        /// Migrates the database to a chosen version.
        /// </summary>
        /// <param name="projectFolder">The project folder.</param>
        /// <param name="transaction">The database transaction.</param>
        private static void MigrateToVersion1_4(string projectFolder, IQueryable transaction)
        {
            // Create a new 'triggers' table.
            TableDefinition triggersTable = new TableDefinition("triggers");
            // Unlike the 1.2 tables, id is added with only a name and a type, so it is not marked
            // primary and no SetPrimaryKey follows. The 1.8 and 1.9 rebuilds of this table keep
            // that same shape.
            triggersTable.AddColumn("id", ColumnDataType.Integer);
            triggersTable.AddColumn("created_at", ColumnDataType.DateTime);
            triggersTable.AddColumn("updated_at", ColumnDataType.DateTime);
            // target_column_id, condition and action are the three not-null columns. An insert
            // that leaves any of them out is refused, while the other trigger settings may be
            // null.
            triggersTable.AddColumn("target_column_id", ColumnDataType.Integer, /*is_not_null*/true);
            triggersTable.AddColumn("condition", ColumnDataType.Integer, /*is_not_null*/true);
            triggersTable.AddColumn("action", ColumnDataType.Integer, /*is_not_null*/true);
            triggersTable.AddColumn("state", ColumnDataType.Integer);
            triggersTable.AddColumn("value", ColumnDataType.Integer);
            triggersTable.AddColumn("constant_value", ColumnDataType.Text);
            triggersTable.AddColumn("date_increment_unit", ColumnDataType.Integer);
            triggersTable.AddColumn("date_increment_value", ColumnDataType.Integer);
            transaction.CreateTable(new CreateTableCommand(triggersTable));
            // Only timestamp triggers are created at this step. The version trigger for this table
            // is added in the 1.8 step, once the table has a version column.
            DBMigrationUtil.CreateTimestampTriggers(transaction, "triggers");
        }

        /// <summary>
        /// Migrates the database to a chosen version.
        /// </summary>
        /// <param name="projectFolder">The project folder.</param>
        /// <param name="transaction">The database transaction.</param>
        private static void MigrateToVersion1_5(string projectFolder, IQueryable transaction)
        {
            // Create the CCI table.
            // NOTE: See Cci_Table for more information.
            TableDefinition cciTable = new TableDefinition("cci");
            // cci uses a plain id in the same way as triggers. filename is both not-null and
            // unique, so each filename can appear in only one row.
            cciTable.AddColumn("id", ColumnDataType.Integer);
            cciTable.AddColumn("created_at", ColumnDataType.DateTime);
            cciTable.AddColumn("updated_at", ColumnDataType.DateTime);
            cciTable.AddColumn("filename", ColumnDataType.Text, /*is_not_null*/true, /*is_unique*/true);
            transaction.CreateTable(new CreateTableCommand(cciTable));

            // Create the CCI Bindings table.
            // NOTE: See CciBindings_Table for more information.
            TableDefinition cciBindingsTable = new TableDefinition("cci_bindings");
            cciBindingsTable.AddColumn("id", ColumnDataType.Integer);
            cciBindingsTable.AddColumn("created_at", ColumnDataType.DateTime);
            cciBindingsTable.AddColumn("updated_at", ColumnDataType.DateTime);
            // cci_id is required on every binding, while field_name and data_column_id may be
            // null.
            cciBindingsTable.AddColumn("cci_id", ColumnDataType.Integer, /*is_not_null*/true);
            cciBindingsTable.AddColumn("field_name", ColumnDataType.Text);
            cciBindingsTable.AddColumn("data_column_id", ColumnDataType.Integer);
            transaction.CreateTable(new CreateTableCommand(cciBindingsTable));

            // Add 'cci' column to layout table.
            TableDefinition layoutTable = new TableDefinition("layout");
            // The definition repeats layout's 1.2 shape and adds cci_id. Because id is in the map
            // below, existing layouts keep their ids, which card rows refer to through layout_id.
            layoutTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            layoutTable.AddColumn("created_at", ColumnDataType.DateTime);
            layoutTable.AddColumn("updated_at", ColumnDataType.DateTime);
            layoutTable.AddColumn("removed", ColumnDataType.Integer, false, false, false, /*defaultValue*/0);
            layoutTable.AddColumn("path", ColumnDataType.Text, false, true);
            layoutTable.AddColumn("cci_id", ColumnDataType.Integer);
            layoutTable.SetPrimaryKey("layout_primary_key", "id");
            // cci_id is left out of the map because the old layout table does not have it, so
            // existing layouts start without a cci_id value.
            Dictionary<string, string> sharedColumns = new Dictionary<string, string>
            {
                {"id", "id"},
                {"created_at", "created_at"},
                {"updated_at", "updated_at"},
                {"removed", "removed"},
                {"path", "path"},
            };
            transaction.AlterTable(new AlterTableCommand(layoutTable, sharedColumns));

            // The triggers for all three tables are created together, after both creates and the
            // layout rebuild have run.
            DBMigrationUtil.CreateTimestampTriggers(transaction, "cci");
            DBMigrationUtil.CreateTimestampTriggers(transaction, "cci_bindings");
            DBMigrationUtil.CreateTimestampTriggers(transaction, "layout");
        }

        /// <summary>
        /// Migrates the database to a chosen version.
        /// </summary>
        /// <param name="projectFolder">The project folder.</param>
        /// <param name="transaction">The database transaction.</param>
        private static void MigrateToVersion1_6(string projectFolder, IQueryable transaction)
        {
            // Rebuild the data_source table to accommodate the new 'raw_connection_string' column.
            TableDefinition dataSourceTable = new TableDefinition("data_source");
            // The data_source definition is its 1.2 shape plus raw_connection_string. Every
            // earlier column must appear here, or the rebuild would drop it.
            dataSourceTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            dataSourceTable.AddColumn("created_at", ColumnDataType.DateTime);
            dataSourceTable.AddColumn("updated_at", ColumnDataType.DateTime);
            dataSourceTable.AddColumn("type", ColumnDataType.Text);
            dataSourceTable.AddColumn("server", ColumnDataType.Text);
            dataSourceTable.AddColumn("port", ColumnDataType.Text);
            dataSourceTable.AddColumn("filename", ColumnDataType.Text);
            dataSourceTable.AddColumn("database_name", ColumnDataType.Text);
            dataSourceTable.AddColumn("username", ColumnDataType.Text);
            dataSourceTable.AddColumn("password", ColumnDataType.Text);
            dataSourceTable.AddColumn("offline", ColumnDataType.Integer);
            dataSourceTable.AddColumn("raw_connection_string", ColumnDataType.Text);
            dataSourceTable.SetPrimaryKey("data_source_primary_key", "id");
            // raw_connection_string is the only column of the new definition missing from this
            // map, since it is the column this rebuild adds.
            Dictionary<string, string> sharedColumns = new Dictionary<string, string>
            {
                {"id", "id"},
                {"created_at", "created_at"},
                {"updated_at", "updated_at"},
                {"type", "type"},
                {"server", "server"},
                {"port", "port"},
                {"filename", "filename"},
                {"database_name", "database_name"},
                {"username", "username"},
                {"password", "password"},
                {"offline", "offline"},
            };
            transaction.AlterTable(new AlterTableCommand(dataSourceTable, sharedColumns));
            // The rebuilt data_source gets its timestamp triggers again. The version trigger comes
            // only in the 1.8 step.
            DBMigrationUtil.CreateTimestampTriggers(transaction, "data_source");
        }

        /// <summary>
        /// Migrates the database to a chosen version.
        /// </summary>
        /// <param name="projectFolder">The project folder.</param>
        /// <param name="transaction">The database transaction.</param>
        private static void MigrateToVersion1_7(string projectFolder, IQueryable transaction)
        {
            // Create the barcode encryption table.
            TableDefinition barcodeEncryptionTable = new TableDefinition("barcode_encryption");
            // barcode_encryption has the same shape as triggers and cci, with a plain id and no
            // primary key set. Its four data columns are all declared not-null.
            barcodeEncryptionTable.AddColumn("id", ColumnDataType.Integer);
            barcodeEncryptionTable.AddColumn("created_at", ColumnDataType.DateTime);
            barcodeEncryptionTable.AddColumn("updated_at", ColumnDataType.DateTime);
            barcodeEncryptionTable.AddColumn("layout_id", ColumnDataType.Integer, /*is_not_null*/true); // Associates to the layout (which gives us a card design name)
            barcodeEncryptionTable.AddColumn("key_id", ColumnDataType.Integer, /*is_not_null*/true); // User-facing ID (stored in database)
            barcodeEncryptionTable.AddColumn("key", ColumnDataType.Text, /*is_not_null*/true); // User-facing key value (leveraged at encryption runtime)
            barcodeEncryptionTable.AddColumn("encryption_type", ColumnDataType.Text, /*is_not_null*/true); // Identifies the type of encryption performed
            transaction.CreateTable(new CreateTableCommand(barcodeEncryptionTable));
            // The new table gets timestamp triggers only. The 1.8 step adds the version column and
            // its trigger.
            DBMigrationUtil.CreateTimestampTriggers(transaction, "barcode_encryption");
        }

        /// <summary>
        /// Migrates the database to a chosen version.
        /// </summary>
        /// <param name="projectFolder">The project folder.</param>
        /// <param name="transaction">The database transaction.</param>
        private static void MigrateToVersion1_8(string projectFolder, IQueryable transaction)
        {
            // In previous versions, the meta_data table was created without a version column.
            // Due to SQLite's limited alter-column feature set, we actually need to rebuild the table in this migration.
            TableDefinition metaDataTable = new TableDefinition("meta_data");
            // meta_data is rebuilt with name and value in the map. The db_version row therefore
            // survives, and SetDatabaseVersion, which runs after this method in the same
            // transaction, can still match it.
            metaDataTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            metaDataTable.AddColumn("created_at", ColumnDataType.DateTime);
            metaDataTable.AddColumn("updated_at", ColumnDataType.DateTime);
            metaDataTable.AddColumn("name", ColumnDataType.Text, false, true);
            metaDataTable.AddColumn("value", ColumnDataType.Text);
            // In every definition in this step, version is the only new column: an integer with
            // default 0, which covers the copied rows since the old tables supply no value for it.
            metaDataTable.AddColumn("version", ColumnDataType.Integer, /*is_not_null*/false, /*is_unique*/false, /*is_primary*/false, /*default_value*/0);
            metaDataTable.SetPrimaryKey("meta_data_primary_key", "id");
            // version is absent from this map, as in every hand-written map of this step, because
            // none of these tables had the column before.
            Dictionary<string, string> metaDataSharedColumns = new Dictionary<string, string>
            {
                {"id", "id"},
                {"created_at", "created_at"},
                {"updated_at", "updated_at"},
                {"name", "name"},
                {"value", "value"},
            };
            transaction.AlterTable(new AlterTableCommand(metaDataTable, metaDataSharedColumns));

            // All historically existing tables need to have version columns added as well.

            // Fix the data_source table.
            TableDefinition dataSourceTable = new TableDefinition("data_source");
            dataSourceTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            dataSourceTable.AddColumn("created_at", ColumnDataType.DateTime);
            dataSourceTable.AddColumn("updated_at", ColumnDataType.DateTime);
            dataSourceTable.AddColumn("type", ColumnDataType.Text);
            dataSourceTable.AddColumn("server", ColumnDataType.Text);
            dataSourceTable.AddColumn("port", ColumnDataType.Text);
            dataSourceTable.AddColumn("filename", ColumnDataType.Text);
            dataSourceTable.AddColumn("database_name", ColumnDataType.Text);
            dataSourceTable.AddColumn("username", ColumnDataType.Text);
            dataSourceTable.AddColumn("password", ColumnDataType.Text);
            dataSourceTable.AddColumn("offline", ColumnDataType.Integer);
            dataSourceTable.AddColumn("raw_connection_string", ColumnDataType.Text);
            dataSourceTable.AddColumn("version", ColumnDataType.Integer, /*is_not_null*/false, /*is_unique*/false, /*is_primary*/false, /*default_value*/0);
            dataSourceTable.SetPrimaryKey("data_source_primary_key", "id");
            // This map differs from the 1.6 map only by raw_connection_string, which the 1.6 step
            // added. Each map has to list the columns the table really has at the version being
            // left.
            Dictionary<string, string> dataSourceSharedColumns = new Dictionary<string, string>
            {
                {"id", "id"},
                {"created_at", "created_at"},
                {"updated_at", "updated_at"},
                {"type", "type"},
                {"server", "server"},
                {"port", "port"},
                {"filename", "filename"},
                {"database_name", "database_name"},
                {"username", "username"},
                {"password", "password"},
                {"offline", "offline"},
                {"raw_connection_string", "raw_connection_string"},
            };
            transaction.AlterTable(new AlterTableCommand(dataSourceTable, dataSourceSharedColumns));

            // Fix the data_table table.
            TableDefinition dataTableTable = new TableDefinition("data_table");
            dataTableTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            dataTableTable.AddColumn("created_at", ColumnDataType.DateTime);
            dataTableTable.AddColumn("updated_at", ColumnDataType.DateTime);
            dataTableTable.AddColumn("data_source_id", ColumnDataType.Integer);
            dataTableTable.AddColumn("table_name", ColumnDataType.Text);
            dataTableTable.AddColumn("permissions", ColumnDataType.Text);
            dataTableTable.AddColumn("is_primary", ColumnDataType.Integer);
            dataTableTable.AddColumn("key_column_id", ColumnDataType.Integer);
            dataTableTable.AddColumn("target_column_id", ColumnDataType.Integer);
            dataTableTable.AddColumn("version", ColumnDataType.Integer, /*is_not_null*/false, /*is_unique*/false, /*is_primary*/false, /*default_value*/0);
            dataTableTable.SetPrimaryKey("data_table_primary_key", "id");
            // Every column that data_table has had since 1.2 is carried across. Only version is
            // new.
            Dictionary<string, string> dataTableSharedColumns = new Dictionary<string, string>
            {
                {"id", "id"},
                {"created_at", "created_at"},
                {"updated_at", "updated_at"},
                {"data_source_id", "data_source_id"},
                {"table_name", "table_name"},
                {"permissions", "permissions"},
                {"is_primary", "is_primary"},
                {"key_column_id", "key_column_id"},
                {"target_column_id", "target_column_id"},
            };
            transaction.AlterTable(new AlterTableCommand(dataTableTable, dataTableSharedColumns));

            // Fix the data_column table.
            TableDefinition dataColumnTable = new TableDefinition("data_column");
            dataColumnTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            dataColumnTable.AddColumn("created_at", ColumnDataType.DateTime);
            dataColumnTable.AddColumn("updated_at", ColumnDataType.DateTime);
            dataColumnTable.AddColumn("data_source_table_id", ColumnDataType.Integer);
            dataColumnTable.AddColumn("column_name", ColumnDataType.Text);
            dataColumnTable.AddColumn("display_name", ColumnDataType.Text);
            dataColumnTable.AddColumn("type", ColumnDataType.Text);
            dataColumnTable.AddColumn("type_properties", ColumnDataType.Text);
            dataColumnTable.AddColumn("enumeration_values", ColumnDataType.Text);
            dataColumnTable.AddColumn("constraint", ColumnDataType.Text);
            dataColumnTable.AddColumn("permissions", ColumnDataType.Text);
            dataColumnTable.AddColumn("display_order", ColumnDataType.Integer);
            dataColumnTable.AddColumn("next_increment_number", ColumnDataType.Integer);
            dataColumnTable.AddColumn("default_value", ColumnDataType.Text);
            dataColumnTable.AddColumn("version", ColumnDataType.Integer, /*is_not_null*/false, /*is_unique*/false, /*is_primary*/false, /*default_value*/0);
            dataColumnTable.SetPrimaryKey("data_column_primary_key", "id");
            // default_value is in this map because the 1.3 step added it. A 1.2-shaped map here
            // would lose that column's data.
            Dictionary<string, string> dataColumnSharedColumns = new Dictionary<string, string>
            {
                {"id", "id"},
                {"created_at", "created_at"},
                {"updated_at", "updated_at"},
                {"data_source_table_id", "data_source_table_id"},
                {"column_name", "column_name"},
                {"display_name", "display_name"},
                {"type", "type"},
                {"type_properties", "type_properties"},
                {"enumeration_values", "enumeration_values"},
                {"constraint", "constraint"},
                {"permissions", "permissions"},
                {"display_order", "display_order"},
                {"next_increment_number", "next_increment_number"},
                {"default_value", "default_value"},
            };
            transaction.AlterTable(new AlterTableCommand(dataColumnTable, dataColumnSharedColumns));

            // Fix the image_source table.
            TableDefinition imageSourceTable = new TableDefinition("image_source");
            imageSourceTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            imageSourceTable.AddColumn("created_at", ColumnDataType.DateTime);
            imageSourceTable.AddColumn("updated_at", ColumnDataType.DateTime);
            imageSourceTable.AddColumn("image_type", ColumnDataType.Text);
            imageSourceTable.AddColumn("column_id", ColumnDataType.Integer);
            imageSourceTable.AddColumn("type", ColumnDataType.Text);
            imageSourceTable.AddColumn("permissions", ColumnDataType.Text);
            imageSourceTable.AddColumn("url_prefix", ColumnDataType.Text);
            imageSourceTable.AddColumn("url_postfix", ColumnDataType.Text);
            imageSourceTable.AddColumn("version", ColumnDataType.Integer, /*is_not_null*/false, /*is_unique*/false, /*is_primary*/false, /*default_value*/0);
            imageSourceTable.SetPrimaryKey("image_source_primary_key", "id");
            // image_source still has its 1.2 columns, so this map is the full 1.2 list, without
            // version.
            Dictionary<string, string> imageSourceSharedColumns = new Dictionary<string, string>
            {
                {"id", "id"},
                {"created_at", "created_at"},
                {"updated_at", "updated_at"},
                {"image_type", "image_type"},
                {"column_id", "column_id"},
                {"type", "type"},
                {"permissions", "permissions"},
                {"url_prefix", "url_prefix"},
                {"url_postfix", "url_postfix"},
            };
            transaction.AlterTable(new AlterTableCommand(imageSourceTable, imageSourceSharedColumns));

            // Fix the card table.
            TableDefinition cardTable = new TableDefinition("card");
            cardTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            cardTable.AddColumn("created_at", ColumnDataType.DateTime);
            cardTable.AddColumn("updated_at", ColumnDataType.DateTime);
            cardTable.AddColumn("removed", ColumnDataType.Integer, false, false, false, /*defaultValue*/0);
            cardTable.AddColumn("printed_at", ColumnDataType.DateTime);
            cardTable.AddColumn("person_id", ColumnDataType.Integer);
            cardTable.AddColumn("layout_id", ColumnDataType.Integer);
            cardTable.AddColumn("version", ColumnDataType.Integer, /*is_not_null*/false, /*is_unique*/false, /*is_primary*/false, /*default_value*/0);
            cardTable.SetPrimaryKey("card_primary_key", "id");
            // card carries all seven of its original columns, including removed, which card keeps
            // in later steps; only layout loses it.
            Dictionary<string, string> cardSharedColumns = new Dictionary<string, string>
            {
                {"id", "id"},
                {"created_at", "created_at"},
                {"updated_at", "updated_at"},
                {"removed", "removed"},
                {"printed_at", "printed_at"},
                {"person_id", "person_id"},
                {"layout_id", "layout_id"},
            };
            transaction.AlterTable(new AlterTableCommand(cardTable, cardSharedColumns));

            // Fix the layout table.
            TableDefinition layoutTable = new TableDefinition("layout");
            layoutTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            layoutTable.AddColumn("created_at", ColumnDataType.DateTime);
            layoutTable.AddColumn("updated_at", ColumnDataType.DateTime);
            layoutTable.AddColumn("removed", ColumnDataType.Integer, false, false, false, /*defaultValue*/0);
            layoutTable.AddColumn("path", ColumnDataType.Text, false, true);
            layoutTable.AddColumn("cci_id", ColumnDataType.Integer);
            layoutTable.AddColumn("version", ColumnDataType.Integer, /*is_not_null*/false, /*is_unique*/false, /*is_primary*/false, /*default_value*/0);
            layoutTable.SetPrimaryKey("layout_primary_key", "id");
            // cci_id is carried across here because the 1.5 layout rebuild added it.
            Dictionary<string, string> layoutSharedColumns = new Dictionary<string, string>
            {
                {"id", "id"},
                {"created_at", "created_at"},
                {"updated_at", "updated_at"},
                {"removed", "removed"},
                {"path", "path"},
                {"cci_id", "cci_id"},
            };
            transaction.AlterTable(new AlterTableCommand(layoutTable, layoutSharedColumns));

            // Fix the image table.
            TableDefinition imageTable = new TableDefinition("image");
            imageTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            imageTable.AddColumn("created_at", ColumnDataType.DateTime);
            imageTable.AddColumn("updated_at", ColumnDataType.DateTime);
            imageTable.AddColumn("removed", ColumnDataType.Integer, false, false, false, /*defaultValue*/0);
            imageTable.AddColumn("type", ColumnDataType.Text);
            imageTable.AddColumn("person_id", ColumnDataType.Integer);
            imageTable.AddColumn("version", ColumnDataType.Integer, /*is_not_null*/false, /*is_unique*/false, /*is_primary*/false, /*default_value*/0);
            imageTable.SetPrimaryKey("image_primary_key", "id");
            // image keeps its removed flag and person_id, with version added.
            Dictionary<string, string> imageSharedColumns = new Dictionary<string, string>
            {
                {"id", "id"},
                {"created_at", "created_at"},
                {"updated_at", "updated_at"},
                {"removed", "removed"},
                {"type", "type"},
                {"person_id", "person_id"},
            };
            transaction.AlterTable(new AlterTableCommand(imageTable, imageSharedColumns));

            // Fix the view_configuration table.
            TableDefinition viewConfigurationTable = new TableDefinition("view_configuration");
            viewConfigurationTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            viewConfigurationTable.AddColumn("created_at", ColumnDataType.DateTime);
            viewConfigurationTable.AddColumn("updated_at", ColumnDataType.DateTime);
            viewConfigurationTable.AddColumn("view", ColumnDataType.Text);
            viewConfigurationTable.AddColumn("column_id", ColumnDataType.Integer);
            viewConfigurationTable.AddColumn("version", ColumnDataType.Integer, /*is_not_null*/false, /*is_unique*/false, /*is_primary*/false, /*default_value*/0);
            viewConfigurationTable.SetPrimaryKey("view_configuration_primary_key", "id");
            // view is still carried across at this step; the 1.9 step uses it to split the rows
            // and then drops it.
            Dictionary<string, string> viewConfigurationSharedColumns = new Dictionary<string, string>
            {
                {"id", "id"},
                {"created_at", "created_at"},
                {"updated_at", "updated_at"},
                {"view", "view"},
                {"column_id", "column_id"},
            };
            transaction.AlterTable(new AlterTableCommand(viewConfigurationTable, viewConfigurationSharedColumns));

            // Fix the triggers table.
            TableDefinition triggersTable = new TableDefinition("triggers");
            // The triggers table keeps its plain id with no SetPrimaryKey, as when the 1.4 step
            // created it, so the rebuild does not add a key it never had.
            triggersTable.AddColumn("id", ColumnDataType.Integer);
            triggersTable.AddColumn("created_at", ColumnDataType.DateTime);
            triggersTable.AddColumn("updated_at", ColumnDataType.DateTime);
            triggersTable.AddColumn("target_column_id", ColumnDataType.Integer, /*is_not_null*/true);
            triggersTable.AddColumn("condition", ColumnDataType.Integer, /*is_not_null*/true);
            triggersTable.AddColumn("action", ColumnDataType.Integer, /*is_not_null*/true);
            triggersTable.AddColumn("state", ColumnDataType.Integer);
            triggersTable.AddColumn("value", ColumnDataType.Integer);
            triggersTable.AddColumn("constant_value", ColumnDataType.Text);
            triggersTable.AddColumn("date_increment_unit", ColumnDataType.Integer);
            triggersTable.AddColumn("date_increment_value", ColumnDataType.Integer);
            triggersTable.AddColumn("version", ColumnDataType.Integer, /*is_not_null*/false, /*is_unique*/false, /*is_primary*/false, /*default_value*/0);
            // All eleven original trigger columns carry across, so existing trigger rules keep
            // their condition, action and value settings.
            Dictionary<string, string> triggersSharedColumns = new Dictionary<string, string>
            {
                {"id", "id"},
                {"created_at", "created_at"},
                {"updated_at", "updated_at"},
                {"target_column_id", "target_column_id"},
                {"condition", "condition"},
                {"action", "action"},
                {"state", "state"},
                {"value", "value"},
                {"constant_value", "constant_value"},
                {"date_increment_unit", "date_increment_unit"},
                {"date_increment_value", "date_increment_value"},
            };
            transaction.AlterTable(new AlterTableCommand(triggersTable, triggersSharedColumns));

            // Fix the cci table.
            TableDefinition cciTable = new TableDefinition("cci");
            cciTable.AddColumn("id", ColumnDataType.Integer);
            cciTable.AddColumn("created_at", ColumnDataType.DateTime);
            cciTable.AddColumn("updated_at", ColumnDataType.DateTime);
            cciTable.AddColumn("filename", ColumnDataType.Text, /*is_not_null*/true, /*is_unique*/true);
            cciTable.AddColumn("version", ColumnDataType.Integer, /*is_not_null*/false, /*is_unique*/false, /*is_primary*/false, /*default_value*/0);
            // cci keeps its plain id, unique filename and timestamps, with version appended.
            Dictionary<string, string> cciSharedColumns = new Dictionary<string, string>
            {
                {"id", "id"},
                {"created_at", "created_at"},
                {"updated_at", "updated_at"},
                {"filename", "filename"},
            };
            transaction.AlterTable(new AlterTableCommand(cciTable, cciSharedColumns));

            // Fix the cci_bindings table.
            TableDefinition cciBindingsTable = new TableDefinition("cci_bindings");
            cciBindingsTable.AddColumn("id", ColumnDataType.Integer);
            cciBindingsTable.AddColumn("created_at", ColumnDataType.DateTime);
            cciBindingsTable.AddColumn("updated_at", ColumnDataType.DateTime);
            cciBindingsTable.AddColumn("cci_id", ColumnDataType.Integer, /*is_not_null*/true);
            cciBindingsTable.AddColumn("field_name", ColumnDataType.Text);
            cciBindingsTable.AddColumn("data_column_id", ColumnDataType.Integer);
            cciBindingsTable.AddColumn("version", ColumnDataType.Integer, /*is_not_null*/false, /*is_unique*/false, /*is_primary*/false, /*default_value*/0);
            // cci_bindings carries its binding columns unchanged; the only difference from its 1.5
            // shape is the version column.
            Dictionary<string, string> cciBindingsSharedColumns = new Dictionary<string, string>
            {
                {"id", "id"},
                {"created_at", "created_at"},
                {"updated_at", "updated_at"},
                {"cci_id", "cci_id"},
                {"field_name", "field_name"},
                {"data_column_id", "data_column_id"},
            };
            transaction.AlterTable(new AlterTableCommand(cciBindingsTable, cciBindingsSharedColumns));

            // Fix the barcode_encryption table.
            TableDefinition barcodeEncryptionTable = new TableDefinition("barcode_encryption");
            barcodeEncryptionTable.AddColumn("id", ColumnDataType.Integer);
            barcodeEncryptionTable.AddColumn("created_at", ColumnDataType.DateTime);
            barcodeEncryptionTable.AddColumn("updated_at", ColumnDataType.DateTime);
            barcodeEncryptionTable.AddColumn("layout_id", ColumnDataType.Integer, /*is_not_null*/true); // Associates to the layout (which gives us a card design name)
            barcodeEncryptionTable.AddColumn("key_id", ColumnDataType.Integer, /*is_not_null*/true); // User-facing ID (stored in database)
            barcodeEncryptionTable.AddColumn("key", ColumnDataType.Text, /*is_not_null*/true); // User-facing key value (leveraged at encryption runtime)
            barcodeEncryptionTable.AddColumn("encryption_type", ColumnDataType.Text, /*is_not_null*/true); // Identifies the type of encryption performed
            barcodeEncryptionTable.AddColumn("version", ColumnDataType.Integer, /*is_not_null*/false, /*is_unique*/false, /*is_primary*/false, /*default_value*/0);
            // The four not-null barcode columns are all carried across, so rows that satisfied
            // those constraints before still satisfy them after the copy.
            Dictionary<string, string> barcodeEncryptionSharedColumns = new Dictionary<string, string>
            {
                {"id", "id"},
                {"created_at", "created_at"},
                {"updated_at", "updated_at"},
                {"layout_id", "layout_id"},
                {"key_id", "key_id"},
                {"key", "key"},
                {"encryption_type", "encryption_type"},
            };
            transaction.AlterTable(new AlterTableCommand(barcodeEncryptionTable, barcodeEncryptionSharedColumns));

            // Fix the person table.
            // Capture the schema directly from the database since version 1.5 and 1.6 released with user-targeted modifications
            TableSchema databasePersonSchema = transaction.GetTableSchema("person");
            // The new definition takes the table name from the schema that was read, which is the
            // person table requested above.
            TableDefinition personTable = new TableDefinition(databasePersonSchema.TableName);
            foreach (ColumnSchema databaseColumnSchema in databasePersonSchema.Columns)
            {
                // Each column is copied with isNotNull false, its own uniqueness and default, and
                // isPrimary true only when the name is id. Any not-null flag the live table had is
                // not copied into the rebuilt definition.
                personTable.AddColumn(databaseColumnSchema.ColumnName, databaseColumnSchema.DataType, /*isNotNull*/false, databaseColumnSchema.IsUnique, databaseColumnSchema.ColumnName == "id", databaseColumnSchema.DefaultValue);
                // version is inserted right after signature_id so that it sits at that position in
                // the column order. If the loop meets no column of that name, no version column is
                // added.
                if (databaseColumnSchema.ColumnName == "signature_id")
                {
                    personTable.AddColumn("version", ColumnDataType.Integer, /*isNotNull*/false, /*isUnique*/false, false, /*default_value*/0);
                }
            }
            // The named key on id is declared again, matching the name used when person was first
            // created.
            personTable.SetPrimaryKey("person_primary_key", "id");
            // The map is built from the same live schema, so each existing column carries across
            // under its own name.
            Dictionary<string, string> personSharedColumns = new Dictionary<string, string>();
            foreach (ColumnSchema databaseColumnSchema in databasePersonSchema.Columns)
            {
                // Any column already named version is left out of the map. Only the other columns
                // read from the old table are named as shared.
                if (databaseColumnSchema.ColumnName != "version")
                {
                    personSharedColumns[databaseColumnSchema.ColumnName] = databaseColumnSchema.ColumnName;
                }
            }
            // person is rebuilt last in this step, after the thirteen tables written out in full
            // above.
            transaction.AlterTable(new AlterTableCommand(personTable, personSharedColumns));

            // The fourteen names cover every table this step rebuilt. Each gets its timestamp
            // triggers again and, now that it has a version column, a version trigger.
            string[] tableNames = { "meta_data", "data_source", "data_table", "data_column", "image_source", "card", "layout", "image", "view_configuration", "triggers", "cci", "cci_bindings", "barcode_encryption", "person" };
            foreach (string tableName in tableNames)
            {
                DBMigrationUtil.CreateTimestampTriggers(transaction, tableName);
                // The version trigger is created after the timestamp triggers for each table, in
                // one pass over the array.
                DBMigrationUtil.CreateVersionTrigger(transaction, tableName);
            }
        }

        /// <summary>
        /// Migrates the database to a chosen version.
        /// </summary>
        /// <param name="projectFolder">The project folder.</param>
        /// <param name="transaction">The database transaction.</param>
        private static void MigrateToVersion1_9(string projectFolder, IQueryable transaction)
        {
            // Create the card_design_mapping table.
            TableDefinition cardDesignMappingTable = new TableDefinition("card_design_mapping");
            // Unlike the older tables, the new tables in this step include version in their
            // initial shape, with the same integer type and default 0 used by the 1.8 rebuilds.
            cardDesignMappingTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            cardDesignMappingTable.AddColumn("created_at", ColumnDataType.DateTime);
            cardDesignMappingTable.AddColumn("updated_at", ColumnDataType.DateTime);
            cardDesignMappingTable.AddColumn("version", ColumnDataType.Integer, /*is_not_null*/false, /*is_unique*/false, /*is_primary*/false, /*default_value*/0);
            cardDesignMappingTable.AddColumn("value", ColumnDataType.Text);
            cardDesignMappingTable.AddColumn("card_design_id", ColumnDataType.Integer);
            cardDesignMappingTable.SetPrimaryKey("card_design_mapping_primary_key", "id");
            transaction.CreateTable(new CreateTableCommand(cardDesignMappingTable));

            // Create the detail_view_configuration table.
            TableDefinition detailViewConfigurationTable = new TableDefinition("detail_view_configuration");
            detailViewConfigurationTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            detailViewConfigurationTable.AddColumn("created_at", ColumnDataType.DateTime);
            detailViewConfigurationTable.AddColumn("updated_at", ColumnDataType.DateTime);
            detailViewConfigurationTable.AddColumn("version", ColumnDataType.Integer, /*is_not_null*/false, /*is_unique*/false, /*is_primary*/false, /*default_value*/0);
            // tab_id and height are integers. The two updates below set both for every row copied
            // from view_configuration.
            detailViewConfigurationTable.AddColumn("tab_id", ColumnDataType.Integer);
            detailViewConfigurationTable.AddColumn("column_id", ColumnDataType.Integer);
            detailViewConfigurationTable.AddColumn("height", ColumnDataType.Integer);
            transaction.CreateTable(new CreateTableCommand(detailViewConfigurationTable));

            // Create the detail_view_tabs table.
            TableDefinition detailViewTabsTable = new TableDefinition("detail_view_tabs");
            detailViewTabsTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            detailViewTabsTable.AddColumn("created_at", ColumnDataType.DateTime);
            detailViewTabsTable.AddColumn("updated_at", ColumnDataType.DateTime);
            detailViewTabsTable.AddColumn("version", ColumnDataType.Integer, /*is_not_null*/false, /*is_unique*/false, /*is_primary*/false, /*default_value*/0);
            detailViewTabsTable.AddColumn("display_name", ColumnDataType.Text);
            transaction.CreateTable(new CreateTableCommand(detailViewTabsTable));
            // Exactly one tab row is seeded, with id 1 and an empty display_name.
            transaction.InsertData(new InsertDataCommand("detail_view_tabs", new Dictionary<string, object> {
                {"id", 1},
                {"display_name", ""},
            }));

            // Migrate over the detail layout (version 1.5/1.6 only had a since detail layout configuration, so this bypasses gallery)
            Expression detailQuery = Operation.Equal(new Identifier("view"), "detail");
            // The detail rows are copied with their original id, created_at, updated_at, version
            // and column_id. Keeping the ids is what lets the two updates below split the rows by
            // id.
            transaction.InsertData(new InsertDataFromSelectCommand("detail_view_configuration", new SelectDataCommand("view_configuration", new string[] { "id", "created_at", "updated_at", "version", "column_id" }, /*joins*/null, detailQuery), new string[] { "id", "created_at", "updated_at", "version", "column_id" }));
            // Rows with id up to 4 get tab_id 0 and height 1. Example: if the copied ids are 1 to
            // 6, rows 1 to 4 go to tab 0 and rows 5 and 6 go to tab 1 on the next line. The split
            // depends on the ids kept from view_configuration.
            transaction.UpdateData(new UpdateDataCommand("detail_view_configuration", new Dictionary<string, object>() { {"tab_id", 0}, {"height", 1 } }, Operation.LessThanOrEqual(new Identifier("id"), 4))); // Ports the top configuration (default)
            // The two conditions, id <= 4 and id > 4, cover every integer id exactly once, so each
            // copied row gets a single tab_id.
            transaction.UpdateData(new UpdateDataCommand("detail_view_configuration", new Dictionary<string, object>() { {"tab_id", 1}, {"height", 1 } }, Operation.GreaterThan(new Identifier("id"), 4))); // Ports the bottom configuration (Notes)
            // This delete comes after the copy and before the rebuild. It uses the same
            // detailQuery as the copy, and that query needs the view column, which the rebuild
            // below drops.
            transaction.DeleteData(new DeleteDataCommand("view_configuration", detailQuery)); // Removes detail entries from view configuration table

            // Update the view_configuration table to be the gallery table, matching the new class.
            TableDefinition viewConfigurationTable = new TableDefinition("view_configuration");
            // The gallery shape drops view. Only gallery rows remain at this point, so the column
            // no longer separates anything.
            viewConfigurationTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            viewConfigurationTable.AddColumn("created_at", ColumnDataType.DateTime);
            viewConfigurationTable.AddColumn("updated_at", ColumnDataType.DateTime);
            viewConfigurationTable.AddColumn("column_id", ColumnDataType.Integer);
            viewConfigurationTable.AddColumn("version", ColumnDataType.Integer, false, false, false, 0);
            viewConfigurationTable.SetPrimaryKey("view_configuration_primary_key", "id");
            // version is in this map because the 1.8 step added it to view_configuration.
            Dictionary<string, string> viewConfigurationSharedColumns = new Dictionary<string, string>
            {
                {"id", "id"},
                {"created_at", "created_at"},
                {"updated_at", "updated_at"},
                {"column_id", "column_id"},
                {"version", "version"},
            };
            transaction.AlterTable(new AlterTableCommand(viewConfigurationTable, viewConfigurationSharedColumns));
            // The rename runs after the rebuild, so the rebuilt table carries the new name. The
            // trigger loop below, and every later step, uses gallery_view_configuration.
            transaction.RenameTable(new RenameTableCommand("view_configuration", "gallery_view_configuration"));

            // Fix the triggers table.
            TableDefinition triggersTable = new TableDefinition("triggers");
            triggersTable.AddColumn("id", ColumnDataType.Integer);
            triggersTable.AddColumn("created_at", ColumnDataType.DateTime);
            triggersTable.AddColumn("updated_at", ColumnDataType.DateTime);
            triggersTable.AddColumn("target_column_id", ColumnDataType.Integer, /*is_not_null*/true);
            triggersTable.AddColumn("condition", ColumnDataType.Integer, /*is_not_null*/true);
            triggersTable.AddColumn("action", ColumnDataType.Integer, /*is_not_null*/true);
            triggersTable.AddColumn("state", ColumnDataType.Integer);
            triggersTable.AddColumn("value", ColumnDataType.Integer);
            triggersTable.AddColumn("constant_value", ColumnDataType.Text);
            triggersTable.AddColumn("date_increment_unit", ColumnDataType.Integer);
            triggersTable.AddColumn("date_increment_value", ColumnDataType.Integer);
            triggersTable.AddColumn("version", ColumnDataType.Integer, /*is_not_null*/false, /*is_unique*/false, /*is_primary*/false, /*default_value*/0);
            // invert_csn is the first Boolean column in this class. min_random_value and
            // max_random_value are integers. All three are new, so they are absent from the map
            // and start without values.
            triggersTable.AddColumn("invert_csn", ColumnDataType.Boolean);
            triggersTable.AddColumn("min_random_value", ColumnDataType.Integer);
            triggersTable.AddColumn("max_random_value", ColumnDataType.Integer);
            // Unlike the 1.8 map of this table, version is now carried across, since the table has
            // had it since that step.
            Dictionary<string, string> triggersSharedColumns = new Dictionary<string, string>
            {
                {"id", "id"},
                {"created_at", "created_at"},
                {"updated_at", "updated_at"},
                {"target_column_id", "target_column_id"},
                {"condition", "condition"},
                {"action", "action"},
                {"state", "state"},
                {"value", "value"},
                {"constant_value", "constant_value"},
                {"date_increment_unit", "date_increment_unit"},
                {"date_increment_value", "date_increment_value"},
                {"version", "version"},
            };
            transaction.AlterTable(new AlterTableCommand(triggersTable, triggersSharedColumns));

            // The loop uses the renamed table name, gallery_view_configuration, since
            // view_configuration no longer exists after the rename.
            string[] tableNames = { "card_design_mapping", "detail_view_configuration", "detail_view_tabs", "gallery_view_configuration" };
            foreach (string tableName in tableNames)
            {
                // The three new tables and the renamed one get timestamp triggers and then version
                // triggers, in the same order for each.
                DBMigrationUtil.CreateTimestampTriggers(transaction, tableName);
                DBMigrationUtil.CreateVersionTrigger(transaction, tableName);
            }
        }

        /// <summary>
        /// Migrates the database to a chosen version.
        /// </summary>
        /// <param name="projectFolder">The project folder.</param>
        /// <param name="transaction">The database transaction.</param>
        private static void MigrateToVersion1_9_1(string projectFolder, IQueryable transaction)
        {
            // Remove the layouts that were marked as removed.
            transaction.DeleteData(new DeleteDataCommand("layout", Operation.Equal(new Identifier("removed"), 1)));

            // Rebuild the layout table without the 'removed' column and with the new 'last_update' column.
            TableDefinition layoutTable = new TableDefinition("layout");
            // The definition no longer has removed. Rows flagged as removed were deleted just
            // before this, because after the rebuild no column would tell them apart from live
            // layouts.
            layoutTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            layoutTable.AddColumn("created_at", ColumnDataType.DateTime);
            layoutTable.AddColumn("updated_at", ColumnDataType.DateTime);
            layoutTable.AddColumn("path", ColumnDataType.Text, false, true);
            layoutTable.AddColumn("cci_id", ColumnDataType.Integer);
            layoutTable.AddColumn("version", ColumnDataType.Integer, /*is_not_null*/false, /*is_unique*/false, /*is_primary*/false, /*default_value*/0);
            // last_update is the only new column. The update after the triggers copies each row's
            // updated_at into it.
            layoutTable.AddColumn("last_update", ColumnDataType.DateTime);
            layoutTable.SetPrimaryKey("layout_primary_key", "id");
            // removed is left out of the map along with the new last_update column, so its values
            // are not carried into the rebuilt table.
            Dictionary<string, string> layoutSharedColumns = new Dictionary<string, string>
            {
                {"id", "id"},
                {"created_at", "created_at"},
                {"updated_at", "updated_at"},
                {"path", "path"},
                {"cci_id", "cci_id"},
                {"version", "version"},
            };
            transaction.AlterTable(new AlterTableCommand(layoutTable, layoutSharedColumns));
            DBMigrationUtil.CreateTimestampTriggers(transaction, "layout");
            // The triggers are created before last_update is filled. The update that follows uses
            // Identifier("updated_at") as its value, the same wrapper the conditions use for
            // column names, so each layout takes its own updated_at rather than a fixed text.
            DBMigrationUtil.CreateVersionTrigger(transaction, "layout");

            // Initializes 'last_update' from 'updated_at'.
            transaction.UpdateData(new UpdateDataCommand("layout", new Dictionary<string, object> { { "last_update", new Identifier("updated_at") } }));
        }

        /// <summary>
        /// Migrates the database to a chosen version.
        /// </summary>
        /// <param name="projectFolder">The project folder.</param>
        /// <param name="transaction">The database transaction.</param>
        private static void MigrateToVersion1_9_2(string projectFolder, IQueryable transaction)
        {
            // Rebuild the image_source table to accommodate the new 'image_format' column.
            TableDefinition imageSourceTable = new TableDefinition("image_source");
            // image_source is restated with all its 1.8 columns plus image_format at the end.
            imageSourceTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            imageSourceTable.AddColumn("created_at", ColumnDataType.DateTime);
            imageSourceTable.AddColumn("updated_at", ColumnDataType.DateTime);
            imageSourceTable.AddColumn("image_type", ColumnDataType.Text);
            imageSourceTable.AddColumn("column_id", ColumnDataType.Integer);
            imageSourceTable.AddColumn("type", ColumnDataType.Text);
            imageSourceTable.AddColumn("permissions", ColumnDataType.Text);
            imageSourceTable.AddColumn("url_prefix", ColumnDataType.Text);
            imageSourceTable.AddColumn("url_postfix", ColumnDataType.Text);
            imageSourceTable.AddColumn("version", ColumnDataType.Integer, /*is_not_null*/false, /*is_unique*/false, /*is_primary*/false, /*default_value*/0);
            imageSourceTable.AddColumn("image_format", ColumnDataType.Text);
            imageSourceTable.SetPrimaryKey("image_source_primary_key", "id");
            // version carries across and image_format, the new column, is the only one left out.
            Dictionary<string, string> imageSourceSharedColumns = new Dictionary<string, string>
            {
                {"id", "id"},
                {"created_at", "created_at"},
                {"updated_at", "updated_at"},
                {"image_type", "image_type"},
                {"column_id", "column_id"},
                {"type", "type"},
                {"permissions", "permissions"},
                {"url_prefix", "url_prefix"},
                {"url_postfix", "url_postfix"},
                {"version", "version"},
            };
            transaction.AlterTable(new AlterTableCommand(imageSourceTable, imageSourceSharedColumns));

            // Defines the new external_id_mapping table.
            TableDefinition externalIdMappingTable = new TableDefinition("external_id_mapping");
            // external_id_mapping has just two columns, external_id as text and local_id as an
            // integer, with no id, timestamps or version, so no triggers are created for it below.
            externalIdMappingTable.AddColumn("external_id", ColumnDataType.Text);
            externalIdMappingTable.AddColumn("local_id", ColumnDataType.Integer);
            transaction.CreateTable(new CreateTableCommand(externalIdMappingTable));

            // Only the rebuilt image_source gets its triggers again; the new mapping table gets
            // none.
            DBMigrationUtil.CreateTimestampTriggers(transaction, "image_source");
            DBMigrationUtil.CreateVersionTrigger(transaction, "image_source");
        }

        /// <summary>
        /// Migrates the database to a chosen version.
        /// </summary>
        /// <param name="projectFolder">The project folder.</param>
        /// <param name="transaction">The database transaction.</param>
        private static void MigrateToVersion1_9_3(string projectFolder, IQueryable transaction)
        {
            // Register the bookkeeping columns of the local project if they are missing.
            long localProjectID = transaction.SelectData(new SelectDataCommand("data_source", null, null, Operation.Equal(new Identifier("type"), DatabaseType.LocalProject), null)).Rows[0].Field<long>("id");
            // The query just above takes Rows[0] of the data_source rows whose type is
            // LocalProject and reads its id as a long. With no such row, Rows[0] throws and the
            // step's transaction is never committed. This query then looks for a data_column row
            // that has that id as data_source_table_id and column_name version.
            DataTable dataColumnQuery = transaction.SelectData(new SelectDataCommand("data_column", null, null, Operation.And(Operation.Equal(new Identifier("data_source_table_id"), localProjectID), Operation.Equal(new Identifier("column_name"), "version")), null));
            // Only the version row is checked. If it exists, none of the three rows is inserted,
            // even when created_at or updated_at is absent; if it is absent, all three are added.
            if (dataColumnQuery.Rows.Count == 0)
            {
                // One InsertDataCommand carries the column list once and three value rows. Each
                // row registers an optional, hidden column of the local project with
                // display_order, next_increment_number and version all set to 0.
                transaction.InsertData(new InsertDataCommand("data_column",
                    new string[] { "data_source_table_id", "column_name", "display_name", "type", "constraint", "permissions", "display_order", "next_increment_number", "version" },
                    new object[][] {
                    new object [] { localProjectID, "created_at", "created_at", ColumnType.DateTime, ColumnConstraint.Optional, ColumnPermission.Hidden, 0, 0, 0 },
                    new object [] { localProjectID, "updated_at", "updated_at", ColumnType.DateTime, ColumnConstraint.Optional, ColumnPermission.Hidden, 0, 0, 0 },
                    new object [] { localProjectID, "version", "version", ColumnType.Integer, ColumnConstraint.Optional, ColumnPermission.Hidden, 0, 0, 0 },
                }
                ));
                // The triggers table gets its timestamp and version triggers again only inside
                // this branch, that is, only when the bookkeeping rows were absent.
                DBMigrationUtil.CreateTimestampTriggers(transaction, "triggers");
                DBMigrationUtil.CreateVersionTrigger(transaction, "triggers");
            }
        }

        /// <summary>
        /// Migrates the database to a chosen version.
        /// </summary>
        /// <param name="projectFolder">The project folder.</param>
        /// <param name="transaction">The database transaction.</param>
        private static void MigrateToVersion1_9_4(string projectFolder, IQueryable transaction)
        {
            // Rebuild the image_source table to accommodate the new 'max_image_size' column.
            TableDefinition imageSourceTable = new TableDefinition("image_source");
            // image_source is restated with every column up to image_format and then
            // max_image_size, so nothing added by 1.8 or 1.9.2 is lost.
            imageSourceTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            imageSourceTable.AddColumn("created_at", ColumnDataType.DateTime);
            imageSourceTable.AddColumn("updated_at", ColumnDataType.DateTime);
            imageSourceTable.AddColumn("image_type", ColumnDataType.Text);
            imageSourceTable.AddColumn("column_id", ColumnDataType.Integer);
            imageSourceTable.AddColumn("type", ColumnDataType.Text);
            imageSourceTable.AddColumn("permissions", ColumnDataType.Text);
            imageSourceTable.AddColumn("url_prefix", ColumnDataType.Text);
            imageSourceTable.AddColumn("url_postfix", ColumnDataType.Text);
            imageSourceTable.AddColumn("version", ColumnDataType.Integer, /*is_not_null*/false, /*is_unique*/false, /*is_primary*/false, /*default_value*/0);
            imageSourceTable.AddColumn("image_format", ColumnDataType.Text);
            imageSourceTable.AddColumn("max_image_size", ColumnDataType.Integer);
            imageSourceTable.SetPrimaryKey("image_source_primary_key", "id");
            // image_format is carried across because the 1.9.2 step added it. max_image_size
            // starts without a value.
            Dictionary<string, string> imageSourceSharedColumns = new Dictionary<string, string>
            {
                {"id", "id"},
                {"created_at", "created_at"},
                {"updated_at", "updated_at"},
                {"image_type", "image_type"},
                {"column_id", "column_id"},
                {"type", "type"},
                {"permissions", "permissions"},
                {"url_prefix", "url_prefix"},
                {"url_postfix", "url_postfix"},
                {"version", "version"},
                {"image_format", "image_format"},
            };
            transaction.AlterTable(new AlterTableCommand(imageSourceTable, imageSourceSharedColumns));

            // The rebuilt image_source gets both its timestamp and its version triggers again.
            DBMigrationUtil.CreateTimestampTriggers(transaction, "image_source");
            DBMigrationUtil.CreateVersionTrigger(transaction, "image_source");
        }

        /// <summary>
        /// Migrates the database to a chosen version.
        /// </summary>
        /// <param name="projectFolder">The project folder.</param>
        /// <param name="transaction">The database transaction.</param>
        private static void MigrateToVersion1_9_5(string projectFolder, IQueryable transaction)
        {
            // Defines the new layout_bindings table.
            TableDefinition dynamicFieldBindingsTable = new TableDefinition("layout_bindings");
            // id is marked primary through AddColumn, with no named key. layout_id and
            // dynamic_field_name are required (isNotNull true).
            dynamicFieldBindingsTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            dynamicFieldBindingsTable.AddColumn("created_at", ColumnDataType.DateTime);
            dynamicFieldBindingsTable.AddColumn("updated_at", ColumnDataType.DateTime);
            dynamicFieldBindingsTable.AddColumn("layout_id", ColumnDataType.Integer, true, false, false);
            dynamicFieldBindingsTable.AddColumn("dynamic_field_name", ColumnDataType.Text, true, false, false);
            // data_column_id and special_data may be null. The table has no version column, so
            // only a timestamp trigger is created for it.
            dynamicFieldBindingsTable.AddColumn("data_column_id", ColumnDataType.Integer, false, false, false);
            dynamicFieldBindingsTable.AddColumn("special_data", ColumnDataType.Text, false, false, false);
            // The table has to exist before MigrateDynamicFieldBindings runs below. That helper
            // receives projectFolder as well as the transaction, so this step reads from the
            // project folder and not just the database.
            transaction.CreateTable(new CreateTableCommand(dynamicFieldBindingsTable));

            // Set up the timestamp trigger.
            DBMigrationUtil.CreateTimestampTriggers(transaction, "layout_bindings");

            // Migrate existing configurations.
            DBMigrationUtil.MigrateDynamicFieldBindings(projectFolder, transaction);
        }

        /// <summary>
        /// Migrates the database to a chosen version.
        /// </summary>
        /// <param name="projectFolder">The project folder.</param>
        /// <param name="transaction">The database transaction.</param>
        private static void MigrateToVersion1_9_6(string projectFolder, IQueryable transaction)
        {
            // Add a new cci_type column.
            TableDefinition cciTable = new TableDefinition("cci");
            // cci keeps its plain id, unique not-null filename and version, and adds cci_type at
            // the end.
            cciTable.AddColumn("id", ColumnDataType.Integer);
            cciTable.AddColumn("created_at", ColumnDataType.DateTime);
            cciTable.AddColumn("updated_at", ColumnDataType.DateTime);
            cciTable.AddColumn("filename", ColumnDataType.Text, /*is_not_null*/true, /*is_unique*/true);
            cciTable.AddColumn("version", ColumnDataType.Integer, /*is_not_null*/false, /*is_unique*/false, /*is_primary*/false, /*default_value*/0);
            cciTable.AddColumn("cci_type", ColumnDataType.Text);
            // version is carried across since 1.8; cci_type is new and starts without a value.
            Dictionary<string, string> cciSharedColumns = new Dictionary<string, string>
            {
                {"id", "id"},
                {"created_at", "created_at"},
                {"updated_at", "updated_at"},
                {"filename", "filename"},
                {"version", "version"},
            };
            transaction.AlterTable(new AlterTableCommand(cciTable, cciSharedColumns));
            DBMigrationUtil.CreateTimestampTriggers(transaction, "cci");
            // The rebuild and its triggers come before SaveCciTypes, which runs next with the
            // project folder and writes into the rebuilt cci table.
            DBMigrationUtil.CreateVersionTrigger(transaction, "cci");

            // Store the CCI types of the existing layouts.
            DBMigrationUtil.SaveCciTypes(projectFolder, transaction);
        }

        /// <summary>
        /// Migrates the database to a chosen version.
        /// </summary>
        /// <param name="projectFolder">The project folder.</param>
        /// <param name="transaction">The database transaction.</param>
        private static void MigrateToVersion1_10(string projectFolder, IQueryable transaction)
        {
            // Fix up existing schema.
            // Capture the schema directly from the real database since version 1.5 and 1.6 released with user-targeted modifications
            TableSchema databasePersonSchema = transaction.GetTableSchema("person");
            // person is again rebuilt from its live schema, so columns from earlier steps, and any
            // others the table holds, are kept.
            TableDefinition personTable = new TableDefinition(databasePersonSchema.TableName);
            foreach (ColumnSchema databaseColumnSchema in databasePersonSchema.Columns)
            {
                // As in the 1.8 step, each column is copied with isNotNull false, its own
                // uniqueness and default, and isPrimary only for id.
                personTable.AddColumn(databaseColumnSchema.ColumnName, databaseColumnSchema.DataType, /*isNotNull*/false, databaseColumnSchema.IsUnique, databaseColumnSchema.ColumnName == "id", databaseColumnSchema.DefaultValue);
                // The four new text columns are placed right after version. A person table without
                // a version column gets none of them.
                if (databaseColumnSchema.ColumnName == "version")
                {
                    personTable.AddColumn("digital_id", ColumnDataType.Text);
                    personTable.AddColumn("digital_id_status", ColumnDataType.Text);
                    personTable.AddColumn("enrollment_id", ColumnDataType.Text);
                    personTable.AddColumn("enrollment_status", ColumnDataType.Text);
                }
            }
            personTable.SetPrimaryKey("person_primary_key", "id");
            Dictionary<string, string> personSharedColumns = new Dictionary<string, string>();
            foreach (ColumnSchema databaseColumnSchema in databasePersonSchema.Columns)
            {
                // Any existing column with one of the four new names is kept out of the map; every
                // other column carries across by name.
                if ((databaseColumnSchema.ColumnName != "digital_id") && (databaseColumnSchema.ColumnName != "digital_id_status") && (databaseColumnSchema.ColumnName != "enrollment_id") && (databaseColumnSchema.ColumnName != "enrollment_status"))
                {
                    personSharedColumns[databaseColumnSchema.ColumnName] = databaseColumnSchema.ColumnName;
                }
            }
            // No triggers are created again for person in this step.
            transaction.AlterTable(new AlterTableCommand(personTable, personSharedColumns));

            // The three helpers run after the rebuild, so they work against the person table that
            // already has the new columns. They run in the order written.
            DBMigrationUtil.InsertUniqueProjectID(transaction);
            DBMigrationUtil.InsertDigitalIdAndEnrollmentBookkeepingColumns(transaction);
            // Initializing the digital id status comes last, after its bookkeeping columns are in
            // place.
            DBMigrationUtil.InitializeDigitalIdStatus(transaction);
        }

        /// <summary>
        /// Rebuilds person from its live schema, placing wallet_pass_id and wallet_pass_status
        /// right after version, then runs the two wallet pass helpers inside the same transaction.
        /// </summary>
        private static void MigrateToVersion1_10_1(string projectFolder, IQueryable transaction)
        {
            // Fix up existing schema.
            // Capture the schema directly from the real database since version 1.5 and 1.6 released with user-targeted modifications
            TableSchema databasePersonSchema = transaction.GetTableSchema("person");
            TableDefinition personTable = new TableDefinition(databasePersonSchema.TableName);
            foreach (ColumnSchema databaseColumnSchema in databasePersonSchema.Columns)
            {
                personTable.AddColumn(databaseColumnSchema.ColumnName, databaseColumnSchema.DataType, /*isNotNull*/false, databaseColumnSchema.IsUnique, databaseColumnSchema.ColumnName == "id", databaseColumnSchema.DefaultValue);
                if (databaseColumnSchema.ColumnName == "version")
                {
                    // Both new columns are text and are added only when the loop reaches a column
                    // named version.
                    personTable.AddColumn("wallet_pass_id", ColumnDataType.Text);
                    personTable.AddColumn("wallet_pass_status", ColumnDataType.Text);
                }
            }
            personTable.SetPrimaryKey("person_primary_key", "id");
            Dictionary<string, string> personSharedColumns = new Dictionary<string, string>();
            foreach (ColumnSchema databaseColumnSchema in databasePersonSchema.Columns)
            {
                // The two new names are kept out of the map; every other existing column carries
                // across.
                if ((databaseColumnSchema.ColumnName != "wallet_pass_id") && (databaseColumnSchema.ColumnName != "wallet_pass_status"))
                {
                    personSharedColumns[databaseColumnSchema.ColumnName] = databaseColumnSchema.ColumnName;
                }
            }
            transaction.AlterTable(new AlterTableCommand(personTable, personSharedColumns));

            // The bookkeeping columns are inserted before the status is initialized, the same
            // order as the digital id helpers in the 1.10 step.
            DBMigrationUtil.InsertWalletPassBookkeepingColumns(transaction);
            DBMigrationUtil.InitializeWalletPassStatus(transaction);
        }

        /// <summary>
        /// Creates the status check, digital id and print job tables, rebuilds layout and
        /// cci_bindings with new columns, rebuilds person with status check columns, then runs the
        /// status check and digital id job helpers.
        /// </summary>
        private static void MigrateToVersion1_11(string projectFolder, IQueryable transaction)
        {
            // Create the status_check_bindings table.
            TableDefinition statusCheckBindingsTable = new TableDefinition("status_check_bindings");
            // status_check_bindings has no id or timestamps. template_id, property_name and source
            // are required, while column_id and static_value are optional; no triggers are created
            // for it.
            statusCheckBindingsTable.AddColumn("template_id", ColumnDataType.Integer, true);
            statusCheckBindingsTable.AddColumn("property_name", ColumnDataType.Text, true);
            statusCheckBindingsTable.AddColumn("source", ColumnDataType.Text, true);
            statusCheckBindingsTable.AddColumn("column_id", ColumnDataType.Integer);
            statusCheckBindingsTable.AddColumn("static_value", ColumnDataType.Text);

            transaction.CreateTable(new CreateTableCommand(statusCheckBindingsTable));

            // layout is restated in its 1.9.1 shape, without removed and with last_update, plus
            // status_check_template_id.
            TableDefinition layoutTable = new TableDefinition("layout");
            layoutTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            layoutTable.AddColumn("created_at", ColumnDataType.DateTime);
            layoutTable.AddColumn("updated_at", ColumnDataType.DateTime);
            layoutTable.AddColumn("path", ColumnDataType.Text, false, true);
            layoutTable.AddColumn("cci_id", ColumnDataType.Integer);
            layoutTable.AddColumn("version", ColumnDataType.Integer, /*is_not_null*/false, /*is_unique*/false, /*is_primary*/false, /*default_value*/0);
            layoutTable.AddColumn("last_update", ColumnDataType.DateTime);
            layoutTable.AddColumn("status_check_template_id", ColumnDataType.Integer);
            layoutTable.SetPrimaryKey("layout_primary_key", "id");
            // last_update is carried across here; status_check_template_id is the only new column.
            Dictionary<string, string> layoutSharedColumns = new Dictionary<string, string>
            {
                {"id", "id"},
                {"created_at", "created_at"},
                {"updated_at", "updated_at"},
                {"path", "path"},
                {"cci_id", "cci_id"},
                {"version", "version"},
                {"last_update", "last_update"},
            };
            transaction.AlterTable(new AlterTableCommand(layoutTable, layoutSharedColumns));
            DBMigrationUtil.CreateTimestampTriggers(transaction, "layout");
            DBMigrationUtil.CreateVersionTrigger(transaction, "layout");

            // Bindings need to be upgraded to have the special_data column and version column.
            TableDefinition bindingsTable = new TableDefinition("cci_bindings");
            // cci_bindings keeps its plain id with no primary key, and adds special_data after
            // version.
            bindingsTable.AddColumn("id", ColumnDataType.Integer);
            bindingsTable.AddColumn("created_at", ColumnDataType.DateTime);
            bindingsTable.AddColumn("updated_at", ColumnDataType.DateTime);
            bindingsTable.AddColumn("cci_id", ColumnDataType.Integer, /*is_not_null*/true);
            bindingsTable.AddColumn("field_name", ColumnDataType.Text);
            bindingsTable.AddColumn("data_column_id", ColumnDataType.Integer);
            bindingsTable.AddColumn("version", ColumnDataType.Integer, /*is_not_null*/false, /*is_unique*/false, /*is_primary*/false, /*default_value*/0);
            bindingsTable.AddColumn("special_data", ColumnDataType.Text);
            // version carries across; special_data starts without a value for every existing
            // binding.
            Dictionary<string, string> bindingsSharedColumns = new Dictionary<string, string>
            {
                {"id", "id"},
                {"created_at", "created_at"},
                {"updated_at", "updated_at"},
                {"cci_id", "cci_id"},
                {"field_name", "field_name"},
                {"data_column_id", "data_column_id"},
                {"version", "version"},
            };
            transaction.AlterTable(new AlterTableCommand(bindingsTable, bindingsSharedColumns));
            DBMigrationUtil.CreateTimestampTriggers(transaction, "cci_bindings");
            DBMigrationUtil.CreateVersionTrigger(transaction, "cci_bindings");

            TableDefinition statusCheckJobs = new TableDefinition("status_check_jobs");
            // status_check_jobs uses a required text id as its primary key, not an integer. The
            // key constraint is named server_request_jobs_primary_key.
            statusCheckJobs.AddColumn("id", ColumnDataType.Text, true);
            statusCheckJobs.AddColumn("record_id", ColumnDataType.Integer, true);
            statusCheckJobs.AddColumn("type", ColumnDataType.Text, true);
            statusCheckJobs.AddColumn("parent_id", ColumnDataType.Text);
            statusCheckJobs.AddColumn("status", ColumnDataType.Text);
            statusCheckJobs.AddColumn("response_code", ColumnDataType.Text);
            statusCheckJobs.AddColumn("status_check_url", ColumnDataType.Text);
            // created_at and updated_at are ordinary columns here. No timestamp trigger is created
            // for this table in this step.
            statusCheckJobs.AddColumn("created_at", ColumnDataType.DateTime);
            statusCheckJobs.AddColumn("updated_at", ColumnDataType.DateTime);
            
            statusCheckJobs.SetPrimaryKey("server_request_jobs_primary_key", "id");
            transaction.CreateTable(new CreateTableCommand(statusCheckJobs));

            // Create the digital_id_jobs table.
            TableDefinition digitalIdTable = new TableDefinition("digital_id_jobs");
            // digital_id_jobs is keyed on a text job_id. job_id, type, document_type, document_id
            // and record_id are all required.
            digitalIdTable.AddColumn("job_id", ColumnDataType.Text, true);
            digitalIdTable.AddColumn("type", ColumnDataType.Text, true);
            digitalIdTable.AddColumn("document_type", ColumnDataType.Text, true);
            digitalIdTable.AddColumn("document_id", ColumnDataType.Text, true);
            digitalIdTable.AddColumn("record_id", ColumnDataType.Integer, true);
            digitalIdTable.AddColumn("status_check_issuance", ColumnDataType.Text);
            digitalIdTable.AddColumn("status", ColumnDataType.Text);
            digitalIdTable.AddColumn("email", ColumnDataType.Text);
            digitalIdTable.SetPrimaryKey("digital_id_jobs_primary_key", "job_id");
            transaction.CreateTable(new CreateTableCommand(digitalIdTable));

            // Sets up a holding tank for serial print jobs
            TableDefinition printJobsTable = new TableDefinition("print_jobs");
            // print_jobs has a required text id as key and a required record_id, with optional
            // status check fields and plain timestamp columns.
            printJobsTable.AddColumn("id", ColumnDataType.Text, true);
            printJobsTable.AddColumn("record_id", ColumnDataType.Integer, true);
            printJobsTable.AddColumn("status_check_issuance", ColumnDataType.Text);
            printJobsTable.AddColumn("status_check_job_id", ColumnDataType.Text);
            printJobsTable.AddColumn("created_at", ColumnDataType.DateTime);
            printJobsTable.AddColumn("updated_at", ColumnDataType.DateTime);
            printJobsTable.SetPrimaryKey("print_jobs_primary_key", "id");
            transaction.CreateTable(new CreateTableCommand(printJobsTable));

            TableDefinition systemStatusCheckComparisonData = new TableDefinition("status_check_comparison_data");
            // status_check_comparison_data has a required record_id and a text data column, with
            // no key declared.
            systemStatusCheckComparisonData.AddColumn("record_id", ColumnDataType.Integer, true);
            systemStatusCheckComparisonData.AddColumn("data", ColumnDataType.Text);
            transaction.CreateTable(new CreateTableCommand(systemStatusCheckComparisonData));

            // person is read back from the database once more, so the columns added by the 1.10
            // and 1.10.1 steps are kept.
            TableSchema databasePersonSchema = transaction.GetTableSchema("person");
            TableDefinition personTable = new TableDefinition(databasePersonSchema.TableName);
            foreach (ColumnSchema databaseColumnSchema in databasePersonSchema.Columns)
            {
                personTable.AddColumn(databaseColumnSchema.ColumnName, databaseColumnSchema.DataType, /*isNotNull*/false, databaseColumnSchema.IsUnique, databaseColumnSchema.ColumnName == "id", databaseColumnSchema.DefaultValue);

                // The three status check columns go right after version: an expiry date and time,
                // a URL as text and a Boolean out-of-date flag.
                if (databaseColumnSchema.ColumnName == "version")
                {
                    personTable.AddColumn("status_check_expiry", ColumnDataType.DateTime);
                    personTable.AddColumn("status_check_url", ColumnDataType.Text);
                    personTable.AddColumn("status_check_out_of_date", ColumnDataType.Boolean);

                }
            }
            personTable.SetPrimaryKey("person_primary_key", "id");
            Dictionary<string, string> personSharedColumns = new Dictionary<string, string>();
            foreach (ColumnSchema databaseColumnSchema in databasePersonSchema.Columns)
            {
                // The three new names are kept out of the map; all other existing columns carry
                // across.
                if ((databaseColumnSchema.ColumnName != "status_check_expiry") && (databaseColumnSchema.ColumnName != "status_check_url") && (databaseColumnSchema.ColumnName != "status_check_out_of_date"))
                {
                    personSharedColumns[databaseColumnSchema.ColumnName] = databaseColumnSchema.ColumnName;
                }
            }
            transaction.AlterTable(new AlterTableCommand(personTable, personSharedColumns));

            DBMigrationUtil.InsertStatusCheckBookkeepingColumns(transaction);
            // MigrateDigitalIDJobs runs last, after digital_id_jobs has been created earlier in
            // this step.
            DBMigrationUtil.MigrateDigitalIDJobs(transaction);
        }

        /// <summary>
        /// Adds the managed credential columns to layout and person, recreates their triggers, then
        /// runs the managed credential and digital id type helpers.
        /// </summary>
        private static void MigrateToVersion1_12(string projectFolder, IQueryable transaction)
        {
            // The layout table needs the managed credential columns.
            TableDefinition layoutTable = new TableDefinition("layout");
            layoutTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            layoutTable.AddColumn("created_at", ColumnDataType.DateTime);
            layoutTable.AddColumn("updated_at", ColumnDataType.DateTime);
            layoutTable.AddColumn("path", ColumnDataType.Text, false, true);
            layoutTable.AddColumn("cci_id", ColumnDataType.Integer);
            layoutTable.AddColumn("version", ColumnDataType.Integer, /*is_not_null*/false, /*is_unique*/false, /*is_primary*/false, /*default_value*/0);
            layoutTable.AddColumn("last_update", ColumnDataType.DateTime);
            layoutTable.AddColumn("status_check_template_id", ColumnDataType.Integer);
            // The three managed credential columns follow status_check_template_id: the validity
            // period unit and update behavior as text, and the period value as an integer.
            layoutTable.AddColumn("managed_credential_validity_period_unit", ColumnDataType.Text);
            layoutTable.AddColumn("managed_credential_validity_period_value", ColumnDataType.Integer);
            layoutTable.AddColumn("managed_credential_update_behavior", ColumnDataType.Text);
            layoutTable.SetPrimaryKey("layout_primary_key", "id");
            // status_check_template_id, added by 1.11, is now carried across; the three managed
            // credential columns are new.
            Dictionary<string, string> layoutSharedColumns = new Dictionary<string, string>
            {
                {"id", "id"},
                {"created_at", "created_at"},
                {"updated_at", "updated_at"},
                {"path", "path"},
                {"cci_id", "cci_id"},
                {"version", "version"},
                {"last_update", "last_update"},
                {"status_check_template_id", "status_check_template_id"},
            };
            transaction.AlterTable(new AlterTableCommand(layoutTable, layoutSharedColumns));
            DBMigrationUtil.CreateTimestampTriggers(transaction, "layout");
            DBMigrationUtil.CreateVersionTrigger(transaction, "layout");

            // person is read from the live schema again, so columns from the 1.10, 1.10.1 and 1.11
            // steps are kept.
            TableSchema databasePersonSchema = transaction.GetTableSchema("person");
            TableDefinition personTable = new TableDefinition(databasePersonSchema.TableName);
            foreach (ColumnSchema databaseColumnSchema in databasePersonSchema.Columns)
            {
                personTable.AddColumn(databaseColumnSchema.ColumnName, databaseColumnSchema.DataType, /*isNotNull*/false, databaseColumnSchema.IsUnique, databaseColumnSchema.ColumnName == "id", databaseColumnSchema.DefaultValue);
                // managed_credential_id and managed_credential_status are added right after
                // version, and only if the table has a column named version.
                if (databaseColumnSchema.ColumnName == "version")
                {
                    personTable.AddColumn("managed_credential_id", ColumnDataType.Text);
                    personTable.AddColumn("managed_credential_status", ColumnDataType.Text);
                }
            }
            personTable.SetPrimaryKey("person_primary_key", "id");
            Dictionary<string, string> personSharedColumns = new Dictionary<string, string>();
            foreach (ColumnSchema databaseColumnSchema in databasePersonSchema.Columns)
            {
                // The two new names are kept out of the map, so only columns that already existed
                // are named as shared.
                if ((databaseColumnSchema.ColumnName != "managed_credential_id") && (databaseColumnSchema.ColumnName != "managed_credential_status"))
                {
                    personSharedColumns[databaseColumnSchema.ColumnName] = databaseColumnSchema.ColumnName;
                }
            }
            transaction.AlterTable(new AlterTableCommand(personTable, personSharedColumns));
            // Unlike the 1.10, 1.10.1 and 1.11 person rebuilds, this one is followed by timestamp
            // and version triggers for person.
            DBMigrationUtil.CreateTimestampTriggers(transaction, "person");
            DBMigrationUtil.CreateVersionTrigger(transaction, "person");

            // The bookkeeping columns come first, then the status initialization, then the digital
            // id type setting, all in this step's transaction.
            DBMigrationUtil.InsertManagedCredentialBookkeepingColumns(transaction);
            DBMigrationUtil.InitializeManagedCredentialStatus(transaction);
            DBMigrationUtil.SetDigitalIdTypeSetting(transaction);
        }

        /// <summary>
        /// Rebuilds layout with a print_encoding_behavior text column at the end and recreates its
        /// triggers; no other table changes in this step.
        /// </summary>
        private static void MigrateToVersion1_13(string projectFolder, IQueryable transaction)
        {
            // The layout table needs the print_encoding_behavior column.
            TableDefinition layoutTable = new TableDefinition("layout");
            layoutTable.AddColumn("id", ColumnDataType.Integer, false, false, true);
            layoutTable.AddColumn("created_at", ColumnDataType.DateTime);
            layoutTable.AddColumn("updated_at", ColumnDataType.DateTime);
            layoutTable.AddColumn("path", ColumnDataType.Text, false, true);
            layoutTable.AddColumn("cci_id", ColumnDataType.Integer);
            layoutTable.AddColumn("version", ColumnDataType.Integer, /*is_not_null*/false, /*is_unique*/false, /*is_primary*/false, /*default_value*/0);
            layoutTable.AddColumn("last_update", ColumnDataType.DateTime);
            layoutTable.AddColumn("status_check_template_id", ColumnDataType.Integer);
            layoutTable.AddColumn("managed_credential_validity_period_unit", ColumnDataType.Text);
            layoutTable.AddColumn("managed_credential_validity_period_value", ColumnDataType.Integer);
            layoutTable.AddColumn("managed_credential_update_behavior", ColumnDataType.Text);
            layoutTable.AddColumn("print_encoding_behavior", ColumnDataType.Text);
            layoutTable.SetPrimaryKey("layout_primary_key", "id");
            // All eleven existing layout columns are carried across, including the three added by
            // the 1.12 step; only print_encoding_behavior is new.
            Dictionary<string, string> layoutSharedColumns = new Dictionary<string, string>
            {
                {"id", "id"},
                {"created_at", "created_at"},
                {"updated_at", "updated_at"},
                {"path", "path"},
                {"cci_id", "cci_id"},
                {"version", "version"},
                {"last_update", "last_update"},
                {"status_check_template_id", "status_check_template_id"},
                {"managed_credential_validity_period_unit", "managed_credential_validity_period_unit"},
                {"managed_credential_validity_period_value", "managed_credential_validity_period_value"},
                {"managed_credential_update_behavior", "managed_credential_update_behavior"},
            };
            // A later layout change has to restate this full column list plus its addition, as
            // each layout rebuild in this class does.
            transaction.AlterTable(new AlterTableCommand(layoutTable, layoutSharedColumns));
            DBMigrationUtil.CreateTimestampTriggers(transaction, "layout");
            DBMigrationUtil.CreateVersionTrigger(transaction, "layout");
        }

        /// <summary>Sets the database version in the metadata table.</summary>
        /// <param name="database">The database handle.</param>
        /// <param name="version">The version to set.</param>
        private static void SetDatabaseVersion(IQueryable database, Version version)
        {
            // Updates, never inserts. The meta_data row whose name is db_version gets
            // version.ToString() as its value, so new Version(1, 9, 1) becomes "1.9.1" and new
            // Version(1, 10) becomes "1.10". The method relies on that row already existing, since
            // no row is created here.
            database.UpdateData(new UpdateDataCommand("meta_data", new Dictionary<string, object>() {
                {"value", version.ToString()},
            }, Operation.Equal(new Identifier("name"), "db_version")));
        }

        #endregion
    }
}
