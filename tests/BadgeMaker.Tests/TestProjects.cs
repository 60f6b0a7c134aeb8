using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BadgeMaker;
using BadgeMaker.Configuration;
using BMOnlineServices;
using Design.Rendering.Utilities;
using Logging;
using Xunit;
using ImageFormat = System.Drawing.Imaging.ImageFormat;

// The projects' background jobs share the thread pool: test classes run one after another so that their waits stay bounded.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BadgeMaker.Tests
{
	/// <summary>A store on a fresh folder, as a caller creates it.</summary>
	public sealed class TestProjects : IDisposable
	{
		/// <summary>
		/// A new GUID per instance keeps stores apart.
		/// </summary>
		public string Folder { get; } = Path.Combine(Path.GetTempPath(), "bm_" + Guid.NewGuid().ToString("N"));
		public OnlineServiceConnection OnlineService { get; } = new OnlineServiceConnection();
		public ProjectStore Store { get; }

		public TestProjects(ProjectStorePermissions permissions = null)
		{
			Directory.CreateDirectory(Folder);
			Store = new ProjectStore(Folder, permissions ?? new ProjectStorePermissions(true, true, true, true, null), OnlineService, "test-licence", "team", new TestLogger());
		}

		public static ColumnConfiguration Column(string name, ColumnType type = ColumnType.Text, ColumnConstraint constraint = ColumnConstraint.Optional, bool autoIncrement = false)
		{
			return new ColumnConfiguration(0, name, name, type, autoIncrement, ColumnPermission.ReadWrite, constraint, null, new string[0], 0);
		}

		/// <summary>No card-design archives or CCI files: a fresh empty dictionary each time.</summary>
		public static Dictionary<string, Stream> NoFiles => new Dictionary<string, Stream>();

		/// <summary>A picture of one colour (PNG unless told), at position 0.</summary>
		public static MemoryStream Picture(Color color, ImageFormat format = null, int width = 40, int height = 30)
		{
			var stream = new MemoryStream();
			using (var bitmap = new Bitmap(width, height))
			{
				using (var graphics = Graphics.FromImage(bitmap))
				{
					graphics.Clear(color);
				}
				bitmap.Save(stream, format ?? ImageFormat.Png);
			}
			// Rewound so a reader gets the whole image; left at the end it would read nothing.
			stream.Position = 0;
			return stream;
		}

		/// <summary>The folder, under the store's, where the card design name is written before it is packed.</summary>
		public string DesignFolder(string name)
		{
			return Directory.CreateDirectory(Path.Combine(Folder, "design", name)).FullName;
		}

		/// <summary>Writes the card design name (.scd text) under the store's folder and packs it: the archives to pass, keyed by the name.</summary>
		public Dictionary<string, Stream> Archive(string name, string scd, bool includeResources = false)
		{
			var path = Path.Combine(DesignFolder(name), name + ".scd");
			File.WriteAllText(path, scd);
			// The key must match the card design name used in the configuration.
			return new Dictionary<string, Stream> { { name, CardDesignPacker.Pack(path, includeResources) } };
		}

		/// <summary>Runs SQL on the project's database beside the open project: a table renamed away and back is a database that fails for a while.</summary>
		public void Sql(string projectName, string sql)
		{
			// A second connection beside the store's own, to the database file the store keeps
			// inside each project folder.
			using (var connection = new SQLiteConnection("Data Source=" + Path.Combine(Folder, projectName, "project.db")))
			{
				connection.Open();
				using (var command = new SQLiteCommand(sql, connection))
				{
					command.ExecuteNonQuery();
				}
			}
		}

		public Task<IProject> CreateAsync(string name, params ColumnConfiguration[] columns)
		{
			// NoFiles builds a new dictionary on each access, so the two arguments are separate
			// objects.
			return Store.CreateProjectAsync(Project.CreateProjectConfiguration(name, columns), NoFiles, NoFiles);
		}

		public void Dispose()
		{
			// The store is disposed first so it releases its files before the folder is deleted.
			Store.Dispose();
			Directory.Delete(Folder, true);
		}
	}

	public class TestLogger : ILogger
	{
		/// <summary>
		/// Only warnings are printed, so they show in test output; Info and Debug are dropped.
		/// </summary>
		public LogLevel LogLevel => LogLevel.Warning;
		public void Info(string message) { }
		public void Info(string format, params object[] args) { }
		public void Warning(string message) => Console.WriteLine(message);
		public void Warning(string message, Exception ex) => Console.WriteLine(message + " " + ex);
		public void Warning(string format, params object[] args) => Console.WriteLine(format, args);
		public void Debug(string message) { }
	}
}
