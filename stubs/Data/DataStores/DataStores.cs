// Stand-in for the maker's Data library: the data-store interfaces and their exception.
using System;
using System.Collections.Generic;
using System.Data;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Commands;
using Data.DataStores.Schema;

namespace Data.DataStores
{
	public interface IQueryable
	{
		DataTable SelectData(SelectDataCommand command);

		/// <summary>Returns the number of rows inserted.</summary>
		long InsertData(InsertDataCommand command);

		long InsertData(InsertDataFromSelectCommand command);

		/// <summary>Inserts one row and returns its row id, or null when no row was inserted (e.g. FailureClause.Ignore).</summary>
		long? InsertRow(InsertDataCommand command);

		long UpdateData(UpdateDataCommand command);

		long DeleteData(DeleteDataCommand command);

		void CreateTable(CreateTableCommand command);

		void AlterTable(AlterTableCommand command);

		void RenameTable(RenameTableCommand command);

		void CreateTrigger(CreateTriggerCommand command);

		TableSchema GetTableSchema(Identifier tableName);

		/// <summary>On a transaction, begins a nested one (a savepoint).</summary>
		IDataStoreTransaction BeginTransaction();
	}

	public interface IDataStore : IQueryable
	{
		/// <summary>Throws a DataStoreException when the store cannot be reached.</summary>
		void TestConnection();

		IEnumerable<TableInfo> GetTables();
	}

	/// <summary>Disposing a transaction that was not committed rolls it back.</summary>
	public interface IDataStoreTransaction : IDataStore, IDisposable
	{
		void Commit();
	}

	public enum DataStoreError
	{
		OtherError,
		AccessDenied,
		AlreadyConnectedToDataStore,
		DatabaseDoesNotExist,
		LoginFailed,
		NotConnectedToDataStore,
		DatabaseFileCorrupt,
		DatabaseFileNotRecognized,
		IOError,
		DatabaseTimeout,
		FailureToRetrieveSchema,
		NameNotProvided,
		NameTooLong,
		NotNullConstraintViolation,
		UniqueConstraintViolation,
		PrimaryKeyConstraintViolation,
		CheckConstraintViolation,
		ForeignKeyConstraintViolation
	}

	public class DataStoreException : Exception
	{
		public DataStoreException(DataStoreError error, string message, Exception innerException = null)
			: base(error + ": " + message, innerException)
		{
			Error = error;
		}

		public DataStoreError Error { get; }
	}
}
