// The project database's schema at its current version (1.13): the tables that DBOperations.CreateSchema creates,
// with a member for each column that the code names.
using Data.DataStores.Querying.Definitions;

namespace BadgeMaker
{
	/// <summary>
	/// Each table definition is created once by DB's static initializer. Every read of a field
	/// below returns that same instance, so the ColumnDefinition objects held by its fields are
	/// shared by all callers too.
	/// </summary>
	public static class DB
	{
		/// <summary>
		/// Fields initialize in the order written, but no table constructor reads another table, so
		/// their order has no effect.
		/// </summary>
		public static readonly CardTable Card_Table = new CardTable();
		public static readonly DataColumnTable DataColumn_Table = new DataColumnTable();
		public static readonly DataSourceTable DataSource_Table = new DataSourceTable();
		public static readonly DataTableTable DataTable_Table = new DataTableTable();
		public static readonly ImageTable Image_Table = new ImageTable();
		public static readonly ImageSourceTable ImageSource_Table = new ImageSourceTable();
		public static readonly LayoutTable Layout_Table = new LayoutTable();
		public static readonly MetaDataTable MetaData_Table = new MetaDataTable();
		public static readonly PersonTable Person_Table = new PersonTable();
		public static readonly GalleryViewConfigurationTable GalleryViewConfiguration_Table = new GalleryViewConfigurationTable();
		public static readonly TriggersTable Triggers_Table = new TriggersTable();
		public static readonly CciTable Cci_Table = new CciTable();
		public static readonly CciBindingsTable CciBindings_Table = new CciBindingsTable();
		public static readonly BarcodeEncryptionTable BarcodeEncryption_Table = new BarcodeEncryptionTable();
		public static readonly CardDesignMappingTable CardDesignMapping_Table = new CardDesignMappingTable();
		public static readonly DetailViewConfigurationTable DetailViewConfiguration_Table = new DetailViewConfigurationTable();
		public static readonly DetailViewTabsTable DetailViewTabs_Table = new DetailViewTabsTable();
		public static readonly ExternalIdMappingTable ExternalIdMapping_Table = new ExternalIdMappingTable();
		public static readonly LayoutBindingsTable LayoutBindings_Table = new LayoutBindingsTable();
		public static readonly StatusCheckBindingsTable StatusCheckBindings_Table = new StatusCheckBindingsTable();
		public static readonly StatusCheckJobsTable StatusCheckJobs_Table = new StatusCheckJobsTable();
		public static readonly DigitalIdJobsTable DigitalIdJobs_Table = new DigitalIdJobsTable();
		public static readonly PrintJobsTable PrintJobs_Table = new PrintJobsTable();
		public static readonly StatusCheckComparisonDataTable StatusCheckComparisonData_Table = new StatusCheckComparisonDataTable();

		/// <summary>
		/// Of eight columns only id, person_id and layout_id get fields. removed gets the same
		/// argument list as each version column, and card_primary_key covers id alone.
		/// </summary>
		public sealed class CardTable : TableDefinition
		{
			/// <summary>
			/// Readonly fields can be assigned only in the constructor, so each one takes the value
			/// AddColumn returns as its column is declared.
			/// </summary>
			public readonly ColumnDefinition Id_Column, PersonId_Column, LayoutId_Column;

			public CardTable() : base("card")
			{
				// This id form, Integer with the arguments false, false, true, recurs in thirteen
				// other tables; triggers, cci, cci_bindings and barcode_encryption declare id with
				// no further arguments.
				Id_Column = AddColumn("id", ColumnDataType.Integer, false, false, true);
				AddColumn("created_at", ColumnDataType.DateTime);
				AddColumn("updated_at", ColumnDataType.DateTime);
				// removed and version are the only columns in DB declared with a sixth argument,
				// always 0.
				AddColumn("removed", ColumnDataType.Integer, false, false, false, 0);
				AddColumn("printed_at", ColumnDataType.DateTime);
				PersonId_Column = AddColumn("person_id", ColumnDataType.Integer);
				LayoutId_Column = AddColumn("layout_id", ColumnDataType.Integer);
				AddColumn("version", ColumnDataType.Integer, false, false, false, 0);
				SetPrimaryKey("card_primary_key", "id");
			}
		}

