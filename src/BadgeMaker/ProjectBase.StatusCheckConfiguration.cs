using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using BadgeMaker.Configuration;
using Data.DataStores;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Commands;
using Data.DataStores.Querying.Definitions;
using BMOnlineServices;
using CCIParser.Data;
using Common;
using Common.Extensions;
using Newtonsoft.Json;

namespace BadgeMaker
{
	public abstract partial class ProjectBase : IProject, IDisposable
	{

		private bool SaveStatusCheckConfiguration(IDataStoreTransaction transaction,
			StatusCheckConfiguration statusCheckConfiguration, ProjectConfiguration oldConfiguration)
		{
			UpdateMetaData(transaction,
				("status_check_digital_id_issuance", statusCheckConfiguration.DigitalIdIssuance),
				("status_check_print_issuance", statusCheckConfiguration.PrintIssuance));

			var statusCheckBindings = statusCheckConfiguration.TemplateConfigurations.SelectMany(template =>
				template.Bindings.Values.Select(binding =>
					new object[]
					{
						template.ID,
						binding.Name,
						binding.Source,
						binding.Column?.ID,
						binding.Source == StatusCheckBindingSource.Image
							? binding.ImageType?.ToString()
							: binding.Source == StatusCheckBindingSource.Column
								? JsonConvert.SerializeObject(binding.ValueMappings.Select(valueMapping =>
									new string[] { valueMapping.SourceValue, valueMapping.ToValue }))
								: binding.StaticValue
					}))
			.ToArray();


			transaction.DeleteData(new DeleteDataCommand(
				DB.StatusCheckBindings_Table, null));

			InsertData(transaction, new InsertDataCommand(
					DB.StatusCheckBindings_Table,
					new string[]
					{
						DB.StatusCheckBindings_Table.TemplateId_Column,
						DB.StatusCheckBindings_Table.PropertyName_Column,
						DB.StatusCheckBindings_Table.Source_Column,
						DB.StatusCheckBindings_Table.ColumnId_Column,
						DB.StatusCheckBindings_Table.StaticValue_Column
					},
					statusCheckBindings));

			return !statusCheckConfiguration.Equals(oldConfiguration?.StatusCheckConfiguration);
		}

		private async Task<IDictionary<long, long?>> GetRecordStatusCheckTemplateMappingAsync(ProjectConfiguration projectConfiguration)
		{
			var operation = Operation.And(
				Operation.IsNotNull(new Identifier(DB.Person_Table.StatusCheckExpiry_Column)),
				Operation.NotEqual(new Identifier(DB.Person_Table.StatusCheckOutOfDate_Column), true));

			var recordTemplateMapping = new Dictionary<long, long?>();
			using (var view = await GetDataViewAsync(operation, null).ConfigureAwait(false))
			{
				foreach (var info in view.RecordInfos)
				{
					var templateID = projectConfiguration.GetCardDesignInfo(info.CardDesignID)?.StatusCheckTemplateID;
					recordTemplateMapping[info.ID] = templateID;
				}
			}

			return recordTemplateMapping;
		}

