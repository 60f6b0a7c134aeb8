/*
 * Creates a project store over the folder given as the only argument, replaces any project named
 * Example with a new three-column one, adds two person records and prints the records of its data
 * view. The objects nest: the data view is disposed before the project closes, and the project
 * closes inside the store's using block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BadgeMaker.Configuration;
using BMOnlineServices;
using Data.DataStores.Querying;
using Logging;

namespace BadgeMaker.Example
{
	/// <summary>Creates a project in the folder given on the command line, adds two records and lists them.</summary>
	public static class Program
	{
		public static async Task<int> Main(string[] args)
		{
			// Any argument count other than one prints the usage and exits with code 1.
			if (args.Length != 1)
			{
				Console.Error.WriteLine("usage: BadgeMaker.Example.exe <projects folder>");
				return 1;
			}
			// CreateDirectory does nothing when the folder already exists, so reruns reuse it.
			Directory.CreateDirectory(args[0]);
			using (var store = new ProjectStore(args[0], new ProjectStorePermissions(true, true, false, false, null), new OnlineServiceConnection(), null, null, new ConsoleLogger()))
			{
				// Clears a project left by an earlier run before the same name is created again.
				await store.DeleteProjectAsync("Example");
				var columns = new[] { Column("First name", ColumnType.Text), Column("Last name", ColumnType.Text), Column("Badge number", ColumnType.Integer) };
				var project = await store.CreateProjectAsync(Project.CreateProjectConfiguration("Example", columns), new Dictionary<string, Stream>(), new Dictionary<string, Stream>());

				var configuration = await project.GetProjectConfigurationAsync();
				// Column configurations compare by reference, so each locally built column is
				// swapped for the stored column of the same name; Single throws on a missing or
				// repeated name. The order of the local columns is kept, so the value arrays below
				// follow it: first name, last name, badge number.
				var definition = new PersonRecordDefinition(columns.Select(column => configuration.PrimaryTable.Columns.Single(stored => stored.ColumnName == column.ColumnName)));
				await project.AddPersonRecordAsync(new PersonRecord(0, 0, definition, new object[] { "Ada", "Lovelace", 1815L }), null, null);
				await project.AddPersonRecordAsync(new PersonRecord(0, 0, definition, new object[] { "Alan", "Turing", 1912L }), null, null);

				using (var view = await project.GetDataViewAsync())
				{
					Console.WriteLine($"Project '{project.Name}' holds {view.RecordCount} records:");
					foreach (var record in await view.GetPersonRecordsAsync(new Selection(0, view.RecordCount)))
					{
						Console.WriteLine($"  #{record.ID}: " + string.Join(", ", definition.Properties.Select(column => $"{column.ColumnName} = {record[column]}")));
					}
				}
				await project.CloseAsync();
			}
			return 0;
		}

		private static ColumnConfiguration Column(string name, ColumnType type)
		{
			return new ColumnConfiguration(0, name, name, type, false, ColumnPermission.ReadWrite, ColumnConstraint.Optional, null, new string[0], 0);
		}
	}

	/// <summary>Writes the library's warnings to standard error.</summary>
	public class ConsoleLogger : ILogger
	{
		/// <summary>
		/// Only warnings reach standard error; both Info overloads and Debug discard their
		/// messages.
		/// </summary>
		public LogLevel LogLevel => LogLevel.Warning;
		public void Info(string message) { }
		public void Info(string format, params object[] args) { }
		public void Warning(string message) => Console.Error.WriteLine(message);
		public void Warning(string message, Exception ex) => Console.Error.WriteLine(message + " " + ex.Message);
		public void Warning(string format, params object[] args) => Console.Error.WriteLine(format, args);
		public void Debug(string message) { }
	}
}