		/// <summary>
		/// Fields cover every column but created_at, updated_at and version. Settings such as type,
		/// type_properties, enumeration_values, constraint, permissions and default_value are Text,
		/// while display_order and next_increment_number are Integer.
		/// </summary>
		public sealed class DataColumnTable : TableDefinition
		{
			public readonly ColumnDefinition Id_Column, DataSourceTableId_Column, ColumnName_Column, DisplayName_Column, Type_Column, TypeProperties_Column, EnumerationValues_Column, Constraint_Column, Permissions_Column, DisplayOrder_Column, NextIncrementNumber_Column, DefaultValue_Column;

			public DataColumnTable() : base("data_column")
			{
				Id_Column = AddColumn("id", ColumnDataType.Integer, false, false, true);
				AddColumn("created_at", ColumnDataType.DateTime);
				AddColumn("updated_at", ColumnDataType.DateTime);
				DataSourceTableId_Column = AddColumn("data_source_table_id", ColumnDataType.Integer);
				ColumnName_Column = AddColumn("column_name", ColumnDataType.Text);
				DisplayName_Column = AddColumn("display_name", ColumnDataType.Text);
				Type_Column = AddColumn("type", ColumnDataType.Text);
				TypeProperties_Column = AddColumn("type_properties", ColumnDataType.Text);
				EnumerationValues_Column = AddColumn("enumeration_values", ColumnDataType.Text);
				// constraint is a reserved word in SQL, so any statement naming this column needs
				// it quoted.
				Constraint_Column = AddColumn("constraint", ColumnDataType.Text);
				Permissions_Column = AddColumn("permissions", ColumnDataType.Text);
				DisplayOrder_Column = AddColumn("display_order", ColumnDataType.Integer);
				NextIncrementNumber_Column = AddColumn("next_increment_number", ColumnDataType.Integer);
				DefaultValue_Column = AddColumn("default_value", ColumnDataType.Text);
				AddColumn("version", ColumnDataType.Integer, false, false, false, 0);
				SetPrimaryKey("data_column_primary_key", "id");
			}
		}

		/// <summary>
		/// Fields cover every column but created_at, updated_at and version.
		/// </summary>
		public sealed class DataSourceTable : TableDefinition
		{
			public readonly ColumnDefinition Id_Column, Type_Column, Server_Column, Port_Column, Filename_Column, DatabaseName_Column, Username_Column, Password_Column, Offline_Column, RawConnectionString_Column;

			public DataSourceTable() : base("data_source")
			{
				Id_Column = AddColumn("id", ColumnDataType.Integer, false, false, true);
				AddColumn("created_at", ColumnDataType.DateTime);
				AddColumn("updated_at", ColumnDataType.DateTime);
				Type_Column = AddColumn("type", ColumnDataType.Text);
				Server_Column = AddColumn("server", ColumnDataType.Text);
				// port is declared as Text, whereas DataSourceConfiguration exposes Port as an
				// int?.
				Port_Column = AddColumn("port", ColumnDataType.Text);
				Filename_Column = AddColumn("filename", ColumnDataType.Text);
				DatabaseName_Column = AddColumn("database_name", ColumnDataType.Text);
				Username_Column = AddColumn("username", ColumnDataType.Text);
				Password_Column = AddColumn("password", ColumnDataType.Text);
				// offline is an Integer column with no matching property on
				// DataSourceConfiguration.
				Offline_Column = AddColumn("offline", ColumnDataType.Integer);
				RawConnectionString_Column = AddColumn("raw_connection_string", ColumnDataType.Text);
				AddColumn("version", ColumnDataType.Integer, false, false, false, 0);
				SetPrimaryKey("data_source_primary_key", "id");
			}
		}

