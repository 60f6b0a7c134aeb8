/*
 * Drives status checks end to end against the test online service. It covers creation, updating
 * when bound data changed, revocation, retrying and canceling failed jobs, restoring unfinished
 * jobs on reopen, and the status check a print job receives. Every test starts from
 * CreateProjectAsync and decides success or failure through the credits it adds to the online
 * service; with none, jobs fail with InsufficientBalance. Results are read back from the job list,
 * the TriggerApplied event, the HasStatusCheck flag and the Link and State columns that two
 * triggers fill.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using BadgeMaker.Configuration;
using BadgeMaker.StatusCheck;
using BMOnlineServices;
using Xunit;

namespace BadgeMaker.Tests
{
	public class StatusCheckTests
	{
		/// <summary>
		/// The card design packed into the project archive: a name field and a passport photo on
		/// the front, and a name field in the digital-ID document.
		/// </summary>
		private const string Design = "<cardDesign name=\"Badge\" width=\"204\" height=\"324\"><front><layer type=\"FixedLayout\">"
			+ "<field name=\"Name\" x=\"10\" y=\"10\" width=\"150\" height=\"20\" /><photo type=\"PassportPhoto\" x=\"10\" y=\"40\" width=\"90\" height=\"120\" />"
			+ "</layer></front><digitalId><field name=\"Name\" x=\"10\" y=\"10\" width=\"150\" height=\"20\" /></digitalId></cardDesign>";

		[Fact]
		public async Task StatusCheckFailsWithoutTemplateOrServerRecord()
		{
			using (var projects = new TestProjects())
			{
				var (project, ids) = await CreateProjectAsync(projects);
				projects.OnlineService.AddCredits(10);

				// Nothing exists on the server yet, so revoking fails with NotFound and the revoke
				// trigger leaves State unset.
				var revoked = (await project.RevokeStatusChecksAsync(ids)).Single();
				Assert.Equal(StatusCheckJobStatus.Failed, revoked.Status);
				Assert.Equal(ResultCode.NotFound, revoked.ResponseCode);
				Assert.Null(await GetValueAsync(project, ids[0], "State"));

				// Unlinking the records from their card design leaves no template to issue
				// against.
				await project.LinkPersonRecordsToCardDesignAsync(ids, null);
				var created = (await project.CreateStatusChecksAsync(ids, StatusCheckIssuance.ReplaceExisting)).Single();
				Assert.Equal(StatusCheckJobStatus.NoTemplateSelected, created.Status);
				// Failed jobs stay in the list, so both the revoke job and the create job are
				// counted.
				Assert.Equal(2, (await project.GetStatusCheckJobsAsync()).Length);
				Assert.False(await HasStatusCheckAsync(project, ids[0]));
				await project.CloseAsync();
			}
		}

		[Fact]
		public async Task StatusCheckIsCreatedUpdatedWhenOutOfDateAndRevoked()
		{
			using (var projects = new TestProjects())
			{
				var (project, ids) = await CreateProjectAsync(projects);
				var events = new List<string>();
				// All three handlers write to one list, so its order shows each job's life.
				project.StatusCheckJobsAdded += (sender, jobs) => events.AddRange(jobs.Select(job => "added " + job.Type));
				project.StatusCheckJobsRemoved += (sender, jobs) => events.AddRange(jobs.Select(job => "removed " + job.Type + " " + job.Status));
				project.StatusCheckJobsStatusChanged += (sender, jobs) => events.AddRange(jobs.Select(job => job.Status.ToString()));
				projects.OnlineService.AddCredits(10);

				var created = (await project.CreateStatusChecksAsync(ids, StatusCheckIssuance.ReplaceExisting)).Single();
				Assert.Equal(StatusCheckJobStatus.Success, created.Status);
				Assert.StartsWith("https://", created.StatusCheckUrl);
				Assert.True(await HasStatusCheckAsync(project, ids[0]));
				Assert.Equal(created.StatusCheckUrl, await GetValueAsync(project, ids[0], "Link"));
				// A successful job is reported as added, passes WaitingForResponse and Success,
				// and is then removed from the job list.
				Assert.Equal(new[] { "added Create", "WaitingForResponse", "Success", "removed Create Success" }, events);
				Assert.Empty(await project.GetStatusCheckJobsAsync());

				// Unchanged data needs no update, and the existing URL is reported back.
				var upToDate = (await project.CreateStatusChecksAsync(ids, StatusCheckIssuance.UpdateExistingIfOutOfDate)).Single();
				Assert.Equal(StatusCheckJobStatus.NoActionRequired, upToDate.Status);
				Assert.Equal(created.StatusCheckUrl, upToDate.StatusCheckUrl);

				var configuration = await project.GetProjectConfigurationAsync();
				var name = configuration.PrimaryTable.Columns.Single(column => column.ColumnName == "Name");
				// Name is bound to the template's "name" property, so changing it makes the status
				// check out of date.
				await project.EditPersonRecordsAsync(new Dictionary<long, RecordModifications> { [ids[0]] = new RecordModifications(null, name, "Grace") });
				var updated = (await project.CreateStatusChecksAsync(ids, StatusCheckIssuance.UpdateExistingIfOutOfDate)).Single();
				Assert.Equal(StatusCheckJobStatus.Success, updated.Status);
				Assert.Equal(StatusCheckJobType.UpdateIfOutOfDate, updated.Type);
				// The update keeps the URL issued at creation.
				Assert.Equal(created.StatusCheckUrl, updated.StatusCheckUrl);
				upToDate = (await project.CreateStatusChecksAsync(ids, StatusCheckIssuance.UpdateExistingIfOutOfDate)).Single();
				Assert.Equal(StatusCheckJobStatus.NoActionRequired, upToDate.Status);

				var revoked = (await project.RevokeStatusChecksAsync(ids)).Single();
				Assert.Equal(StatusCheckJobStatus.Success, revoked.Status);
				Assert.False(await HasStatusCheckAsync(project, ids[0]));
				// State is set by the AfterRevokeStatusCheck trigger.
				Assert.Equal("revoked", await GetValueAsync(project, ids[0], "State"));
				Assert.Equal("removed Revoke Success", events.Last());
				await project.CloseAsync();
			}
		}

		[Fact]
		public async Task FailedStatusCheckIsRetriedOrCanceled()
		{
			using (var projects = new TestProjects())
			{
				var (project, ids) = await CreateProjectAsync(projects, "Ada", "Grace");
				// No credits were added, so every job fails with InsufficientBalance and gets no
				// URL.
				var failed = await project.CreateStatusChecksAsync(ids, StatusCheckIssuance.ReplaceExisting);
				Assert.All(failed, job => Assert.Equal(StatusCheckJobStatus.Failed, job.Status));
				Assert.All(failed, job => Assert.Equal(ResultCode.InsufficientBalance, job.ResponseCode));
				Assert.All(failed, job => Assert.Null(job.StatusCheckUrl));
				Assert.Null(await GetValueAsync(project, ids[0], "Link"));
				// A retry whose configuration fails to load leaves its job failed, to be retried once the database is back.
				projects.Sql("Status", "ALTER TABLE triggers RENAME TO triggers_away");
				// The failing card-design update confirms that the renamed table breaks loading
				// the configuration.
				await Assert.ThrowsAsync<ProjectException>(async () => await project.UpdateCardDesignAsync((await project.GetProjectConfigurationAsync()).CardDesigns.Single(), projects.Archive("Badge", Design)["Badge"]));
				await project.RetryStatusCheckJobsAsync(new[] { failed[0].JobID });
				// Waits up to 100 rounds of 50 ms for the retried job to leave the Enqueued state
				// before the table is restored.
				for (var i = 0; i < 100 && (await project.GetStatusCheckJobsAsync()).Any(job => job.Status == StatusCheckJobStatus.Enqueued); i++)
				{
					await Task.Delay(50);
				}
				projects.Sql("Status", "ALTER TABLE triggers_away RENAME TO triggers");
				// Subscribes before the retry so the event cannot be missed.
				var applied = TriggerAppliedAsync(project);

				projects.OnlineService.AddCredits(1);
				// Only Ada's job is retried, after one credit has been added.
				await project.RetryStatusCheckJobsAsync(new[] { failed[0].JobID });
				// The event names only Ada's record, and Grace's failed job is left in the list.
				Assert.Equal(ids.Take(1), await applied);
				Assert.Equal(failed[1].JobID, (await project.GetStatusCheckJobsAsync()).Single().JobID);
				Assert.True(await HasStatusCheckAsync(project, ids[0]));

				// Canceling drops the job without issuing a status check for Grace.
				await project.CancelStatusCheckJobsAsync(new[] { failed[1].JobID });
				Assert.Empty(await project.GetStatusCheckJobsAsync());
				Assert.False(await HasStatusCheckAsync(project, ids[1]));
				await project.CloseAsync();
			}
		}

		[Fact]
		public async Task UnfinishedStatusCheckIsRestoredOnReopen()
		{
			using (var projects = new TestProjects())
			{
				var (project, ids) = await CreateProjectAsync(projects);
				// With no credits the job fails and stays stored in the project.
				var failed = (await project.CreateStatusChecksAsync(ids, StatusCheckIssuance.ReplaceExisting)).Single();
				await project.CloseAsync();

				project = await projects.Store.OpenProjectAsync("Status");
				// The failed job is read back from the database on reopen.
				Assert.Equal(failed.JobID, (await project.GetStatusCheckJobsAsync()).Single().JobID);
				var applied = TriggerAppliedAsync(project);
				projects.OnlineService.AddCredits(1);
				// With credits available, the restored job completes after processing resumes, as
				// the TriggerApplied event shows.
				await project.ResumeDigitalIdJobProcessingAsync();
				Assert.Equal(ids, await applied);
				Assert.Empty(await project.GetStatusCheckJobsAsync());
				Assert.True(await HasStatusCheckAsync(project, ids[0]));
				await project.CloseAsync();
			}
		}

		[Fact]
		public async Task PrintJobGetsOneStatusCheckUntilUnregisteredOrReopened()
		{
			using (var projects = new TestProjects())
			{
				var (project, ids) = await CreateProjectAsync(projects);
				projects.OnlineService.AddCredits(10);
				var printJobID = Guid.NewGuid();

				var printJob = await project.RegisterPrintJobAsync(printJobID, ids[0], StatusCheckIssuance.UpdateExisting);
				Assert.Equal(StatusCheckIssuance.UpdateExisting, printJob.StatusCheckIssuance);
				// Under UpdateExisting the print job's status check is an Update job whose parent
				// is the print job.
				var job = await project.CreateStatusCheckForPrintJobAsync(printJobID);
				Assert.Equal(StatusCheckJobStatus.Success, job.Status);
				Assert.Equal(StatusCheckJobType.Update, job.Type);
				Assert.Equal(printJobID, job.ParentJobID);
				Assert.Equal(job.StatusCheckUrl, await GetValueAsync(project, ids[0], "Link"));
				// A second request for the same print job returns the same job instead of issuing
				// another.
				var again = await project.CreateStatusCheckForPrintJobAsync(printJobID);
				Assert.Equal(job.JobID, again.JobID);
				Assert.Equal(StatusCheckJobStatus.Success, again.Status);

				await project.UnregisterPrintJobAsync(printJobID);
				await project.RegisterPrintJobAsync(printJobID, ids[0], StatusCheckIssuance.UpdateExisting);
				// After re-registering, a new job is created, but it updates the same status
				// check, so the URL stays the same.
				var renewed = await project.CreateStatusCheckForPrintJobAsync(printJobID);
				Assert.NotEqual(job.JobID, renewed.JobID);
				Assert.Equal(job.StatusCheckUrl, renewed.StatusCheckUrl);

				// Registered without an issuance, a print job gets the default's status check, which a reopen removes with it.
				var unasked = Guid.NewGuid();
				await project.RegisterPrintJobAsync(unasked, ids[0], null);
				var asked = await project.CreateStatusCheckForPrintJobAsync(unasked);
				await project.CloseAsync();
				project = await projects.Store.OpenProjectAsync("Status");
				await project.ResumeDigitalIdJobProcessingAsync();
				await project.RegisterPrintJobAsync(unasked, ids[0], null);
				// After the reopen the same print job ID gets a new job, so the earlier job was
				// not kept.
				Assert.NotEqual(asked.JobID, (await project.CreateStatusCheckForPrintJobAsync(unasked)).JobID);
				await project.CloseAsync();
			}
		}

		/// <summary>A project whose records, with photos, use a card design with a digital-ID document and status-check template 1.</summary>
		private static async Task<(IProject, long[])> CreateProjectAsync(TestProjects projects, params string[] names)
		{
			var name = TestProjects.Column("Name");
			var link = TestProjects.Column("Link");
			var state = TestProjects.Column("State");
			var triggers = new[]
			{
				new Trigger(0, link, TriggerCondition.AfterCreateOrUpdateStatusCheck, TriggerAction.SetStatusCheckUrl),
				new Trigger(0, state, TriggerCondition.AfterRevokeStatusCheck, TriggerAction.SetConstantValue) { ConstantValue = "revoked" },
			};
			// A default configuration with the three columns and two triggers. The fields copied
			// below come from it.
			var c = Project.CreateProjectConfiguration("Status", new[] { name, link, state }, null, null, triggers);
			var design = new CardDesignInfo(0, DateTime.Now, new byte[0], "Badge", null, 1, PrintEncodingBehavior.Encode, true, false, false, true, false,
				new ValidityPeriod(3, DateUnit.Months), ManagedCredentialUpdateBehavior.ExtendValidityPeriod, null, null);
			// Template 1 binds its name property to the Name column and its photo property to the
			// passport photo.
			var template = new StatusCheckTemplateConfiguration(1, new[]
			{
				new StatusCheckPropertyBinding("name", name, null),
				new StatusCheckPropertyBinding("photo", BiometricImageType.PassportPhoto),
			});
			// Copies each setting of the default configuration except two. The card designs are
			// replaced by the one design, and the status-check configuration by AskUser,
			// UpdateExisting and the template. SelectMany flattens the trigger lists back into one
			// sequence.
			var configuration = new ProjectConfiguration(c.Name, c.ProjectID, c.DataSources, c.ImageSources, c.Triggers.Values.SelectMany(t => t), new[] { design },
				c.CardDesignLinkConfiguration, c.CCIs, c.StandAloneEncodingConfiguration, c.DetailViewConfiguration, c.GalleryViewConfiguration, c.BiometricSettings,
				c.DigitalIdConfiguration, new StatusCheckConfiguration(StatusCheckIssuance.AskUser, StatusCheckIssuance.UpdateExisting, new[] { template }));
			var project = await projects.Store.CreateProjectAsync(configuration, projects.Archive("Badge", Design), TestProjects.NoFiles);
			var loaded = await project.GetProjectConfigurationAsync();
			// A card design gets its ID when stored, so the ID is read back from the loaded
			// configuration.
			var cardDesignID = loaded.CardDesigns.Single().ID;
			var ids = new List<long>();
			// Without names, one record, Ada, is created.
			foreach (var personName in names.DefaultIfEmpty("Ada"))
			{
				var record = new PersonRecord(0, 0, loaded.PersonRecordDefinition);
				record[loaded.PrimaryTable.Columns.Single(column => column.ColumnName == "Name")] = personName;
				// Each record gets a generated picture and the card design's ID.
				ids.Add((await project.AddPersonRecordAsync(record, TestProjects.Picture(Color.SteelBlue, null, 30, 40), null, cardDesignID)).Value);
			}
			await project.ResumeDigitalIdJobProcessingAsync();
			return (project, ids.ToArray());
		}

		/// <summary>The records of the next TriggerApplied event; fails after a few seconds without one.</summary>
		private static async Task<long[]> TriggerAppliedAsync(IProject project)
		{
			var applied = new TaskCompletionSource<long[]>();
			// The handler stays subscribed, and TrySetResult keeps later events from throwing.
			project.TriggerApplied += (sender, recordIDs) => applied.TrySetResult(recordIDs);
			Assert.Same(applied.Task, await Task.WhenAny(applied.Task, Task.Delay(5000)));
			// The task has already completed here, so Result does not block.
			return applied.Task.Result;
		}

		private static async Task<bool> HasStatusCheckAsync(IProject project, long id)
		{
			// The data view is disposed once HasStatusCheck has been read.
			using (var view = await project.GetDataViewAsync(new[] { id }))
				return view.RecordInfos.Single().HasStatusCheck;
		}

		private static async Task<object> GetValueAsync(IProject project, long id, string columnName)
		{
			var configuration = await project.GetProjectConfigurationAsync();
			// Looks the column up by name in the current configuration, because this read takes a
			// column object as its key.
			return (await project.GetPersonRecordsAsync(new[] { id })).Single()[configuration.PrimaryTable.Columns.Single(column => column.ColumnName == columnName)];
		}
	}
}