		private async Task<StatusCheckAffectingChanges> GetStatusCheckAffectingChangesAsync(
			ProjectConfiguration oldProjectConfiguration, ProjectConfiguration newProjectConfiguration,
			IEnumerable<ColumnModifications> columnModifications)
		{
			var oldRecordStatusCheckTemplateMapping = await GetRecordStatusCheckTemplateMappingAsync(oldProjectConfiguration).ConfigureAwait(false);
			var columnIDsRequiredForValidation = new HashSet<long>(
				oldProjectConfiguration.StatusCheckConfiguration.TemplateConfigurations
					.Where(oldTemplateConfig =>
						oldTemplateConfig.Equals(newProjectConfiguration.GetStatusCheckTemplateConfiguration(oldTemplateConfig.ID)))
					.SelectMany(templateConfig =>
						templateConfig.Bindings.Values
							.Where(binding => binding.Source == StatusCheckBindingSource.Column && binding.Column != null)
							.Select(binding => binding.Column.ID))
					.Distinct());

			var oldLocalTableConfig = oldProjectConfiguration.GetLocalTableConfiguration();

			var newLocalTableColumnsByID = newProjectConfiguration.GetLocalTableConfiguration().Columns
				.ToDictionary(column => column.ID, column => column);

			var statusCheckSubjectFilter = Operation.And(
				Operation.IsNotNull(new Identifier(DB.Person_Table.StatusCheckExpiry_Column)),
				Operation.NotEqual(new Identifier(DB.Person_Table.StatusCheckOutOfDate_Column), true));

			var modificationsByColumnName = columnModifications
				.ToDictionary(modifications => modifications.OriginalColumnName, modifications => modifications);

			var columnSettingsChangeAffectedRecordIDs = new Dictionary<long, HashSet<long>>();
			foreach (var oldColumn in oldLocalTableConfig.Columns)
			{
				if (!columnIDsRequiredForValidation.Contains(oldColumn.ID))
					continue;

				if (!newLocalTableColumnsByID.TryGetValue(oldColumn.ID, out var newColumn))
					continue;

				// if the default value for the column has changed, we need to check all records for
				// recordIDs that now have a NULL value for that column.
				if (!object.Equals(oldColumn.DefaultValue, newColumn.DefaultValue))
				{
					var recordIDsWithNullValueInColumn = new HashSet<long>(
						_localDataStore.SelectData(new SelectDataCommand(
							DB.Person_Table,
							new string[] { DB.Person_Table.Id_Column },
							null /* join */,
							Operation.And(
								statusCheckSubjectFilter,
								Operation.IsNull(new Identifier(oldColumn.Table.TableName, oldColumn.ColumnName)))))
							.Rows
							.OfType<DataRow>()
							.Select(row => Convert.ToInt64(row[0])));

					columnSettingsChangeAffectedRecordIDs[oldColumn.ID] = recordIDsWithNullValueInColumn;
				}

				if (oldColumn.DataType == ColumnType.Enumeration
					&& newColumn.DataType == ColumnType.Enumeration
					&& modificationsByColumnName.TryGetValue(oldColumn.ColumnName, out var modifications))
				{
					// determine which enumeration values will be changed by the modifications and find all records that
					// have values that will be changed.
					if (modifications.EnumerationValueMapping.Any(kv => kv.Key != kv.Value))
					{
						var originalValuesForModifiedMappings = modifications.EnumerationValueMapping
							.Where(kv => kv.Key != kv.Value)
							.Select(kv => kv.Key)
							.ToArray();

						var recordIDsContainingChangedEnumValues = new HashSet<long>(
							_localDataStore.SelectData(new SelectDataCommand(
									DB.Person_Table,
									new string[] { DB.Person_Table.Id_Column },
									null /* join */,
									Operation.And(
										statusCheckSubjectFilter,
										Operation.In(new Identifier(oldColumn.Table.TableName, oldColumn.ColumnName), originalValuesForModifiedMappings))))
								.Rows
								.OfType<DataRow>()
								.Select(row => Convert.ToInt64(row[0])));

						if (columnSettingsChangeAffectedRecordIDs.TryGetValue(oldColumn.ID, out var recordIds))
							recordIDsContainingChangedEnumValues.UnionWith(recordIds);

						columnSettingsChangeAffectedRecordIDs[oldColumn.ID] = recordIDsContainingChangedEnumValues;
					}
				}
			}

			var biometricImageSettingsChangeAffectedRecordIDs = new Dictionary<BiometricImageType, HashSet<long>>();

			{
				var oldPassportSourceConfig = oldProjectConfiguration.GetImageSourceConfiguration(BiometricImageType.PassportPhoto);
				var newPassportSourceConfig = newProjectConfiguration.GetImageSourceConfiguration(BiometricImageType.PassportPhoto);
				if (oldProjectConfiguration.BiometricSettings.PassportPhotosEnabled != newProjectConfiguration.BiometricSettings.PassportPhotosEnabled
					|| oldPassportSourceConfig.SourceType != newPassportSourceConfig.SourceType
					|| oldPassportSourceConfig.Column?.ID != newPassportSourceConfig.Column?.ID
					|| oldPassportSourceConfig.SourceType == ImageSourceType.Url
					&& (oldPassportSourceConfig.UrlPrefix != newPassportSourceConfig.UrlPrefix ||
						oldPassportSourceConfig.UrlPostfix != newPassportSourceConfig.UrlPostfix))
				{
					if (oldPassportSourceConfig.SourceType == ImageSourceType.Local && newPassportSourceConfig.SourceType == ImageSourceType.Local)
					{
						// example: I change the settings to disable passport photos; records with passport photos must be checked
						//   again.
						var recordIDs = new HashSet<long>(
							_localDataStore.SelectData(new SelectDataCommand(
									DB.Person_Table,
									new string[] { DB.Person_Table.Id_Column },
									null /* join */,
									Operation.And(
										statusCheckSubjectFilter,
										Operation.IsNotNull(new Identifier(DB.Person_Table.PhotoId_Column)))))
								.Rows
								.OfType<DataRow>()
								.Select(row => Convert.ToInt64(row[0])));

						biometricImageSettingsChangeAffectedRecordIDs[BiometricImageType.PassportPhoto] =
							recordIDs;
					}

					// don't care about other cases since they involve a remote image source.

					// there isn't really anything to be done for remote image sources because the identifiers that we need
					//     (e.g. file path and image file name) are not stored anywhere anymore so we have no way of filtering
					//     records when the settings change.
				}
			}

			{
				var oldSignatureSourceConfig = oldProjectConfiguration.GetImageSourceConfiguration(BiometricImageType.Signature);
				var newSignatureSourceConfig = newProjectConfiguration.GetImageSourceConfiguration(BiometricImageType.Signature);
				if (oldProjectConfiguration.BiometricSettings.SignaturesEnabled != newProjectConfiguration.BiometricSettings.SignaturesEnabled
					|| oldSignatureSourceConfig.SourceType != newSignatureSourceConfig.SourceType
					|| oldSignatureSourceConfig.Column?.ID != newSignatureSourceConfig.Column?.ID
					|| oldSignatureSourceConfig.SourceType == ImageSourceType.Url
					&& (oldSignatureSourceConfig.UrlPrefix != newSignatureSourceConfig.UrlPrefix ||
						oldSignatureSourceConfig.UrlPostfix != newSignatureSourceConfig.UrlPostfix))
				{
					if (oldSignatureSourceConfig.SourceType == ImageSourceType.Local && newSignatureSourceConfig.SourceType == ImageSourceType.Local)
					{
						// example: I change the settings to disable signatures; records with signatures must be checked
						//   again.
						var recordIDs = new HashSet<long>(
							_localDataStore.SelectData(new SelectDataCommand(
									DB.Person_Table,
									new string[] { DB.Person_Table.Id_Column },
									null /* join */,
									Operation.And(
										statusCheckSubjectFilter,
										Operation.IsNotNull(new Identifier(DB.Person_Table.SignatureId_Column)))))
								.Rows
								.OfType<DataRow>()
								.Select(row => Convert.ToInt64(row[0])));

						biometricImageSettingsChangeAffectedRecordIDs[BiometricImageType.Signature] =
							recordIDs;
					}

					// don't care about other cases since they involve a remote image source.

					// there isn't really anything to be done for remote image sources because the identifiers that we need
					//     (e.g. file path and image file name) are not stored anywhere anymore so we have no way of filtering
					//     records when the settings change.
				}
			}


			return new StatusCheckAffectingChanges(
				oldRecordStatusCheckTemplateMapping,
				columnSettingsChangeAffectedRecordIDs,
				biometricImageSettingsChangeAffectedRecordIDs);
		}

