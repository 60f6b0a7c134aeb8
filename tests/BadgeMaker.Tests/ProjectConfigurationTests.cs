using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BadgeMaker.Configuration;
using BadgeMaker.DigitalIDs;
using CCIParser.Data.Elements.Wiegand;
using Xunit;

namespace BadgeMaker.Tests
{
	public class ProjectConfigurationTests
	{
		private static readonly Dictionary<string, Stream> None = new Dictionary<string, Stream>();

		[Fact]
		public async Task ConfigurationChangesAreSavedReloadedAndRaised()
		{
			using (var projects = new TestProjects())
			{
				var project = await projects.CreateAsync("Staff", TestProjects.Column("Last name"), TestProjects.Column("Badge", ColumnType.Integer), TestProjects.Column("Dept"));
				var old = await project.GetProjectConfigurationAsync();
				var record = new PersonRecord(0, 0, old.PersonRecordDefinition);
				record[Col(old, "Last name")] = "Smith";
				record[Col(old, "Badge")] = 7L;
				var id = (await project.AddPersonRecordAsync(record, null, null)).Value;

				var surname = TestProjects.Column("Surname");
				var badge = TestProjects.Column("Badge");
				var dept = TestProjects.Column("Dept");
				var email = TestProjects.Column("Email");
				var tab = new DetailViewTabConfiguration("Main", new[] { new DetailViewColumnConfiguration(surname, 1), new DetailViewColumnConfiguration(badge, 2) }, new[] { new DetailViewColumnConfiguration(email, 1) });
				var trigger = new Trigger(0, dept, TriggerCondition.AfterCreateNewRecord, TriggerAction.SetConstantValue) { ConstantValue = "HQ" };
				var columns = Project.CreateProjectConfiguration("Staff", new[] { surname, badge, dept, email }, new DetailViewConfiguration(new[] { surname }, new[] { tab }), new GalleryViewConfiguration(surname, dept), new[] { trigger });
				var template = new StatusCheckTemplateConfiguration(1, new[] { new StatusCheckPropertyBinding("name", surname, new[] { new StatusCheckValueMapping("a", "b") }), new StatusCheckPropertyBinding("org", "ACME"), new StatusCheckPropertyBinding("photo", BiometricImageType.PassportPhoto) });
				var configuration = new ProjectConfiguration("Staff", old.ProjectID, columns.DataSources,
					new[] { new ImageSourceConfiguration(0, BiometricImageType.PassportPhoto, ImageFormat.Jpg, 600, null, ImageSourceType.Local, ImageSourcePermissions.Read, null, null) },
					new[] { trigger }, old.CardDesigns, old.CardDesignLinkConfiguration, old.CCIs,
					new StandAloneEncodingConfiguration(true, CardFrequency.LowFrequency, CardIdentifierType.WiegandNumber, WiegandFormat.ThirtyFour, null, badge, new[] { surname }),
					columns.DetailViewConfiguration, columns.GalleryViewConfiguration, new BiometricSettings(false, true, new AspectRatio(1, 1), null),
					new DigitalIdConfiguration(true, email, DigitalIdType.PDF), new StatusCheckConfiguration(StatusCheckIssuance.ReplaceExisting, StatusCheckIssuance.UpdateExisting, new[] { template }));
				var changes = new List<ProjectConfigurationChanges>();
				project.ProjectConfigurationChanged += (sender, change, updated) => changes.Add(change);

				Assert.True(await project.UpdateProjectConfigurationAsync(configuration, new[] { new ColumnModifications("Surname", "Last name", null), new ColumnModifications("Badge", "Badge", null), new ColumnModifications("Dept", "Dept", null) }, None, None));
				Assert.Equal(ConfigurationChangeType.DataSources | ConfigurationChangeType.ImageSources | ConfigurationChangeType.BiometricSettings | ConfigurationChangeType.ViewConfiguration | ConfigurationChangeType.Triggers
					| ConfigurationChangeType.StandAloneEncoding | ConfigurationChangeType.DigitalIdSettings | ConfigurationChangeType.StatusCheckSettings, changes.Single().ChangeType);
				Assert.Equal("Surname", changes.Single().RenamedColumns["Last name"]);
				await project.CloseAsync();

				project = await projects.Store.OpenProjectAsync("Staff");
				var loaded = await project.GetProjectConfigurationAsync();
				var read = (await project.GetPersonRecordsAsync(new[] { id })).Single();
				Assert.Equal(new object[] { "Smith", "7", null }, new[] { "Surname", "Badge", "Email" }.Select(name => read[Col(loaded, name)]));
				Assert.DoesNotContain(loaded.PrimaryTable.Columns, column => column.ColumnName == "Last name");
				var imageSource = loaded.ImageSources.Single();
				Assert.Equal((ImageFormat.Jpg, 600, ImageSourcePermissions.Read), (imageSource.ImageFormat, imageSource.MaxImageSize, imageSource.Permissions));
				Assert.Equal(configuration.BiometricSettings, loaded.BiometricSettings);
				var loadedTab = loaded.DetailViewConfiguration.Tabs.Single();
				Assert.Equal("Main", loadedTab.Header);
				Assert.Equal(new[] { "Surname:1", "Badge:2" }, loadedTab.LeftColumns.Select(column => column.Column.ColumnName + ":" + column.RowHeight));
				Assert.Equal(new[] { "Email:1" }, loadedTab.RightColumns.Select(column => column.Column.ColumnName + ":" + column.RowHeight));
				Assert.Equal("Surname", loaded.DetailViewConfiguration.HeaderColumns.First().ColumnName);
				Assert.Equal(("Surname", "Dept"), (loaded.GalleryViewConfiguration.TopLabelColumn.ColumnName, loaded.GalleryViewConfiguration.BottomLabelColumn.ColumnName));
				Assert.Equal(trigger, loaded.Triggers[TriggerCondition.AfterCreateNewRecord].Single());
				var encoding = loaded.StandAloneEncodingConfiguration;
				Assert.Equal((true, CardFrequency.LowFrequency, CardIdentifierType.WiegandNumber, WiegandFormat.ThirtyFour, "Badge", "Surname"),
					(encoding.IsEnabled, encoding.CardFrequency, encoding.CardIdentifierType, encoding.WiegandFormat, encoding.CardIdentifierColumn.ColumnName, encoding.DisplayColumns.Single().ColumnName));
				Assert.Equal(configuration.DigitalIdConfiguration, loaded.DigitalIdConfiguration);
				var status = loaded.StatusCheckConfiguration;
				var bindings = status.TemplateConfigurations.Single().Bindings;
				Assert.Equal((StatusCheckIssuance.ReplaceExisting, StatusCheckIssuance.UpdateExisting), (status.DigitalIdIssuance, status.PrintIssuance));
				Assert.Equal(("Surname", template.Bindings["name"].ValueMappings.Single(), "ACME", BiometricImageType.PassportPhoto),
					(bindings["name"].Column.ColumnName, bindings["name"].ValueMappings.Single(), bindings["org"].StaticValue, bindings["photo"].ImageType.Value));

				changes.Clear();
				project.ProjectConfigurationChanged += (sender, change, updated) => changes.Add(change);
				Assert.True(await project.UpdateProjectConfigurationAsync(loaded, new[] { "Surname", "Badge", "Dept", "Email" }.Select(name => new ColumnModifications(name, name, null)), None, None));
				Assert.Equal(ConfigurationChangeType.None, changes.Single().ChangeType);
				await project.CloseAsync();
			}
		}

		private static ColumnConfiguration Col(ProjectConfiguration configuration, string name)
		{
			return configuration.PrimaryTable.Columns.Single(column => column.ColumnName == name);
		}
	}
}