		/// <summary>
		/// Fields cover every column but the timestamps and version. is_primary is Integer although
		/// TableConfiguration.IsPrimary is a bool, and key_column_id and target_column_id are
		/// Integer IDs where TableConfiguration holds column objects.
		/// </summary>
		public sealed class DataTableTable : TableDefinition
		{
			public readonly ColumnDefinition Id_Column, DataSourceId_Column, TableName_Column, Permissions_Column, IsPrimary_Column, KeyColumnId_Column, TargetColumnId_Column;

			public DataTableTable() : base("data_table")
			{
				Id_Column = AddColumn("id", ColumnDataType.Integer, false, false, true);
				AddColumn("created_at", ColumnDataType.DateTime);
				AddColumn("updated_at", ColumnDataType.DateTime);
				DataSourceId_Column = AddColumn("data_source_id", ColumnDataType.Integer);
				TableName_Column = AddColumn("table_name", ColumnDataType.Text);
				Permissions_Column = AddColumn("permissions", ColumnDataType.Text);
				IsPrimary_Column = AddColumn("is_primary", ColumnDataType.Integer);
				KeyColumnId_Column = AddColumn("key_column_id", ColumnDataType.Integer);
				TargetColumnId_Column = AddColumn("target_column_id", ColumnDataType.Integer);
				AddColumn("version", ColumnDataType.Integer, false, false, false, 0);
				SetPrimaryKey("data_table_primary_key", "id");
			}
		}

		/// <summary>
		/// Unlike card, this table keeps removed as a field; id, removed, type and person_id are
		/// its four columns with fields, and type is Text.
		/// </summary>
		public sealed class ImageTable : TableDefinition
		{
			public readonly ColumnDefinition Id_Column, Removed_Column, Type_Column, PersonId_Column;

			public ImageTable() : base("image")
			{
				Id_Column = AddColumn("id", ColumnDataType.Integer, false, false, true);
				AddColumn("created_at", ColumnDataType.DateTime);
				AddColumn("updated_at", ColumnDataType.DateTime);
				Removed_Column = AddColumn("removed", ColumnDataType.Integer, false, false, false, 0);
				Type_Column = AddColumn("type", ColumnDataType.Text);
				PersonId_Column = AddColumn("person_id", ColumnDataType.Integer);
				AddColumn("version", ColumnDataType.Integer, false, false, false, 0);
				SetPrimaryKey("image_primary_key", "id");
			}
		}

		/// <summary>
		/// Every column but the timestamps and version has a field. image_type, type, permissions,
		/// url_prefix, url_postfix and image_format are Text, while column_id and max_image_size
		/// are Integer.
		/// </summary>
		public sealed class ImageSourceTable : TableDefinition
		{
			public readonly ColumnDefinition Id_Column, ImageType_Column, ColumnId_Column, Type_Column, Permissions_Column, UrlPrefix_Column, UrlPostfix_Column, ImageFormat_Column, MaxImageSize_Column;

			public ImageSourceTable() : base("image_source")
			{
				Id_Column = AddColumn("id", ColumnDataType.Integer, false, false, true);
				AddColumn("created_at", ColumnDataType.DateTime);
				AddColumn("updated_at", ColumnDataType.DateTime);
				ImageType_Column = AddColumn("image_type", ColumnDataType.Text);
				ColumnId_Column = AddColumn("column_id", ColumnDataType.Integer);
				Type_Column = AddColumn("type", ColumnDataType.Text);
				Permissions_Column = AddColumn("permissions", ColumnDataType.Text);
				UrlPrefix_Column = AddColumn("url_prefix", ColumnDataType.Text);
				UrlPostfix_Column = AddColumn("url_postfix", ColumnDataType.Text);
				AddColumn("version", ColumnDataType.Integer, false, false, false, 0);
				// image_format and max_image_size are declared after version, the only columns in
				// this table that follow it.
				ImageFormat_Column = AddColumn("image_format", ColumnDataType.Text);
				MaxImageSize_Column = AddColumn("max_image_size", ColumnDataType.Integer);
				SetPrimaryKey("image_source_primary_key", "id");
			}
		}

