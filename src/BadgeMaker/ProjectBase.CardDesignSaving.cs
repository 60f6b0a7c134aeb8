/*
 * Saves a project's card designs into a data-store transaction and a file-store transaction, and
 * reports whether cards must be fully reloaded. SaveCardDesigns gives each design a stable ID by
 * name and rewrites the layout, binding and barcode-key tables in full. It then unpacks any
 * supplied archives into the CardDesigns folder and deletes the folders of removed designs.
 * UpdateCardDesign instead changes the rows of one existing design in place. Every archive entry
 * and removed name passes through IsInsideFolder before a file is touched, and
 * OverwriteFileIfModified writes a file only when its bytes differ. The remaining Save methods
 * write metadata rows and return true when the setting is new or changed.
 */
using Common;
using Common.Extensions;
using Common.IO;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Data.DataStores;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Commands;
using Data.DataStores.Querying.Definitions;
using Data.FileStores;
using Logging;
using BadgeMaker.Configuration;

namespace BadgeMaker
{
	public abstract partial class ProjectBase : IProject, IDisposable
	{
		/// <summary>
		/// Returns true when cards need a full reload. That happens when the set of design names
		/// changes, when any archive is supplied, or when a design kept without an archive has
		/// changed bindings, barcode keys or CCI. Any failure, including a path check or duplicate
		/// old names in ToDictionary, is rethrown as ProjectException FailedToUpdateCardDesigns.
		/// </summary>
		private bool SaveCardDesigns( IDataStoreTransaction dataStoreTransaction, IFileStoreTransaction fileStoreTransaction, IEnumerable<CardDesignInfo> cardDesigns, IDictionary<string, Stream> cardDesignArchives, ProjectConfiguration oldConfiguration, ProjectConfiguration newConfiguration )
		{
			try
			{
				HashSet<string> previousNames = oldConfiguration != null ? new HashSet<string>( oldConfiguration.CardDesigns.Select( cardDesign => cardDesign.Name ) ) : new HashSet<string>();
				HashSet<string> newNames = new HashSet<string>( cardDesigns.Select( cardDesign => cardDesign.Name ) );
				bool needsFullCardReload = !previousNames.SetEquals( newNames ) || cardDesignArchives.Any();

				IEnumerable<CardDesignInfo> oldCardDesigns = oldConfiguration != null ? oldConfiguration.CardDesigns : Enumerable.Empty<CardDesignInfo>();

				Dictionary<string, CardDesignInfo> namesToCardDesigns = oldCardDesigns
					.Where( cardDesign => newNames.Contains( cardDesign.Name ) )
					.ToDictionary( cardDesign => cardDesign.Name );

				// New IDs continue after the highest old ID so that kept designs never clash.
				// Example: old IDs 3 and 7 give 8 for the first new design and 9 for the next.
				// With no old designs, numbering starts at 1.
				long nextCardDesignID = oldCardDesigns.Any() ? oldCardDesigns.Max( cardDesign => cardDesign.ID ) + 1 : 1;

				CardDesignInfo[] updatedCardDesigns = cardDesigns.ToArray();
				for ( int i = 0;i < updatedCardDesigns.Length;i++ )
				{
					CardDesignInfo cardDesign = updatedCardDesigns[ i ];
					// A design whose name already existed keeps its old ID, so rows that reference
					// it by layout ID stay valid.
					if ( namesToCardDesigns.ContainsKey( cardDesign.Name ) )
					{
						updatedCardDesigns[ i ].ID = namesToCardDesigns[ cardDesign.Name ].ID;
					}
					else
					{
						updatedCardDesigns[ i ].ID = nextCardDesignID++;
					}
				}

				long[] removedCardDesignIDs = oldCardDesigns
					.Where( cardDesign => !newNames.Contains( cardDesign.Name ) )
					.Select( cardDesign => cardDesign.ID )
					.ToArray();
				// Cards that point at a removed design are deleted before the layout table is
				// rewritten without that design.
				if ( removedCardDesignIDs.Any() )
				{
					dataStoreTransaction.DeleteData( new DeleteDataCommand(
						DB.Card_Table,
						Operation.In( new Identifier( DB.Card_Table.LayoutId_Column ), removedCardDesignIDs )
					) );
				}

				string[] layoutColumns = { DB.Layout_Table.Id_Column, DB.Layout_Table.LastUpdate_Column, DB.Layout_Table.Path_Column, DB.Layout_Table.CciId_Column, DB.Layout_Table.StatusCheckTemplateId_Column, DB.Layout_Table.PrintEncodingBehavior_Column, DB.Layout_Table.ManagedCredentialValidityPeriodUnit_Column, DB.Layout_Table.ManagedCredentialValidityPeriodValue_Column, DB.Layout_Table.ManagedCredentialUpdateBehavior_Column };
				IEnumerable<object[]> layoutData = cardDesigns.Select( cardDesign => new object[] { cardDesign.ID, cardDesign.UpdatedAt, cardDesign.Name, cardDesign.CCI_ID, cardDesign.StatusCheckTemplateID, cardDesign.PrintEncodingBehavior, cardDesign.ManagedCredentialValidityPeriod.DateUnit, cardDesign.ManagedCredentialValidityPeriod.Value, cardDesign.ManagedCredentialUpdateBehavior } );

				string[] bindingColumns = { DB.LayoutBindings_Table.Id_Column, DB.LayoutBindings_Table.LayoutId_Column, DB.LayoutBindings_Table.DynamicFieldName_Column, DB.LayoutBindings_Table.DataColumnId_Column, DB.LayoutBindings_Table.SpecialData_Column };
				int nextBindingID = 1;
				// Binding IDs run from 1 across all designs together rather than per design. The
				// counter advances as the sequence is enumerated by InsertData.
				IEnumerable<object[]> bindingData = cardDesigns.SelectMany( cardDesign => cardDesign.Bindings.Values.Select( binding => CardDesignDataBindingToRow( binding, nextBindingID++, cardDesign.ID ) ) );

				string[] encryptionKeyColumns = { DB.BarcodeEncryption_Table.LayoutId_Column, DB.BarcodeEncryption_Table.KeyId_Column, DB.BarcodeEncryption_Table.Key_Column, DB.BarcodeEncryption_Table.EncryptionType_Column };
				// Barcode key bytes are stored as Base64 text, one row per key, tagged with the
				// owning design's ID.
				IEnumerable<object[]> encryptionKeyData = cardDesigns.SelectMany( cardDesign => cardDesign.EncryptionKeys.Select( encryptionKey => new object[] { cardDesign.ID, encryptionKey.Name, Convert.ToBase64String( encryptionKey.Key.ToArray() ), encryptionKey.EncryptionType } ) );

				// The three tables are cleared and refilled with the full new set, so any row not
				// in cardDesigns disappears.
				dataStoreTransaction.DeleteData( new DeleteDataCommand( DB.Layout_Table ) );
				InsertData( dataStoreTransaction, new InsertDataCommand(
					DB.Layout_Table,
					layoutColumns,
					layoutData
				) );

				dataStoreTransaction.DeleteData( new DeleteDataCommand( DB.LayoutBindings_Table ) );
				InsertData( dataStoreTransaction, new InsertDataCommand(
					DB.LayoutBindings_Table,
					bindingColumns,
					bindingData
				) );

				dataStoreTransaction.DeleteData( new DeleteDataCommand( DB.BarcodeEncryption_Table ) );
				InsertData( dataStoreTransaction, new InsertDataCommand(
					DB.BarcodeEncryption_Table,
					encryptionKeyColumns,
					encryptionKeyData
				) );

				// Only designs that have an archive under their exact name get files unpacked.
				// Archive keys that match no design are ignored.
				foreach ( CardDesignInfo cardDesign in cardDesigns )
				{
					if ( cardDesignArchives.ContainsKey( cardDesign.Name ) )
					{
						UnpackCardDesignArchive( cardDesignArchives[ cardDesign.Name ], fileStoreTransaction );
					}
				}

				// These are designs kept without a new archive. Their files stay as they are, so
				// only setting changes can force a reload for them.
				CardDesignInfo[] untouchedCardDesigns = newNames.Except( cardDesignArchives.Keys ).Select( name => cardDesigns.FirstOrDefault( cardDesign => cardDesign.Name == name ) ).ToArray();
				foreach ( CardDesignInfo untouchedCardDesign in untouchedCardDesigns )
				{
					CardDesignInfo oldCardDesign = ( oldConfiguration != null ) ? oldConfiguration.CardDesigns.FirstOrDefault( cardDesign => cardDesign.Name == untouchedCardDesign.Name ) : null;
					// Once a reload is already required, or the design is new, the finer
					// comparisons are skipped.
					if ( ( oldCardDesign != null ) && ( !needsFullCardReload ) )
					{
						if ( HasBindingModifications( oldCardDesign, untouchedCardDesign ) ||
								HasEncryptionKeyModifications( oldCardDesign, untouchedCardDesign ) ||
								HasCCIModification( oldCardDesign, untouchedCardDesign, oldConfiguration, newConfiguration ) )
						{
							needsFullCardReload = true;
						}
					}
				}

				string[] removedCardDesignNames = previousNames.Except( newNames ).ToArray();
				foreach ( string name in removedCardDesignNames )
				{
					// A name such as "..\x" resolves outside CardDesigns, and the check below
					// throws instead of removing that file.
					string fileID = Path.Combine( "CardDesigns", name );
					if ( !IsInsideFolder( "CardDesigns", fileID ) )
					{
						throw new InvalidDataException( "Card design name points outside of the card design folder." );
					}
					fileStoreTransaction.RemoveFile( fileID );
				}

				return needsFullCardReload;
			}
			catch ( Exception ex )
			{
				throw new ProjectException( ProjectError.FailedToUpdateCardDesigns, null, ex );
			}
		}

