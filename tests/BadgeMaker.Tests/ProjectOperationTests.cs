/*
 * Exercises an open project through its public interface: trigger actions and what a failed call
 * leaves behind, print-job registration, the licence key reaching the online services, and schema
 * migration when a project is opened. Each test builds its project through TestProjects and adds
 * name-only records with AddRecordsAsync. Each project is closed before the store is disposed, and
 * several tests reopen a project to see what survives the close. The migration tests go past the
 * interface with Sql, which edits project.db directly while the project is closed, then reopen it
 * to see how the store reacts.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BadgeMaker.Configuration;
using BadgeMaker.DigitalIDs;
using Xunit;

namespace BadgeMaker.Tests
{
	public class ProjectOperationTests
	{
		[Fact]
		public async Task TriggersApplyEveryActionToTheGivenRecords()
		{
			using (var projects = new TestProjects())
			{
				// AddRecordsAsync fills only Name, so every other column starts null and each
				// value asserted later was written by a trigger.
				var columns = new[] { TestProjects.Column("Name"), TestProjects.Column("Printed", ColumnType.Date), TestProjects.Column("Lucky", ColumnType.Integer), TestProjects.Column("Prints", ColumnType.Integer),
					TestProjects.Column("Serial", ColumnType.Integer), TestProjects.Column("State"), TestProjects.Column("CSN"), TestProjects.Column("Card number", ColumnType.Integer), TestProjects.Column("URL"), TestProjects.Column("Coin", ColumnType.Integer) };
				// Trigger i targets columns[i + 1]. All but the last fire on AfterPrinting, so the
				// AfterPrinting calls below never touch Coin.
				var triggers = new[]
				{
					new Trigger(0, columns[1], TriggerCondition.AfterPrinting, TriggerAction.SetCurrentDate) { DateIncrementUnit = DateUnit.Weeks, DateIncrementValue = 1 },
					new Trigger(0, columns[2], TriggerCondition.AfterPrinting, TriggerAction.SetRandomNumber) { MinimumRandomValue = 10, MaximumRandomValue = 20 },
					new Trigger(0, columns[3], TriggerCondition.AfterPrinting, TriggerAction.AddValue) { Value = 5 },
					new Trigger(0, columns[4], TriggerCondition.AfterPrinting, TriggerAction.SetCounterValue) { State = 100, Value = 5 },
					new Trigger(0, columns[5], TriggerCondition.AfterPrinting, TriggerAction.SetConstantValue) { ConstantValue = "printed" },
					new Trigger(0, columns[6], TriggerCondition.AfterPrinting, TriggerAction.SetCardSerialNumber) { InvertCardSerialNumber = true, UseDecimalCardSerialNumberFormat = true },
					new Trigger(0, columns[7], TriggerCondition.AfterPrinting, TriggerAction.SetCardNumberField) { CardNumberFieldName = "Wiegand" },
					new Trigger(0, columns[8], TriggerCondition.AfterPrinting, TriggerAction.SetStatusCheckUrl),
					new Trigger(0, columns[9], TriggerCondition.AfterEncoding, TriggerAction.SetRandomNumber) { MinimumRandomValue = 0, MaximumRandomValue = 1 }
				};
				// Wiegand is the field the card-number trigger names. The URL comes back unchanged
				// in the URL column.
				var arguments = new Dictionary<string, string> { { "SerialNumber", "0A0B0C" }, { "Wiegand", "4711" }, { "StatusCheckUrl", "https://status.invalid/1" } };
				var project = await projects.Store.CreateProjectAsync(Project.CreateProjectConfiguration("Triggers", columns, triggers: triggers), TestProjects.NoFiles, TestProjects.NoFiles);
				var ids = await AddRecordsAsync(project, "Ann", "Bob", "Cid", "Dan");
				// Keeps only the IDs of the latest TriggerApplied event, since each event
				// overwrites it.
				long[] applied = null;
				project.TriggerApplied += (sender, recordIDs) => applied = recordIDs;

				// Ann and Bob go through the first call and Ann alone through the second, so Ann
				// takes every AfterPrinting trigger twice.
				Assert.True(await project.ApplyTriggersAsync(TriggerCondition.AfterPrinting, ids.Take(2), arguments));
				Assert.True(await project.ApplyTriggersAsync(TriggerCondition.AfterPrinting, ids.Take(1), arguments));
				// The event carries the IDs passed to the call that raised it, not every record
				// touched so far.
				Assert.Equal(ids.Take(1), applied);
				await project.CloseAsync();
				// After the reopen, Cid's call must carry on from the trigger state stored before
				// the close.
				project = await projects.Store.OpenProjectAsync("Triggers");
				await project.ApplyTriggersAsync(TriggerCondition.AfterPrinting, new[] { ids[2] }, arguments);

				var records = (await project.GetPersonRecordsAsync(ids)).ToDictionary(record => record.ID);
				foreach (var id in ids.Take(3))
				{
					// SetCurrentDate adds the one-week increment to today, so the stored date is
					// today plus 7 days.
					Assert.Equal(DateTime.Today.AddDays(7), Convert.ToDateTime(records[id]["Printed"]).Date);
					Assert.InRange(Convert.ToInt64(records[id]["Lucky"]), 10, 20);
					Assert.Equal("printed", records[id]["State"]);
					Assert.Equal("658188", records[id]["CSN"]);
					Assert.Equal(4711L, Convert.ToInt64(records[id]["Card number"]));
					Assert.Equal("https://status.invalid/1", records[id]["URL"]);
				}
				// AddValue adds 5 to a null start on each application: Ann got it twice (10), Bob
				// and Cid once (5), and Dan never (null).
				Assert.Equal(new object[] { 10L, 5L, 5L, null }, ids.Select(id => records[id]["Prints"] == null ? null : (object)Convert.ToInt64(records[id]["Prints"])));
				// Starting from State 100 with step 5, Bob keeps 105 from the first call, Ann 110
				// from her second call, and Cid 115 from the call after the reopen. The expected
				// values rise one step per call and continue across the close, while Dan stays
				// null.
				Assert.Equal(new object[] { 110L, 105L, 115L, null }, ids.Select(id => records[id]["Serial"] == null ? null : (object)Convert.ToInt64(records[id]["Serial"])));
				// Dan was never passed to ApplyTriggersAsync, so each trigger column stays null
				// for him.
				Assert.All(columns.Skip(1), column => Assert.Null(records[ids[3]][column.ColumnName]));
				// The maximum is drawn too: forty coins show both sides (all alike once in 2^39 runs).
				var coins = await AddRecordsAsync(project, Enumerable.Repeat("Coin", 40).ToArray());
				// No arguments are passed. Among these triggers, only the one on Coin fires on
				// AfterEncoding.
				await project.ApplyTriggersAsync(TriggerCondition.AfterEncoding, coins);
				// Distinct and OrderBy reduce the forty draws to {0, 1} only if both ends of the
				// range occurred.
				Assert.Equal(new[] { 0L, 1L }, (await project.GetPersonRecordsAsync(coins)).Select(record => Convert.ToInt64(record["Coin"])).Distinct().OrderBy(value => value));
				await project.CloseAsync();
			}
		}

		[Fact]
		public async Task AFailingTriggerLeavesTheRecordsAndTheCounterUnchanged()
		{
			using (var projects = new TestProjects())
			{
				var columns = new[] { TestProjects.Column("Name"), TestProjects.Column("Serial", ColumnType.Integer), TestProjects.Column("Card number", ColumnType.Integer) };
				var triggers = new[]
				{
					new Trigger(0, columns[1], TriggerCondition.AfterEncoding, TriggerAction.SetCounterValue) { State = 1, Value = 1 },
					new Trigger(0, columns[2], TriggerCondition.AfterEncoding, TriggerAction.SetCardNumberField) { CardNumberFieldName = "Wiegand" }
				};
				var project = await projects.Store.CreateProjectAsync(Project.CreateProjectConfiguration("Failing", columns, triggers: triggers), TestProjects.NoFiles, TestProjects.NoFiles);
				var ids = await AddRecordsAsync(project, "Ann", "Bob");

				// The card-number trigger cannot store "not a number" in the Integer column Card
				// number, so the call fails. The next assert shows that Serial from the same call
				// was not kept either.
				await Assert.ThrowsAsync<ProjectException>(() => project.ApplyTriggersAsync(TriggerCondition.AfterEncoding, ids, new Dictionary<string, string> { { "Wiegand", "not a number" } }));
				Assert.All(await project.GetPersonRecordsAsync(ids), record => Assert.Equal(new object[] { null, null }, new[] { record["Serial"], record["Card number"] }));
				// Only Bob goes through this call, and this time the card number parses.
				await project.ApplyTriggersAsync(TriggerCondition.AfterEncoding, ids.Skip(1), new Dictionary<string, string> { { "Wiegand", "7" } });
				var bob = (await project.GetPersonRecordsAsync(ids.Skip(1))).Single();
				// Both columns are written together once the whole call succeeds.
				Assert.Equal((1L, 7L), (Convert.ToInt64(bob["Serial"]), Convert.ToInt64(bob["Card number"])));
				// A TriggerApplied handler that throws after the commit: its own exception is reported.
				project.TriggerApplied += (sender, recordIDs) => throw new InvalidOperationException("handler");
				// The triggers succeed with a valid number here, so the only exception comes from
				// the new handler.
				var error = await Assert.ThrowsAsync<ProjectException>(() => project.ApplyTriggersAsync(TriggerCondition.AfterEncoding, ids.Skip(1), new Dictionary<string, string> { { "Wiegand", "8" } }));
				Assert.IsType<InvalidOperationException>(error.InnerException);
				await project.CloseAsync();
			}
		}

		[Fact]
		public async Task PrintJobsAreRegisteredOnceAndRemovedByUnregisterAndReopen()
		{
			using (var projects = new TestProjects())
			{
				var project = await projects.CreateAsync("Print", TestProjects.Column("Name"));
				var recordID = (await AddRecordsAsync(project, "Ann"))[0];
				var first = Guid.NewGuid();
				var second = Guid.NewGuid();

				// The returned info echoes the print job ID, the record and the requested
				// issuance.
				var info = await project.RegisterPrintJobAsync(first, recordID, StatusCheckIssuance.UpdateExisting);
				Assert.Equal((first, recordID, StatusCheckIssuance.UpdateExisting), (info.ID, info.RecordID, info.StatusCheckIssuance));
				// Registering an ID that is already registered throws. The test accepts any
				// exception type.
				await Assert.ThrowsAnyAsync<Exception>(() => project.RegisterPrintJobAsync(first, recordID, null));
				// Unregistering frees the ID, so the same GUID can be registered again, here
				// without an issuance.
				await project.UnregisterPrintJobAsync(first);
				await project.RegisterPrintJobAsync(first, recordID, null);
				await project.RegisterPrintJobAsync(second, recordID, StatusCheckIssuance.AskUser);
				// A print job ID that was never registered yields null rather than an exception.
				Assert.Null(await project.CreateStatusCheckForPrintJobAsync(Guid.NewGuid()));

				await project.CloseAsync();
				// After the reopen, both IDs register again without error, so print-job
				// registrations do not outlast closing the project.
				project = await projects.Store.OpenProjectAsync("Print");
				await project.RegisterPrintJobAsync(first, recordID, null);
				await project.RegisterPrintJobAsync(second, recordID, null);
				await project.CloseAsync();
			}
		}

		[Fact]
		public async Task UpdatedLicenceKeyReachesBothOnlineServices()
		{
			using (var projects = new TestProjects())
			{
				var project = await projects.CreateAsync("Licence", TestProjects.Column("Name"));
				var recordID = (await AddRecordsAsync(project, "Ann"))[0];
				// Ordering by name fixes the column order the value array is matched against: the
				// GUID goes to the first digital_id column and "Available" to the second.
				var digitalIdColumns = (await project.GetProjectConfigurationAsync()).PrimaryTable.Columns.Where(column => column.ColumnName.StartsWith("digital_id")).OrderBy(column => column.ColumnName);
				await project.EditPersonRecordsAsync(new Dictionary<long, RecordModifications> { { recordID, new RecordModifications(null, digitalIdColumns, new object[] { Guid.NewGuid().ToString(), "Available" }) } });
				var revoked = new TaskCompletionSource<bool>();
				// The handler completes on either upload outcome, because the test only waits for
				// the revoke job to finish, not for it to succeed.
				project.DigitalIdJobStatusChanged += (sender, jobID, status, error) => { if (status == DigitalIdJobStatus.UploadFailed || status == DigitalIdJobStatus.UploadConfirmed) revoked.TrySetResult(true); };

				// The key is changed before any online call, so both the status-check revoke and
				// the digital-ID revoke must use it.
				project.UpdateLicenseKey("new-key");
				await project.ResumeDigitalIdJobProcessingAsync();
				await project.RevokeStatusChecksAsync(new[] { recordID });
				// The status-check revoke is awaited directly, so the key it used can be checked
				// at once.
				Assert.Equal("new-key", projects.OnlineService.LastLicenseKey);
				// One revoke job comes back for the one record. Its upload runs in the background,
				// hence the wait that follows.
				Assert.Single(await project.RevokeDigitalIdsAsync(new[] { recordID }, DigitalIdType.PDF));
				// Gives the background job up to 10 seconds. Assert.Same fails if the delay
				// finishes first.
				Assert.Same(revoked.Task, await Task.WhenAny(revoked.Task, Task.Delay(10000)));
				Assert.Equal("new-key", projects.OnlineService.LastLicenseKey);
				await project.CloseAsync();
			}
		}

		[Fact]
		public async Task OpeningAVersion1_10_1ProjectMigratesItToTheCurrentVersion()
		{
			using (var projects = new TestProjects())
			{
				var project = await projects.CreateAsync("Old", TestProjects.Column("Name"));
				var recordID = (await AddRecordsAsync(project, "Ann"))[0];
				await project.CloseAsync();
				// The project is closed, so its database file can be edited directly.
				var database = Path.Combine(projects.Folder, "Old", "project.db");
				var documentID = Guid.NewGuid();
				// Turns the current schema back into its 1.10.1 shape. It drops the later tables,
				// the later person columns and their data_column rows. It also puts the record's
				// digital ID into the Preparing state and stamps the old version.
				Sql(database, "DROP TABLE status_check_bindings", "DROP TABLE status_check_jobs", "DROP TABLE digital_id_jobs", "DROP TABLE print_jobs", "DROP TABLE status_check_comparison_data",
					"ALTER TABLE person DROP COLUMN managed_credential_id", "ALTER TABLE person DROP COLUMN managed_credential_status", "ALTER TABLE person DROP COLUMN status_check_expiry",
					"ALTER TABLE person DROP COLUMN status_check_url", "ALTER TABLE person DROP COLUMN status_check_out_of_date",
					"DELETE FROM data_column WHERE column_name LIKE 'managed_credential%' OR column_name LIKE 'status_check%'",
					$"UPDATE person SET digital_id = '{documentID}', digital_id_status = 'Preparing'", "UPDATE meta_data SET value = '1.10.1' WHERE name = 'db_version'");

				// Opening has to bring the database from 1.10.1 forward before the project can be
				// used.
				project = await projects.Store.OpenProjectAsync("Old");

				var configuration = await project.GetProjectConfigurationAsync();
				var columns = configuration.PrimaryTable.Columns.Select(column => column.ColumnName).ToArray();
				Assert.Contains("managed_credential_id", columns);
				Assert.Contains("status_check_url", columns);
				var record = (await project.GetPersonRecordsAsync(new[] { recordID })).Single();
				// After migration, both status columns read None, including digital_id_status,
				// which was Preparing, and Name is untouched.
				Assert.Equal(("Ann", "None", "None"), (record["Name"], record["managed_credential_status"], record["digital_id_status"]));
				// The stored version is raised to 1.13 once migration has finished.
				Assert.Equal("1.13", Sql(database, "SELECT value FROM meta_data WHERE name = 'db_version'"));
				// The digital ID that was being prepared became a job, and the rebuilt person table keeps its version and timestamp triggers.
				Assert.Equal(documentID, (await project.GetDigitalIdJobInfoAsync(recordID, DigitalIdJobType.CreateDigitalID)).DocumentID);
				var name = configuration.PrimaryTable.Columns.Single(column => column.ColumnName == "Name");
				// Editing with the record's current version succeeds and moves the version on. The
				// second edit, with the same now-stale version, is therefore refused.
				Assert.True(await project.EditPersonRecordsAsync(new Dictionary<long, RecordModifications> { [recordID] = new RecordModifications(record.Version, name, "Anna") }));
				Assert.False(await project.EditPersonRecordsAsync(new Dictionary<long, RecordModifications> { [recordID] = new RecordModifications(record.Version, name, "Anne") }));
				var added = (await AddRecordsAsync(project, "Bob"))[0];
				// A NULL created_at would come back as DBNull.Value, so any other value means the
				// insert trigger fired.
				Assert.NotEqual(DBNull.Value, Sql(database, "SELECT created_at FROM person WHERE id = " + added));
				// The rebuilt layout and cci_bindings tables keep their timestamp and version triggers too.
				Assert.Equal(6L, Sql(database, "SELECT count(*) FROM sqlite_master WHERE type = 'trigger' AND tbl_name IN ('layout', 'cci_bindings')"));
				await project.CloseAsync();
			}
		}

		[Fact]
		public async Task OpeningANewerOrUnmigratableProjectFails()
		{
			using (var projects = new TestProjects())
			{
				await (await projects.CreateAsync("Newer", TestProjects.Column("Name"))).CloseAsync();
				await (await projects.CreateAsync("Broken", TestProjects.Column("Name"))).CloseAsync();
				var broken = Path.Combine(projects.Folder, "Broken", "project.db");
				// Newer carries a version above the supported one. Broken is the current schema
				// labelled 1.11, so migrating it from 1.11 fails.
				Sql(Path.Combine(projects.Folder, "Newer", "project.db"), "UPDATE meta_data SET value = '1.14' WHERE name = 'db_version'");
				Sql(broken, "UPDATE meta_data SET value = '1.11' WHERE name = 'db_version'");

				Assert.Equal(ProjectStoreError.UnsupportedProjectVersion, (await Assert.ThrowsAsync<ProjectStoreException>(() => projects.Store.OpenProjectAsync("Newer"))).Error);
				Assert.Equal(ProjectStoreError.ProjectDatabaseMigrationError, (await Assert.ThrowsAsync<ProjectStoreException>(() => projects.Store.OpenProjectAsync("Broken"))).Error);
				// The failed migration leaves the stored version as it was.
				Assert.Equal("1.11", Sql(broken, "SELECT value FROM meta_data WHERE name = 'db_version'"));
			}
		}

		/// <summary>
		/// Runs the statements in order on a fresh connection to the file and returns
		/// ExecuteScalar's result for the last one. That result is the first column of the first
		/// row, DBNull.Value for a NULL, or null when the statement yields no rows.
		/// </summary>
		private static object Sql(string database, params string[] statements)
		{
			using (var connection = new SQLiteConnection("Data Source=" + database))
			{
				connection.Open();
				return statements.Select(statement => new SQLiteCommand(statement, connection).ExecuteScalar()).ToArray().Last();
			}
		}

		/// <summary>
		/// Adds one record per name, filling only Name, and returns the new IDs in the order of the
		/// names. Each record is passed with ID and version 0, and its ID comes back from
		/// AddPersonRecordAsync.
		/// </summary>
		private static async Task<long[]> AddRecordsAsync(IProject project, params string[] names)
		{
			var nameColumn = (await project.GetProjectConfigurationAsync()).PrimaryTable.Columns.Single(column => column.ColumnName == "Name");
			var ids = new List<long>();
			foreach (var name in names)
			{
				ids.Add((await project.AddPersonRecordAsync(new PersonRecord(0, 0, new PersonRecordDefinition(new[] { nameColumn }), new object[] { name }), null, null)).Value);
			}
			return ids.ToArray();
		}
	}
}