		private async Task ApplyStatusCheckOutOfDateUpdateAsync(
			StatusCheckAffectingChanges statusCheckAffectingChanges, ProjectConfiguration oldProjectConfiguration,
			ProjectConfiguration newProjectConfiguration)
		{
			var modifiedStatusCheckTemplateIDs = new HashSet<long>(
				oldProjectConfiguration.StatusCheckConfiguration.TemplateConfigurations
					.Where(oldTemplateConfig =>
						!oldTemplateConfig.Equals(newProjectConfiguration.GetStatusCheckTemplateConfiguration(oldTemplateConfig.ID)))
					.Select(templateConfig => templateConfig.ID));

			var recordStatusCheckTemplateMapping = await GetRecordStatusCheckTemplateMappingAsync(newProjectConfiguration).ConfigureAwait(false);

			var recordIDsToMarkOutOfDate = new List<long>();

			foreach (var oldRecordIDAndTemplateID in statusCheckAffectingChanges.OldRecordStatusCheckTemplateMapping)
			{
				var recordID = oldRecordIDAndTemplateID.Key;
				var oldTemplateID = oldRecordIDAndTemplateID.Value;

				// if the template applied to the subject in both the old and new configurations
				//    and the template has never been modified
				// then we need to check column modification links
				//    and image changes

				// otherwise we can have this subject out of date

				if (oldTemplateID != null && !modifiedStatusCheckTemplateIDs.Contains(oldTemplateID.Value))
				{
					if (recordStatusCheckTemplateMapping.TryGetValue(recordID, out var newTemplateID) && newTemplateID == oldTemplateID)
					{
						// do nothing in this case, we don't immediately push this subject into the list.
						// we need to check column settings prior to doing so.
					}
					else
					{
						// add to the stale list because now the applied template has changed.
						recordIDsToMarkOutOfDate.Add(recordID);

						continue;
					}
				}
				else
				{
					// add to the stale list because the template has been changed or we didn't have an apply template prior.
					recordIDsToMarkOutOfDate.Add(recordID);

					continue;
				}


				var oldTemplateConfig =
					oldProjectConfiguration.StatusCheckConfiguration.TemplateConfigurations.FirstOrDefault(
						template => template.ID == oldTemplateID);

				if (oldTemplateConfig != null)
				{
					var shouldInvalidateRecord = false;
					foreach (var binding in oldTemplateConfig.Bindings.Values)
					{
						if (binding.Source == StatusCheckBindingSource.Column && binding.Column != null)
						{
							var columnID = binding.Column.ID;
							if (!statusCheckAffectingChanges.ColumnSettingsChangeAffectedRecordIDs.TryGetValue(
								columnID, out var affectedRecordIDs) || !affectedRecordIDs.Contains(recordID))
							{
								// this column that the template binds to was not changed after the point of modifications.
								// we know there are no status check affecting changes masking the configuration modifications.
								continue;
							}
							else
							{
								recordIDsToMarkOutOfDate.Add(recordID);
								shouldInvalidateRecord = true;
								break;
							}
						}
						else if (binding.Source == StatusCheckBindingSource.Image)
						{
							// the mapping of templates to records will have been done based on the templates as they are in the
							//  old configuration. the new templates might have changed the image type that they bind to, but
							//  we are preferring to base our decision on the mapping from before.

							if (binding.ImageType != null)
							{
								if (statusCheckAffectingChanges.BiometricImageSettingsChangeAffectedRecordIDs.TryGetValue(
										binding.ImageType.Value, out var affectedRecordIDs)
									&& affectedRecordIDs.Contains(recordID))
								{
									recordIDsToMarkOutOfDate.Add(recordID);
									shouldInvalidateRecord = true;
									break;
								}
							}
						}
					}

					if (shouldInvalidateRecord)
					{
						continue;
					}
				}
			}

			if (recordIDsToMarkOutOfDate.Any())
			{
				using (var transaction = _localDataStore.BeginTransaction())
				{
					foreach (var batch in recordIDsToMarkOutOfDate.GetBatches(500))
					{
						transaction.UpdateData(new UpdateDataCommand(
							DB.Person_Table,
							new Dictionary<string, object>
							{
								[DB.Person_Table.StatusCheckOutOfDate_Column] = true
							},
							Operation.In(new Identifier(DB.Person_Table.Id_Column), batch)));
					}

					transaction.Commit();
				}
			}
		}


