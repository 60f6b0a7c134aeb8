/*
 * Tests digital-ID issuing against the test online service. Jobs are created per record and
 * document type, pass through a series of statuses, lower the credit balance when paid, set the
 * record status columns and fire triggers. They can also be retried, canceled, paused, updated,
 * revoked or checked for changes made on the server. CreateAsync builds a two-record project,
 * Watch collects the events the project raises, and UntilAsync polls those events, because jobs
 * run in the background after the create calls return. Processing starts paused, so every test
 * resumes it before expecting progress.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BadgeMaker.Configuration;
using BadgeMaker.DigitalIDs;
using BMOnlineServices.DigitalID;
using Xunit;

namespace BadgeMaker.Tests
{
	public class DigitalIdTests
	{
		/// <summary>
		/// The card design has a Name field on the front, a passport photo for the digital-ID
		/// document and a wallet pass that shows Name. CreateAsync passes it to projects.Archive
		/// under the name Staff.
		/// </summary>
		private const string Scd = "<cardDesign name='Staff' width='204' height='324'><front><layer type='FixedLayout'><field name='Name' x='10' y='10' width='150' height='20' /></layer></front>"
			+ "<digitalId><photo type='PassportPhoto' x='10' y='40' width='90' height='120' /></digitalId><walletPass passTypeIdentifier='pass.example' organizationName='Example' description='Staff'><field name='Name' /></walletPass></cardDesign>";

		/// <summary>What the project reports: each job's statuses (raised once saved), the credit balances, the applied triggers (each ends its job's work).</summary>
		private sealed class Watch
		{
			/// <summary>
			/// Concurrent queues and Interlocked let the event handlers record while the test
			/// thread reads.
			/// </summary>
			public readonly ConcurrentQueue<(Guid Job, DigitalIdJobStatus Status)> Statuses = new ConcurrentQueue<(Guid, DigitalIdJobStatus)>();
			public readonly ConcurrentQueue<decimal> Balances = new ConcurrentQueue<decimal>();
			/// <summary>
			/// Counts TriggerApplied events, which the Issued triggers turn into a signal that a
			/// create or revoke finished.
			/// </summary>
			public int Triggered;

			/// <summary>
			/// Subscribes at construction, so a Watch sees only events raised afterwards and only
			/// from this project instance. That is why the reopened project gets a new one.
			/// </summary>
			public Watch(IProject project)
			{
				project.DigitalIdJobStatusChanged += (sender, job, status, error) => Statuses.Enqueue((job, status));
				project.CreditBalanceChanged += (sender, balance) => Balances.Enqueue(balance);
				project.TriggerApplied += (sender, recordIDs) => Interlocked.Increment(ref Triggered);
			}

			public bool AllEndIn(IEnumerable<DigitalIdJobInfo> jobs, DigitalIdJobStatus status)
			{
				// Compares each job's latest reported status. A job with no reported status yields
				// the default tuple, so it matches only when status is the enum's default value.
				// An empty jobs sequence gives true.
				return jobs.All(job => Statuses.LastOrDefault(change => change.Job == job.JobID).Status == status);
			}
		}

		/// <summary>A project with two records (name, e-mail, photo) on a card design with a digital-ID document, a wallet pass and a status-check template (whose URL it binds if asked);
		/// digital IDs set "Issued" to "yes" when created and to "no" when revoked.</summary>
		private static async Task<(IProject Project, long[] RecordIDs, Watch Watch)> CreateAsync(TestProjects projects, ManagedCredentialUpdateBehavior behavior = ManagedCredentialUpdateBehavior.ExtendValidityPeriod, int validDays = 1, bool bindStatusCheckUrl = false)
		{
			var name = TestProjects.Column("Name");
			var email = TestProjects.Column("Email");
			var issued = TestProjects.Column("Issued");
			var triggers = new[] { new Trigger(0, issued, TriggerCondition.AfterCreateNewDigitalID, TriggerAction.SetConstantValue) { ConstantValue = "yes" },
				new Trigger(0, issued, TriggerCondition.AfterRevokeDigitalID, TriggerAction.SetConstantValue) { ConstantValue = "no" } };
			var c = Project.CreateProjectConfiguration("Staff", new[] { name, email, issued }, triggers: triggers);
			// Only the Name binding is kept unless bindStatusCheckUrl is set, in which case
			// Take(2) adds the status-check URL binding. The design refers to status-check
			// template 1, defined on the next line, and validDays sets the managed-credential
			// validity period.
			var design = new CardDesignInfo(0, DateTime.Now, new byte[0], "Staff", null, 1, PrintEncodingBehavior.Encode, true, false, true, true, true, new ValidityPeriod(validDays, DateUnit.Days), behavior, new[] { DataBinding.ForColumn("Name", name), DataBinding.ForStatusCheckUrl("Link") }.Take(bindStatusCheckUrl ? 2 : 1), null);
			var statusChecks = new StatusCheckConfiguration(StatusCheckIssuance.UpdateExisting, StatusCheckIssuance.UpdateExisting, new[] { new StatusCheckTemplateConfiguration(1, new[] { new StatusCheckPropertyBinding("Name", name, null) }) });
			// Digital IDs are enabled, take their addresses from the Email column and allow all
			// document types.
			var project = await projects.Store.CreateProjectAsync(With(c, design, new DigitalIdConfiguration(true, email, DigitalIdType.All), statusChecks),
				projects.Archive("Staff", Scd, true), TestProjects.NoFiles);
			var configuration = await project.GetProjectConfigurationAsync();
			var ids = new List<long>();
			foreach (var person in new[] { "Ada", "Bob" })
			{
				var record = new PersonRecord(0, 0, configuration.PersonRecordDefinition);
				record[configuration.PrimaryTable.Columns.Single(column => column.ColumnName == "Name")] = person;
				record[configuration.PrimaryTable.Columns.Single(column => column.ColumnName == "Email")] = person + "@example.org";
				// Each record gets a 30 by 40 picture and is linked to the only card design, which
				// the PDF and wallet-pass documents need.
				ids.Add((await project.AddPersonRecordAsync(record, TestProjects.Picture(Color.SteelBlue, null, 30, 40), null, configuration.CardDesigns.Single().ID)).Value);
			}
			// The Watch is created after the records are added, so their additions are not among
			// its events.
			return (project, ids.ToArray(), new Watch(project));
		}

		private static ProjectConfiguration With(ProjectConfiguration c, CardDesignInfo design, DigitalIdConfiguration digitalIds, StatusCheckConfiguration statusChecks)
		{
			// Copies everything from c except the card designs, digital-ID settings and
			// status-check settings. The triggers, grouped in the c.Triggers dictionary, are
			// flattened back into one sequence.
			return new ProjectConfiguration(c.Name, c.ProjectID, c.DataSources, c.ImageSources, c.Triggers.Values.SelectMany(triggers => triggers), new[] { design }, c.CardDesignLinkConfiguration, c.CCIs,
				c.StandAloneEncodingConfiguration, c.DetailViewConfiguration, c.GalleryViewConfiguration, c.BiometricSettings, digitalIds, statusChecks);
		}

		/// <summary>Gives the card design a new managed-credential validity period.</summary>
		private static async Task SetValidDaysAsync(IProject project, int validDays)
		{
			var c = await project.GetProjectConfigurationAsync();
			var d = c.CardDesigns.Single();
			// Keeps the design's ID, timestamp, hash, bindings and update behavior, so the update
			// changes only the validity period.
			var design = new CardDesignInfo(d.ID, d.UpdatedAt, d.ScdHash, d.Name, null, d.StatusCheckTemplateID, d.PrintEncodingBehavior, true, false, true, true, true, new ValidityPeriod(validDays, DateUnit.Days), d.ManagedCredentialUpdateBehavior, d.Bindings.Values, null);
			Assert.True(await project.UpdateProjectConfigurationAsync(With(c, design, c.DigitalIdConfiguration, c.StatusCheckConfiguration), new ColumnModifications[0], TestProjects.NoFiles, TestProjects.NoFiles));
		}

		/// <summary>Waits until done holds, for at most ten seconds.</summary>
		private static async Task UntilAsync(Func<bool> done)
		{
			// Returns without error when the deadline passes, so the assertions after each wait
			// are what report a timeout.
			var deadline = DateTime.Now.AddSeconds(10);
			while (!done() && DateTime.Now < deadline)
			{
				await Task.Delay(50);
			}
		}

		/// <summary>Creates paid digital IDs and waits until each one's AfterCreateNewDigitalID trigger has run.</summary>
		private static async Task<DigitalIdJobInfo[]> IssueAsync(IProject project, Watch watch, IEnumerable<long> ids, DigitalIdType types)
		{
			// The count is taken before creating, so triggers from earlier jobs cannot satisfy the
			// wait. One trigger is expected per returned job, for example three for one record
			// with DigitalIdType.All.
			var triggered = watch.Triggered;
			var created = await project.CreateDigitalIdsAsync(ids, types, StatusCheckIssuance.UpdateExisting);
			await UntilAsync(() => watch.Triggered == triggered + created.Length);
			return created;
		}

		private static async Task<object> ValueAsync(IProject project, long recordID, string column)
		{
			// Looks the column up by name, which also reaches the status columns the project
			// keeps, such as digital_id_status, that CreateAsync never defined.
			return (await project.GetPersonRecordsAsync(new[] { recordID })).Single()[column];
		}

		[Fact]
		public async Task UnpaidDigitalIdsEndInInsufficientCredits()
		{
			using (var projects = new TestProjects())
			{
				var (project, ids, watch) = await CreateAsync(projects);
				await project.ResumeDigitalIdJobProcessingAsync();

				var created = await project.CreateDigitalIdsAsync(ids, DigitalIdType.All, StatusCheckIssuance.UpdateExisting);
				// No credits were added, so every job is expected to stop at InsufficientCredits.
				await UntilAsync(() => watch.AllEndIn(created, DigitalIdJobStatus.InsufficientCredits));

				Assert.True(watch.AllEndIn(await project.GetDigitalIdJobsAsync(), DigitalIdJobStatus.InsufficientCredits));
				Assert.Equal(DigitalIdJobStatus.InsufficientCredits, (await project.GetDigitalIdJobInfoAsync(ids[1], DigitalIdJobType.CreateDigitalID)).Status);
				// No document was made, so the status stays null, the Issued trigger never ran and
				// no balance was reported.
				Assert.Null(await ValueAsync(project, ids[0], "digital_id_status"));
				Assert.Null(await ValueAsync(project, ids[0], "Issued"));
				Assert.Empty(watch.Balances);
				await project.CloseAsync();

				// Reopened, the project restores the unfinished jobs and runs them again.
				project = await projects.Store.OpenProjectAsync("Staff");
				// The old Watch is still subscribed to the closed instance.
				watch = new Watch(project);
				await project.ResumeDigitalIdJobProcessingAsync();
				await UntilAsync(() => watch.AllEndIn(created, DigitalIdJobStatus.InsufficientCredits));
				// Two records times three document types gives six jobs, all still unfinished.
				Assert.Equal(6, (await project.GetDigitalIdJobsAsync()).Length);
				Assert.True(watch.AllEndIn(created, DigitalIdJobStatus.InsufficientCredits));
				await project.CloseAsync();
			}
		}

		[Fact]
		public async Task PaidDigitalIdsOfEachTypeBecomeAvailable()
		{
			using (var projects = new TestProjects())
			{
				var (project, ids, watch) = await CreateAsync(projects);
				projects.OnlineService.AddCredits(10);
				await project.ResumeDigitalIdJobProcessingAsync();

				var created = await IssueAsync(project, watch, new[] { ids[0] }, DigitalIdType.All);

				// Finished jobs drop out of GetDigitalIdJobsAsync, unlike the failed ones in the
				// unpaid test.
				Assert.Empty(await project.GetDigitalIdJobsAsync());
				Assert.Equal(new[] { DigitalIdType.PDF, DigitalIdType.WalletPass, DigitalIdType.ManagedCredential }, created.Select(job => job.DocumentType).ToArray());
				var expected = new[] { DigitalIdJobStatus.Enqueued, DigitalIdJobStatus.LoadingRecordData, DigitalIdJobStatus.RecordDataLoaded, DigitalIdJobStatus.GeneratingDocument,
					DigitalIdJobStatus.DocumentGenerated, DigitalIdJobStatus.Uploading, DigitalIdJobStatus.UploadConfirmed };
				foreach (var job in created)
				{
					Assert.Equal(expected, watch.Statuses.Where(change => change.Job == job.JobID).Select(change => change.Status).ToArray());
				}
				Assert.Equal("Available", await ValueAsync(project, ids[0], "digital_id_status"));
				Assert.Equal("Available", await ValueAsync(project, ids[0], "wallet_pass_status"));
				Assert.Equal("Available", await ValueAsync(project, ids[0], "managed_credential_status"));
				Assert.Equal("yes", await ValueAsync(project, ids[0], "Issued"));
				// A record with no card design gets no PDF or wallet pass.
				await project.LinkPersonRecordsToCardDesignAsync(new[] { ids[1] }, null);
				Assert.Empty(await project.CreateDigitalIdsAsync(new[] { ids[1] }, DigitalIdType.PDF | DigitalIdType.WalletPass, StatusCheckIssuance.UpdateExisting));
				Assert.Null(await ValueAsync(project, ids[1], "digital_id_status"));
				// The three paid jobs took the balance from 10 to 9, 8 and 7, and the refused
				// request for ids[1] was not charged.
				Assert.Equal(new[] { 9m, 8m, 7m }, watch.Balances.ToArray());
				await project.CloseAsync();
			}
		}

		[Fact]
		public async Task ManagedCredentialUpdateExtendsOrKeepsTheValidityPeriod()
		{
			// Each behavior gets its own fresh project, so the two runs share no jobs or balance.
			foreach (var behavior in new[] { ManagedCredentialUpdateBehavior.ExtendValidityPeriod, ManagedCredentialUpdateBehavior.KeepOriginalValidityPeriod })
			{
				using (var projects = new TestProjects())
				{
					var (project, ids, watch) = await CreateAsync(projects, behavior);
					projects.OnlineService.AddCredits(10);
					await project.ResumeDigitalIdJobProcessingAsync();
					// Managed credentials are issued for both records, taking the balance to 9 and
					// then 8.
					await IssueAsync(project, watch, ids, DigitalIdType.ManagedCredential);
					// The 0-day period applies to the update that follows, not to the credentials
					// already issued.
					await SetValidDaysAsync(project, 0);

					var updated = await project.UpdateManagedCredentialDigitalIdsAsync(new[] { ids[0] }, StatusCheckIssuance.UpdateExisting);
					// The third balance report is the update's charge and serves as the sign that
					// it ran. CheckDigitalIdStatusUpdatesAsync then brings the resulting statuses
					// into the records.
					await UntilAsync(() => watch.Balances.Count == 3);
					await project.CheckDigitalIdStatusUpdatesAsync();

					// The update ran under a 0-day period: extending ends the validity at once, keeping leaves the original day.
					Assert.Equal(DigitalIdJobType.UpdateDigitalID, updated.Single().JobType);
					Assert.True(watch.AllEndIn(updated, DigitalIdJobStatus.UploadConfirmed));
					Assert.Equal(behavior == ManagedCredentialUpdateBehavior.ExtendValidityPeriod ? "Expired" : "Available", await ValueAsync(project, ids[0], "managed_credential_status"));
					// ids[1] was not updated, so its one-day credential stays Available under
					// either behavior.
					Assert.Equal("Available", await ValueAsync(project, ids[1], "managed_credential_status"));
					await project.CloseAsync();
				}
			}
		}

		[Fact]
		public async Task FailedJobsAreRetriedOrCanceledAndWaitWhilePaused()
		{
			using (var projects = new TestProjects())
			{
				// Binding the status-check URL gives each digital-ID job a status-check job, which
				// GetStatusCheckJobsAsync lists with the digital-ID job as ParentJobID.
				var (project, ids, watch) = await CreateAsync(projects, bindStatusCheckUrl: true);
				// A newly created project starts with processing paused.
				Assert.True(await project.IsDigitalIdJobProcessingPausedAsync());
				await project.ResumeDigitalIdJobProcessingAsync();
				Assert.False(await project.IsDigitalIdJobProcessingPausedAsync());
				var failed = await project.CreateDigitalIdsAsync(ids, DigitalIdType.PDF, StatusCheckIssuance.UpdateExisting);
				await UntilAsync(() => watch.AllEndIn(failed, DigitalIdJobStatus.InsufficientCredits));
				// Retried unpaid, a job fails again, and its new failed status check replaces the old one.
				var changes = watch.Statuses.Count;
				await project.RetryDigitalIdJobsAsync(new[] { failed[0].JobID });
				await UntilAsync(() => watch.Statuses.Count > changes && watch.AllEndIn(failed, DigitalIdJobStatus.InsufficientCredits));
				Assert.Single(await project.GetStatusCheckJobsAsync(), job => job.ParentJobID == failed[0].JobID);

				// failed[1] is canceled before the retry, and afterwards only failed[0] is
				// waiting, so the canceled job is not brought back.
				await project.CancelDigitalIdsAsync(new[] { failed[1].JobID });
				await project.PauseDigitalIdJobProcessingAsync();
				projects.OnlineService.AddCredits(10);
				await project.RetryDigitalIdJobsAsync(new[] { failed[0].JobID, failed[1].JobID });
				// While processing is paused, the job stays Enqueued even though credits are now
				// available.
				await Task.Delay(200);

				Assert.True(await project.IsDigitalIdJobProcessingPausedAsync());
				var waiting = await project.GetDigitalIdJobsAsync();
				Assert.Equal(failed[0].JobID, waiting.Single().JobID);
				Assert.Equal(DigitalIdJobStatus.Enqueued, waiting.Single().Status);

				await project.ResumeDigitalIdJobProcessingAsync();
				// Only failed[0] completes, so exactly one create trigger runs.
				await UntilAsync(() => watch.Triggered == 1);
				Assert.Empty(await project.GetDigitalIdJobsAsync());
				Assert.Equal("Available", await ValueAsync(project, ids[0], "digital_id_status"));
				Assert.Null(await ValueAsync(project, ids[1], "digital_id_status"));
				Assert.Equal(DigitalIdJobStatus.Canceled, watch.Statuses.Last(change => change.Job == failed[1].JobID).Status);
				// Their failed status checks went with them.
				Assert.Empty(await project.GetStatusCheckJobsAsync());
				await project.CloseAsync();
			}
		}

		[Fact]
		public async Task JobsWhoseRenderingOrRecordDataFailsEndFailed()
		{
			using (var projects = new TestProjects())
			{
				var (project, ids, watch) = await CreateAsync(projects);
				projects.OnlineService.AddCredits(10);
				await project.ResumeDigitalIdJobProcessingAsync();
				// A damaged photo file fails the rendering; the card design unpacked for it is deleted all the same.
				var unpacked = Directory.GetDirectories(Path.GetTempPath(), "bms_*");
				Func<bool> deleted = () => !Directory.GetDirectories(Path.GetTempPath(), "bms_*").Except(unpacked).Any();
				// Overwrites every stored photo with text so it can no longer be read as an image.
				Array.ForEach(Directory.GetFiles(Path.Combine(projects.Folder, "Staff", "images", "photos")), file => File.WriteAllText(file, "not an image"));
				var unrendered = await project.CreateDigitalIdsAsync(new[] { ids[0] }, DigitalIdType.PDF, StatusCheckIssuance.UpdateExisting);
				// Waits for both the failed status and the folder cleanup, since they may finish
				// at different moments.
				await UntilAsync(() => watch.AllEndIn(unrendered, DigitalIdJobStatus.DocumentGeneratingFailed) && deleted());
				Assert.True(watch.AllEndIn(unrendered, DigitalIdJobStatus.DocumentGeneratingFailed));
				Assert.True(deleted());

				// Without an e-mail column, the record data fails to load.
				var c = await project.GetProjectConfigurationAsync();
				// Keeps the card design and status checks, but the new digital-ID configuration
				// names no e-mail column.
				Assert.True(await project.UpdateProjectConfigurationAsync(With(c, c.CardDesigns.Single(), new DigitalIdConfiguration(true, null, DigitalIdType.All), c.StatusCheckConfiguration), new ColumnModifications[0], TestProjects.NoFiles, TestProjects.NoFiles));
				var unloaded = await project.CreateDigitalIdsAsync(new[] { ids[1] }, DigitalIdType.PDF, StatusCheckIssuance.UpdateExisting);
				await UntilAsync(() => watch.AllEndIn(unloaded, DigitalIdJobStatus.RecordDataLoadingFailed));
				Assert.True(watch.AllEndIn(unloaded, DigitalIdJobStatus.RecordDataLoadingFailed));
				await project.CloseAsync();
			}
		}

		[Fact]
		public async Task RevokedAndServerSideChangesReachTheRecords()
		{
			using (var projects = new TestProjects())
			{
				// A 0-day validity period lets the later status check report the managed
				// credentials as Expired.
				var (project, ids, watch) = await CreateAsync(projects, validDays: 0);
				projects.OnlineService.AddCredits(10);
				await project.ResumeDigitalIdJobProcessingAsync();
				// Two records times two document types gives four jobs and four create triggers.
				var created = await IssueAsync(project, watch, ids, DigitalIdType.PDF | DigitalIdType.ManagedCredential);
				var edited = new ConcurrentQueue<long>();
				// Subscribed after issuing, so only edits from the revoke and the synchronisation
				// are recorded.
				project.RecordsEdited += (sender, recordIDs) => Array.ForEach(recordIDs, edited.Enqueue);

				var revoked = await project.RevokeDigitalIdsAsync(new[] { ids[0] }, DigitalIdType.PDF);
				// Four create triggers plus the revoke trigger make five.
				await UntilAsync(() => watch.Triggered == 5);
				// Marks ids[1]'s PDF as revoked on the service only, so the record can learn of it
				// only through synchronisation.
				projects.OnlineService.SetDigitalIDStatus(created.Single(job => job.RecordID == ids[1] && job.DocumentType == DigitalIdType.PDF).DocumentID, DigitalIDStatus.Revoked);
				// Three callers at once: one synchronisation runs, the others return.
				await Task.WhenAll(project.CheckDigitalIdStatusUpdatesAsync(), project.CheckDigitalIdStatusUpdatesAsync(), project.CheckDigitalIdStatusUpdatesAsync());

				Assert.Equal(DigitalIdJobType.RevokeDigitalID, revoked.Single().JobType);
				Assert.Equal("no", await ValueAsync(project, ids[0], "Issued"));
				Assert.Equal("Revoked", await ValueAsync(project, ids[0], "digital_id_status"));
				Assert.Equal("Revoked", await ValueAsync(project, ids[1], "digital_id_status"));
				Assert.Equal("Expired", await ValueAsync(project, ids[0], "managed_credential_status"));
				Assert.Equal("Expired", await ValueAsync(project, ids[1], "managed_credential_status"));
				// One edit for the revoke, then one per status group the synchronisation saved.
				Assert.Equal(new[] { ids[0], ids[1], ids[0], ids[1] }, edited.ToArray());
				await project.CloseAsync();
			}
		}
	}
}
