using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BadgeMaker.Configuration;
using Data.DataStores.Querying;
using Xunit;

namespace BadgeMaker.Tests
{
	/// <summary>Connect projects over two MariaDB tables: people (string key) and its linked details table.</summary>
	public sealed class ConnectProjectTests : IDisposable
	{
		private readonly TestProjects _projects = new TestProjects();
		private readonly string _people = TestDatabase.CreateTable("(code VARCHAR(20) PRIMARY KEY, name VARCHAR(50), badge VARCHAR(20), photo_file VARCHAR(100))");
		private readonly string _details;

		public ConnectProjectTests()
		{
			_details = TestDatabase.CreateTable("(person_code VARCHAR(20) PRIMARY KEY, department VARCHAR(50), signature LONGBLOB)");
			TestDatabase.Execute($"INSERT INTO {_people} VALUES ('P1', 'Ann', 'B1', 'ann'), ('P2', 'Bob', 'B2', 'bob'); INSERT INTO {_details} VALUES ('P1', 'Sales', NULL)");
		}

		public void Dispose()
		{
			_projects.Dispose();
			TestDatabase.Execute($"DROP TABLE {_people}; DROP TABLE {_details}");
		}

		/// <summary>The project configuration a caller builds over the two tables, with the local person table linked to people.</summary>
		private ProjectConfiguration Configuration(Func<ColumnConfiguration[], ImageSourceConfiguration[]> imageSources = null, Func<ColumnConfiguration[], Trigger[]> triggers = null, params CardDesignInfo[] cardDesigns)
		{
			var code = TestProjects.Column("code");
			var people = new TableConfiguration(0, new Identifier(_people), true, TablePermissions.All, new[] { code, TestProjects.Column("name"), TestProjects.Column("badge"), TestProjects.Column("photo_file") }, code, null);
			var personCode = TestProjects.Column("person_code");
			var details = new TableConfiguration(0, new Identifier(_details), false, TablePermissions.All, new[] { personCode, TestProjects.Column("department"), TestProjects.Column("signature", ColumnType.Binary) }, personCode, code);
			var local = Project.CreateProjectConfiguration("Connect").DataSources.Single().Tables.Single();
			var localTable = new TableConfiguration(0, local.TableName, false, TablePermissions.All, local.Columns, local.PrimaryColumn, code);
			var columns = people.Columns.Concat(details.Columns).Concat(localTable.Columns).ToArray();
			var defaults = Project.CreateProjectConfiguration("Connect", null, null, null, triggers?.Invoke(columns));
			var images = imageSources?.Invoke(columns) ?? new[]
			{
				new ImageSourceConfiguration(0, BiometricImageType.PassportPhoto, ImageFormat.Png, 1013, columns.Single(column => column.ColumnName == "photo_id"), ImageSourceType.Local, ImageSourcePermissions.All, null, null),
				new ImageSourceConfiguration(0, BiometricImageType.Signature, ImageFormat.Png, 1013, columns.Single(column => column.ColumnName == "signature_id"), ImageSourceType.Local, ImageSourcePermissions.All, null, null)
			};
			return new ProjectConfiguration("Connect", Guid.NewGuid(),
				new[] { new DataSourceConfiguration(0, DatabaseType.LocalProject, new[] { localTable }), TestDatabase.MySql(null, people, details) },
				images, defaults.Triggers.Values.SelectMany(t => t), cardDesigns, defaults.CardDesignLinkConfiguration, defaults.CCIs, defaults.StandAloneEncodingConfiguration,
				defaults.DetailViewConfiguration, defaults.GalleryViewConfiguration, defaults.BiometricSettings, defaults.DigitalIdConfiguration, defaults.StatusCheckConfiguration);
		}