		/// <summary>
		/// Rewrites one existing design: the timestamp, CCI and status-check columns on its layout
		/// row, all of its bindings and barcode keys, and then its archive files. Unlike
		/// SaveCardDesigns it leaves other designs and the name or path column untouched. If no
		/// layout row has the design's ID, it throws CardDesignDoesNotExist before changing
		/// anything else.
		/// </summary>
		private void UpdateCardDesign( IDataStoreTransaction dataStoreTransaction, IFileStoreTransaction fileStoreTransaction, CardDesignInfo cardDesign, Stream cardDesignArchive, ProjectConfiguration projectConfiguration )
		{
			long updatedRows = dataStoreTransaction.UpdateData(
				new UpdateDataCommand(
					DB.Layout_Table,
					new Dictionary<string, object>
					{
						{ DB.Layout_Table.LastUpdate_Column, cardDesign.UpdatedAt },
						{ DB.Layout_Table.CciId_Column, cardDesign.CCI_ID },
						{ DB.Layout_Table.StatusCheckTemplateId_Column, cardDesign.StatusCheckTemplateID }
					},
					Operation.Equal( new Identifier( DB.Layout_Table.Id_Column ), cardDesign.ID )
				)
			);
			if ( updatedRows < 1 )
			{
				throw new ProjectException( ProjectError.CardDesignDoesNotExist );
			}

			dataStoreTransaction.DeleteData( new DeleteDataCommand(
				DB.LayoutBindings_Table,
				Operation.Equal( new Identifier( DB.LayoutBindings_Table.LayoutId_Column ), cardDesign.ID )
			) );

			string[] bindingColumns = { DB.LayoutBindings_Table.Id_Column, DB.LayoutBindings_Table.LayoutId_Column, DB.LayoutBindings_Table.DynamicFieldName_Column, DB.LayoutBindings_Table.DataColumnId_Column, DB.LayoutBindings_Table.SpecialData_Column };
			long nextBindingID = 1;
			// New binding IDs follow the current table-wide maximum, read after this design's rows
			// are deleted, so they do not collide with other designs' bindings. If the query or
			// the conversion throws, for example when MAX has no value, numbering stays at 1.
			try
			{
				DataTable maxBindingIDResult = dataStoreTransaction.SelectData( new SelectDataCommand( DB.LayoutBindings_Table, new[] { new ExpressionAlias( "MAX", Operation.Max( new Identifier( DB.LayoutBindings_Table.Id_Column ) ) ) } ) );
				nextBindingID = Convert.ToInt64( maxBindingIDResult.Rows[ 0 ][ 0 ] ) + 1;
			}
			catch
			{
			}
			IEnumerable<object[]> bindingData = cardDesign.Bindings.Values.Select( binding => CardDesignDataBindingToRow( binding, nextBindingID++, cardDesign.ID ) );
			InsertData( dataStoreTransaction, new InsertDataCommand(
				DB.LayoutBindings_Table,
				bindingColumns,
				bindingData
			) );

			dataStoreTransaction.DeleteData( new DeleteDataCommand(
				DB.BarcodeEncryption_Table,
				Operation.Equal( new Identifier( DB.BarcodeEncryption_Table.LayoutId_Column ), cardDesign.ID )
			) );

			string[] encryptionKeyColumns = { DB.BarcodeEncryption_Table.LayoutId_Column, DB.BarcodeEncryption_Table.KeyId_Column, DB.BarcodeEncryption_Table.Key_Column, DB.BarcodeEncryption_Table.EncryptionType_Column };
			IEnumerable<object[]> encryptionKeyData = cardDesign.EncryptionKeys.Select( encryptionKey => new object[] { cardDesign.ID, encryptionKey.Name, Convert.ToBase64String( encryptionKey.Key.ToArray() ), encryptionKey.EncryptionType } );
			InsertData( dataStoreTransaction, new InsertDataCommand(
				DB.BarcodeEncryption_Table,
				encryptionKeyColumns,
				encryptionKeyData
			) );

			UnpackCardDesignArchive( cardDesignArchive, fileStoreTransaction );
		}

