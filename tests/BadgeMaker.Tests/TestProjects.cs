using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BadgeMaker;
using BadgeMaker.Configuration;
using BMOnlineServices;
using Logging;
using Xunit;

// The projects' background jobs share the thread pool: test classes run one after another so that their waits stay bounded.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BadgeMaker.Tests
{
	/// <summary>A store on a fresh folder, as a caller creates it.</summary>
	public sealed class TestProjects : IDisposable
	{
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

		public Task<IProject> CreateAsync(string name, params ColumnConfiguration[] columns)
		{
			return Store.CreateProjectAsync(Project.CreateProjectConfiguration(name, columns), new Dictionary<string, Stream>(), new Dictionary<string, Stream>());
		}

		public void Dispose()
		{
			Store.Dispose();
			Directory.Delete(Folder, true);
		}
	}

	public class TestLogger : ILogger
	{
		public LogLevel LogLevel => LogLevel.Warning;
		public void Info(string message) { }
		public void Info(string format, params object[] args) { }
		public void Warning(string message) => Console.WriteLine(message);
		public void Warning(string message, Exception ex) => Console.WriteLine(message + " " + ex);
		public void Warning(string format, params object[] args) => Console.WriteLine(format, args);
		public void Debug(string message) { }
	}
}
