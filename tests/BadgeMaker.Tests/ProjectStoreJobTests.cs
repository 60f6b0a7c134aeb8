/*
 * Checks the project store's life cycle and rules: creating, copying with and without records,
 * listing, locking, deleting and name validation, along with the events the store and a project
 * raise along the way. Each test runs on its own TestProjects store, and every project opened in a
 * test is closed before that store is disposed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BadgeMaker.Configuration;
using Xunit;

namespace BadgeMaker.Tests
{
	public class ProjectStoreJobTests
	{
		[Fact]
		public async Task ProjectsAreCreatedListedCopiedClosedAndDeleted()
		{
			using (var projects = new TestProjects())
			{
				var available = new List<string>();
				var unavailable = new List<string>();
				// The store events are collected in order so the end of the test can check which
				// operations raised them.
				projects.Store.ProjectAvailable += (store, info) => available.Add(info.Name);
				projects.Store.ProjectUnavailable += (store, name) => unavailable.Add(name);

				var project = await projects.CreateAsync("Staff", TestProjects.Column("Name"));
				var configuration = await project.GetProjectConfigurationAsync();
				var name = configuration.PrimaryTable.Columns.Single(column => column.ColumnName == "Name");
				var record = new PersonRecord(0, 0, configuration.PersonRecordDefinition);
				record[name] = "Ann";
				await project.AddPersonRecordAsync(record, null, null);
				var closed = 0;
				project.ProjectClosed += sender => closed++;
				await project.CloseAsync();
				// ProjectClosed fires once for the single CloseAsync call.
				Assert.Equal(1, closed);

				// The last argument chooses a structure-only copy: false keeps Staff's record,
				// true copies the columns without records.
				var copy = await projects.Store.CopyProjectAsync("Copy", "Staff", false);
				var structure = await projects.Store.CopyProjectAsync("Structure", "Staff", true);
				Assert.Equal(1, (await copy.GetDataViewAsync()).RecordCount);
				Assert.Equal(0, (await structure.GetDataViewAsync()).RecordCount);
				Assert.Contains("Name", (await structure.GetProjectConfigurationAsync()).PrimaryTable.Columns.Select(column => column.ColumnName));
				// A copy gets a project ID of its own.
				Assert.NotEqual(configuration.ProjectID, (await copy.GetProjectConfigurationAsync()).ProjectID);
				await copy.CloseAsync();
				await structure.CloseAsync();

				Assert.Equal(new[] { "Copy", "Staff", "Structure" }, (await projects.Store.GetProjectsListAsync()).Select(info => info.Name).OrderBy(n => n));
				Assert.Equal("Staff", (await projects.Store.GetProjectInfoAsync("Staff")).Name);
				// Deleting reports true only when the project existed. The second delete of Copy
				// returns false rather than throwing.
				Assert.True(await projects.Store.DeleteProjectAsync("Copy"));
				Assert.False(await projects.Store.ProjectExistsAsync("Copy"));
				Assert.False(await projects.Store.DeleteProjectAsync("Copy"));
				// The create and each copy raise ProjectAvailable in call order. Only the delete
				// raises ProjectUnavailable, so closing a project does not.
				Assert.Equal(new[] { "Staff", "Copy", "Structure" }, available);
				Assert.Equal(new[] { "Copy" }, unavailable);
			}
		}

		[Fact]
		public async Task ProjectNamesAndStoreRulesAreChecked()
		{
			using (var projects = new TestProjects())
			{
				var project = await projects.CreateAsync("Staff");
				// Each invalid name maps to its own error: blank, containing a path separator,
				// ending in a dot, a reserved device name, or an existing project.
				Assert.Equal(ProjectNameError.None, await projects.Store.ValidateProjectNameAsync("Visitors"));
				Assert.Equal(ProjectNameError.IsEmpty, await projects.Store.ValidateProjectNameAsync(" "));
				Assert.Equal(ProjectNameError.ContainsIllegalCharacter, await projects.Store.ValidateProjectNameAsync("a/b"));
				Assert.Equal(ProjectNameError.HasIllegalEndCharacter, await projects.Store.ValidateProjectNameAsync("Staff."));
				Assert.Equal(ProjectNameError.IllegalName, await projects.Store.ValidateProjectNameAsync("con"));
				Assert.Equal(ProjectNameError.AlreadyExists, await projects.Store.ValidateProjectNameAsync("Staff"));

				await AssertStoreError(ProjectStoreError.ProjectAlreadyExists, projects.CreateAsync("Staff"));
				await AssertStoreError(ProjectStoreError.InvalidProjectName, projects.Store.CopyProjectAsync("a:b", "Staff", true));
				await AssertStoreError(ProjectStoreError.SourceProjectDoesNotExist, projects.Store.CopyProjectAsync("New", "Missing", true));
				await AssertStoreError(ProjectStoreError.ProjectDoesNotExist, projects.Store.OpenProjectAsync("Missing"));
				// Staff is still open here, so it is locked against both a second open and
				// deletion.
				await AssertStoreError(ProjectStoreError.ProjectIsLocked, projects.Store.OpenProjectAsync("Staff"));
				await AssertStoreError(ProjectStoreError.ProjectIsLocked, projects.Store.DeleteProjectAsync("Staff"));
				await project.CloseAsync();
			}
			// With these permissions, the store creates the first project and refuses the second
			// with NoPermission.
			using (var limited = new TestProjects(new ProjectStorePermissions(true, true, true, true, 1)))
			{
				await (await limited.CreateAsync("One")).CloseAsync();
				await AssertStoreError(ProjectStoreError.NoPermission, limited.CreateAsync("Two"));
			}
		}

		/// <summary>
		/// The task is already running when it is passed in. ThrowsAsync awaits it, and the store
		/// error code is then compared.
		/// </summary>
		private static async Task AssertStoreError<T>(ProjectStoreError error, Task<T> task)
		{
			Assert.Equal(error, (await Assert.ThrowsAsync<ProjectStoreException>(() => task)).Error);
		}
	}
}
