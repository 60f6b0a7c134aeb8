/*
 * Tests a project's data views, defined either by a filter and sort order or by an explicit list
 * of record IDs. The tests page through a view and check that it follows records as they are
 * added, edited and deleted. The private helpers add staff records, read the Name column through a
 * page of a view, and build the Badge column identifier that filters and order terms refer to.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BadgeMaker.Configuration;
using Data.DataStores.Querying;
using Xunit;

namespace BadgeMaker.Tests
{
	public class DataViewTests
	{
		/// <summary>
		/// Reads the strings as name and badge pairs and returns the new record IDs in the order
		/// given. With an odd count, the last name has no badge and indexing namesAndBadges[i + 1]
		/// throws.
		/// </summary>
		private static async Task<long[]> AddAsync(IProject project, params string[] namesAndBadges)
		{
			var ids = new List<long>();
			for (int i = 0; i < namesAndBadges.Length; i += 2)
			{
				ids.Add((await project.AddPersonRecordAsync(await PersonRecordTests.NewRecordAsync(project, namesAndBadges[i], namesAndBadges[i + 1]), null, null)).Value);
			}
			return ids.ToArray();
		}

		/// <summary>
		/// Returns the Name of each record on the page that starts at offset and holds at most
		/// count records. Because the records are read at call time, an edit made after the view
		/// was created is still seen.
		/// </summary>
		private static async Task<string[]> NamesAsync(IProjectDataView view, int offset, int count)
		{
			var name = PersonRecordTests.Column(await view.Project.GetProjectConfigurationAsync(), "Name");
			return (await view.GetPersonRecordsAsync(new Selection(offset, count))).Select(record => (string)record[name]).ToArray();
		}

		/// <summary>
		/// Filters and order terms name a column by its table and column name, so the Badge column
		/// is turned into an Identifier.
		/// </summary>
		private static async Task<Identifier> BadgeAsync(IProject project)
		{
			var badge = PersonRecordTests.Column(await project.GetProjectConfigurationAsync(), "Badge");
			return new Identifier(badge.Table.TableName, badge.ColumnName);
		}

		[Fact]
		public async Task ViewHoldsFilteredRecordsInOrder()
		{
			using (var projects = new TestProjects())
			{
				var project = await PersonRecordTests.CreateStaffAsync(projects);
				var ids = await AddAsync(project, "Ann", "A3", "Bob", "A1", "Cy", "A2", "Di", "B1");
				var badge = await BadgeAsync(project);

				// Only badges starting with "A" qualify: Ann A3, Bob A1 and Cy A2. Descending
				// badge order gives A3, A2, A1, that is Ann, Cy, Bob, and Di's B1 is left out.
				using (var view = await project.GetDataViewAsync(Operation.BeginsWith(badge, "A"), new OrderTerm(badge, OrderDirection.Descending)))
				{
					Assert.Equal(3, view.RecordCount);
					Assert.Equal(new[] { ids[0], ids[2], ids[1] }, view.RecordInfos.Select(info => info.ID));
					// The page starts at the second record and asks for five, but only two remain,
					// so the result is cut to Cy and Bob.
					Assert.Equal(new[] { "Cy", "Bob" }, await NamesAsync(view, 1, 5));
				}
				await project.CloseAsync();
			}
		}

		[Fact]
		public async Task ViewByRecordIDsKeepsTheirOrder()
		{
			using (var projects = new TestProjects())
			{
				var project = await PersonRecordTests.CreateStaffAsync(projects);
				var ids = await AddAsync(project, "Ann", "A1", "Bob", "A2", "Cy", "A3");
				var name = PersonRecordTests.Column(await project.GetProjectConfigurationAsync(), "Name");

				// The IDs are passed out of creation order to show that the view keeps the given
				// order rather than sorting by ID.
				using (var view = await project.GetDataViewAsync(new[] { ids[2], ids[0], ids[1] }))
				{
					Assert.Equal(new[] { ids[2], ids[0], ids[1] }, view.RecordInfos.Select(info => info.ID));
					Assert.Equal(new[] { "Cy", "Ann", "Bob" }, await NamesAsync(view, 0, 3));

					// Renaming Bob after the view exists shows up on the next read, and his place
					// in the view stays the same.
					Assert.True(await project.EditPersonRecordsAsync(new Dictionary<long, RecordModifications> { [ids[1]] = new RecordModifications(null, name, "Bea") }));
					Assert.Equal(new[] { "Cy", "Ann", "Bea" }, await NamesAsync(view, 0, 3));
				}
				await project.CloseAsync();
			}
		}

		[Fact]
		public async Task ViewFollowsAddedEditedAndDeletedRecords()
		{
			using (var projects = new TestProjects())
			{
				var project = await PersonRecordTests.CreateStaffAsync(projects);
				var ids = await AddAsync(project, "Ann", "A1", "Bob", "A3");
				var badge = await BadgeAsync(project);
				var badgeColumn = PersonRecordTests.Column(await project.GetProjectConfigurationAsync(), "Badge");

				// With ascending badge order the view starts as Ann (A1), then Bob (A3).
				using (var view = await project.GetDataViewAsync(Operation.BeginsWith(badge, "A"), new OrderTerm(badge)))
				{
					var changes = 0;
					view.ViewChanged += sender => changes++;

					// Cy's A2 sorts between A1 and A3. Di's B2 fails the filter and never enters
					// the view.
					var cy = (await AddAsync(project, "Cy", "A2", "Di", "B2"))[0];
					Assert.Equal(new[] { ids[0], cy, ids[1] }, view.RecordInfos.Select(info => info.ID));

					// Changing Ann's badge to B1 makes her fail the filter, so she leaves the
					// view.
					Assert.True(await project.EditPersonRecordsAsync(new Dictionary<long, RecordModifications> { [ids[0]] = new RecordModifications(null, badgeColumn, "B1") }));
					Assert.Equal(new[] { cy, ids[1] }, view.RecordInfos.Select(info => info.ID));

					Assert.True(await project.DeletePersonRecordsAsync(new[] { cy }));
					Assert.Equal(new[] { ids[1] }, view.RecordInfos.Select(info => info.ID));
					Assert.Equal(1, view.RecordCount);
					// Exactly three notifications are expected across the addition of Cy and Di,
					// the edit and the delete.
					Assert.Equal(3, changes);
				}
				await project.CloseAsync();
			}
		}
	}
}