		/// <summary>
		/// Every column but the timestamps and version has a field. The managed credential validity
		/// period is split into a Text unit and an Integer value, and last_update is the one
		/// DateTime column here with a field.
		/// </summary>
		public sealed class LayoutTable : TableDefinition
		{
			public readonly ColumnDefinition Id_Column, Path_Column, CciId_Column, LastUpdate_Column, StatusCheckTemplateId_Column, ManagedCredentialValidityPeriodUnit_Column, ManagedCredentialValidityPeriodValue_Column, ManagedCredentialUpdateBehavior_Column, PrintEncodingBehavior_Column;

			public LayoutTable() : base("layout")
			{
				Id_Column = AddColumn("id", ColumnDataType.Integer, false, false, true);
				AddColumn("created_at", ColumnDataType.DateTime);
				AddColumn("updated_at", ColumnDataType.DateTime);
				// path takes false, true as its third and fourth arguments, the same pair as
				// meta_data's name.
				Path_Column = AddColumn("path", ColumnDataType.Text, false, true);
				CciId_Column = AddColumn("cci_id", ColumnDataType.Integer);
				AddColumn("version", ColumnDataType.Integer, false, false, false, 0);
				LastUpdate_Column = AddColumn("last_update", ColumnDataType.DateTime);
				StatusCheckTemplateId_Column = AddColumn("status_check_template_id", ColumnDataType.Integer);
				ManagedCredentialValidityPeriodUnit_Column = AddColumn("managed_credential_validity_period_unit", ColumnDataType.Text);
				ManagedCredentialValidityPeriodValue_Column = AddColumn("managed_credential_validity_period_value", ColumnDataType.Integer);
				ManagedCredentialUpdateBehavior_Column = AddColumn("managed_credential_update_behavior", ColumnDataType.Text);
				PrintEncodingBehavior_Column = AddColumn("print_encoding_behavior", ColumnDataType.Text);
				SetPrimaryKey("layout_primary_key", "id");
			}
		}

		/// <summary>
		/// Holds name and value as Text; id is declared and is the key column, yet only name and
		/// value get fields.
		/// </summary>
		public sealed class MetaDataTable : TableDefinition
		{
			public readonly ColumnDefinition Name_Column, Value_Column;

			public MetaDataTable() : base("meta_data")
			{
				AddColumn("id", ColumnDataType.Integer, false, false, true);
				AddColumn("created_at", ColumnDataType.DateTime);
				AddColumn("updated_at", ColumnDataType.DateTime);
				Name_Column = AddColumn("name", ColumnDataType.Text, false, true);
				Value_Column = AddColumn("value", ColumnDataType.Text);
				AddColumn("version", ColumnDataType.Integer, false, false, false, 0);
				SetPrimaryKey("meta_data_primary_key", "id");
			}
		}

		/// <summary>
		/// Of seventeen columns, only created_at, enrollment_id and enrollment_status lack fields.
		/// updated_at and status_check_expiry are DateTime, status_check_out_of_date is Boolean,
		/// photo_id and signature_id are Integer, and the other status check, credential, wallet
		/// pass and digital ID columns are Text.
		/// </summary>
		public sealed class PersonTable : TableDefinition
		{
			public readonly ColumnDefinition Id_Column, UpdatedAt_Column, PhotoId_Column, SignatureId_Column, Version_Column, ManagedCredentialId_Column, ManagedCredentialStatus_Column, StatusCheckExpiry_Column, StatusCheckUrl_Column, StatusCheckOutOfDate_Column, WalletPassId_Column, WalletPassStatus_Column, DigitalId_Column, DigitalIdStatus_Column;