		private async Task<IProject> CreateAsync(Func<ColumnConfiguration[], ImageSourceConfiguration[]> imageSources = null, Func<ColumnConfiguration[], Trigger[]> triggers = null, params CardDesignInfo[] cardDesigns)
		{
			var archives = new Dictionary<string, Stream>();
			foreach (var cardDesign in cardDesigns)
			{
				var scd = Path.Combine(_projects.Folder, "designs", cardDesign.Name, cardDesign.Name + ".scd");
				Directory.CreateDirectory(Path.GetDirectoryName(scd));
				File.WriteAllText(scd, $"<cardDesign name=\"{cardDesign.Name}\" width=\"204\" height=\"324\"><front><layer /></front></cardDesign>");
				archives[cardDesign.Name] = Design.Rendering.Utilities.CardDesignPacker.Pack(scd, false);
			}
			await (await _projects.Store.CreateProjectAsync(Configuration(imageSources, triggers, cardDesigns), archives, new Dictionary<string, Stream>())).CloseAsync();
			return await _projects.Store.OpenProjectAsync("Connect");
		}

		private static ColumnConfiguration Column(ProjectConfiguration configuration, string name)
		{
			return configuration.DataSources.SelectMany(dataSource => dataSource.Tables).SelectMany(table => table.Columns).Single(column => column.ColumnName == name);
		}

		private static PersonRecord Record(ProjectConfiguration configuration, string code, string name, string department)
		{
			var record = new PersonRecord(0, 0, configuration.PersonRecordDefinition);
			record[Column(configuration, "code")] = code;
			record[Column(configuration, "name")] = name;
			record[Column(configuration, "department")] = department;
			return record;
		}

		private static MemoryStream Png(System.Drawing.Color color)
		{
			var stream = new MemoryStream();
			using (var bitmap = new System.Drawing.Bitmap(4, 4))
			{
				System.Drawing.Graphics.FromImage(bitmap).Clear(color);
				bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
			}
			stream.Position = 0;
			return stream;
		}

		private static async Task<byte[]> ImageAsync(IProject project, long recordID, BiometricImageType imageType)
		{
			var image = new MemoryStream();
			var stream = await project.GetBiometricImageAsync(recordID, imageType);
			if (stream == null)
			{
				return null;
			}
			stream.CopyTo(image);
			return image.ToArray();
		}

		private static ImageSourceConfiguration ImageSource(ColumnConfiguration[] columns, BiometricImageType imageType, string column, ImageSourceType sourceType, string prefix = null, string postfix = null)
		{
			return new ImageSourceConfiguration(0, imageType, ImageFormat.Png, 1013, columns.Single(c => c.ColumnName == column), sourceType, ImageSourcePermissions.All, prefix, postfix);
		}

		private static async Task<string[]> NamesAsync(IProjectDataView view)
		{
			return (await view.GetPersonRecordsAsync(new Selection(0, 100))).Select(record => (string)record[record.Definition.Properties.Single(column => column.ColumnName == "name")]).ToArray();
		}

		[Fact]
		public async Task ConnectProjectOpensOverExistingTables()
		{
			var project = await CreateAsync();
			var configuration = await project.GetProjectConfigurationAsync();

			Assert.Equal(_people, configuration.PrimaryTable.TableName.Name);
			var external = configuration.DataSources.Single(dataSource => dataSource.DatabaseType == DatabaseType.MySQL);
			Assert.Equal(TestDatabase.Password, external.Password);
			Assert.Equal(_details, configuration.GetLinkedTables(configuration.PrimaryTable, false).Single(table => table.DataSource == external).TableName.Name);

			var view = await project.GetDataViewAsync(null, new OrderTerm(new Identifier(_people, "name"), OrderDirection.Descending));
			var records = (await view.GetPersonRecordsAsync(new Selection(0, 10))).ToArray();
			Assert.Equal(new object[] { "Bob", "Ann" }, records.Select(record => record[Column(configuration, "name")]));
			Assert.Equal(new object[] { null, "Sales" }, records.Select(record => record[Column(configuration, "department")]));
		}

