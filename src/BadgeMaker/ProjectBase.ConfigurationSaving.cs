/*
 * Persists parts of a project configuration through a data store transaction: detail view tabs and
 * columns, gallery view labels, triggers, CCIs with their bindings, and stand-alone encoding
 * metadata. Each table-backed save deletes the table's rows and reinserts the current state, with
 * IDs renumbered from 1. CCI file contents also go through a file store transaction, stored under
 * a "ccis" folder and removed when a CCI name disappears. Every save returns whether the new state
 * differs from the old configuration, and a null old configuration always counts as modified. The
 * comparison helpers match columns by name rather than by ID, so renumbering alone never reports a
 * change.
 */
using BadgeMaker.Configuration;
using BadgeMakerShared;
using Data;
using Data.DataStores;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Commands;
using Data.DataStores.Querying.Definitions;
using Data.FileStores;
using Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BadgeMaker
{
	/// <summary>
	/// Base class for <see cref="IProject"/> implementations. Provides shared logic.
	/// </summary>
	public abstract partial class ProjectBase : IProject, IDisposable
	{
		#region Concrete Methods

		/// <summary>
		/// Saves the <see cref="DetailViewConfiguration"/>, and <see cref="GalleryViewConfiguration"/>.
		/// </summary>
		/// <param name="transaction">The data store transaction.</param>
		/// <param name="detailViewConfiguration">The detail view configuration.</param>
		/// <param name="galleryViewConfiguration">The gallery view configuration.</param>
		/// <param name="oldConfiguration">The old configuration.</param>
		private bool SaveViewConfigurations(IDataStoreTransaction transaction, DetailViewConfiguration detailViewConfiguration, GalleryViewConfiguration galleryViewConfiguration, ProjectConfiguration oldConfiguration) {
			//------ Detail View Tabs ------//
			object[][] detailViewTabData = detailViewConfiguration.Tabs.Select(
				(tab, i) => new object[] {
					i + 1,
					tab.Header
				}).ToArray();

			// The table is rewritten from scratch, so tab rows mirror the current list exactly.
			// Tab IDs are 1-based positions, the same numbering the column rows below use as their
			// tab ID.
			transaction.DeleteData(new DeleteDataCommand(DB.DetailViewTabs_Table, null));
			InsertData(transaction, new InsertDataCommand(DB.DetailViewTabs_Table, new string[] { DB.DetailViewTabs_Table.Id_Column, DB.DetailViewTabs_Table.DisplayName_Column }, detailViewTabData));
			//------------------------------//

			//------ Detail View ------//
			IEnumerable<object[]> headerColumnData = detailViewConfiguration.HeaderColumns.Select(column => new object[] { 0, column?.ID, 1 });
			// Header columns are saved first under tab ID 0 with height 1. Each tab's rows follow
			// under the tab's 1-based position.
			IEnumerable<object[]> tabColumnData = detailViewConfiguration.Tabs.SelectMany(
				(tab, tabI) => {
					// Left columns are padded with nulls to 8 slots before the right columns, so
					// right columns start at slot 8 of each tab. For example, 3 left and 2 right
					// give 3 + 5 padding + 2 = 10 rows. With more than 8 left columns Math.Max
					// yields no padding, and the right columns simply follow. Padding slots store
					// a null column ID and height 0.
					return from detailViewColumn in tab.LeftColumns.Concat(new DetailViewColumnConfiguration[Math.Max(0, 8 - tab.LeftColumns.Length)]).Concat(tab.RightColumns)
						   select new object[] {
							tabI + 1,
							detailViewColumn?.Column?.ID,
							detailViewColumn?.RowHeight ?? 0
						   };
				}
			);

			// A running row ID is prepended across header and tab rows. For example, 2 header
			// columns plus one tab of 10 slots give IDs 1..12, with header rows first.
			object[][] detailViewData = headerColumnData.Concat(tabColumnData).Select((row, i) => new object[] { i + 1 }.Concat(row).ToArray()).ToArray();

			transaction.DeleteData(new DeleteDataCommand(DB.DetailViewConfiguration_Table, null));
			InsertData(
				transaction,
				new InsertDataCommand(
					DB.DetailViewConfiguration_Table,
					new string[] { DB.DetailViewConfiguration_Table.Id_Column, DB.DetailViewConfiguration_Table.TabId_Column, DB.DetailViewConfiguration_Table.ColumnId_Column, DB.DetailViewConfiguration_Table.Height_Column },
					detailViewData
				)
			);
			//-------------------------//

			//------ Gallery View ------//
			object[][] galleryViewData = new ColumnConfiguration[] { galleryViewConfiguration.TopLabelColumn, galleryViewConfiguration.BottomLabelColumn }.Select(
				(column, i) => new object[] {
					detailViewData.Length + i + 1,
					column?.ID
				}).ToArray();

			// Gallery row IDs continue after the detail view rows (detailViewData.Length + i + 1),
			// top label first. After 12 detail rows they are 13 and 14. An unset label stores a
			// null column ID.
			transaction.DeleteData(new DeleteDataCommand(DB.GalleryViewConfiguration_Table, null));
			InsertData(transaction, new InsertDataCommand(DB.GalleryViewConfiguration_Table, new string[] { DB.GalleryViewConfiguration_Table.Id_Column, DB.GalleryViewConfiguration_Table.ColumnId_Column }, galleryViewData));
			//--------------------------//

			return oldConfiguration == null || DetectDetailViewModifications(oldConfiguration.DetailViewConfiguration, detailViewConfiguration) || DetectGalleryViewModifications(oldConfiguration.GalleryViewConfiguration, galleryViewConfiguration);
		}

		/// <summary>
		/// Detects whether there has been any change between the old <see cref="DetailViewConfiguration"/> and the new one.
		/// </summary>
		/// <param name="oldConfiguration">The old configuration.</param>
		/// <param name="newConfiguration">The new configuration.</param>
		/// <returns></returns>
		private static bool DetectDetailViewModifications(DetailViewConfiguration oldConfiguration, DetailViewConfiguration newConfiguration) {
			// Expects a non-null old configuration, which the caller guarantees by checking for
			// null first. Returns true at the first difference found.
			if (oldConfiguration.HeaderColumns.Length != newConfiguration.HeaderColumns.Length)
				return true;
			if (oldConfiguration.Tabs.Count != newConfiguration.Tabs.Count)
				return true;

			// The lengths were checked equal above, so indexing the new header columns stays in
			// range. Columns are compared by ColumnName, so a changed ID alone is not a
			// modification.
			for (int i = 0; i < oldConfiguration.HeaderColumns.Length; i++) {
				ColumnConfiguration oldColumn = oldConfiguration.HeaderColumns[i], newColumn = newConfiguration.HeaderColumns[i];

				if ((oldColumn == null) != (newColumn == null))
					return true;
				else {
					if (oldColumn != null && newColumn != null) {
						// If they are not both null - they both exist
						if (oldColumn.ColumnName != newColumn.ColumnName)
							return true;
					}
				}
			}

			// Tab counts are already equal, so tabs are paired by position. Reordering tabs counts
			// as a change.
			for (int i = 0; i < oldConfiguration.Tabs.Count; i++) {
				DetailViewTabConfiguration oldTab = oldConfiguration.Tabs[i], newTab = newConfiguration.Tabs[i];

				if (oldTab.Header != newTab.Header)
					return true;

				// Left and right lengths are compared separately, so moving a column from one side
				// to the other is caught even when the concatenated list would look the same.
				if (oldTab.LeftColumns.Length != newTab.LeftColumns.Length || oldTab.RightColumns.Length != newTab.RightColumns.Length)
					return true;

				// Compared without the null padding used when saving, so only real slots are
				// paired.
				DetailViewColumnConfiguration[] oldColumns = oldTab.LeftColumns.Concat(oldTab.RightColumns).ToArray(), newColumns = newTab.LeftColumns.Concat(newTab.RightColumns).ToArray();
				for (int j = 0; j < oldColumns.Length; j++) {
					DetailViewColumnConfiguration oldColumn = oldColumns[j], newColumn = newColumns[j];

					// A slot present on one side and empty on the other is a change. When both are
					// present, row height and the bound column's name are compared.
					if ((oldColumn == null) != (newColumn == null))
						return true;
					else {
						if (oldColumn != null && newColumn != null) {
							// If they are not both null - they both exist
							if (oldColumn.RowHeight != newColumn.RowHeight)
								return true;

							if ((oldColumn.Column == null) != (newColumn.Column == null))
								return true;
							else {
								if (oldColumn.Column != null && newColumn.Column != null) {
									// If they are not both null - they both exist
									if (oldColumn.Column.ColumnName != newColumn.Column.ColumnName)
										return true;
								}
							}
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Detects whether there has been any change between the old <see cref="GalleryViewConfiguration"/> and the new one.
		/// </summary>
		/// <param name="oldConfiguration">The old configuration.</param>
		/// <param name="newConfiguration">The new configuration.</param>
		/// <returns></returns>
		private static bool DetectGalleryViewModifications(GalleryViewConfiguration oldConfiguration, GalleryViewConfiguration newConfiguration) {
			// Presence of each label column is compared first, so the name comparison below only
			// runs when both sides have the column.
			if ((oldConfiguration.TopLabelColumn == null) != (newConfiguration.TopLabelColumn == null) || (oldConfiguration.BottomLabelColumn == null) != (newConfiguration.BottomLabelColumn == null))
				return true;

			if ((oldConfiguration.TopLabelColumn != null && newConfiguration.TopLabelColumn != null && oldConfiguration.TopLabelColumn.ColumnName != newConfiguration.TopLabelColumn.ColumnName) ||
				(oldConfiguration.BottomLabelColumn != null && newConfiguration.BottomLabelColumn != null && oldConfiguration.BottomLabelColumn.ColumnName != newConfiguration.BottomLabelColumn.ColumnName))
				return true;

			return false;
		}

		/// <summary>
		/// Saves the triggers.
		/// </summary>
		/// <param name="transaction">The data store transaction.</param>
		/// <param name="triggers">The triggers.</param>
		/// <param name="oldConfiguration">The old configuration.</param>
		private bool SaveTriggers(IDataStoreTransaction transaction, IReadOnlyDictionary<Configuration.TriggerCondition, Trigger[]> triggers, ProjectConfiguration oldConfiguration) {
			// IDs 1..n are assigned in dictionary enumeration order directly on the caller's
			// Trigger objects. The query below enumerates the values in the same order and reads
			// these IDs.
			Trigger[] allTriggerValues = triggers.Values.SelectMany(value => value).ToArray();
			for (int i = 0; i < allTriggerValues.Length; i++) {
				allTriggerValues[i].ID = i + 1;
			}

			string[] columns = new string[] {
				DB.Triggers_Table.Id_Column,
				DB.Triggers_Table.TargetColumnId_Column,
				DB.Triggers_Table.Condition_Column,
				DB.Triggers_Table.Action_Column,
				DB.Triggers_Table.State_Column,
				DB.Triggers_Table.Value_Column,
				DB.Triggers_Table.ConstantValue_Column,
				DB.Triggers_Table.DateIncrementUnit_Column,
				DB.Triggers_Table.DateIncrementValue_Column,
				DB.Triggers_Table.InvertCsn_Column,
				DB.Triggers_Table.MinRandomValue_Column,
				DB.Triggers_Table.MaxRandomValue_Column
			};
			// The query is deferred and only runs when InsertData consumes it. The constant value
			// column holds one of three things: "dec" for a serial number action using the decimal
			// format, the field name for a card number field action, or otherwise the trigger's
			// ConstantValue.
			IEnumerable<object[]> triggerData = from trigger in triggers.Values.SelectMany(value => value)
												select new object[] {
													trigger.ID,
													trigger.Column?.ID,
													(long)trigger.Condition,
													(long)trigger.Action,
													trigger.State,
													trigger.Value,
													(trigger.Action == TriggerAction.SetCardSerialNumber && trigger.UseDecimalCardSerialNumberFormat) ? "dec" :
													trigger.Action == TriggerAction.SetCardNumberField ? trigger.CardNumberFieldName : trigger.ConstantValue,
													(long)trigger.DateIncrementUnit,
													trigger.DateIncrementValue,
													trigger.InvertCardSerialNumber,
													trigger.MinimumRandomValue,
													trigger.MaximumRandomValue
												};

			transaction.DeleteData(new DeleteDataCommand(DB.Triggers_Table, null));
			InsertData(transaction, new InsertDataCommand(DB.Triggers_Table, columns, triggerData));

			return oldConfiguration == null || DetectTriggerModifications(oldConfiguration.Triggers, triggers);
		}

		/// <summary>
		/// Detects whether there has been any change between the old set of triggers and the new one.
		/// </summary>
		/// <param name="oldTriggers">The old triggers.</param>
		/// <param name="newTriggers">The new triggers.</param>
		private static bool DetectTriggerModifications(IReadOnlyDictionary<Configuration.TriggerCondition, Trigger[]> oldTriggers, IReadOnlyDictionary<Configuration.TriggerCondition, Trigger[]> newTriggers) {
			// SequenceEqual compares keys in enumeration order, so the same conditions enumerated
			// in a different order count as modified.
			if (!oldTriggers.Keys.SequenceEqual(newTriggers.Keys))
				return true;

			foreach (Configuration.TriggerCondition condition in oldTriggers.Keys) {
				if ((oldTriggers[condition] == null) != (newTriggers[condition] == null))
					return true;

				if (oldTriggers[condition].Length != newTriggers[condition].Length)
					return true;

				for (int i = 0; i < oldTriggers[condition].Length; i++) {
					// Triggers are compared pairwise by position using Trigger.Equals, so
					// reordering triggers within a condition counts as a change.
					if (!oldTriggers[condition][i].Equals(newTriggers[condition][i]))
						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Saves the CCIs.
		/// </summary>
		/// <param name="dataStoreTransaction">The data store transaction.</param>
		/// <param name="fileStoreTransaction">The file store transaction.</param>
		/// <param name="ccis">The CCIs.</param>
		/// <param name="cciContents">The CCI file contents.</param>
		/// <param name="oldConfiguration">The old configuration.</param>
		private bool SaveCCIs(IDataStoreTransaction dataStoreTransaction, IFileStoreTransaction fileStoreTransaction, IEnumerable<CCIInfo> ccis, IDictionary<string, Stream> cciContents, ProjectConfiguration oldConfiguration) {
			// Any exception raised while saving is wrapped as a ProjectException with
			// FailedToUpdateCCIs, keeping the original as the inner exception.
			try {
				// Calculate modifications - done here before the IDs are changed
				HashSet<string> oldCCINames = oldConfiguration != null ? new HashSet<string>(oldConfiguration.CCIs.Select(cci => cci.Name)) : new HashSet<string>(),
					newCCINames = new HashSet<string>(ccis.Select(cci => cci.Name));
				// Set comparison ignores order, so old {A,B} and new {B,A} with no new contents is
				// not yet modified. Any supplied file content marks the CCIs modified, even for an
				// existing name.
				bool ccisModified = !oldCCINames.SetEquals(newCCINames) || cciContents.Any();

				// ==== Database ==== //
				CCIInfo[] ccisArray = ccis.ToArray();
				// IDs 1..n are written onto the CCIInfo objects. The deferred queries below read
				// them when InsertData runs.
				for (int i = 0; i < ccisArray.Length; i++) {
					ccisArray[i].ID = i + 1;
				}

				string[] cciColumns = new string[] {
					DB.Cci_Table.Id_Column,
					DB.Cci_Table.Filename_Column,
					DB.Cci_Table.CciType_Column
				};
				IEnumerable<object[]> cciData = from cci in ccis
												select new object[] {
													cci.ID,
													cci.Name,
													cci.CciType
												};

				string[] bindingColumns = new string[] {
					DB.CciBindings_Table.CciId_Column,
					DB.CciBindings_Table.FieldName_Column,
					DB.CciBindings_Table.DataColumnId_Column,
					DB.CciBindings_Table.SpecialData_Column
				};
				// One row is produced per binding, linked to its CCI's new ID. The binding's extra
				// settings are stored serialized.
				IEnumerable<object[]> bindingData = from cci in ccis
													from binding in cci.Bindings.Values
													select new object[] {
														cci.ID,
														binding.Name,
														binding.Column?.ID,
														SerializeDataBindingSettings(binding)
													};

				// CCI rows are replaced first, then binding rows, since binding rows reference the
				// freshly assigned CCI IDs.
				dataStoreTransaction.DeleteData(new DeleteDataCommand(DB.Cci_Table, null));
				InsertData(dataStoreTransaction, new InsertDataCommand(DB.Cci_Table, cciColumns, cciData));
				dataStoreTransaction.DeleteData(new DeleteDataCommand(DB.CciBindings_Table, null));
				InsertData(dataStoreTransaction, new InsertDataCommand(DB.CciBindings_Table, bindingColumns, bindingData));
				// Bindings are deleted because there is no guarantee that they were not pointing to the old CCI ID
				// ================== //

				// Figure out whether the bindings were really changed one-by-one
				if (!ccisModified) {
					// This branch only runs when cciContents is empty, so Except removes nothing
					// and every new CCI is checked against the old CCI with the same name.
					CCIInfo[] sameCCIs = newCCINames.Except(cciContents.Keys).Select(name => ccis.FirstOrDefault(cci => cci.Name == name)).ToArray();
					for (int i = 0; i < sameCCIs.Length; i++) {
						CCIInfo untouchedCCI = sameCCIs[i];
						// The name sets are equal here, so a matching old CCI is expected. The
						// check stops at the first CCI whose bindings differ.
						CCIInfo oldCCI = oldConfiguration?.CCIs.FirstOrDefault(cci => cci.Name == untouchedCCI.Name);

						if (oldCCI != null) {
							if (HasBindingModifications(oldCCI, untouchedCCI)) {
								ccisModified = true;
								break;
							}
						}
					}
				}

				// ==== File Store ==== //
				foreach (CCIInfo cci in ccis) {
					// Only CCIs with supplied content are written, to ccis/<name>.cci. Content
					// keyed by a name that matches no CCI is not stored.
					if (cciContents.ContainsKey(cci.Name)) {
						fileStoreTransaction.StoreFile(Path.Combine("ccis", cci.Name + ".cci"), cciContents[cci.Name]);
					}
				}

				// Files are removed for names present before and gone now. With no old
				// configuration the old set is empty and nothing is removed.
				foreach (string cciName in oldCCINames.Except(newCCINames).ToArray()) {
					fileStoreTransaction.RemoveFile(Path.Combine("ccis", cciName + ".cci"));
				}
				// ==================== //

				return ccisModified;
			} catch (Exception ex) {
				throw new ProjectException(ProjectError.FailedToUpdateCCIs, null, ex);
			}
		}

		/// <summary>
		/// Determines whether there were any modifications between the old CCI's bindings and the new one's.
		/// </summary>
		/// <param name="oldCCI">The old CCI.</param>
		/// <param name="newCCI">The new CCI.</param>
		private static bool HasBindingModifications(CCIInfo oldCCI, CCIInfo newCCI) {
			// Walks the distinct binding names of the new CCI and looks each one up in the old
			// CCI's bindings. A name missing from the old CCI is a change.
			foreach (string field in new HashSet<string>(newCCI.Bindings.Values.Select(binding => binding.Name))) {
				if (!oldCCI.Bindings.ContainsKey(field))
					return true;

				// Bound columns are compared by presence and then by FullColumnName, not by ID.
				ColumnConfiguration oldColumn = oldCCI.Bindings[field].Column, newColumn = newCCI.Bindings[field].Column;
				if ((oldColumn == null) != (newColumn == null))
					return true;
				else if ((oldColumn != null && newColumn != null) && oldColumn.FullColumnName != newColumn.FullColumnName)
					return true;
			}

			return false;
		}

		/// <summary>
		/// Saves the <see cref="StandAloneEncodingConfiguration"/>.
		/// </summary>
		/// <param name="transaction">The data store transaction.</param>
		/// <param name="standAloneEncodingConfiguration">The stand-alone encoding configuration.</param>
		/// <param name="oldConfiguration">The old configuration.</param>
		private static bool SaveStandAloneEncodingConfiguration(IDataStoreTransaction transaction, StandAloneEncodingConfiguration standAloneEncodingConfiguration, ProjectConfiguration oldConfiguration) {
			// Settings are stored as metadata key/value pairs rather than table rows. The custom
			// Wiegand format is serialized, a missing identifier column stores null, and the
			// display column IDs are comma-joined, so IDs 3 and 7 become "3,7". Modification is
			// decided by the configuration's own Equals.
			UpdateMetaData(transaction,
				("standalone_encoding_enabled", standAloneEncodingConfiguration.IsEnabled),
				("standalone_encoding_card_frequency", standAloneEncodingConfiguration.CardFrequency),
				("standalone_encoding_card_identifier_type", standAloneEncodingConfiguration.CardIdentifierType),
				("standalone_encoding_wiegand_format", standAloneEncodingConfiguration.WiegandFormat),
				("standalone_encoding_custom_wiegand_format", SerializeDataElement(standAloneEncodingConfiguration.CustomWiegandFormat)),
				("standalone_encoding_card_identifier_column", standAloneEncodingConfiguration.CardIdentifierColumn?.ID),
				("standalone_encoding_display_columns", string.Join(",", standAloneEncodingConfiguration.DisplayColumns.Select(column => column.ID)))
			);

			// Does a standalone encoding modification exist?
			return oldConfiguration == null || !standAloneEncodingConfiguration.Equals(oldConfiguration.StandAloneEncodingConfiguration);
		}
		#endregion
	}
}
