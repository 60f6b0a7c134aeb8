/*
 * Migration steps run inside a database transaction that the caller supplies and owns, so nothing
 * here commits or rolls back. The steps install triggers that keep created_at, updated_at and
 * version columns current, register bookkeeping column definitions in data_column, and seed or
 * reset status values on person rows. They also copy data out of project files into tables: card
 * design dynamic fields become layout bindings, and CCI files become stored CCI types. The
 * Insert…BookkeepingColumns methods first look up the local-project data source and check
 * data_column for existing names, so a second run inserts nothing. The wallet pass and managed
 * credential steps copy their status permission from an existing digital_id_status row, so running
 * the digital ID step first changes what they store.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Design;
using Data;
using System.Linq.Expressions;
using System.Data.Common;
using System.Data.SQLite;
using Data.DataStores;
using BadgeMaker;
using BadgeMaker.DigitalIDs;
using BadgeMaker.Configuration;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Definitions;
using Data.DataStores.Querying.Commands;
using IQueryable = Data.DataStores.IQueryable;
using TriggerCondition = Data.DataStores.Querying.Definitions.TriggerCondition;

namespace BadgeMaker
{
	static class DBMigrationUtil
	{
		/// <summary>
		/// Adds two AFTER triggers on tableName, which must have id, created_at and updated_at
		/// columns. Each trigger finds the affected row by matching id to NEW.id. Trigger names are
		/// built from the table name: for "person" they are person_created_at_trigger and
		/// person_updated_at_trigger.
		/// </summary>
		public static void CreateTimestampTriggers(IQueryable transaction, string tableName)
		{
            // The insert trigger stamps both timestamps with two separate UPDATE statements, so a
            // new row starts with created_at and updated_at set to the current time.
            transaction.CreateTrigger(new CreateTriggerCommand(new TriggerDefinition(
                tableName + "_created_at_trigger",
                TriggerActivation.After,
                TriggerCondition.Insert,
                tableName,
                new ITriggerStatement[] {
					new UpdateDataCommand(
						tableName,
						new Dictionary<string, object>() {
							{ "created_at", Operation.Now() }
                        },
						Operation.Equal(new Identifier("id"), new TriggerIdentifier(TriggerIdentifierType.New, "id")),
                        FailureClause.Undefined
                    ),
					new UpdateDataCommand(
						tableName,
						new Dictionary<string, object>() {
							{ "updated_at", Operation.Now() }
						},
						Operation.Equal(new Identifier("id"), new TriggerIdentifier(TriggerIdentifierType.New, "id")),
						FailureClause.Undefined
					)
                }
            )));

			// The update trigger restamps only updated_at. created_at keeps the value written by
			// the insert trigger.
			transaction.CreateTrigger(new CreateTriggerCommand(new TriggerDefinition(
				tableName + "_updated_at_trigger",
				TriggerActivation.After,
				TriggerCondition.Update,
				tableName,
				new ITriggerStatement[] {
					new UpdateDataCommand(
						tableName,
						new Dictionary<string, object>() {
							{ "updated_at", Operation.Now() }
						},
						Operation.Equal(new Identifier("id"), new TriggerIdentifier(TriggerIdentifierType.New, "id")),
						FailureClause.Undefined
					)
				}
			)));
		}

		/// <summary>
		/// After each update, adds 1 to version on the row whose id equals NEW.id. A row at version
		/// 3 reads 4 after one update. The table needs id and version columns, and the trigger is
		/// named tableName_version_trigger.
		/// </summary>
		public static void CreateVersionTrigger(IQueryable transaction, string tableName)
		{
			transaction.CreateTrigger(new CreateTriggerCommand(new TriggerDefinition(
				tableName + "_version_trigger",
				TriggerActivation.After,
				TriggerCondition.Update,
				tableName,
				new ITriggerStatement[] {
					new UpdateDataCommand(
						tableName,
						new Dictionary<string, object>() {
							{ "version", Operation.Add(new Identifier("version"), 1) }
						},
						Operation.Equal(new Identifier("id"), new TriggerIdentifier(TriggerIdentifierType.New, "id")),
						FailureClause.Undefined
					)
				}
			)));
		}

		/// <summary>
		/// Fills the layout bindings table with one row per dynamic field of each layout's card
		/// design. Each row is linked to a data column id when the field's data name matches a
		/// known column, and left unbound otherwise.
		/// </summary>
		public static void MigrateDynamicFieldBindings(string projectFolder, IQueryable transaction)
		{
			// The inner joins drop any data column whose table or data source row is missing.
			// Fields naming such a column therefore get a null column id.
			DataTable columns = transaction.SelectData(new SelectDataCommand(
				DB.DataColumn_Table,
				new IResultColumn[] {
					new Identifier(DB.DataColumn_Table, DB.DataColumn_Table.Id_Column),
					new Identifier(DB.DataColumn_Table, DB.DataColumn_Table.ColumnName_Column),
					new Identifier(DB.DataTable_Table, DB.DataTable_Table.TableName_Column),
					new Identifier(DB.DataTable_Table, DB.DataTable_Table.DataSourceId_Column),
					new Identifier(DB.DataSource_Table, DB.DataSource_Table.DatabaseName_Column),
					new Identifier(DB.DataSource_Table, DB.DataSource_Table.Type_Column),
				},
				new JoinClause[] {
					new JoinClause(
						JoinType.Inner,
						DB.DataTable_Table,
						new Identifier(DB.DataColumn_Table, DB.DataColumn_Table.DataSourceTableId_Column),
						new Identifier(DB.DataTable_Table, DB.DataTable_Table.Id_Column)
					),
					new JoinClause(
						JoinType.Inner,
						DB.DataSource_Table,
						new Identifier(DB.DataTable_Table, DB.DataTable_Table.DataSourceId_Column),
						new Identifier(DB.DataSource_Table, DB.DataSource_Table.Id_Column)
					)
				}
			));

			// Keys come from GetFullColumnName. ToDictionary throws on a duplicate key, which ends
			// the migration. For example, two local-project columns with the same column name in
			// different tables both map to the bare column name.
			Dictionary<string, long> columnNameToID = columns.Rows.Cast<DataRow>()
				.ToDictionary(
					(DataRow row) => GetFullColumnName(
					                 	row.Field<string>(DB.DataColumn_Table.ColumnName_Column),
					                 	row.Field<string>(DB.DataTable_Table.TableName_Column),
					                 	row.Field<string>(DB.DataSource_Table.DatabaseName_Column),
					                 	row.Field<long>(DB.DataTable_Table.DataSourceId_Column),
					                 	row.Field<string>(DB.DataSource_Table.Type_Column)
					             	),
					(DataRow row) => row.Field<long>(DB.DataColumn_Table.Id_Column)
				);

			DataTable layouts = transaction.SelectData(new SelectDataCommand(DB.Layout_Table));

			// Binding ids are assigned here rather than by the database and continue across all
			// layouts. The Select below is lazy, so bindingID advances only as its rows are
			// enumerated. If each row set is enumerated once, a first layout with 3 fields gets
			// ids 1–3 and a second with 2 fields gets 4–5.
			int bindingID = 1;
			foreach (DataRow layoutRow in layouts.Rows.Cast<DataRow>()) {
				try {
					long layoutID = layoutRow.Field<long>(DB.Layout_Table.Id_Column);
					// Despite the column name, this value is used as both a folder name and a file
					// name stem.
					String cardName = layoutRow.Field<string>(DB.Layout_Table.Path_Column);
					// A layout path of "Badge" resolves to
					// projectFolder/CardDesigns/Badge/Badge.scd.
					IEnumerable < object[] > rows = CardDesignParser.Parse(Path.Combine(projectFolder, "CardDesigns", cardName, cardName + ".scd"))
						.DynamicFields
						.Select((DynamicField dynamicField) =>
						        {
						        	// The field name is looked up exactly as written. A name that
						        	// matches no key yields a null data column id.
						        	long? dataColumnID = null;
						        	if (columnNameToID.ContainsKey(dynamicField.DataFieldName))
						        	{
						        		dataColumnID = columnNameToID[dynamicField.DataFieldName];
						        	}
						        	// The value order must match the column list in the insert
						        	// below: id, layout id, field name, data column id.
						        	return new object[] {
						        		bindingID++,
						        		layoutID,
						        		dynamicField.Name,
						        		dataColumnID
						        	};
						        });

					transaction.InsertData(new InsertDataCommand(
						DB.LayoutBindings_Table,
						new string[] {
							DB.LayoutBindings_Table.Id_Column,
							DB.LayoutBindings_Table.LayoutId_Column,
							DB.LayoutBindings_Table.DynamicFieldName_Column,
							DB.LayoutBindings_Table.DataColumnId_Column,
						},
						rows
					));
				} catch(Exception) {
					// Any failure, such as a missing design file, propagates unchanged and stops
					// the loop. Bindings already inserted for earlier layouts stay in the caller's
					// transaction.
					throw;
				}
			}
		}

		/// <summary>
		/// For each CCI row, loads the file projectFolder/ccis/&lt;filename&gt;.cci, classifies its
		/// encoding instructions with CCIInfo.GetCciType, and stores the enum name in the CCI type
		/// column of that row.
		/// </summary>
		public static void SaveCciTypes(string projectFolder, IQueryable transaction)
		{
			DataTable ccis = transaction.SelectData(new SelectDataCommand(DB.Cci_Table));

			foreach (DataRow cciRow in ccis.Rows)
			{
				long cciID = cciRow.Field<long>(DB.Cci_Table.Id_Column);
				string cciName = cciRow.Field<string>(DB.Cci_Table.Filename_Column);
				// File.Open with FileMode.Open throws if the file is absent, which ends the loop
				// for the remaining rows. The using block closes each stream after that row's
				// update.
				using (FileStream fs = File.Open(Path.Combine(projectFolder, "ccis", cciName + ".cci"), FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					CCIType cciType = CCIInfo.GetCciType(CCIParser.Chip.CCI.LoadFromCCIStream(fs).EncodingInstructions);

					transaction.UpdateData(new UpdateDataCommand(
						DB.Cci_Table,
						new Dictionary<string, object>() {
							{ DB.Cci_Table.CciType_Column, cciType.ToString() }
						},
						Operation.Equal(new Identifier(DB.Cci_Table, DB.Cci_Table.Id_Column), cciID),
						FailureClause.Undefined)
					);
				}
			}
		}

		/// <summary>
		/// Stores a freshly generated GUID string under the meta_data name project_id.
		/// </summary>
		public static void InsertUniqueProjectID(IQueryable transaction)
		{
			// FailureClause.Ignore makes a failing insert be skipped instead of raising, so
			// whether an earlier project_id survives depends on constraints on meta_data.
			transaction.InsertRow(new InsertDataCommand(
				DB.MetaData_Table.TableName,
				new Dictionary<string, object>() {
					{ DB.MetaData_Table.Name_Column.ColumnName, "project_id" },
					{ DB.MetaData_Table.Value_Column.ColumnName, Guid.NewGuid().ToString() }
				},
				FailureClause.Ignore));
		}

		/// <summary>
		/// Registers digital_id, digital_id_status, enrollment_id and enrollment_status as hidden
		/// optional columns of the local project data source.
		/// </summary>
		public static void InsertDigitalIdAndEnrollmentBookkeepingColumns(IQueryable transaction)
		{
			// Rows[0] throws if no data source has the local project type. If several do, the
			// first row returned is used.
			long localProjectSourceId = transaction.SelectData(new SelectDataCommand(
				"data_source",
				null,
				null,
				Operation.Equal(new Identifier("type"), DatabaseType.LocalProject),
				null,
				null,
				false,
				null
			)).Rows[0].Field<long>("id");

			// The check is all or nothing. If any one of the four names already exists for this
			// id, none of the four is inserted.
			if (!(transaction.SelectData(new SelectDataCommand(
				"data_column",
				null,
				null,
				Operation.And(
					Operation.Equal(
						new Identifier("data_source_table_id"),
						localProjectSourceId
					),
					Operation.In(
						new Identifier("column_name"),
						new object[]{ "digital_id", "digital_id_status", "enrollment_id", "enrollment_status" }
					)
				),
				null,
				null,
				false,
				null
			)).Rows.Count > 0)) {
				// Allowed status values are stored as one comma-separated string. New values
				// default to None.
				String kDigitalIdStatusEnumerationValues = "None,Preparing,Available,Active,Revoked,Rejected,Expired";
				String kDigitalIdStatusDefault = "None";
				// Each value array follows the column list order. The status columns get display
				// orders -3 and -2, the id columns get 0, and every row starts at version 0.
				transaction.InsertData(new InsertDataCommand(
					"data_column",
					new string [] {
						"data_source_table_id", // Data source table ID
						"column_name", // Column name
						"display_name", // Display name
						"type", // Type
						"enumeration_values", // Enumeration values
						"constraint", // Constraint
						"permissions", // Permissions
						"display_order", // Display order
						"next_increment_number", // Next increment number
						"default_value", // Default value
						"version", // Version
					},
					new object[][] {
						new object [] {
							localProjectSourceId,
							"digital_id",
							"Digital ID",
							"Text",
							null,
							ColumnConstraint.Optional,
							ColumnPermission.Hidden,
							0,
							0,
							null,
							0
						},
						new object [] {
							localProjectSourceId,
							"digital_id_status",
							"Digital ID status",
							"Enum",
							kDigitalIdStatusEnumerationValues,
							ColumnConstraint.Optional,
							ColumnPermission.Hidden,
							-3,
							0,
							kDigitalIdStatusDefault,
							0
						},
						new object [] {
							localProjectSourceId,
							"enrollment_id",
							"Enrollment ID",
							"Text",
							null,
							ColumnConstraint.Optional,
							ColumnPermission.Hidden,
							0,
							0,
							null,
							0
						},
						new object [] {
							localProjectSourceId,
							"enrollment_status",
							"Enrollment status",
							"Enum",
							null,
							ColumnConstraint.Optional,
							ColumnPermission.Hidden,
							-2,
							0,
							null,
							0
						}
					}
				));
			}
		}

		/// <summary>
		/// The update has no filter, so every person row's digital_id_status becomes None and any
		/// earlier value is replaced.
		/// </summary>
		public static void InitializeDigitalIdStatus(IQueryable transaction)
		{
			transaction.UpdateData(new UpdateDataCommand("person", new Dictionary<string, object>() { { "digital_id_status", "None" } }, null, FailureClause.Undefined));
		}

		/// <summary>
		/// Same pattern for wallet_pass_id and wallet_pass_status. The status column's permission
		/// is copied from digital_id_status when that column is registered, and Hidden is used
		/// otherwise.
		/// </summary>
		public static void InsertWalletPassBookkeepingColumns(IQueryable transaction)
		{
			long localProjectSourceId = transaction.SelectData(new SelectDataCommand(
				"data_source",
				null,
				null,
				Operation.Equal(new Identifier("type"), DatabaseType.LocalProject),
				null,
				null,
				false,
				null
			)).Rows[0].Field<long>("id");

			if (!(transaction.SelectData(new SelectDataCommand(
				"data_column",
				null,
				null,
				Operation.And(
					Operation.Equal(
						new Identifier("data_source_table_id"),
						localProjectSourceId
					),
					Operation.In(
						new Identifier("column_name"),
						new object[]{ "wallet_pass_id", "wallet_pass_status" }
					)
				),
				null,
				null,
				false,
				null
			)).Rows.Count > 0)) {
				String kWalletPassStatusEnumerationValues = "None,Preparing,Available,Active,Revoked,Rejected,Expired";
				String kWalletPassStatusDefault = "None";
				ColumnPermission kWalletPassStatusPermission = ColumnPermission.Hidden;
				// This lookup is not limited to one data source, so the first digital_id_status
				// row returned supplies the permission.
				DataTable digitalIdStatusColumn = transaction.SelectData(new SelectDataCommand(
					"data_column",
					new string[] { "permissions" },
					null,
					Operation.Equal(new Identifier("column_name"), "digital_id_status"),
					null,
					null,
					false,
					null
				));
				if (digitalIdStatusColumn.Rows.Count > 0) {
					// Enum.Parse throws if the stored text is null or is not a ColumnPermission
					// name, for example anything other than a value such as "Hidden".
					kWalletPassStatusPermission = (ColumnPermission)Enum.Parse(typeof(ColumnPermission), digitalIdStatusColumn.Rows[0].Field<string>("permissions"));
				}

				transaction.InsertData(new InsertDataCommand(
					"data_column",
					new string [] {
						"data_source_table_id", // Data source table ID
						"column_name", // Column name
						"display_name", // Display name
						"type", // Type
						"enumeration_values", // Enumeration values
						"constraint", // Constraint
						"permissions", // Permissions
						"display_order", // Display order
						"next_increment_number", // Next increment number
						"default_value", // Default value
						"version", // Version
					},
					new object[][] {
						new object [] {
							localProjectSourceId,
							"wallet_pass_id",
							"Wallet pass ID",
							"Text",
							null,
							ColumnConstraint.Optional,
							ColumnPermission.Hidden,
							0,
							0,
							null,
							0
						},
						new object [] {
							localProjectSourceId,
							"wallet_pass_status",
							"Wallet pass status",
							"Enum",
							kWalletPassStatusEnumerationValues,
							ColumnConstraint.Optional,
							kWalletPassStatusPermission,
							-1,
							0,
							kWalletPassStatusDefault,
							0
						}
					}
				));
			}
		}

		/// <summary>
		/// Resets wallet_pass_status to None on every person row.
		/// </summary>
		public static void InitializeWalletPassStatus(IQueryable transaction)
		{
			transaction.UpdateData(new UpdateDataCommand("person", new Dictionary<string, object>() { { "wallet_pass_status", "None" } }, null, FailureClause.Undefined));
		}

		/// <summary>
		/// Same pattern for managed_credential_id and managed_credential_status. The status
		/// permission again comes from the first registered digital_id_status column, with Hidden
		/// as the fallback.
		/// </summary>
		public static void InsertManagedCredentialBookkeepingColumns(IQueryable transaction)
		{
			long localProjectSourceId = transaction.SelectData(new SelectDataCommand(
				"data_source",
				null,
				null,
				Operation.Equal(new Identifier("type"), DatabaseType.LocalProject),
				null,
				null,
				false,
				null
			)).Rows[0].Field<long>("id");

			if (!(transaction.SelectData(new SelectDataCommand(
				"data_column",
				null,
				null,
				Operation.And(
					Operation.Equal(
						new Identifier("data_source_table_id"),
						localProjectSourceId
					),
					Operation.In(
						new Identifier("column_name"),
						new object[]{ "managed_credential_id", "managed_credential_status" }
					)
				),
				null,
				null,
				false,
				null
			)).Rows.Count > 0)) {
				String kManagedCredStatusEnumerationValues = "None,Preparing,Available,Active,Revoked,Rejected,Expired";
				String kManagedCredStatusDefault = "None";
				ColumnPermission kManagedCredPermission = ColumnPermission.Hidden;
				// Reuses the digital ID status permission, so the managed credential status column
				// is shown or hidden the same way digital IDs are.
				DataTable digitalIdStatusColumn = transaction.SelectData(new SelectDataCommand(
					"data_column",
					new string[] { "permissions" },
					null,
					Operation.Equal(new Identifier("column_name"), "digital_id_status"),
					null,
					null,
					false,
					null
				));
				if (digitalIdStatusColumn.Rows.Count > 0) {
					kManagedCredPermission = (ColumnPermission)Enum.Parse(typeof(ColumnPermission), digitalIdStatusColumn.Rows[0].Field<string>("permissions"));
				}

				transaction.InsertData(new InsertDataCommand(
					"data_column",
					new string [] {
						"data_source_table_id", // Data source table ID
						"column_name", // Column name
						"display_name", // Display name
						"type", // Type
						"enumeration_values", // Enumeration values
						"constraint", // Constraint
						"permissions", // Permissions
						"display_order", // Display order
						"next_increment_number", // Next increment number
						"default_value", // Default value
						"version", // Version
					},
					new object[][] {
						new object [] {
							localProjectSourceId,
							"managed_credential_id",
							"Managed Credential ID",
							"Text",
							null,
							ColumnConstraint.Optional,
							ColumnPermission.Hidden,
							0,
							0,
							null,
							0
						},
						new object [] {
							localProjectSourceId,
							"managed_credential_status",
							"Managed Credential status",
							"Enum",
							kManagedCredStatusEnumerationValues,
							ColumnConstraint.Optional,
							kManagedCredPermission,
							-1,
							0,
							kManagedCredStatusDefault,
							0
						}
					}
				));
			}
		}

		/// <summary>
		/// Resets managed_credential_status to None on every person row.
		/// </summary>
		public static void InitializeManagedCredentialStatus(IQueryable transaction)
		{
			transaction.UpdateData(new UpdateDataCommand("person", new Dictionary<string, object>() { { "managed_credential_status", "None" } }, null, FailureClause.Undefined));
		}

		/// <summary>
		/// Registers three hidden columns: status_check_expiry (DateTime), status_check_url (Text)
		/// and status_check_out_of_date (Bool).
		/// </summary>
		public static void InsertStatusCheckBookkeepingColumns(IQueryable transaction)
		{
			long localProjectSourceId = transaction.SelectData(new SelectDataCommand(
				"data_source",
				null,
				null,
				Operation.Equal(new Identifier("type"), DatabaseType.LocalProject),
				null,
				null,
				false,
				null
			)).Rows[0].Field<long>("id");

			// Only status_check_expiry is checked. If it exists, none of the three columns is
			// added; if it is absent, all three are inserted, even when status_check_url already
			// exists.
			if (!(transaction.SelectData(new SelectDataCommand(
				"data_column",
				null,
				null,
				Operation.And(
					Operation.Equal(
						new Identifier("data_source_table_id"),
						localProjectSourceId
					),
					Operation.In(
						new Identifier("column_name"),
						new object[]{ "status_check_expiry" }
					)
				),
				null,
				null,
				false,
				null
			)).Rows.Count > 0)) {
				transaction.InsertData(new InsertDataCommand(
					"data_column",
					new string [] {
						"data_source_table_id", // Data source table ID
						"column_name", // Column name
						"display_name", // Display name
						"type", // Type
						"enumeration_values", // Enumeration values
						"constraint", // Constraint
						"permissions", // Permissions
						"display_order", // Display order
						"next_increment_number", // Next increment number
						"default_value", // Default value
						"version", // Version
					},
					new object[][] {
						new object [] {
							localProjectSourceId,
							"status_check_expiry",
							"Server data expiry",
							"DateTime",
							null,
							ColumnConstraint.Optional,
							ColumnPermission.Hidden,
							0,
							0,
							null,
							0
						},
						new object [] {
							localProjectSourceId,
							"status_check_url",
							"Status Check url",
							"Text",
							null,
							ColumnConstraint.Optional,
							ColumnPermission.Hidden,
							0,
							0,
							null,
							0
						},
						new object [] {
							localProjectSourceId,
							"status_check_out_of_date",
							"Status Check out of date",
							"Bool",
							null,
							ColumnConstraint.Optional,
							ColumnPermission.Hidden,
							0,
							0,
							null,
							0
						}
					}
				));
			}
		}

		/// <summary>
		/// Turns person rows left in the Preparing state for a digital ID or wallet pass into
		/// queued create jobs, then resets those statuses to None.
		/// </summary>
		public static void MigrateDigitalIDJobs(IQueryable transaction)
		{
			DataTable preparingRecords = transaction.SelectData(new SelectDataCommand(
				DB.Person_Table,
				new string[] {
					DB.Person_Table.Id_Column,
					DB.Person_Table.DigitalId_Column,
					DB.Person_Table.DigitalIdStatus_Column,
					DB.Person_Table.WalletPassId_Column,
					DB.Person_Table.WalletPassStatus_Column,
				},
				null,
				Operation.Or(
					Operation.Equal(new Identifier(DB.Person_Table, DB.Person_Table.DigitalIdStatus_Column), "Preparing"),
					Operation.Equal(new Identifier(DB.Person_Table, DB.Person_Table.WalletPassStatus_Column), "Preparing")
				),
				null,
				null,
				false,
				null
			));
			List<DigitalIdJob> digitalIDsToAdd = new List<DigitalIdJob>();
			foreach (DataRow dr in preparingRecords.Rows.OfType<DataRow>()) {
				long recordID;
				// The id is read through Convert.ToString and TryParse, so rows with a non-numeric
				// id produce no job. They are still reset to None by the updates at the end.
				if (long.TryParse(Convert.ToString(dr[DB.Person_Table.Id_Column]), out recordID)) {
					Guid digitalID;
					// A job is made only when the status is exactly "Preparing" and the stored id
					// parses as a GUID. A Preparing row with a bad GUID gets no job but is still
					// reset.
					if (Convert.ToString(dr[DB.Person_Table.DigitalIdStatus_Column]) == "Preparing" && Guid.TryParse(Convert.ToString(dr[DB.Person_Table.DigitalId_Column]), out digitalID)) {
						digitalIDsToAdd.Add(DigitalIdJob.MakeCreateJob(recordID, digitalID, DigitalIdType.PDF, StatusCheckIssuance.UpdateExisting));
					}
					Guid walletPassID;
					// One person row can yield two jobs, one PDF and one wallet pass, when both
					// statuses are Preparing.
					if (Convert.ToString(dr[DB.Person_Table.WalletPassStatus_Column]) == "Preparing" && Guid.TryParse(Convert.ToString(dr[DB.Person_Table.WalletPassId_Column]), out walletPassID)) {
						digitalIDsToAdd.Add(DigitalIdJob.MakeCreateJob(recordID, walletPassID, DigitalIdType.WalletPass, StatusCheckIssuance.UpdateExisting));
					}
				}
			}
			// Jobs are inserted in batches of at most 100. With 250 jobs this issues three inserts
			// of 100, 100 and 50; with zero jobs it issues none.
			for (int i = 0; i < digitalIDsToAdd.Count; i += 100) {
				DigitalIdJob[] batch = digitalIDsToAdd.Skip(i).Take(100).ToArray();
				transaction.InsertData(new InsertDataCommand(
					DB.DigitalIdJobs_Table,
					new string[] {
						DB.DigitalIdJobs_Table.JobId_Column,
						DB.DigitalIdJobs_Table.Type_Column,
						DB.DigitalIdJobs_Table.DocumentType_Column,
						DB.DigitalIdJobs_Table.DocumentId_Column,
						DB.DigitalIdJobs_Table.RecordId_Column,
						DB.DigitalIdJobs_Table.StatusCheckIssuance_Column,
						DB.DigitalIdJobs_Table.Status_Column,
						DB.DigitalIdJobs_Table.Email_Column,
					},
					batch.Select((DigitalIdJob job) => {
						// The values must stay in the same order as the column list above.
						return new object[] {
							job.JobID,
							job.Type,
							job.DocumentType,
							job.DocumentID,
							job.RecordID,
							job.StatusCheckIssuance,
							job.Status,
							job.EmailAddress
						};
					}).ToArray()
				));
			}
			// The resets run after all job inserts. Each status column is reset in its own
			// statement, matching only rows still in Preparing.
			transaction.UpdateData(new UpdateDataCommand(
				DB.Person_Table,
				new Dictionary<string, object>() {
					{ DB.Person_Table.DigitalIdStatus_Column, "None" }
				},
				Operation.Equal(new Identifier(DB.Person_Table, DB.Person_Table.DigitalIdStatus_Column), "Preparing"),
				FailureClause.Undefined
			));
			transaction.UpdateData(new UpdateDataCommand(
				DB.Person_Table,
				new Dictionary<string, object>() {
					{ DB.Person_Table.WalletPassStatus_Column, "None" }
				},
				Operation.Equal(new Identifier(DB.Person_Table, DB.Person_Table.WalletPassStatus_Column), "Preparing"),
				FailureClause.Undefined
			));
		}

		/// <summary>
		/// When meta_data marks digital IDs as enabled, records the digital ID type as PDF and
		/// hides the wallet pass and managed credential status columns.
		/// </summary>
		public static void SetDigitalIdTypeSetting(IQueryable transaction)
		{
			DataTable digitalIdEnabled = transaction.SelectData(new SelectDataCommand(
				"meta_data",
				new string[] { "value" },
				null,
				Operation.Equal(new Identifier("name"), "digital_id_enabled"),
				null,
				null,
				false,
				null
			));
			bool isDigitalIdEnabled;
			// A missing row, or a value that bool.TryParse rejects such as "1", counts as
			// disabled. "True" and "true" both count as enabled.
			if(digitalIdEnabled.Rows.Count < 1 || !bool.TryParse(digitalIdEnabled.Rows[0].Field<string>("value"), out isDigitalIdEnabled)) {
				isDigitalIdEnabled = false;
			}
			if (isDigitalIdEnabled) {
				// Uses FailureClause.Undefined, so if the insert fails the error reaches the
				// caller and this step stops.
				transaction.InsertData(new InsertDataCommand(
					"meta_data",
					new Dictionary<string, object>() {
						{ "name", "digital_id_type" },
						{ "value", DigitalIdType.PDF.ToString() }
					},
					FailureClause.Undefined
				));
				// This update is not limited to one data source, so matching columns in every
				// source become Hidden.
				transaction.UpdateData(new UpdateDataCommand(
					"data_column",
					new Dictionary<string, object>() {
						{ "permissions", ColumnPermission.Hidden.ToString() }
					},
					Operation.In(
						new Identifier("column_name"),
						new object[] { "wallet_pass_status", "managed_credential_status" }
					),
					FailureClause.Undefined
				));
			}
		}

		/// <summary>
		/// Builds the key used to match a card design field name to a data column.
		/// </summary>
		static string GetFullColumnName(string columnName, string tableName, string databaseName, long dataSourceID, string dataSourceType)
		{
			DatabaseType type;
			// A null or unrecognised type string makes the column be treated as belonging to the
			// local project.
			if (!Enum.TryParse(dataSourceType, out type))
			{
				type = DatabaseType.LocalProject;
			}

			// Local-project columns, and columns with no table name, are keyed by their bare
			// column name.
			if (string.IsNullOrEmpty(tableName) || type == DatabaseType.LocalProject)
			{
				return columnName;
			}
			else
			{
				// Other sources get a qualified key. Database "crm", source 7, table "people" and
				// column "email" give "crm_7.people.email".
				return string.Format("{0}_{1}.{2}.{3}", databaseName, dataSourceID, tableName, columnName);
			}
		}
	}
}