		/// <summary>
		/// Row order matches the bindingColumns arrays. A binding without a column stores null in
		/// the data-column slot.
		/// </summary>
		private object[] CardDesignDataBindingToRow( DataBinding binding, long rowID, long cardDesignID )
		{
			return new object[] { rowID, cardDesignID, binding.Name, binding.Column?.ID, SerializeDataBindingSettings( binding ) };
		}

		/// <summary>
		/// Only card-serial-number bindings carry settings. Example: format "X" with IsInverted
		/// true gives `&lt;csn format="X" inverted="True" /&gt;`. A missing configuration leaves
		/// both attributes empty. Column and unknown sources store null.
		/// </summary>
		private string SerializeDataBindingSettings( DataBinding dataBinding )
		{
			switch ( dataBinding.Source )
			{
				case DataBindingSource.Column:
					return null;

				case DataBindingSource.CardSerialNumber:
					return String.Format( "<csn format=\"{0}\" inverted=\"{1}\" />", dataBinding.CardSerialNumberConfiguration?.Format, dataBinding.CardSerialNumberConfiguration?.IsInverted );

				case DataBindingSource.StatusCheckUrl:
					return "<status_check_url />";

				default:
					return null;
			}
		}

		/// <summary>
		/// Each archive entry is written under CardDesigns at its relative path. An entry that
		/// resolves outside that folder aborts the unpack with InvalidDataException. Thumbs.db
		/// entries are skipped.
		/// </summary>
		private void UnpackCardDesignArchive( Stream cardDesignArchive, IFileStoreTransaction fileStoreTransaction )
		{
			Archive.Unpack( cardDesignArchive, ( relativePath, stream ) =>
			{
				string fileID = Path.Combine( "CardDesigns", relativePath );
				if ( !IsInsideFolder( "CardDesigns", fileID ) )
				{
					throw new InvalidDataException( "Card design archive entry points outside of the card design folder." );
				}
				if ( Path.GetFileName( fileID ) != "Thumbs.db" )
				{
					OverwriteFileIfModified( fileStoreTransaction, fileID, stream );
				}
			} );
		}