		private static string SerializeDataElement(IDataElement dataElement)
		{
			if (dataElement == null)
			{
				return null;
			}

			var sb = new StringBuilder();
			using (var xmlWriter = XmlWriter.Create(sb, new XmlWriterSettings
			{
				OmitXmlDeclaration = true
			}))
			{
				DataElementWriter.SaveDataElement(dataElement, xmlWriter);
			}

			return sb.ToString();
		}

		private static IDataElement DeserializeDataElement(string xml)
		{
			if (string.IsNullOrEmpty(xml))
			{
				return null;
			}

			var xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(xml);

			return DataElementParser.ParseDataElement(xmlDocument.DocumentElement);
		}

		private static void UpdateMetaData(IDataStoreTransaction transaction,
			params (string Key, object Value)[] keyValuePairs)
		{
			var columns = new string[] { DB.MetaData_Table.Name_Column, DB.MetaData_Table.Value_Column };
			InsertData(transaction,
				new InsertDataCommand(
					DB.MetaData_Table,
					columns,
					keyValuePairs.Select(kv => new object[] { kv.Key, Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture) }),
					FailureClause.Replace));
		}

		private Dictionary<string, string> ReadMetaData(IDataStore dataStore, string prefix)
		{
			var columns = new string[] { DB.MetaData_Table.Name_Column, DB.MetaData_Table.Value_Column };

			var queryResults = dataStore.SelectData(new SelectDataCommand(
				DB.MetaData_Table,
				columns,
				null /* join */,
				Operation.BeginsWith(new Identifier(DB.MetaData_Table.Name_Column), prefix)));

			return queryResults.Rows.Cast<DataRow>().ToDictionary(
				row => row.Field<string>(DB.MetaData_Table.Name_Column),
				row => row.Field<string>(DB.MetaData_Table.Value_Column));
		}