			public PersonTable() : base("person")
			{
				Id_Column = AddColumn("id", ColumnDataType.Integer, false, false, true);
				AddColumn("created_at", ColumnDataType.DateTime);
				// updated_at keeps a field only here and in cci.
				UpdatedAt_Column = AddColumn("updated_at", ColumnDataType.DateTime);
				PhotoId_Column = AddColumn("photo_id", ColumnDataType.Integer);
				SignatureId_Column = AddColumn("signature_id", ColumnDataType.Integer);
				// No other table keeps a field for its version column.
				Version_Column = AddColumn("version", ColumnDataType.Integer, false, false, false, 0);
				ManagedCredentialId_Column = AddColumn("managed_credential_id", ColumnDataType.Text);
				ManagedCredentialStatus_Column = AddColumn("managed_credential_status", ColumnDataType.Text);
				StatusCheckExpiry_Column = AddColumn("status_check_expiry", ColumnDataType.DateTime);
				StatusCheckUrl_Column = AddColumn("status_check_url", ColumnDataType.Text);
				// status_check_out_of_date and the triggers table's invert_csn are the only
				// Boolean columns in DB.
				StatusCheckOutOfDate_Column = AddColumn("status_check_out_of_date", ColumnDataType.Boolean);
				WalletPassId_Column = AddColumn("wallet_pass_id", ColumnDataType.Text);
				WalletPassStatus_Column = AddColumn("wallet_pass_status", ColumnDataType.Text);
				DigitalId_Column = AddColumn("digital_id", ColumnDataType.Text);
				DigitalIdStatus_Column = AddColumn("digital_id_status", ColumnDataType.Text);
				AddColumn("enrollment_id", ColumnDataType.Text);
				AddColumn("enrollment_status", ColumnDataType.Text);
				SetPrimaryKey("person_primary_key", "id");
			}
		}

		/// <summary>
		/// Each row pairs its own id with a column_id; the key name view_configuration_primary_key
		/// differs from the table name.
		/// </summary>
		public sealed class GalleryViewConfigurationTable : TableDefinition
		{
			public readonly ColumnDefinition Id_Column, ColumnId_Column;

			public GalleryViewConfigurationTable() : base("gallery_view_configuration")
			{
				Id_Column = AddColumn("id", ColumnDataType.Integer, false, false, true);
				AddColumn("created_at", ColumnDataType.DateTime);
				AddColumn("updated_at", ColumnDataType.DateTime);
				ColumnId_Column = AddColumn("column_id", ColumnDataType.Integer);
				AddColumn("version", ColumnDataType.Integer, false, false, false, 0);
				SetPrimaryKey("view_configuration_primary_key", "id");
			}
		}

		/// <summary>
		/// No primary key is set. target_column_id, condition and action take true as their third
		/// argument and the other columns do not. constant_value is the only Text column; the
		/// others are Integer, apart from the Boolean invert_csn and the timestamps.
		/// </summary>
		public sealed class TriggersTable : TableDefinition
		{
			public readonly ColumnDefinition Id_Column, TargetColumnId_Column, Condition_Column, Action_Column, State_Column, Value_Column, ConstantValue_Column, DateIncrementUnit_Column, DateIncrementValue_Column, InvertCsn_Column, MinRandomValue_Column, MaxRandomValue_Column;

			public TriggersTable() : base("triggers")
			{
				Id_Column = AddColumn("id", ColumnDataType.Integer);
				AddColumn("created_at", ColumnDataType.DateTime);
				AddColumn("updated_at", ColumnDataType.DateTime);
				TargetColumnId_Column = AddColumn("target_column_id", ColumnDataType.Integer, true);
				Condition_Column = AddColumn("condition", ColumnDataType.Integer, true);
				Action_Column = AddColumn("action", ColumnDataType.Integer, true);
				State_Column = AddColumn("state", ColumnDataType.Integer);
				Value_Column = AddColumn("value", ColumnDataType.Integer);
				ConstantValue_Column = AddColumn("constant_value", ColumnDataType.Text);
				DateIncrementUnit_Column = AddColumn("date_increment_unit", ColumnDataType.Integer);
				DateIncrementValue_Column = AddColumn("date_increment_value", ColumnDataType.Integer);
				AddColumn("version", ColumnDataType.Integer, false, false, false, 0);
				// invert_csn and the random value bounds are declared after version.
				InvertCsn_Column = AddColumn("invert_csn", ColumnDataType.Boolean);
				MinRandomValue_Column = AddColumn("min_random_value", ColumnDataType.Integer);
				MaxRandomValue_Column = AddColumn("max_random_value", ColumnDataType.Integer);
			}
		}

