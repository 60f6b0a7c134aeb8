using System.Linq;
using System.Threading.Tasks;
using BadgeMaker.Configuration;
using Xunit;

namespace BadgeMaker.Tests
{
	public class ProjectStoreTests
	{
		[Fact]
		public async Task CreatedProjectReopensWithItsConfiguration()
		{
			using (var projects = new TestProjects())
			{
				var project = await projects.CreateAsync("Staff", TestProjects.Column("First name"), TestProjects.Column("Badge number", ColumnType.Integer));
				await project.CloseAsync();

				project = await projects.Store.OpenProjectAsync("Staff");
				var configuration = await project.GetProjectConfigurationAsync();

				var columns = configuration.PrimaryTable.Columns.Select(column => column.ColumnName).ToArray();
				Assert.Contains("First name", columns);
				Assert.Equal(ColumnType.Integer, configuration.PrimaryTable.Columns.Single(column => column.ColumnName == "Badge number").DataType);
				Assert.Equal(2, configuration.ImageSources.Count());
				await project.CloseAsync();
			}
		}
	}
}