		/// <summary>
		/// Parses the metadata for a particular key into a value.
		/// </summary>
		private static T ParseMetaData<T>(IDictionary<string, string> dict, string key, Func<string, T> parse,
			T defaultValue = default(T))
		{
			if (!dict.TryGetValue(key, out string value))
				return defaultValue;

			try
			{
				return parse(value);
			}
			catch (Exception)
			{
				return defaultValue;
			}
		}

		private static T ParseMetaDataEnum<T>(IDictionary<string, string> dict, string key, T defaultValue = default(T))
			where T : struct =>
			ParseMetaData(dict, key, s => Enum.TryParse<T>(s, out var parsed) ? parsed : defaultValue, defaultValue);

		public async Task<IProjectDataView> GetDataViewAsync(IEnumerable<long> recordIDs)
		{
			var primaryColumn = (await GetProjectConfigurationAsync())
				.PrimaryTable.PrimaryColumn;

			var filter = Operation.In(
				new Identifier(primaryColumn.Table.TableName, primaryColumn.ColumnName),
				recordIDs.Select(GetExternalRecordID));

			var dataView = await GetDataViewAsync(filter, null);
			((ProjectDataViewBase)dataView).KeepRecordIDOrder(recordIDs);
			return dataView;
		}

		/// <summary>The primary-key value of the record in its data source (a Connect project maps string keys to IDs).</summary>
		internal virtual object GetExternalRecordID(long recordID) => recordID;
	}
}