		/// <summary>
		/// Keeps fields for id and updated_at but sets no primary key.
		/// </summary>
		public sealed class CciTable : TableDefinition
		{
			public readonly ColumnDefinition Id_Column, UpdatedAt_Column, Filename_Column, CciType_Column;

			public CciTable() : base("cci")
			{
				Id_Column = AddColumn("id", ColumnDataType.Integer);
				AddColumn("created_at", ColumnDataType.DateTime);
				UpdatedAt_Column = AddColumn("updated_at", ColumnDataType.DateTime);
				// filename is the only column in DB declared with true, true as its third and
				// fourth arguments.
				Filename_Column = AddColumn("filename", ColumnDataType.Text, true, true);
				AddColumn("version", ColumnDataType.Integer, false, false, false, 0);
				CciType_Column = AddColumn("cci_type", ColumnDataType.Text);
			}
		}

		/// <summary>
		/// id is declared with neither a field nor a key. cci_id alone takes true as its third
		/// argument, and special_data comes after version.
		/// </summary>
		public sealed class CciBindingsTable : TableDefinition
		{
			public readonly ColumnDefinition CciId_Column, FieldName_Column, DataColumnId_Column, SpecialData_Column;

			public CciBindingsTable() : base("cci_bindings")
			{
				AddColumn("id", ColumnDataType.Integer);
				AddColumn("created_at", ColumnDataType.DateTime);
				AddColumn("updated_at", ColumnDataType.DateTime);
				CciId_Column = AddColumn("cci_id", ColumnDataType.Integer, true);
				FieldName_Column = AddColumn("field_name", ColumnDataType.Text);
				DataColumnId_Column = AddColumn("data_column_id", ColumnDataType.Integer);
				AddColumn("version", ColumnDataType.Integer, false, false, false, 0);
				SpecialData_Column = AddColumn("special_data", ColumnDataType.Text);
			}
		}

		/// <summary>
		/// layout_id, key_id, key and encryption_type all take true as their third argument; id has
		/// no field and no key is set.
		/// </summary>
		public sealed class BarcodeEncryptionTable : TableDefinition
		{
			public readonly ColumnDefinition LayoutId_Column, KeyId_Column, Key_Column, EncryptionType_Column;

			public BarcodeEncryptionTable() : base("barcode_encryption")
			{
				AddColumn("id", ColumnDataType.Integer);
				AddColumn("created_at", ColumnDataType.DateTime);
				AddColumn("updated_at", ColumnDataType.DateTime);
				LayoutId_Column = AddColumn("layout_id", ColumnDataType.Integer, true);
				KeyId_Column = AddColumn("key_id", ColumnDataType.Integer, true);
				Key_Column = AddColumn("key", ColumnDataType.Text, true);
				EncryptionType_Column = AddColumn("encryption_type", ColumnDataType.Text, true);
				AddColumn("version", ColumnDataType.Integer, false, false, false, 0);
			}
		}

		/// <summary>
		/// id is the key but has no field, and version comes before value and card_design_id.
		/// </summary>
		public sealed class CardDesignMappingTable : TableDefinition
		{
			public readonly ColumnDefinition Value_Column, CardDesignId_Column;

			public CardDesignMappingTable() : base("card_design_mapping")
			{
				AddColumn("id", ColumnDataType.Integer, false, false, true);
				AddColumn("created_at", ColumnDataType.DateTime);
				AddColumn("updated_at", ColumnDataType.DateTime);
				AddColumn("version", ColumnDataType.Integer, false, false, false, 0);
				Value_Column = AddColumn("value", ColumnDataType.Text);
				CardDesignId_Column = AddColumn("card_design_id", ColumnDataType.Integer);
				SetPrimaryKey("card_design_mapping_primary_key", "id");
			}
		}

		/// <summary>
		/// id takes false, false, true like the ids of keyed tables, yet no key is set; tab_id,
		/// column_id and height are Integer.
		/// </summary>
		public sealed class DetailViewConfigurationTable : TableDefinition
		{
			public readonly ColumnDefinition Id_Column, TabId_Column, ColumnId_Column, Height_Column;