		/// <summary>
		/// Both paths are resolved against the current directory, and the folder gets a trailing
		/// separator. That separator keeps "CardDesignsX\a" from passing as inside "CardDesigns".
		/// The comparison ignores case. The folder path itself, from an empty name, does not count
		/// as inside and is rejected.
		/// </summary>
		private static bool IsInsideFolder( string folder, string path )
		{
			string folderFullPath = Path.GetFullPath( folder ).TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar ) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath( path );
			return fullPath.StartsWith( folderFullPath, StringComparison.OrdinalIgnoreCase );
		}

		/// <summary>
		/// The new content is read to compare and then read again to store. For that reason, a
		/// stream that cannot seek is first copied into a MemoryStream, which this method alone
		/// disposes. The caller's stream is never disposed here.
		/// </summary>
		private void OverwriteFileIfModified( IFileStoreTransaction fileStoreTransaction, string fileID, Stream newContent )
		{
			Stream newContentInMemoryStream = newContent;
			bool shouldDisposeInMemoryStream = false;

			if ( !( newContentInMemoryStream.CanSeek ) )
			{
				newContentInMemoryStream = new MemoryStream();
				newContent.CopyTo( newContentInMemoryStream );
				shouldDisposeInMemoryStream = true;
			}

			try
			{
				try
				{
					using ( Stream oldContent = fileStoreTransaction.GetFile( fileID ) )
					{
						if ( newContentInMemoryStream.IsContentEqual( oldContent ) )
						{
							return;
						}
					}
				}
				catch ( FileStoreException )
				{
				}

				fileStoreTransaction.StoreFile( fileID, newContentInMemoryStream );
			}
			finally
			{
				if ( shouldDisposeInMemoryStream )
				{
					newContentInMemoryStream.Dispose();
				}
			}
		}