		[Fact]
		public async Task RecordsAreAddedEditedDeletedAndViewed()
		{
			var project = await CreateAsync();
			var configuration = await project.GetProjectConfigurationAsync();
			var department = Column(configuration, "department");

			var cid = await project.AddPersonRecordAsync(Record(configuration, "P3", "Cid", "Ops"), null, null, null);
			var added = (await project.AddPersonRecordsAsync(new[] { Record(configuration, "P4", "Dan", "Ops"), Record(configuration, "P5", "Eve", null) }, null)).ToArray();
			Assert.True(await project.EditPersonRecordsAsync(new Dictionary<long, RecordModifications> { [added[0].Value] = new RecordModifications(null, department, "Dev") }));
			Assert.True(await project.DeletePersonRecordsAsync(new[] { added[1].Value }));

			var records = (await project.GetPersonRecordsAsync(new[] { cid.Value, added[0].Value, added[1].Value })).ToArray();
			Assert.Equal(new object[] { "Cid", "Dan" }, records.Select(record => record[Column(configuration, "name")]));
			Assert.Equal(new object[] { "Ops", "Dev" }, records.Select(record => record[department]));

			var filter = Operation.Or(Operation.Equal(new Identifier(_details, "department"), "Dev"), Operation.Equal(new Identifier(_people, "name"), "Ann"));
			Assert.Equal(new[] { "Dan", "Ann" }, await NamesAsync(await project.GetDataViewAsync(filter, new OrderTerm(new Identifier(_people, "name"), OrderDirection.Descending))));
			Assert.Equal(new[] { "Ann", "Bob", "Cid", "Dan" }, await NamesAsync(await project.GetDataViewAsync(null, new OrderTerm(new Identifier(_people, "name")))));
			Assert.Equal(new[] { "Cid", "Dan" }, (await NamesAsync(await project.GetDataViewAsync(new[] { added[0].Value, cid.Value }))).OrderBy(name => name));
		}

		[Fact]
		public async Task EditWithStaleRecordVersionIsRefused()
		{
			var project = await CreateAsync();
			var configuration = await project.GetProjectConfigurationAsync();
			var name = Column(configuration, "name");
			var id = (await project.GetDataViewAsync(null, null)).RecordInfos.First().ID;

			Assert.True(await project.EditPersonRecordsAsync(new Dictionary<long, RecordModifications> { [id] = new RecordModifications(null, name, "Al") }));
			var version = (await project.GetPersonRecordsAsync(new[] { id })).Single().Version;
			Assert.True(await project.EditPersonRecordsAsync(new Dictionary<long, RecordModifications> { [id] = new RecordModifications(version, name, "Alf") }));
			Assert.False(await project.EditPersonRecordsAsync(new Dictionary<long, RecordModifications> { [id] = new RecordModifications(version, name, "Stale") }));
			Assert.Equal("Alf", (await project.GetPersonRecordsAsync(new[] { id })).Single()[name]);
		}

		[Fact]
		public async Task DistinctAndDuplicateValuesComeFromTheExternalColumn()
		{
			TestDatabase.Execute($"INSERT INTO {_people} VALUES ('P3', 'Cid', 'B1', NULL)");
			var project = await CreateAsync();
			var badge = Column(await project.GetProjectConfigurationAsync(), "badge");

			Assert.Equal(new object[] { "B1", "B2" }, (await project.GetDistinctValuesAsync(badge)).OrderBy(value => value));
			Assert.Equal(new object[] { "B1" }, await project.GetDuplicateValuesAsync(badge));

			// A column of a data source the project does not hold yet, as when the caller edits the configuration.
			var name = TestProjects.Column("name");
			TestDatabase.MySql(null, new TableConfiguration(0, new Identifier(_people), true, TablePermissions.Read, new[] { name }, name, null));
			Assert.Equal(new object[] { "Ann", "Bob" }, await project.GetDistinctValuesAsync(name, 2));
		}