			public DetailViewConfigurationTable() : base("detail_view_configuration")
			{
				Id_Column = AddColumn("id", ColumnDataType.Integer, false, false, true);
				AddColumn("created_at", ColumnDataType.DateTime);
				AddColumn("updated_at", ColumnDataType.DateTime);
				AddColumn("version", ColumnDataType.Integer, false, false, false, 0);
				TabId_Column = AddColumn("tab_id", ColumnDataType.Integer);
				ColumnId_Column = AddColumn("column_id", ColumnDataType.Integer);
				Height_Column = AddColumn("height", ColumnDataType.Integer);
			}
		}

		/// <summary>
		/// Shaped like detail_view_configuration: the same id form, no key, and version placed
		/// before its only data column, display_name.
		/// </summary>
		public sealed class DetailViewTabsTable : TableDefinition
		{
			public readonly ColumnDefinition Id_Column, DisplayName_Column;

			public DetailViewTabsTable() : base("detail_view_tabs")
			{
				Id_Column = AddColumn("id", ColumnDataType.Integer, false, false, true);
				AddColumn("created_at", ColumnDataType.DateTime);
				AddColumn("updated_at", ColumnDataType.DateTime);
				AddColumn("version", ColumnDataType.Integer, false, false, false, 0);
				DisplayName_Column = AddColumn("display_name", ColumnDataType.Text);
			}
		}

		/// <summary>
		/// Has only two columns and no id, timestamps, version or key; external_id is Text and
		/// local_id is Integer.
		/// </summary>
		public sealed class ExternalIdMappingTable : TableDefinition
		{
			public readonly ColumnDefinition ExternalId_Column, LocalId_Column;

			public ExternalIdMappingTable() : base("external_id_mapping")
			{
				ExternalId_Column = AddColumn("external_id", ColumnDataType.Text);
				LocalId_Column = AddColumn("local_id", ColumnDataType.Integer);
			}
		}

		/// <summary>
		/// Has no version column and no key. layout_id and dynamic_field_name take true as their
		/// third argument; data_column_id and special_data do not.
		/// </summary>
		public sealed class LayoutBindingsTable : TableDefinition
		{
			public readonly ColumnDefinition Id_Column, LayoutId_Column, DynamicFieldName_Column, DataColumnId_Column, SpecialData_Column;

			public LayoutBindingsTable() : base("layout_bindings")
			{
				Id_Column = AddColumn("id", ColumnDataType.Integer, false, false, true);
				AddColumn("created_at", ColumnDataType.DateTime);
				AddColumn("updated_at", ColumnDataType.DateTime);
				LayoutId_Column = AddColumn("layout_id", ColumnDataType.Integer, true);
				DynamicFieldName_Column = AddColumn("dynamic_field_name", ColumnDataType.Text, true);
				DataColumnId_Column = AddColumn("data_column_id", ColumnDataType.Integer);
				SpecialData_Column = AddColumn("special_data", ColumnDataType.Text);
			}
		}

		/// <summary>
		/// Has no id, timestamps, version or key. template_id, property_name and source take true
		/// as their third argument, and column_id and static_value do not.
		/// </summary>
		public sealed class StatusCheckBindingsTable : TableDefinition
		{
			public readonly ColumnDefinition TemplateId_Column, PropertyName_Column, Source_Column, ColumnId_Column, StaticValue_Column;

			public StatusCheckBindingsTable() : base("status_check_bindings")
			{
				TemplateId_Column = AddColumn("template_id", ColumnDataType.Integer, true);
				PropertyName_Column = AddColumn("property_name", ColumnDataType.Text, true);
				Source_Column = AddColumn("source", ColumnDataType.Text, true);
				ColumnId_Column = AddColumn("column_id", ColumnDataType.Integer);
				StaticValue_Column = AddColumn("static_value", ColumnDataType.Text);
			}
		}

