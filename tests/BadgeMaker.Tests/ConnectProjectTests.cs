/*
 * Drives a Connect project whose person records join a people table and a details table in the
 * MariaDB test database with the project's own local person table. Each test gets fresh tables:
 * the field initializers create them, the constructor seeds Ann (P1, with a Sales details row) and
 * Bob (P2, with none), and Dispose drops them after disposing the TestProjects helper. CreateAsync
 * builds the configuration and lets a test swap in image sources, triggers and card designs. It
 * then stores the project, closes it and reopens it by name, so every assertion runs against the
 * configuration as loaded back. The small helpers look columns up on that reopened configuration,
 * read values by record ID and compare images as PNG bytes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BadgeMaker.Configuration;
using Data.DataStores.Querying;
using Xunit;
using ImageFormat = BadgeMaker.Configuration.ImageFormat;

namespace BadgeMaker.Tests
{
	/// <summary>Connect projects over two MariaDB tables: people (string key) and details, linked to people.</summary>
	public sealed class ConnectProjectTests : IDisposable
	{
		private readonly TestProjects _projects = new TestProjects();
		/// <summary>
		/// Field initializers run before the constructor body, so both tables exist by the time it
		/// inserts rows; photo_file holds the name that the Path image source turns into a file
		/// name.
		/// </summary>
		private readonly string _people = TestDatabase.CreateTable("(code VARCHAR(20) PRIMARY KEY, name VARCHAR(50), badge VARCHAR(20), photo_file VARCHAR(100))");
		/// <summary>
		/// person_code holds the value of whichever people column _detailsLink names; signature
		/// serves the Blob image source and prints serves the AddValue trigger.
		/// </summary>
		private readonly string _details = TestDatabase.CreateTable("(person_code VARCHAR(20) PRIMARY KEY, department VARCHAR(50), signature LONGBLOB, prints INT)");
		private const BiometricImageType Photo = BiometricImageType.PassportPhoto, Signature = BiometricImageType.Signature;
		private readonly OrderTerm _byName;
		/// <summary>The column of people that details link to.</summary>
		private string _detailsLink = "code";

		public ConnectProjectTests()
		{
			// A field initializer cannot read another instance field, so the order term over the
			// people table's name column is built here.
			_byName = new OrderTerm(new Identifier(_people, "name"));
			// Only P1 gets a details row, so every read of Bob's details columns goes through a
			// missing joined row.
			TestDatabase.Execute($"INSERT INTO {_people} VALUES ('P1', 'Ann', 'B1', 'ann'), ('P2', 'Bob', 'B2', 'bob'); INSERT INTO {_details} VALUES ('P1', 'Sales', NULL, NULL)");
		}

		public void Dispose()
		{
			// The project store is disposed first, and then the tables it read are dropped.
			_projects.Dispose();
			TestDatabase.Execute($"DROP TABLE {_people}; DROP TABLE {_details}");
		}

		/// <summary>Creates and opens the project a caller configures over the tables, the local person table linked to people.</summary>
		private async Task<IProject> CreateAsync(Func<ColumnConfiguration[], ImageSourceConfiguration[]> imageSources = null, Func<ColumnConfiguration[], Trigger[]> triggers = null, params CardDesignInfo[] cardDesigns)
		{
			var code = TestProjects.Column("code");
			// people is the only table given true as its third argument, and
			// ConnectProjectOpensOverExistingTables checks that it becomes the primary table; its
			// link column is null.
			var people = new TableConfiguration(0, new Identifier(_people), true, TablePermissions.All, new[] { code, TestProjects.Column("name"), TestProjects.Column("badge"), TestProjects.Column("photo_file") }, code, null);
			var personCode = TestProjects.Column("person_code");
			// details links to the people column named by _detailsLink, which is read at call
			// time, so a test must set that field before calling CreateAsync.
			var details = new TableConfiguration(0, new Identifier(_details), false, TablePermissions.All, new[] { personCode, TestProjects.Column("department"), TestProjects.Column("signature", ColumnType.Binary), TestProjects.Column("prints", ColumnType.Integer) }, personCode, people.Columns.Single(column => column.ColumnName == _detailsLink));
			// The local person table is taken from a default configuration, where Single requires
			// exactly one data source with one table, and is rebuilt to link to people's code
			// column.
			var local = Project.CreateProjectConfiguration().DataSources.Single().Tables.Single();
			local = new TableConfiguration(0, local.TableName, false, TablePermissions.All, local.Columns, local.PrimaryColumn, code);
			// Columns of all three tables are offered to the image-source and trigger callbacks,
			// so either callback can pick a local or an external column by name.
			var columns = people.Columns.Concat(details.Columns).Concat(local.Columns).ToArray();
			// Only the triggers come from the test; the other settings copied into the
			// configuration below come from this default configuration.
			var defaults = Project.CreateProjectConfiguration("Connect", null, null, null, triggers?.Invoke(columns));
			// Without a callback, the photo and signature go to the photo_id and signature_id
			// columns, which only the local table can supply, since neither MariaDB table has
			// them.
			var configuration = new ProjectConfiguration("Connect", Guid.NewGuid(), new[] { new DataSourceConfiguration(0, DatabaseType.LocalProject, new[] { local }), TestDatabase.MySql(null, people, details) },
				imageSources?.Invoke(columns) ?? new[] { ImageSource(columns, Photo, "photo_id", ImageSourceType.Local), ImageSource(columns, Signature, "signature_id", ImageSourceType.Local) },
				defaults.Triggers.Values.SelectMany(t => t), cardDesigns, defaults.CardDesignLinkConfiguration, defaults.CCIs, defaults.StandAloneEncodingConfiguration,
				defaults.DetailViewConfiguration, defaults.GalleryViewConfiguration, defaults.BiometricSettings, defaults.DigitalIdConfiguration, defaults.StatusCheckConfiguration);
			// Each card design gets an archive holding a one-sided 204 by 324 design with one
			// empty front layer; ToDictionary throws if two designs share a name.
			var archives = cardDesigns.SelectMany(d => _projects.Archive(d.Name, $"<cardDesign name=\"{d.Name}\" width=\"204\" height=\"324\"><front><layer /></front></cardDesign>")).ToDictionary(a => a.Key, a => a.Value);
			// Creating, closing and reopening the project makes the tests read the configuration
			// the store saved, including the MySQL password.
			await (await _projects.Store.CreateProjectAsync(configuration, archives, TestProjects.NoFiles)).CloseAsync();
			return await _projects.Store.OpenProjectAsync("Connect");
		}

		private static ImageSourceConfiguration ImageSource(ColumnConfiguration[] columns, BiometricImageType imageType, string column, ImageSourceType sourceType, string prefix = null)
		{
			// The prefix is the folder for a Path source and the base address for a Url source;
			// with Path, a record's column value plus ".png" names the file, so the value ann
			// gives ann.png.
			return new ImageSourceConfiguration(0, imageType, ImageFormat.Png, 1013, columns.Single(c => c.ColumnName == column), sourceType, ImageSourcePermissions.All, prefix, ".png");
		}

		private static async Task<ColumnConfiguration> ColumnAsync(IProject project, string name)
		{
			// Columns are looked up on the reopened configuration, so tests index records with the
			// project's own ColumnConfiguration objects rather than those built in CreateAsync.
			return (await project.GetProjectConfigurationAsync()).PersonRecordDefinition.Properties.Single(column => column.ColumnName == name);
		}

		private static async Task<PersonRecord> RecordAsync(IProject project, string code, string name, string department = null)
		{
			// code and name belong to people and department to details, so adding such a record
			// writes to both external tables.
			var record = new PersonRecord(0, 0, (await project.GetProjectConfigurationAsync()).PersonRecordDefinition);
			record[await ColumnAsync(project, "code")] = code;
			record[await ColumnAsync(project, "name")] = name;
			record[await ColumnAsync(project, "department")] = department;
			return record;
		}

		private static async Task<object[]> ValuesAsync(IProject project, string column, IEnumerable<long> ids)
		{
			var property = await ColumnAsync(project, column);
			// Values come back in the order GetPersonRecordsAsync returns them, and an ID with no
			// record, such as a deleted one, adds nothing, which is why three IDs can yield two
			// names.
			return (await project.GetPersonRecordsAsync(ids)).Select(record => record[property]).ToArray();
		}

		private static async Task<long[]> IdsAsync(IProject project, Operation filter = null, OrderTerm order = null)
		{
			// The IDs come in the data view's order, which the filter and order term decide.
			return (await project.GetDataViewAsync(filter, order)).RecordInfos.Select(info => info.ID).ToArray();
		}

		private static Task<bool> EditAsync(IProject project, long id, long? version, ColumnConfiguration column, object value)
		{
			// A null version edits unconditionally; a given version makes the edit conditional,
			// and a stale one makes the call return false instead of throwing.
			return project.EditPersonRecordsAsync(new Dictionary<long, RecordModifications> { [id] = new RecordModifications(version, column, value) });
		}

		/// <summary>
		/// The images are 4 by 4 pictures compared as whole PNG byte arrays, so equality means the
		/// stored bytes came back unchanged.
		/// </summary>
		private static MemoryStream Image(Color color) => TestProjects.Picture(color, null, 4, 4);

		private static byte[] Png(Color color) => Image(color).ToArray();

		private static async Task<byte[]> ImageAsync(IProject project, long id, BiometricImageType imageType)
		{
			var stream = await project.GetBiometricImageAsync(id, imageType);
			// A missing image gives a null stream and so null, which the Assert.Null checks rely
			// on.
			return stream == null ? null : new BinaryReader(stream).ReadBytes((int)stream.Length);
		}

		[Fact]
		public async Task ConnectProjectOpensOverExistingTables()
		{
			var project = await CreateAsync();
			var configuration = await project.GetProjectConfigurationAsync();
			var external = configuration.DataSources.Single(dataSource => dataSource.DatabaseType == DatabaseType.MySQL);

			Assert.Equal(_people, configuration.PrimaryTable.TableName.Name);
			// The external data source keeps the test password through creating, closing and
			// reopening the project.
			Assert.Equal(TestDatabase.Password, external.Password);
			// From the primary table, the only linked table on the MySQL source is details.
			Assert.Equal(_details, configuration.GetLinkedTables(configuration.PrimaryTable, false).Single(table => table.DataSource == external).TableName.Name);
			// Records listed while a table is away fail; once it is back, they are read.
			TestDatabase.Execute($"RENAME TABLE {_details} TO {_details}_away");
			await Assert.ThrowsAsync<ProjectException>(() => IdsAsync(project));
			TestDatabase.Execute($"RENAME TABLE {_details}_away TO {_details}");
			var ids = await IdsAsync(project, null, new OrderTerm(_byName.Expression, OrderDirection.Descending));
			Assert.Equal(new object[] { "Bob", "Ann" }, await ValuesAsync(project, "name", ids));
			// Descending by name gives Bob, then Ann; Bob has no details row, so his department is
			// null while Ann's is Sales.
			Assert.Equal(new object[] { null, "Sales" }, await ValuesAsync(project, "department", ids));
		}

		[Fact]
		public async Task ARecordWhoseLinkColumnIsEmptyIsListedAndRead()
		{
			// Details linked through the badge, which Cid leaves empty.
			_detailsLink = "badge";
			// Cid's badge is NULL, and the one details row now points at Ann's badge B1, so only
			// Ann joins a details row.
			TestDatabase.Execute($"INSERT INTO {_people} VALUES ('P3', 'Cid', NULL, NULL); UPDATE {_details} SET person_code = 'B1'");
			var project = await CreateAsync();
			var ids = await IdsAsync(project, null, _byName);
			Assert.Equal(new object[] { "Ann", "Bob", "Cid" }, await ValuesAsync(project, "name", ids));
			// Cid is still listed in name order with nothing to link through, and like Bob he
			// reads null for department.
			Assert.Equal(new object[] { "Sales", null, null }, await ValuesAsync(project, "department", ids));
		}

		[Fact]
		public async Task RecordsAreAddedEditedDeletedAndViewedAndStaleEditsRefused()
		{
			var project = await CreateAsync();
			// AddPersonRecordAsync answers a nullable ID; Cid is added on his own, while Dan and
			// Eve are added in one bulk call, Eve without a department.
			var cid = (await project.AddPersonRecordAsync(await RecordAsync(project, "P3", "Cid", "Ops"), null, null, null)).Value;
			var added = (await project.AddPersonRecordsAsync(new[] { await RecordAsync(project, "P4", "Dan", "Ops"), await RecordAsync(project, "P5", "Eve") }, null)).Select(id => id.Value).ToArray();
			var department = await ColumnAsync(project, "department");
			// One call whose records change columns of different tables.
			Assert.True(await project.EditPersonRecordsAsync(new Dictionary<long, RecordModifications> { [added[0]] = new RecordModifications(null, department, "Dev"), [cid] = new RecordModifications(null, await ColumnAsync(project, "name"), "Cy") }));
			// Eve is deleted, so her ID later yields no record.
			Assert.True(await project.DeletePersonRecordsAsync(new[] { added[1] }));
			var version = (await project.GetPersonRecordsAsync(new[] { cid })).Single().Version;
			// The version read just before is current, so this edit succeeds; reusing the same
			// version right after is refused with false.
			Assert.True(await EditAsync(project, cid, version, department, "Ops"));
			Assert.False(await EditAsync(project, cid, version, department, "Stale"));

			// Three IDs give two names: Cid renamed to Cy, then Dan, and nothing for the deleted
			// Eve.
			Assert.Equal(new object[] { "Cy", "Dan" }, await ValuesAsync(project, "name", new[] { cid, added[0], added[1] }));
			// Cid's department is Ops from the versioned edit, not Stale, and Dan's is Dev from
			// the multi-record edit.
			Assert.Equal(new object[] { "Ops", "Dev" }, await ValuesAsync(project, "department", new[] { cid, added[0] }));
			var filter = Operation.Or(Operation.Equal(new Identifier(_details, "department"), "Dev"), Operation.Equal(new Identifier(_people, "name"), "Ann"));
			// The OR filter mixes a details column with a people column and matches Dan and Ann,
			// listed in descending name order.
			Assert.Equal(new object[] { "Dan", "Ann" }, await ValuesAsync(project, "name", await IdsAsync(project, filter, new OrderTerm(_byName.Expression, OrderDirection.Descending))));
			Assert.Equal(new object[] { "Ann", "Bob", "Cy", "Dan" }, await ValuesAsync(project, "name", await IdsAsync(project, null, _byName)));
			// BeginsWith "C" finds only Cy, since Cid's name was changed.
			Assert.Equal(new object[] { "Cy" }, await ValuesAsync(project, "name", await IdsAsync(project, Operation.BeginsWith(new Identifier(_people, "name"), "C"))));
			var view = await project.GetDataViewAsync(new[] { added[0], cid });
			// A view built from an ID list holds just those records; they are sorted by ID here
			// because the view's order is not asserted.
			Assert.Equal(new[] { cid, added[0] }, (await view.GetPersonRecordsAsync(new Selection(0, 10))).Select(record => record.ID).OrderBy(id => id));
		}

		[Fact]
		public async Task DistinctAndDuplicateValuesComeFromTheExternalColumn()
		{
			TestDatabase.Execute($"INSERT INTO {_people} VALUES ('P3', 'Cid', 'B1', NULL)");
			var project = await CreateAsync();
			var badge = await ColumnAsync(project, "badge");
			// Cid shares Ann's badge B1, so the distinct values are B1 and B2 (sorted here, since
			// their order is not asserted) and B1 is the one duplicate.
			Assert.Equal(new object[] { "B1", "B2" }, (await project.GetDistinctValuesAsync(badge)).OrderBy(value => value));
			Assert.Equal(new object[] { "B1" }, await project.GetDuplicateValuesAsync(badge));

			// A column of a data source that the project does not hold yet, as while the caller edits the configuration.
			var name = TestProjects.Column("name");
			TestDatabase.MySql(null, new TableConfiguration(0, new Identifier(_people), true, TablePermissions.Read, new[] { name }, name, null));
			// people now has three names (Ann, Bob, Cid), and the limit of 2 returns Ann and Bob
			// for a column whose table configuration was only wrapped in a new MySQL data source
			// and never added to the project.
			Assert.Equal(new object[] { "Ann", "Bob" }, await project.GetDistinctValuesAsync(name, 2));
		}

		[Fact]
		public async Task CreateRecordTriggersRunOnSingleAndBulkAddAndOthersOnRequest()
		{
			// The department counter starts at 1 and runs when a record is created; the badge
			// constant and the prints increment run only after printing.
			var project = await CreateAsync(null, columns => new[]
			{
				new Trigger(0, columns.Single(column => column.ColumnName == "department"), TriggerCondition.AfterCreateNewRecord, TriggerAction.SetCounterValue) { Value = 1 },
				new Trigger(0, columns.Single(column => column.ColumnName == "badge"), TriggerCondition.AfterPrinting, TriggerAction.SetConstantValue) { ConstantValue = "Printed" },
				new Trigger(0, columns.Single(column => column.ColumnName == "prints"), TriggerCondition.AfterPrinting, TriggerAction.AddValue) { Value = 1 }
			});
			var single = (await project.AddPersonRecordAsync(await RecordAsync(project, "P3", "Cid"), null, null, null)).Value;
			var bulk = (await project.AddPersonRecordsAsync(new[] { await RecordAsync(project, "P4", "Dan") }, null)).Single().Value;
			// Passing false as the third argument adds Eve without running the creation trigger.
			var skipped = (await project.AddPersonRecordsAsync(new[] { await RecordAsync(project, "P5", "Eve") }, null, false)).Single().Value;
			var ann = (await IdsAsync(project, Operation.Equal(new Identifier(_people, "name"), "Ann"))).Single();
			// The AfterPrinting triggers are applied on request, to Ann and Cid only.
			Assert.True(await project.ApplyTriggersAsync(TriggerCondition.AfterPrinting, new[] { ann, single }));

			// The counter gives Cid 1 and Dan 2 across separate add calls, leaves Eve null, and
			// does not touch Ann's existing Sales.
			Assert.Equal(new object[] { "1", "2", null, "Sales" }, await ValuesAsync(project, "department", new[] { single, bulk, skipped, ann }));
			Assert.Equal(new object[] { "Printed", null, null, "Printed" }, await ValuesAsync(project, "badge", new[] { single, bulk, skipped, ann }));
			// prints starts as NULL for Ann and Cid, and adding 1 yields 1; values are compared as
			// strings, whatever numeric type the integer column reads back as.
			Assert.Equal(new[] { "1", null, null, "1" }, (await ValuesAsync(project, "prints", new[] { single, bulk, skipped, ann })).Select(value => value?.ToString()));
		}

		[Fact]
		public async Task RecordsLinkToACardDesign()
		{
			var project = await CreateAsync(null, null, new CardDesignInfo(0, DateTime.Now, new byte[0], "Staff", null, null, PrintEncodingBehavior.Encode, true, false, false, false, false,
				new ValidityPeriod(1, DateUnit.Years), ManagedCredentialUpdateBehavior.ExtendValidityPeriod, new DataBinding[0], new CardDesignEncryptionKey[0]));
			// The design ID is read back from the reopened configuration, where the store assigned
			// it.
			var designID = (await project.GetProjectConfigurationAsync()).CardDesigns.Single().ID;
			var ids = await IdsAsync(project);
			var cardsUpdated = new List<long?>();
			// The handler records the card-design ID that each call reports, which is null when
			// records are unlinked.
			project.CardsUpdated += (sender, recordIDs, cardDesignID) => cardsUpdated.Add(cardDesignID);

			// The first record, listed twice, gets two card rows.
			Assert.True(await project.LinkPersonRecordsToCardDesignAsync(ids.Concat(ids.Take(1)), designID));
			// After the first link, both records' entries in the data view carry the design.
			Assert.Equal(new long?[] { designID, designID }, (await project.GetDataViewAsync(null, null)).RecordInfos.Select(info => info.CardDesignID));
			Assert.True(await project.LinkPersonRecordsToCardDesignAsync(ids.Skip(1), null));
			// Unlinking every record but the first leaves the first one linked.
			Assert.Equal(new long?[] { designID, null }, (await project.GetDataViewAsync(null, null)).RecordInfos.Select(info => info.CardDesignID));
			// A record without a card design is unlinked as well.
			Assert.True(await project.LinkPersonRecordsToCardDesignAsync(ids.Skip(1), null));
			// Three link calls raise three events, including the unlink that found no design to
			// remove.
			Assert.Equal(new long?[] { designID, null, null }, cardsUpdated);

			// While the configuration fails to load (a local table away for a moment), each call reports the load's error.
			_projects.Sql("Connect", "ALTER TABLE triggers RENAME TO triggers_away");
			// GetProjectConfigurationAsync still answers after the rename, while the update and
			// link calls below fail.
			var design = (await project.GetProjectConfigurationAsync()).CardDesigns.Single();
			await Assert.ThrowsAsync<ProjectException>(() => project.UpdateCardDesignAsync(design, _projects.Archive("Staff", "<cardDesign name=\"Staff\" width=\"204\" height=\"324\"><front><layer /></front></cardDesign>")["Staff"]));
			// The link call must report DatabaseQueryError; the update above is only checked for
			// throwing ProjectException.
			Assert.Equal(ProjectError.DatabaseQueryError, (await Assert.ThrowsAsync<ProjectException>(() => project.LinkPersonRecordsToCardDesignAsync(ids, designID))).Error);
			_projects.Sql("Connect", "ALTER TABLE triggers_away RENAME TO triggers");
		}

		[Fact]
		public async Task LocalPhotoAndSignatureAreKeptApart()
		{
			var project = await CreateAsync();
			var ids = await IdsAsync(project, null, _byName);

			Assert.True(await project.SetBiometricImageAsync(ids[0], Photo, Image(Color.Red)));
			Assert.True(await project.SetBiometricImageAsync(ids[0], Signature, Image(Color.Blue)));
			// Deleting the signature must leave the same record's photo in place.
			Assert.True(await project.DeleteBiometricImageAsync(ids[0], Signature));
			Assert.True(await project.SetBiometricImageAsync(ids[1], Photo, Image(Color.Green)));

			// Ann's photo is still red after her signature was deleted, and Bob's green photo did
			// not overwrite it.
			Assert.Equal(Png(Color.Red), await ImageAsync(project, ids[0], Photo));
			Assert.Null(await ImageAsync(project, ids[0], Signature));
			Assert.Equal(Png(Color.Green), await ImageAsync(project, ids[1], Photo));
		}

		[Fact]
		public async Task ImagesAreKeptInAFolderAndInAnExternalBlobColumn()
		{
			var folder = Directory.CreateDirectory(Path.Combine(_projects.Folder, "photos")).FullName;
			// Photo files go into folder under names taken from people.photo_file, and signatures
			// go into the LONGBLOB signature column of details.
			var project = await CreateAsync(columns => new[] { ImageSource(columns, Photo, "photo_file", ImageSourceType.Path, folder), ImageSource(columns, Signature, "signature", ImageSourceType.Blob) });
			var ids = await IdsAsync(project, null, _byName);

			Assert.True(await project.SetBiometricImageAsync(ids[0], Photo, Image(Color.Red)));
			Assert.True(await project.SetBiometricImageAsync(ids[0], Signature, Image(Color.Blue)));
			// Bob has no details row, yet his signature is set and read back, so setting it works
			// where the joined row is missing.
			Assert.True(await project.SetBiometricImageAsync(ids[1], Signature, Image(Color.Green)));
			// Ann's photo_file value is ann, so her photo lands in folder as ann.png.
			Assert.Equal(Png(Color.Red), File.ReadAllBytes(Path.Combine(folder, "ann.png")));
			Assert.Equal(Png(Color.Red), await ImageAsync(project, ids[0], Photo));
			Assert.Equal(Png(Color.Blue), await ImageAsync(project, ids[0], Signature));
			Assert.Equal(Png(Color.Green), await ImageAsync(project, ids[1], Signature));

			Assert.True(await project.DeleteBiometricImageAsync(ids[0], Photo));
			Assert.True(await project.DeleteBiometricImageAsync(ids[0], Signature));
			// Deleting the photo removes the file itself.
			Assert.False(File.Exists(Path.Combine(folder, "ann.png")));
			Assert.Null(await ImageAsync(project, ids[0], Photo));
			Assert.Null(await ImageAsync(project, ids[0], Signature));
		}

		[Fact]
		public async Task UrlImageSourceIsReadOnly()
		{
			// Photos are read from a Url source over photo_file, while the signature stays local.
			var project = await CreateAsync(columns => new[] { ImageSource(columns, Photo, "photo_file", ImageSourceType.Url, "http://127.0.0.1:9/"), ImageSource(columns, Signature, "signature_id", ImageSourceType.Local) });
			var id = (await IdsAsync(project))[0];

			// Both writing and deleting through the Url source fail with ImageSourceReadOnly.
			Assert.Equal(ProjectError.ImageSourceReadOnly, (await Assert.ThrowsAsync<ProjectException>(() => project.SetBiometricImageAsync(id, Photo, Image(Color.Red)))).Error);
			Assert.Equal(ProjectError.ImageSourceReadOnly, (await Assert.ThrowsAsync<ProjectException>(() => project.DeleteBiometricImageAsync(id, Photo))).Error);
		}
	}
}
