/*
 * Exercises a project's person records through IProject: adding singly and in batches, editing,
 * deleting, reading back, linking to card designs and querying a column's values. Each test builds
 * a throwaway project in a TestProjects folder with CreateStaffAsync, fills records with
 * NewRecordAsync and Column, then checks both the stored values and the events the project raises.
 * Event handlers are attached only after any setup whose events should not be counted. Every test
 * closes the project before TestProjects is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BadgeMaker.Configuration;
using Xunit;

namespace BadgeMaker.Tests
{
	public class PersonRecordTests
	{
		/// <summary>
		/// The Staff table has a required Name, a unique Badge and an auto-incrementing integer
		/// Number; the tests below lean on the unique Badge and on the numbering.
		/// </summary>
		internal static Task<IProject> CreateStaffAsync(TestProjects projects)
		{
			return projects.CreateAsync("Staff", TestProjects.Column("Name", constraint: ColumnConstraint.Required), TestProjects.Column("Badge", constraint: ColumnConstraint.Unique), TestProjects.Column("Number", ColumnType.Integer, autoIncrement: true));
		}

		/// <summary>
		/// Builds an unsaved record against the current configuration and sets all three columns,
		/// so an omitted badge or number is written as null; records whose Number is null get it
		/// from the auto-increment, as the first test shows.
		/// </summary>
		internal static async Task<PersonRecord> NewRecordAsync(IProject project, string name, string badge = null, long? number = null)
		{
			var configuration = await project.GetProjectConfigurationAsync();
			var record = new PersonRecord(0, 0, configuration.PersonRecordDefinition);
			record[Column(configuration, "Name")] = name;
			record[Column(configuration, "Badge")] = badge;
			record[Column(configuration, "Number")] = number;
			return record;
		}

		internal static ColumnConfiguration Column(ProjectConfiguration configuration, string name)
		{
			// Single throws unless exactly one column has the name, so a misspelt column fails the
			// test at once.
			return configuration.PrimaryTable.Columns.Single(column => column.ColumnName == name);
		}

		/// <summary>Gives the project the card design "Staff" (a one-field .scd zipped as its archive); answers its ID.</summary>
		private static async Task<long> AddCardDesignAsync(TestProjects projects, IProject project)
		{
			var c = await project.GetProjectConfigurationAsync();
			var design = new CardDesignInfo(0, DateTime.Now, new byte[0], "Staff", null, null, PrintEncodingBehavior.Encode, true, false, false, false, false,
				new ValidityPeriod(1, DateUnit.Years), ManagedCredentialUpdateBehavior.ExtendValidityPeriod, new[] { DataBinding.ForColumn("Name", Column(c, "Name")) }, null);
			// Only the design list is replaced; the existing link configuration is passed through.
			var configuration = Configure(c, new[] { design }, c.CardDesignLinkConfiguration);
			var archives = projects.Archive("Staff", "<cardDesign name=\"Staff\" width=\"204\" height=\"324\"><front><layer type=\"FixedLayout\"><field name=\"Name\" dataField=\"Name\" x=\"10\" y=\"10\" width=\"150\" height=\"20\" /></layer></front></cardDesign>");
			Assert.True(await project.UpdateProjectConfigurationAsync(configuration, new ColumnModifications[0], archives, TestProjects.NoFiles));
			// The design was built with ID 0, so the ID it was stored under is read back from the
			// reloaded configuration.
			return (await project.GetProjectConfigurationAsync()).CardDesigns.Single().ID;
		}

		private static ProjectConfiguration Configure(ProjectConfiguration c, IEnumerable<CardDesignInfo> designs, CardDesignLinkConfiguration link)
		{
			// Copies every setting of c except the card designs and link; Triggers is grouped by
			// condition, so it is flattened back into one sequence for the constructor.
			return new ProjectConfiguration(c.Name, c.ProjectID, c.DataSources, c.ImageSources, c.Triggers.Values.SelectMany(t => t), designs, link, c.CCIs,
				c.StandAloneEncodingConfiguration, c.DetailViewConfiguration, c.GalleryViewConfiguration, c.BiometricSettings, c.DigitalIdConfiguration, c.StatusCheckConfiguration);
		}

		private static Color PixelOf(Stream image)
		{
			// The stream is disposed here, so callers must not use it afterwards; the picture's
			// colour is read at its top-left pixel.
			using (image)
			using (var bitmap = new Bitmap(image))
			{
				return bitmap.GetPixel(0, 0);
			}
		}

		/// <summary>
		/// Adds four records (one with images), edits one, deletes one, then checks values,
		/// numbering, events and a batch that fails partway.
		/// </summary>
		[Fact]
		public async Task RecordsAreAddedEditedAndDeleted()
		{
			using (var projects = new TestProjects())
			{
				var project = await CreateStaffAsync(projects);
				var configuration = await project.GetProjectConfigurationAsync();
				// Each event is logged as its name plus the comma-joined IDs, so the final
				// comparison checks order, grouping per call and IDs at once.
				var events = new List<string>();
				project.RecordsAdded += (sender, ids) => events.Add("added " + string.Join(",", ids));
				project.RecordsEdited += (sender, ids) => events.Add("edited " + string.Join(",", ids));
				project.RecordsDeleted += (sender, ids) => events.Add("deleted " + string.Join(",", ids));

				var first = (await project.AddPersonRecordAsync(await NewRecordAsync(project, "Ann", "A1"), TestProjects.Picture(Color.Red, null, 30, 40), TestProjects.Picture(Color.Blue, null, 60, 20))).Value;
				// Three records added in one call are expected to produce a single "added" event
				// listing all three IDs.
				var more = (await project.AddPersonRecordsAsync(new[] { await NewRecordAsync(project, "Bob"), await NewRecordAsync(project, "Cy", number: 10), await NewRecordAsync(project, "Di") })).Select(id => id.Value).ToArray();

				Assert.Equal(Color.Red.ToArgb(), PixelOf(await project.GetBiometricImageAsync(first, BiometricImageType.PassportPhoto)).ToArgb());
				Assert.Equal(Color.Blue.ToArgb(), PixelOf(await project.GetBiometricImageAsync(first, BiometricImageType.Signature)).ToArgb());
				// Bob was added without images, so asking for his photo gives null.
				Assert.Null(await project.GetBiometricImageAsync(more[0], BiometricImageType.PassportPhoto));

				var number = Column(configuration, "Number");
				var name = Column(configuration, "Name");
				// Renames Bob to Bea; Di (more[2]) is deleted next.
				Assert.True(await project.EditPersonRecordsAsync(new Dictionary<long, RecordModifications> { [more[0]] = new RecordModifications(null, name, "Bea") }));
				Assert.True(await project.DeletePersonRecordsAsync(new[] { more[2] }));

				var records = (await project.GetPersonRecordsAsync(new[] { first }.Concat(more))).OrderBy(record => record.ID).ToArray();
				Assert.Equal(new object[] { "Ann", "Bea", "Cy" }, records.Select(record => record[name]));
				// Ann and Bob got 1 and 2 from the counter, while Cy keeps the 10 set explicitly.
				Assert.Equal(new object[] { 1L, 2L, 10L }, records.Select(record => record[number]));
				Assert.Equal(new[] { "added " + first, "added " + string.Join(",", more), "edited " + more[0], "deleted " + more[2] }, events);

				var next = await project.AddPersonRecordAsync(await NewRecordAsync(project, "Ed", "E1"), null, null);
				// The expected 12 fits a counter that continued after Cy's 10 (Di taking 11) and
				// did not hand out the deleted Di's number again.
				Assert.Equal(12L, (await project.GetPersonRecordsAsync(new[] { next.Value })).Single()[number]);

				// A batch stops at a record it cannot store and reports why; the records added before it are announced.
				var unstored = await NewRecordAsync(project, "Fay");
				// A string in the integer Number column cannot be converted, which the assertion
				// below expects as a FormatException wrapped in ProjectException.
				unstored[number] = "twelve";
				var error = await Assert.ThrowsAsync<ProjectException>(async () => await project.AddPersonRecordsAsync(new[] { await NewRecordAsync(project, "Gus"), unstored }));
				Assert.IsType<FormatException>(error.InnerException);
				// Gus, first in the batch, is expected to get the ID right after Ed's, and only
				// his addition is announced.
				Assert.Equal("added " + (next.Value + 1), events.Last());
				Assert.Equal("Gus", (await project.GetPersonRecordsAsync(new[] { next.Value + 1 })).Single()[name]);
				await project.CloseAsync();
			}
		}

		/// <summary>
		/// A duplicate unique value, a stale version and an unknown ID are each refused without
		/// changing data or raising events; only the valid edit goes through.
		/// </summary>
		[Fact]
		public async Task TakenUniqueValueStaleVersionAndUnknownRecordChangeNothing()
		{
			using (var projects = new TestProjects())
			{
				var project = await CreateStaffAsync(projects);
				var name = Column(await project.GetProjectConfigurationAsync(), "Name");
				var id = (await project.AddPersonRecordAsync(await NewRecordAsync(project, "Ann", "A1"), null, null)).Value;
				// The version is read after the add; it is current for the first edit below and
				// stale for the second.
				var version = (await project.GetPersonRecordsAsync(new[] { id })).Single().Version;
				var events = 0;
				// Handlers are attached after the setup add, so only the calls below are counted.
				project.RecordsAdded += (sender, ids) => events++;
				project.RecordsEdited += (sender, ids) => events++;
				project.RecordsDeleted += (sender, ids) => events++;

				var error = await Assert.ThrowsAsync<ProjectException>(async () => await project.AddPersonRecordAsync(await NewRecordAsync(project, "Bob", "A1"), null, null));
				// A second "A1" breaks the unique Badge constraint; no record is added and, per
				// the final count, no event is raised.
				Assert.Equal(ProjectError.ColumnConstraintViolation, error.Error);

				Assert.True(await project.EditPersonRecordsAsync(new Dictionary<long, RecordModifications> { [id] = new RecordModifications(version, name, "Anna") }));
				// The first edit changed the record's version, so the same version is now stale
				// and the edit returns false, leaving "Anna".
				Assert.False(await project.EditPersonRecordsAsync(new Dictionary<long, RecordModifications> { [id] = new RecordModifications(version, name, "Anne") }));
				// Deleting an ID with no record returns false instead of throwing.
				Assert.False(await project.DeletePersonRecordsAsync(new[] { id + 1 }));

				// Asking for an unknown ID alongside a known one yields only the existing record,
				// hence Single.
				var records = await project.GetPersonRecordsAsync(new[] { id, id + 1 });
				Assert.Equal("Anna", records.Single()[name]);
				// Only the successful edit raised an event.
				Assert.Equal(1, events);
				await project.CloseAsync();
			}
		}
	
		/// <summary>
		/// Covers manual linking and unlinking, then linking driven by a column value, after which
		/// manual linking is refused.
		/// </summary>
		[Fact]
		public async Task RecordsAreLinkedToACardDesign()
		{
			using (var projects = new TestProjects())
			{
				var project = await CreateStaffAsync(projects);
				var designID = await AddCardDesignAsync(projects, project);
				// The design ID passed to the batch add links Ann and Bob to it; Cy is added next
				// without a design.
				var added = (await project.AddPersonRecordsAsync(new[] { await NewRecordAsync(project, "Ann"), await NewRecordAsync(project, "Bob") }, designID)).Select(id => id.Value).ToArray();
				var ids = added.Concat(new[] { (await project.AddPersonRecordAsync(await NewRecordAsync(project, "Cy", "C1"), null, null)).Value }).ToArray();
				var events = new List<string>();
				// A null design ID concatenates as an empty string, giving the "cards ..." entries
				// that end in a space.
				project.CardsUpdated += (sender, recordIDs, cardDesignID) => events.Add("cards " + string.Join(",", recordIDs) + " " + cardDesignID);
				project.RecordsEdited += (sender, recordIDs) => events.Add("edited " + string.Join(",", recordIDs));

				// Unlinking a record with a card design and one without: both are unlinked.
				Assert.True(await project.LinkPersonRecordsToCardDesignAsync(new[] { ids[0], ids[2] }, null));
				// Each link call raises CardsUpdated and then RecordsEdited for the same IDs, as
				// the expected event list shows.
				Assert.True(await project.LinkPersonRecordsToCardDesignAsync(new[] { ids[2] }, designID));

				using (var view = await project.GetDataViewAsync(ids))
				{
					// RecordInfos follow the order of ids: Ann unlinked, Bob still linked from the
					// batch add, Cy linked just now.
					Assert.Equal(new long?[] { null, designID, designID }, view.RecordInfos.Select(info => info.CardDesignID));
				}
				Assert.Equal(new[] { "cards " + ids[0] + "," + ids[2] + " ", "edited " + ids[0] + "," + ids[2], "cards " + ids[2] + " " + designID, "edited " + ids[2] }, events);

				// Linked by the Name column's value: linking by hand is refused.
				var c = await project.GetProjectConfigurationAsync();
				// Maps the Name value "Ann" to the only design, with no default design for any
				// other value.
				var link = new CardDesignLinkConfiguration(Column(c, "Name"), new Dictionary<string, CardDesignInfo> { ["Ann"] = c.CardDesigns.Single() }, null);
				Assert.True(await project.UpdateProjectConfigurationAsync(Configure(c, c.CardDesigns, link), new ColumnModifications[0], TestProjects.NoFiles, TestProjects.NoFiles));
				// With a link column set, manual linking returns false and changes nothing.
				Assert.False(await project.LinkPersonRecordsToCardDesignAsync(new[] { ids[1] }, null));
				using (var view = await project.GetDataViewAsync(ids))
				{
					// Links now follow the Name value: Ann gets the design, while Bob and Cy,
					// whose names are not mapped and who have no default, have none.
					Assert.Equal(new long?[] { designID, null, null }, view.RecordInfos.Select(info => info.CardDesignID));
				}
				// Neither the configuration update nor the refused link added events beyond the
				// four from manual linking.
				Assert.Equal(4, events.Count);
				await project.CloseAsync();
			}
		}

		/// <summary>
		/// Six records with three distinct names, queried with and without a limit and for
		/// duplicates.
		/// </summary>
		[Fact]
		public async Task DistinctAndDuplicateValuesOfAColumn()
		{
			using (var projects = new TestProjects())
			{
				var project = await CreateStaffAsync(projects);
				var name = Column(await project.GetProjectConfigurationAsync(), "Name");
				var names = new[] { "Ann", "Bob", "Ann", "Cy", "Bob", "Ann" };
				// Task.WhenAll builds the six records concurrently; they are then stored in one
				// batch.
				await project.AddPersonRecordsAsync(await Task.WhenAll(names.Select(n => NewRecordAsync(project, n))));

				// No order is asserted for distinct values, so they are sorted before comparing.
				Assert.Equal(new[] { "Ann", "Bob", "Cy" }, (await project.GetDistinctValuesAsync(name)).Cast<string>().OrderBy(n => n));
				// The second argument caps the result at two of the three distinct names.
				Assert.Equal(2, (await project.GetDistinctValuesAsync(name, 2)).Count());
				// Only names that occur more than once count: Ann three times and Bob twice, while
				// Cy, with one record, is left out.
				Assert.Equal(new[] { "Ann", "Bob" }, (await project.GetDuplicateValuesAsync(name)).Cast<string>().OrderBy(n => n));
				await project.CloseAsync();
			}
		}
	}
}