		/// <summary>
		/// id is Text with true as its third argument, and the key server_request_jobs_primary_key
		/// is named differently from the table. There is no version column, and the timestamps are
		/// declared last.
		/// </summary>
		public sealed class StatusCheckJobsTable : TableDefinition
		{
			public readonly ColumnDefinition Id_Column, RecordId_Column, Type_Column, ParentId_Column, Status_Column, ResponseCode_Column, StatusCheckUrl_Column;

			public StatusCheckJobsTable() : base("status_check_jobs")
			{
				Id_Column = AddColumn("id", ColumnDataType.Text, true);
				// record_id appears in four tables, each time as Integer with true as its third
				// argument.
				RecordId_Column = AddColumn("record_id", ColumnDataType.Integer, true);
				Type_Column = AddColumn("type", ColumnDataType.Text, true);
				ParentId_Column = AddColumn("parent_id", ColumnDataType.Text);
				Status_Column = AddColumn("status", ColumnDataType.Text);
				ResponseCode_Column = AddColumn("response_code", ColumnDataType.Text);
				StatusCheckUrl_Column = AddColumn("status_check_url", ColumnDataType.Text);
				AddColumn("created_at", ColumnDataType.DateTime);
				AddColumn("updated_at", ColumnDataType.DateTime);
				SetPrimaryKey("server_request_jobs_primary_key", "id");
			}
		}

		/// <summary>
		/// The key is on job_id, a Text column, and no column here is named id. There are no
		/// timestamps and no version; of the eight columns, the first five take true as their third
		/// argument.
		/// </summary>
		public sealed class DigitalIdJobsTable : TableDefinition
		{
			public readonly ColumnDefinition JobId_Column, Type_Column, DocumentType_Column, DocumentId_Column, RecordId_Column, StatusCheckIssuance_Column, Status_Column, Email_Column;

			public DigitalIdJobsTable() : base("digital_id_jobs")
			{
				JobId_Column = AddColumn("job_id", ColumnDataType.Text, true);
				Type_Column = AddColumn("type", ColumnDataType.Text, true);
				DocumentType_Column = AddColumn("document_type", ColumnDataType.Text, true);
				DocumentId_Column = AddColumn("document_id", ColumnDataType.Text, true);
				RecordId_Column = AddColumn("record_id", ColumnDataType.Integer, true);
				StatusCheckIssuance_Column = AddColumn("status_check_issuance", ColumnDataType.Text);
				Status_Column = AddColumn("status", ColumnDataType.Text);
				Email_Column = AddColumn("email", ColumnDataType.Text);
				SetPrimaryKey("digital_id_jobs_primary_key", "job_id");
			}
		}

		/// <summary>
		/// id is Text and is the key column. status_check_job_id is Text, the same type as the id
		/// of status_check_jobs. The timestamps come last and there is no version.
		/// </summary>
		public sealed class PrintJobsTable : TableDefinition
		{
			public readonly ColumnDefinition Id_Column, RecordId_Column, StatusCheckIssuance_Column, StatusCheckJobId_Column;

			public PrintJobsTable() : base("print_jobs")
			{
				Id_Column = AddColumn("id", ColumnDataType.Text, true);
				RecordId_Column = AddColumn("record_id", ColumnDataType.Integer, true);
				StatusCheckIssuance_Column = AddColumn("status_check_issuance", ColumnDataType.Text);
				StatusCheckJobId_Column = AddColumn("status_check_job_id", ColumnDataType.Text);
				AddColumn("created_at", ColumnDataType.DateTime);
				AddColumn("updated_at", ColumnDataType.DateTime);
				SetPrimaryKey("print_jobs_primary_key", "id");
			}
		}

		/// <summary>
		/// Has two columns and no key: record_id takes true as its third argument, and data is
		/// Text.
		/// </summary>
		public sealed class StatusCheckComparisonDataTable : TableDefinition
		{
			public readonly ColumnDefinition RecordId_Column, Data_Column;

			public StatusCheckComparisonDataTable() : base("status_check_comparison_data")
			{
				RecordId_Column = AddColumn("record_id", ColumnDataType.Integer, true);
				Data_Column = AddColumn("data", ColumnDataType.Text);
			}
		}
	}
}