		/// <summary>
		/// Replaces the value-to-design mapping table and records the chosen column in metadata. A
		/// null target design is stored as "", and the default design is stored under the value "".
		/// Returns true when there is no old configuration or the new one differs by Equals.
		/// </summary>
		private bool SaveCardDesignLinkConfiguration( IDataStoreTransaction transaction, CardDesignLinkConfiguration cardDesignLinkConfiguration, CardDesignLinkConfiguration oldCardDesignLinkConfiguration )
		{
			object[][] cardDesignMappingData = cardDesignLinkConfiguration.ValueMapping.Select( valueMapping => new object[] { valueMapping.Key, valueMapping.Value != null ? (object)valueMapping.Value.ID : "" } ).ToArray();
			if ( cardDesignLinkConfiguration.DefaultCardDesign != null )
			{
				cardDesignMappingData = cardDesignMappingData.Concat( new[] { new object[] { "", cardDesignLinkConfiguration.DefaultCardDesign.ID } } ).ToArray();
			}

			transaction.DeleteData( new DeleteDataCommand( DB.CardDesignMapping_Table ) );
			InsertData( transaction, new InsertDataCommand(
				DB.CardDesignMapping_Table,
				new[] { DB.CardDesignMapping_Table.Value_Column, DB.CardDesignMapping_Table.CardDesignId_Column },
				cardDesignMappingData
			) );

			// FailureClause.Replace lets this overwrite an existing card_design_column_id row. A
			// missing column is stored as "".
			InsertData( transaction, new InsertDataCommand(
				DB.MetaData_Table,
				new[] { DB.MetaData_Table.Name_Column, DB.MetaData_Table.Value_Column },
				new object[][] { new object[] { "card_design_column_id", ( cardDesignLinkConfiguration.CardDesignColumn != null ) ? (object)cardDesignLinkConfiguration.CardDesignColumn.ID : "" } },
				FailureClause.Replace
			) );

			return ( oldCardDesignLinkConfiguration == null ) || ( !cardDesignLinkConfiguration.Equals( oldCardDesignLinkConfiguration ) );
		}

