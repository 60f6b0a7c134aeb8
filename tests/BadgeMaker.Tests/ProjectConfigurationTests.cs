/*
 * Checks that a project's configuration survives a save and reload through
 * UpdateProjectConfigurationAsync and Store.OpenProjectAsync: column renames and type changes,
 * image sources, views, triggers, stand-alone encoding, digital ID and status-check settings, and
 * card designs with their archives and CCIs. Each test compares what was saved with the
 * configuration read back, and collects ProjectConfigurationChanged events to check which
 * ConfigurationChangeType flags each save reports. Design, Archive and With build card designs,
 * card-design archives and copies of a configuration with selected parts replaced; Col finds a
 * primary-table column by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BadgeMaker.Configuration;
using BadgeMaker.DigitalIDs;
using CCIParser.Data.Elements.Wiegand;
using Xunit;

namespace BadgeMaker.Tests
{
	public class ProjectConfigurationTests
	{
		/// <summary>
		/// One save replaces nearly every setting at once; the reopened project must then report
		/// each setting as saved, and saving it again unchanged must report no change.
		/// </summary>
		[Fact]
		public async Task ConfigurationChangesAreSavedReloadedAndRaised()
		{
			using (var projects = new TestProjects())
			{
				// Badge starts as an integer column; the new configuration redefines it without an
				// integer type, and the record's 7 later reads back as the string "7".
				var project = await projects.CreateAsync("Staff", TestProjects.Column("Last name"), TestProjects.Column("Badge", ColumnType.Integer), TestProjects.Column("Dept"));
				var old = await project.GetProjectConfigurationAsync();
				var record = new PersonRecord(0, 0, old.PersonRecordDefinition);
				record[Col(old, "Last name")] = "Smith";
				record[Col(old, "Badge")] = 7L;
				var id = (await project.AddPersonRecordAsync(record, null, null)).Value;

				// These column configurations are new objects; the ColumnModifications below tie
				// Surname to the old Last name and keep Badge and Dept, while Email has no old
				// column.
				ColumnConfiguration surname = TestProjects.Column("Surname"), badge = TestProjects.Column("Badge"), dept = TestProjects.Column("Dept"), email = TestProjects.Column("Email");
				var tab = new DetailViewTabConfiguration("Main", new[] { new DetailViewColumnConfiguration(surname, 1), new DetailViewColumnConfiguration(badge, 2) }, new[] { new DetailViewColumnConfiguration(email, 1) });
				var trigger = new Trigger(0, dept, TriggerCondition.AfterCreateNewRecord, TriggerAction.SetConstantValue) { ConstantValue = "HQ" };
				// The draft is used only for its data sources and view configurations; every other
				// part is set explicitly in the configuration below.
				var draft = Project.CreateProjectConfiguration("Staff", new[] { surname, badge, dept, email }, new DetailViewConfiguration(new[] { surname }, new[] { tab }), new GalleryViewConfiguration(surname, dept), new[] { trigger });
				// The three bindings cover a static value, a column with a value mapping and a
				// biometric image, each checked after the reload.
				var template = new StatusCheckTemplateConfiguration(1, new[] { new StatusCheckPropertyBinding("org", "ACME"), new StatusCheckPropertyBinding("name", surname, new[] { new StatusCheckValueMapping("a", "b") }), new StatusCheckPropertyBinding("photo", BiometricImageType.PassportPhoto) });
				var configuration = new ProjectConfiguration("Staff", old.ProjectID, draft.DataSources,
					new[] { new ImageSourceConfiguration(0, BiometricImageType.PassportPhoto, ImageFormat.Jpg, 600, null, ImageSourceType.Local, ImageSourcePermissions.Read, null, null) },
					new[] { trigger }, old.CardDesigns, old.CardDesignLinkConfiguration, old.CCIs,
					new StandAloneEncodingConfiguration(true, CardFrequency.LowFrequency, CardIdentifierType.WiegandNumber, WiegandFormat.ThirtyFour, null, badge, new[] { surname }),
					draft.DetailViewConfiguration, draft.GalleryViewConfiguration, new BiometricSettings(false, true, new AspectRatio(1.5, 2), null),
					new DigitalIdConfiguration(true, email, DigitalIdType.PDF), new StatusCheckConfiguration(StatusCheckIssuance.ReplaceExisting, StatusCheckIssuance.UpdateExisting, new[] { template }));
				var changes = new List<ProjectConfigurationChanges>();
				project.ProjectConfigurationChanged += (sender, change, updated) => changes.Add(change);

				// Saved under a decimal-comma culture, the aspect ratio 1.5:2 is read back as it was.
				var culture = CultureInfo.CurrentCulture;
				// DefaultThreadCurrentCulture is set too, so code running on other threads during
				// the async save also uses the decimal comma; the finally block restores both for
				// the tests that follow.
				CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = new CultureInfo("de-DE");
				try
				{
					// Each ColumnModifications pairs a new column name with the old column whose
					// data it keeps; Email is not listed, so it starts without data.
					Assert.True(await project.UpdateProjectConfigurationAsync(configuration, new[] { new ColumnModifications("Surname", "Last name", null), new ColumnModifications("Badge", "Badge", null), new ColumnModifications("Dept", "Dept", null) }, TestProjects.NoFiles, TestProjects.NoFiles));
				}
				finally
				{
					CultureInfo.DefaultThreadCurrentCulture = null;
					CultureInfo.CurrentCulture = culture;
				}
				// CardDesigns and EncodingSettings are absent because the designs, link and CCIs
				// are passed through from the old configuration.
				Assert.Equal(ConfigurationChangeType.DataSources | ConfigurationChangeType.ImageSources | ConfigurationChangeType.BiometricSettings | ConfigurationChangeType.ViewConfiguration | ConfigurationChangeType.Triggers
					| ConfigurationChangeType.StandAloneEncoding | ConfigurationChangeType.DigitalIdSettings | ConfigurationChangeType.StatusCheckSettings, changes.Single().ChangeType);
				// RenamedColumns is keyed by the old column name.
				Assert.Equal("Surname", changes.Single().RenamedColumns["Last name"]);
				await project.CloseAsync();

				// Reopening through the store makes every check below read what was persisted
				// rather than the instance that did the save.
				project = await projects.Store.OpenProjectAsync("Staff");
				var loaded = await project.GetProjectConfigurationAsync();
				var read = (await project.GetPersonRecordsAsync(new[] { id })).Single();
				// Email has no stored value, and Badge's integer 7 now reads as text.
				Assert.Equal(new object[] { "Smith", "7", null }, new[] { "Surname", "Badge", "Email" }.Select(name => read[Col(loaded, name)]));
				var imageSource = loaded.ImageSources.Single();
				// Tuples let one assertion compare all three properties.
				Assert.Equal((ImageFormat.Jpg, 600, ImageSourcePermissions.Read), (imageSource.ImageFormat, imageSource.MaxImageSize, imageSource.Permissions));
				Assert.Equal(configuration.BiometricSettings, loaded.BiometricSettings);
				var loadedTab = loaded.DetailViewConfiguration.Tabs.Single();
				Assert.Equal(new[] { "Main", "Surname:1", "Badge:2" }, new[] { loadedTab.Header }.Concat(loadedTab.LeftColumns.Select(Cell)));
				Assert.Equal("Email:1", Cell(loadedTab.RightColumns.Single()));
				Assert.Equal("Surname", loaded.DetailViewConfiguration.HeaderColumns.Single().ColumnName);
				Assert.Equal(("Surname", "Dept"), (loaded.GalleryViewConfiguration.TopLabelColumn.ColumnName, loaded.GalleryViewConfiguration.BottomLabelColumn.ColumnName));
				// On load, triggers are grouped by their condition.
				Assert.Equal(trigger, loaded.Triggers[TriggerCondition.AfterCreateNewRecord].Single());
				var encoding = loaded.StandAloneEncodingConfiguration;
				Assert.Equal((true, CardFrequency.LowFrequency, CardIdentifierType.WiegandNumber, WiegandFormat.ThirtyFour, "Badge", "Surname"),
					(encoding.IsEnabled, encoding.CardFrequency, encoding.CardIdentifierType, encoding.WiegandFormat, encoding.CardIdentifierColumn.ColumnName, encoding.DisplayColumns.Single().ColumnName));
				Assert.Equal(configuration.DigitalIdConfiguration, loaded.DigitalIdConfiguration);
				var status = loaded.StatusCheckConfiguration;
				var bindings = status.TemplateConfigurations.Single().Bindings;
				Assert.Equal((StatusCheckIssuance.ReplaceExisting, StatusCheckIssuance.UpdateExisting, "Surname", "ACME", BiometricImageType.PassportPhoto),
					(status.DigitalIdIssuance, status.PrintIssuance, bindings["name"].Column.ColumnName, bindings["org"].StaticValue, bindings["photo"].ImageType.Value));
				Assert.Equal(template.Bindings["name"].ValueMappings, bindings["name"].ValueMappings);

				changes.Clear();
				// The earlier handler belongs to the closed project object, so the reopened one
				// needs its own.
				project.ProjectConfigurationChanged += (sender, change, updated) => changes.Add(change);
				var unchanged = new[] { "Surname", "Badge", "Dept", "Email" }.Select(name => new ColumnModifications(name, name, null)).ToArray();
				Assert.True(await project.UpdateProjectConfigurationAsync(loaded, unchanged, TestProjects.NoFiles, TestProjects.NoFiles));
				// Saving the reloaded configuration unchanged still raises the event once, with
				// ConfigurationChangeType.None.
				Assert.Equal(ConfigurationChangeType.None, changes.Single().ChangeType);
				// Saved again, the configuration is compared with the one reloaded after the first save, binding by binding.
				Assert.True(await project.UpdateProjectConfigurationAsync(loaded, unchanged, TestProjects.NoFiles, TestProjects.NoFiles));
				await project.CloseAsync();
			}
		}

		/// <summary>
		/// Uploads a design and a CCI with a value-based link, updates the design, provokes two
		/// failing updates, then removes the design.
		/// </summary>
		[Fact]
		public async Task CardDesignsAndCCIsAreUploadedLinkedAndUpdated()
		{
			using (var projects = new TestProjects())
			{
				var project = await projects.CreateAsync("Staff", TestProjects.Column("Last name"), TestProjects.Column("Type"));
				var old = await project.GetProjectConfigurationAsync();
				// The CCI has ID 0 until saved and binds "uid" to Last name.
				var cci = new CCIInfo(0, DateTime.Now, "Desfire", CCIType.MifareDesfire, new[] { DataBinding.ForColumn("uid", Col(old, "Last name")) });
				// The design is expected back with its CCI_ID equal to the stored CCI's ID, as
				// checked below.
				var design = Design(1, Col(old, "Last name"));
				// The Type value "Visitor" maps to the design, which is also the default for any
				// other value.
				var link = new CardDesignLinkConfiguration(Col(old, "Type"), new Dictionary<string, CardDesignInfo> { { "Visitor", design } }, design);
				var changes = new List<ConfigurationChangeType>();
				project.ProjectConfigurationChanged += (sender, change, updated) => changes.Add(change.ChangeType);

				// The CCI dictionary is keyed by the CCI's name, as the archive dictionary is
				// keyed by the design name.
				var cciContents = new Dictionary<string, Stream> { { "Desfire", new MemoryStream(Encoding.UTF8.GetBytes("<CCI><MifareDesfire /></CCI>")) } };
				// The archive's "<back />" fragment makes the design two-sided, so IsSingleSided
				// loads as false; the archive's magstripe attribute gives HasMagstripe true.
				Assert.True(await project.UpdateProjectConfigurationAsync(With(old, new[] { design }, link, new[] { cci }), new ColumnModifications[0], Archive(projects, "<back />"), cciContents));
				var loaded = await project.GetProjectConfigurationAsync();
				var loadedDesign = loaded.CardDesigns.Single();
				var loadedCCI = loaded.CCIs.Single();
				Assert.Equal(("Staff", false, true, loadedCCI.ID, "Last name", 6, DateUnit.Weeks), (loadedDesign.Name, loadedDesign.IsSingleSided, loadedDesign.HasMagstripe, loadedDesign.CCI_ID, loadedDesign.Bindings["Name"].Column.ColumnName, loadedDesign.ManagedCredentialValidityPeriod.Value, loadedDesign.ManagedCredentialValidityPeriod.DateUnit));
				// The key's type and bytes are joined into one string, giving "AES:1,2,3" for the
				// key built in Design.
				Assert.Equal("AES:1,2,3", loadedDesign.EncryptionKeys.Single().EncryptionType + ":" + string.Join(",", loadedDesign.EncryptionKeys.Single().Key));
				Assert.Equal((CCIType.MifareDesfire, "Last name"), (loadedCCI.CciType, loadedCCI.Bindings["uid"].Column.ColumnName));
				Assert.Equal(("Type", "Staff", "Staff"), (loaded.CardDesignLinkConfiguration.CardDesignColumn.ColumnName, loaded.CardDesignLinkConfiguration.ValueMapping["Visitor"].Name, loaded.CardDesignLinkConfiguration.DefaultCardDesign.Name));

				// Updating with an empty back fragment makes the design single-sided and rebinds
				// its Name field to Type.
				Assert.True(await project.UpdateCardDesignAsync(Design(loadedDesign.ID, Col(loaded, "Type")), Archive(projects, "")["Staff"]));
				loadedDesign = (await project.GetProjectConfigurationAsync()).CardDesigns.Single();
				Assert.Equal((true, "Type"), (loadedDesign.IsSingleSided, loadedDesign.Bindings["Name"].Column.ColumnName));
				// No stored design has ID 9 here, so the update throws CardDesignDoesNotExist
				// instead of returning false.
				var error = await Assert.ThrowsAsync<ProjectException>(() => project.UpdateCardDesignAsync(Design(9, null, "Other"), Archive(projects, "")["Staff"]));
				Assert.Equal(ProjectError.CardDesignDoesNotExist, error.Error);
				// A configuration that fails to load again keeps its error, and the next call loads it once the database is back.
				projects.Sql("Staff", "ALTER TABLE triggers RENAME TO triggers_away");
				error = await Assert.ThrowsAsync<ProjectException>(() => project.UpdateCardDesignAsync(Design(loadedDesign.ID, Col(loaded, "Type")), Archive(projects, "")["Staff"]));
				Assert.Equal(ProjectError.DatabaseQueryError, error.Error);
				// Restoring the table name is enough for the next call to load the configuration
				// again.
				projects.Sql("Staff", "ALTER TABLE triggers_away RENAME TO triggers");
				Assert.Equal(loadedDesign.ID, (await project.GetProjectConfigurationAsync()).CardDesigns.Single().ID);

				// An empty design list with an all-null link removes the design, and its folder
				// under CardDesigns is deleted with it.
				Assert.True(await project.UpdateProjectConfigurationAsync(With(loaded, new CardDesignInfo[0], new CardDesignLinkConfiguration(null, null, null), loaded.CCIs), new ColumnModifications[0], TestProjects.NoFiles, TestProjects.NoFiles));
				Assert.Empty((await project.GetProjectConfigurationAsync()).CardDesigns);
				Assert.False(Directory.Exists(Path.Combine(projects.Folder, "Staff", "CardDesigns", "Staff")));
				// Three saves succeeded and three events are expected; the two calls that threw
				// raised none.
				Assert.Equal(new[] { ConfigurationChangeType.CardDesigns | ConfigurationChangeType.DataSources | ConfigurationChangeType.EncodingSettings, ConfigurationChangeType.CardDesigns, ConfigurationChangeType.CardDesigns | ConfigurationChangeType.DataSources }, changes.ToArray());
				await project.CloseAsync();
			}
		}

		[Fact]
		public async Task AutoIncrementCounterSurvivesAConfigurationSave()
		{
			using (var projects = new TestProjects())
			{
				// The only column is an auto-incrementing integer, so each empty record gets the
				// next number.
				var project = await projects.CreateAsync("Staff", TestProjects.Column("Number", ColumnType.Integer, autoIncrement: true));
				var configuration = await project.GetProjectConfigurationAsync();
				var ids = new List<long> { (await project.AddPersonRecordAsync(new PersonRecord(0, 0, configuration.PersonRecordDefinition), null, null)).Value };
				// A save that changes nothing in the columns must not reset the counter: the
				// second record gets 2, not 1.
				await project.UpdateProjectConfigurationAsync(With(configuration, configuration.CardDesigns, configuration.CardDesignLinkConfiguration, configuration.CCIs), new ColumnModifications[0], TestProjects.NoFiles, TestProjects.NoFiles);
				configuration = await project.GetProjectConfigurationAsync();
				ids.Add((await project.AddPersonRecordAsync(new PersonRecord(0, 0, configuration.PersonRecordDefinition), null, null)).Value);
				Assert.Equal(new object[] { 1L, 2L }, (await project.GetPersonRecordsAsync(ids)).Select(record => record[Col(configuration, "Number")]));
				await project.CloseAsync();
			}
		}

		/// <summary>
		/// Builds one design shape with a chosen ID, bound column and name: a six-week validity
		/// period, KeepOriginalValidityPeriod and a single AES key with the bytes 1, 2, 3.
		/// </summary>
		private static CardDesignInfo Design(long id, ColumnConfiguration column, string name = "Staff")
		{
			return new CardDesignInfo(id, DateTime.Now, new byte[0], name, 1, null, PrintEncodingBehavior.Encode, false, false, false, false, false, new ValidityPeriod(6, DateUnit.Weeks), ManagedCredentialUpdateBehavior.KeepOriginalValidityPeriod,
				new[] { DataBinding.ForColumn("Name", column) }, new[] { new CardDesignEncryptionKey("1", CardDesignEncryptionType.AES, new byte[] { 1, 2, 3 }) });
		}

		private static Dictionary<string, Stream> Archive(TestProjects projects, string back)
		{
			// Every archive holds the design "Staff", 204 by 324, with a magstripe and an empty
			// front; only the fragment after the front varies.
			return projects.Archive("Staff", "<cardDesign name=\"Staff\" width=\"204\" height=\"324\" magstripe=\"true\"><front />" + back + "</cardDesign>");
		}

		private static ProjectConfiguration With(ProjectConfiguration c, IEnumerable<CardDesignInfo> cardDesigns, CardDesignLinkConfiguration link, IEnumerable<CCIInfo> ccis)
		{
			// Copies c with new card designs, link and CCIs; triggers are flattened back out of
			// their grouping by condition.
			return new ProjectConfiguration(c.Name, c.ProjectID, c.DataSources, c.ImageSources, c.Triggers.Values.SelectMany(triggers => triggers), cardDesigns, link, ccis, c.StandAloneEncodingConfiguration,
				c.DetailViewConfiguration, c.GalleryViewConfiguration, c.BiometricSettings, c.DigitalIdConfiguration, c.StatusCheckConfiguration);
		}

		private static string Cell(DetailViewColumnConfiguration column)
		{
			// Gives "Surname:1" for the Surname column at row height 1, so a tab's layout compares
			// as plain strings.
			return column.Column.ColumnName + ":" + column.RowHeight;
		}

		private static ColumnConfiguration Col(ProjectConfiguration configuration, string name)
		{
			// Single throws unless exactly one column has this name.
			return configuration.PrimaryTable.Columns.Single(column => column.ColumnName == name);
		}
	}
}