		[Fact]
		public async Task CreateRecordTriggersRunOnSingleAndBulkAddAndAppliedTriggersOnRequest()
		{
			var project = await CreateAsync(null, columns => new[]
			{
				new Trigger(0, columns.Single(column => column.ColumnName == "department"), TriggerCondition.AfterCreateNewRecord, TriggerAction.SetCounterValue) { Value = 1 },
				new Trigger(0, columns.Single(column => column.ColumnName == "badge"), TriggerCondition.AfterPrinting, TriggerAction.SetConstantValue) { ConstantValue = "Printed" }
			});
			var configuration = await project.GetProjectConfigurationAsync();
			var single = await project.AddPersonRecordAsync(Record(configuration, "P3", "Cid", null), null, null, null);
			var bulk = (await project.AddPersonRecordsAsync(new[] { Record(configuration, "P4", "Dan", null) }, null)).Single();
			var skipped = (await project.AddPersonRecordsAsync(new[] { Record(configuration, "P5", "Eve", null) }, null, false)).Single();
			var ann = (await project.GetDataViewAsync(Operation.Equal(new Identifier(_people, "name"), "Ann"), null)).RecordInfos.Single().ID;
			Assert.True(await project.ApplyTriggersAsync(TriggerCondition.AfterPrinting, new[] { ann, single.Value }));

			var records = (await project.GetPersonRecordsAsync(new[] { single.Value, bulk.Value, skipped.Value, ann })).ToArray();
			Assert.Equal(new object[] { "1", "2", null, "Sales" }, records.Select(record => record[Column(configuration, "department")]));
			Assert.Equal(new object[] { "Printed", null, null, "Printed" }, records.Select(record => record[Column(configuration, "badge")]));
		}

		[Fact]
		public async Task RecordsLinkToACardDesign()
		{
			var design = new CardDesignInfo(0, DateTime.Now, new byte[0], "Staff", null, null, PrintEncodingBehavior.Encode, true, false, false, false, false, new ValidityPeriod(1, DateUnit.Years), ManagedCredentialUpdateBehavior.ExtendValidityPeriod, new DataBinding[0], new CardDesignEncryptionKey[0]);
			var project = await CreateAsync(null, null, design);
			var designID = (await project.GetProjectConfigurationAsync()).CardDesigns.Single().ID;
			var ids = (await project.GetDataViewAsync(null, null)).RecordInfos.Select(info => info.ID).ToArray();

			// The first record listed twice gets two card rows.
			Assert.True(await project.LinkPersonRecordsToCardDesignAsync(ids.Concat(ids.Take(1)), designID));
			Assert.Equal(new long?[] { designID, designID }, (await project.GetDataViewAsync(null, null)).RecordInfos.Select(info => info.CardDesignID));
			Assert.True(await project.LinkPersonRecordsToCardDesignAsync(ids.Skip(1), null));
			Assert.Equal(new long?[] { designID, null }, (await project.GetDataViewAsync(null, null)).RecordInfos.Select(info => info.CardDesignID));
		}

		[Fact]
		public async Task LocalPhotoAndSignatureAreKeptApart()
		{
			var project = await CreateAsync();
			var ids = (await project.GetDataViewAsync(null, new OrderTerm(new Identifier(_people, "name")))).RecordInfos.Select(info => info.ID).ToArray();
			var annPhoto = Png(System.Drawing.Color.Red).ToArray();

			Assert.True(await project.SetBiometricImageAsync(ids[0], BiometricImageType.PassportPhoto, new MemoryStream(annPhoto)));
			Assert.True(await project.SetBiometricImageAsync(ids[0], BiometricImageType.Signature, Png(System.Drawing.Color.Blue)));
			Assert.True(await project.DeleteBiometricImageAsync(ids[0], BiometricImageType.Signature));
			Assert.True(await project.SetBiometricImageAsync(ids[1], BiometricImageType.PassportPhoto, Png(System.Drawing.Color.Green)));

			Assert.Equal(annPhoto, await ImageAsync(project, ids[0], BiometricImageType.PassportPhoto));
			Assert.Null(await ImageAsync(project, ids[0], BiometricImageType.Signature));
			Assert.Equal(Png(System.Drawing.Color.Green).ToArray(), await ImageAsync(project, ids[1], BiometricImageType.PassportPhoto));
		}