		/// <summary>
		/// Checks each binding name of the new design against the old design. A name that is
		/// missing from the old design counts as a change. So does a column appearing or
		/// disappearing, a different full column name, or a different serial-number format or
		/// inversion flag.
		/// </summary>
		private static bool HasBindingModifications( CardDesignInfo oldCardDesign, CardDesignInfo newCardDesign )
		{
			foreach ( string bindingName in new HashSet<string>( newCardDesign.Bindings.Values.Select( binding => binding.Name ) ) )
			{
				if ( !( oldCardDesign.Bindings.ContainsKey( bindingName ) ) )
				{
					return true;
				}

				ColumnConfiguration oldColumn = oldCardDesign.Bindings[ bindingName ].Column;
				ColumnConfiguration newColumn = newCardDesign.Bindings[ bindingName ].Column;
				if ( ( oldColumn == null ) != ( newColumn == null ) )
				{
					return true;
				}
				if ( ( oldColumn != null ) && ( newColumn != null ) && ( oldColumn.FullColumnName != newColumn.FullColumnName ) )
				{
					return true;
				}

				CardSerialNumberConfiguration oldCardSerialNumber = oldCardDesign.Bindings[ bindingName ].CardSerialNumberConfiguration;
				CardSerialNumberConfiguration newCardSerialNumber = newCardDesign.Bindings[ bindingName ].CardSerialNumberConfiguration;
				if ( ( oldCardSerialNumber == null ) != ( newCardSerialNumber == null ) )
				{
					return true;
				}
				if ( ( oldCardSerialNumber != null ) && ( newCardSerialNumber != null ) )
				{
					if ( ( oldCardSerialNumber.Format != newCardSerialNumber.Format ) || ( oldCardSerialNumber.IsInverted != newCardSerialNumber.IsInverted ) )
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// The comparison is order-sensitive, so the same keys in a new order count as a change.
		/// </summary>
		private static bool HasEncryptionKeyModifications( CardDesignInfo oldCardDesign, CardDesignInfo newCardDesign )
		{
			return !( oldCardDesign.EncryptionKeys.SequenceEqual( newCardDesign.EncryptionKeys ) );
		}

		/// <summary>
		/// A CCI being added or removed counts as a change, and two designs without a CCI are
		/// equal. Otherwise each ID is looked up in its own configuration, and the CCIs are
		/// compared by existence and then by Name only. Example: IDs 2 and 5 that both resolve to
		/// CCIs named "Main" count as unchanged.
		/// </summary>
		private static bool HasCCIModification( CardDesignInfo oldCardDesign, CardDesignInfo newCardDesign, ProjectConfiguration oldConfiguration, ProjectConfiguration newConfiguration )
		{
			if ( oldCardDesign.CCI_ID.HasValue != newCardDesign.CCI_ID.HasValue )
			{
				return true;
			}
			if ( !( oldCardDesign.CCI_ID.HasValue ) )
			{
				return false;
			}

			CCIInfo oldCCI = ( oldConfiguration != null ) ? oldConfiguration.CCIs.FirstOrDefault( cci => cci.ID == oldCardDesign.CCI_ID.Value ) : null;
			CCIInfo newCCI = newConfiguration.CCIs.FirstOrDefault( cci => cci.ID == newCardDesign.CCI_ID.Value );
			if ( ( oldCCI == null ) != ( newCCI == null ) )
			{
				return true;
			}
			if ( ( oldCCI != null ) && ( newCCI != null ) && ( oldCCI.Name != newCCI.Name ) )
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Writes the six biometric flags and aspect ratios as metadata pairs. Returns true when
		/// there is no old configuration or the settings differ by Equals.
		/// </summary>
		private bool SaveBiometricSettings( IDataStoreTransaction transaction, BiometricSettings biometricSettings, ProjectConfiguration oldConfiguration )
		{
			UpdateMetaData( transaction, new[] {
				("signatures_enabled", (object)biometricSettings.SignaturesEnabled),
				("passportphotos_enabled", (object)biometricSettings.PassportPhotosEnabled),
				("passportphoto_aspect_horizontal", (object)biometricSettings.PassportPhotoAspectRatio.Horizontal),
				("passportphoto_aspect_vertical", (object)biometricSettings.PassportPhotoAspectRatio.Vertical),
				("signature_aspect_horizontal", (object)biometricSettings.SignatureAspectRatio.Horizontal),
				("signature_aspect_vertical", (object)biometricSettings.SignatureAspectRatio.Vertical)
			} );

			return ( oldConfiguration == null ) || ( !biometricSettings.Equals( oldConfiguration.BiometricSettings ) );
		}

		/// <summary>
		/// Stores the digital ID flag, the email column ID (null when no column is set) and the
		/// type as metadata. Returns true on a first save or any Equals difference.
		/// </summary>
		private bool SaveDigitalIdConfiguration( IDataStoreTransaction transaction, DigitalIdConfiguration digitalIdConfiguration, ProjectConfiguration oldConfiguration )
		{
			UpdateMetaData( transaction, new[] {
				("digital_id_enabled", (object)digitalIdConfiguration.IsDigitalIdEnabled),
				("digital_id_email_column_id", (object)digitalIdConfiguration.EmailColumn?.ID),
				("digital_id_type", (object)digitalIdConfiguration.DigitalIdType),
			} );

			return ( oldConfiguration == null ) || ( !digitalIdConfiguration.Equals( oldConfiguration.DigitalIdConfiguration ) );
		}
	}
}