		[Fact]
		public async Task ImagesAreKeptInAFolderAndInAnExternalBlobColumn()
		{
			var folder = Path.Combine(_projects.Folder, "photos");
			Directory.CreateDirectory(folder);
			var project = await CreateAsync(columns => new[] { ImageSource(columns, BiometricImageType.PassportPhoto, "photo_file", ImageSourceType.Path, folder, ".png"), ImageSource(columns, BiometricImageType.Signature, "signature", ImageSourceType.Blob) });
			var ids = (await project.GetDataViewAsync(null, new OrderTerm(new Identifier(_people, "name")))).RecordInfos.Select(info => info.ID).ToArray();
			var photo = Png(System.Drawing.Color.Red).ToArray();
			var signature = Png(System.Drawing.Color.Blue).ToArray();

			Assert.True(await project.SetBiometricImageAsync(ids[0], BiometricImageType.PassportPhoto, new MemoryStream(photo)));
			Assert.True(await project.SetBiometricImageAsync(ids[0], BiometricImageType.Signature, new MemoryStream(signature)));
			Assert.True(await project.SetBiometricImageAsync(ids[1], BiometricImageType.Signature, new MemoryStream(signature)));

			Assert.Equal(photo, File.ReadAllBytes(Path.Combine(folder, "ann.png")));
			Assert.Equal(photo, await ImageAsync(project, ids[0], BiometricImageType.PassportPhoto));
			Assert.Equal(signature, await ImageAsync(project, ids[0], BiometricImageType.Signature));
			Assert.Equal(signature, await ImageAsync(project, ids[1], BiometricImageType.Signature));
			Assert.Equal("Sales", (await project.GetPersonRecordsAsync(ids.Take(1))).Single()[(await project.GetProjectConfigurationAsync()).PersonRecordDefinition.Properties.Single(column => column.ColumnName == "department")]);

			Assert.True(await project.DeleteBiometricImageAsync(ids[0], BiometricImageType.PassportPhoto));
			Assert.True(await project.DeleteBiometricImageAsync(ids[0], BiometricImageType.Signature));
			Assert.False(File.Exists(Path.Combine(folder, "ann.png")));
			Assert.Null(await ImageAsync(project, ids[0], BiometricImageType.PassportPhoto));
			Assert.Null(await ImageAsync(project, ids[0], BiometricImageType.Signature));
		}

		[Fact]
		public async Task UrlImageSourceIsReadOnly()
		{
			var project = await CreateAsync(columns => new[] { ImageSource(columns, BiometricImageType.PassportPhoto, "photo_file", ImageSourceType.Url, "http://127.0.0.1:9/", ".png"), ImageSource(columns, BiometricImageType.Signature, "signature_id", ImageSourceType.Local) });
			var id = (await project.GetDataViewAsync(null, null)).RecordInfos.First().ID;

			Assert.Equal(ProjectError.ImageSourceReadOnly, (await Assert.ThrowsAsync<ProjectException>(() => project.SetBiometricImageAsync(id, BiometricImageType.PassportPhoto, Png(System.Drawing.Color.Red)))).Error);
			Assert.Equal(ProjectError.ImageSourceReadOnly, (await Assert.ThrowsAsync<ProjectException>(() => project.DeleteBiometricImageAsync(id, BiometricImageType.PassportPhoto))).Error);
		}
	}
}
