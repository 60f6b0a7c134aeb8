/*
 * Tests a project's stored files: biometric images per record, card-design archives with their
 * thumbnails and rendered previews, and CCI files. Images are written with SetBiometricImageAsync
 * and read back as streams, checking bytes, format conversion, file names taken from a column,
 * triggers, and cleanup when records are deleted. CreateWithDesignAsync sets up a project whose
 * archive carries the Scd design and a front thumbnail, plus one CCI, which the design, preview
 * and CCI tests read back. Calls with an unknown design or CCI ID are expected to throw
 * ProjectException with a specific error.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BadgeMaker.Configuration;
using CCIParser.Chip.Desfire;
using Common;
using Design.Rendering.Errors;
using Xunit;
using BiometricImageType = BadgeMaker.Configuration.BiometricImageType;
using ImageFormat = System.Drawing.Imaging.ImageFormat;

namespace BadgeMaker.Tests
{
	public class ProjectFilesTests
	{
		/// <summary>
		/// A 204 by 324 design with a Name field, a passport-photo box at (10,60) sized 90 by 120,
		/// a fingerprint box at (110,60) sized 90 by 40, and a digital ID section; the archive test
		/// expects this text back unchanged as Staff/Staff.scd.
		/// </summary>
		private const string Scd = "<cardDesign name=\"Staff\" width=\"204\" height=\"324\"><front><layer type=\"FixedLayout\">"
			+ "<field name=\"Name\" x=\"10\" y=\"10\" width=\"180\" height=\"30\" />"
			+ "<photo type=\"PassportPhoto\" x=\"10\" y=\"60\" width=\"90\" height=\"120\" />"
			+ "<photo type=\"Fingerprint\" x=\"110\" y=\"60\" width=\"90\" height=\"40\" />"
			+ "</layer></front><digitalId /></cardDesign>";

		private static async Task<long> AddRecordAsync(IProject project, string column, object value)
		{
			var configuration = await project.GetProjectConfigurationAsync();
			var record = new PersonRecord(0, 0, configuration.PersonRecordDefinition);
			// Single throws unless exactly one column has the given name.
			record[configuration.PrimaryTable.Columns.Single(c => c.ColumnName == column)] = value;
			return (await project.AddPersonRecordAsync(record, null, null)).Value;
		}

		private static async Task<object> ReadAsync(IProject project, long recordID, string column)
		{
			var configuration = await project.GetProjectConfigurationAsync();
			var record = (await project.GetPersonRecordsAsync(new[] { recordID })).Single();
			// Fetches a fresh copy of the record, so values written by triggers after the add are
			// seen.
			return record[configuration.PrimaryTable.Columns.Single(c => c.ColumnName == column)];
		}

		private static ProjectConfiguration With(ProjectConfiguration c, IEnumerable<ImageSourceConfiguration> imageSources, IEnumerable<CardDesignInfo> designs, IEnumerable<CCIInfo> ccis)
		{
			// Replaces the image sources, card designs and CCIs and copies the rest, flattening
			// the triggers grouped by condition.
			return new ProjectConfiguration(c.Name, c.ProjectID, c.DataSources, imageSources, c.Triggers.Values.SelectMany(t => t), designs, c.CardDesignLinkConfiguration, ccis,
				c.StandAloneEncodingConfiguration, c.DetailViewConfiguration, c.GalleryViewConfiguration, c.BiometricSettings, c.DigitalIdConfiguration, c.StatusCheckConfiguration);
		}

		/// <summary>The project with the card design "Staff" (the archive ships a front thumbnail) and the CCI "Door".</summary>
		private static async Task<IProject> CreateWithDesignAsync(TestProjects projects, byte[] thumbnail)
		{
			var project = await projects.CreateAsync("Staff", TestProjects.Column("Name"));
			var c = await project.GetProjectConfigurationAsync();
			// The CCI has no bindings; its name "Door" is what ties it to the stream passed below.
			var cci = new CCIInfo(0, DateTime.Now, "Door", CCIType.MifareDesfire, null);
			var design = new CardDesignInfo(0, DateTime.Now, new byte[0], "Staff", null, null, PrintEncodingBehavior.Encode, true, false, true, true, false,
				new ValidityPeriod(3, DateUnit.Months), ManagedCredentialUpdateBehavior.ExtendValidityPeriod,
				new[] { DataBinding.ForColumn("Name", c.PrimaryTable.Columns.Single(column => column.ColumnName == "Name")) }, null);
			var configuration = With(c, c.ImageSources, new[] { design }, new[] { cci });

			// The thumbnail is written into the design folder before Archive is called with true;
			// the archive test later finds it as Staff/FrontPreview.png, and
			// GetCardDesignThumbnailAsync returns its bytes.
			File.WriteAllBytes(Path.Combine(projects.DesignFolder("Staff"), "FrontPreview.png"), thumbnail);
			var ccis = new Dictionary<string, Stream> { { "Door", new MemoryStream(Encoding.UTF8.GetBytes("<CCI><MifareDesfire /></CCI>")) } };
			Assert.True(await project.UpdateProjectConfigurationAsync(configuration, new ColumnModifications[0], projects.Archive("Staff", Scd, true), ccis));
			return project;
		}

		/// <summary>
		/// Sets, converts, deletes and re-adds images, and checks the BiometricImageUpdated events
		/// that come with them.
		/// </summary>
		[Fact]
		public async Task BiometricImagesAreSetReadAndDeleted()
		{
			using (var projects = new TestProjects())
			{
				var project = await projects.CreateAsync("Staff", TestProjects.Column("Name"));
				var id = await AddRecordAsync(project, "Name", "Ada");
				var updates = new List<BiometricImageType>();
				// Collects the image type of each event in order; deletions raise the same event.
				project.BiometricImageUpdated += (sender, recordID, type) => updates.Add(type);

				Assert.Null(await project.GetBiometricImageAsync(id, BiometricImageType.PassportPhoto));
				var png = TestProjects.Picture(Color.Red).ToArray();
				Assert.True(await project.SetBiometricImageAsync(id, BiometricImageType.PassportPhoto, new MemoryStream(png)));
				// A PNG, which matches the image source's format, is stored as given and read back
				// with identical bytes.
				Assert.Equal(png, (await ReadAllAsync(project.GetBiometricImageAsync(id, BiometricImageType.PassportPhoto))).ToArray());

				// The image source holds PNG: a JPG is converted.
				Assert.True(await project.SetBiometricImageAsync(id, BiometricImageType.Signature, TestProjects.Picture(Color.Blue, ImageFormat.Jpeg, 50, 20)));
				using (var signature = new Bitmap(await ReadAllAsync(project.GetBiometricImageAsync(id, BiometricImageType.Signature))))
				{
					Assert.Equal(ImageFormat.Png.Guid, signature.RawFormat.Guid);
					// Conversion keeps the picture's 50 by 20 size.
					Assert.Equal(new Size(50, 20), signature.Size);
				}

				Assert.True(await project.DeleteBiometricImageAsync(id, BiometricImageType.PassportPhoto));
				Assert.Null(await project.GetBiometricImageAsync(id, BiometricImageType.PassportPhoto));
				Assert.NotNull(await project.GetBiometricImageAsync(id, BiometricImageType.Signature));
				// Two sets and one delete give three events, in call order.
				Assert.Equal(new[] { BiometricImageType.PassportPhoto, BiometricImageType.Signature, BiometricImageType.PassportPhoto }, updates.ToArray());

				// Deleted images' IDs are not given to the next one: Ada's deleted photo does not come back as Bob's.
				Assert.True(await project.DeleteBiometricImageAsync(id, BiometricImageType.Signature));
				Assert.True(await project.SetBiometricImageAsync(await AddRecordAsync(project, "Name", "Bob"), BiometricImageType.PassportPhoto, TestProjects.Picture(Color.Green)));
				Assert.Null(await project.GetBiometricImageAsync(id, BiometricImageType.PassportPhoto));
				await project.CloseAsync();
			}
		}

		private static async Task<MemoryStream> ReadAllAsync(Task<Stream> image)
		{
			// The source stream is disposed after copying, so callers keep a memory copy;
			// rewinding lets the Bitmap constructor read from the start.
			var copy = new MemoryStream();
			using (var stream = await image)
			{
				stream.CopyTo(copy);
			}
			copy.Position = 0;
			return copy;
		}

		[Fact]
		public async Task ImageSourceOnAFileNameColumnStoresImagesUnderThatName()
		{
			using (var projects = new TestProjects())
			{
				var project = await projects.CreateAsync("Staff", TestProjects.Column("Name"), TestProjects.Column("Photo file"));
				var c = await project.GetProjectConfigurationAsync();
				// This photo source names each file after the record's "Photo file" value; the
				// signature keeps the source it already had.
				var byName = new ImageSourceConfiguration(0, BiometricImageType.PassportPhoto, Configuration.ImageFormat.Png, ImageSourceConfiguration.MaxImageSize300DPI,
					c.PrimaryTable.Columns.Single(column => column.ColumnName == "Photo file"), ImageSourceType.Local, ImageSourcePermissions.All, null, null);
				var imageSources = new[] { byName, c.GetImageSourceConfiguration(BiometricImageType.Signature) };
				Assert.True(await project.UpdateProjectConfigurationAsync(With(c, imageSources, c.CardDesigns, c.CCIs), new ColumnModifications[0], TestProjects.NoFiles, TestProjects.NoFiles));
				var named = await AddRecordAsync(project, "Photo file", "ada");
				var unnamed = await AddRecordAsync(project, "Name", "Bob");

				Assert.True(await project.SetBiometricImageAsync(named, BiometricImageType.PassportPhoto, TestProjects.Picture(Color.Red)));
				// The file takes the column value plus the format's extension, under images/photos
				// in the project folder.
				Assert.True(File.Exists(Path.Combine(projects.Folder, "Staff", "images", "photos", "ada.png")));
				Assert.NotNull(await project.GetBiometricImageAsync(named, BiometricImageType.PassportPhoto));
				// Bob has no value in the file-name column, so the set returns false.
				Assert.False(await project.SetBiometricImageAsync(unnamed, BiometricImageType.PassportPhoto, TestProjects.Picture(Color.Red)));

				Assert.True(await project.DeleteBiometricImageAsync(named, BiometricImageType.PassportPhoto));
				Assert.Null(await project.GetBiometricImageAsync(named, BiometricImageType.PassportPhoto));
				await project.CloseAsync();
			}
		}

		[Fact]
		public async Task AddingAnImageAppliesItsTrigger()
		{
			using (var projects = new TestProjects())
			{
				var photoTaken = TestProjects.Column("Photo taken");
				var signed = TestProjects.Column("Signed");
				var triggers = new[]
				{
					new Trigger(0, photoTaken, TriggerCondition.AfterAddPassportPhoto, TriggerAction.SetConstantValue) { ConstantValue = "yes" },
					new Trigger(0, signed, TriggerCondition.AfterAddSignature, TriggerAction.SetConstantValue) { ConstantValue = "yes" }
				};
				// The triggers are part of the configuration the project is created with.
				var project = await projects.Store.CreateProjectAsync(Project.CreateProjectConfiguration("Staff", new[] { TestProjects.Column("Name"), photoTaken, signed }, triggers: triggers),
					TestProjects.NoFiles, TestProjects.NoFiles);
				var first = await AddRecordAsync(project, "Name", "Ada");
				var second = await AddRecordAsync(project, "Name", "Bob");

				await project.SetBiometricImageAsync(first, BiometricImageType.PassportPhoto, TestProjects.Picture(Color.Red));
				Assert.Equal("yes", await ReadAsync(project, first, "Photo taken"));
				// The passport-photo trigger leaves the Signed column alone.
				Assert.Null(await ReadAsync(project, first, "Signed"));

				await project.SetBiometricImageAsync(first, BiometricImageType.Signature, TestProjects.Picture(Color.Blue));
				Assert.Equal("yes", await ReadAsync(project, first, "Signed"));

				// The last argument, false, is expected to skip the trigger: Bob's Photo taken
				// stays null.
				await project.SetBiometricImageAsync(second, BiometricImageType.PassportPhoto, TestProjects.Picture(Color.Red), false);
				Assert.Null(await ReadAsync(project, second, "Photo taken"));
				await project.CloseAsync();
			}
		}

		[Fact]
		public async Task DeletingManyScatteredRecordsRemovesTheirImageFiles()
		{
			using (var projects = new TestProjects())
			{
				var project = await projects.CreateAsync("Staff", TestProjects.Column("Name"));
				var ids = new List<long>();
				for (var i = 0; i < 3; i++)
				{
					ids.Add(await AddRecordAsync(project, "Name", "P" + i));
					// Each record gets a photo file, so three files exist before the delete.
					await project.SetBiometricImageAsync(ids[i], BiometricImageType.PassportPhoto, TestProjects.Picture(Color.Red));
				}

				// The first and third record among 1001 IDs with gaps between them (most have no record): two ID batches.
				Assert.True(await project.DeletePersonRecordsAsync(Enumerable.Range(0, 1001).Select(i => ids[0] + 2 * i).ToArray()));

				// Only the middle record's photo file remains.
				Assert.Single(Directory.GetFiles(Path.Combine(projects.Folder, "Staff", "images", "photos")));
				Assert.NotNull(await project.GetBiometricImageAsync(ids[1], BiometricImageType.PassportPhoto));
				await project.CloseAsync();
			}
		}

		[Fact]
		public async Task CardDesignGivesThumbnailPreviewsAndArchive()
		{
			using (var projects = new TestProjects())
			{
				var thumbnail = TestProjects.Picture(Color.Green).ToArray();
				var project = await CreateWithDesignAsync(projects, thumbnail);
				var design = (await project.GetProjectConfigurationAsync()).CardDesigns.Single();

				// The front thumbnail comes back as the exact bytes that were archived; no back
				// thumbnail was shipped, so that request gives null.
				Assert.Equal(thumbnail, (await ReadAllAsync(project.GetCardDesignThumbnailAsync(design.ID, true))).ToArray());
				Assert.Null(await project.GetCardDesignThumbnailAsync(design.ID, false));

				using (var preview = new Bitmap(await project.GetCardDesignDigitalIdPreviewAsync(design.ID, true)))
				{
					// The digital ID preview has the design's width and height, 204 by 324.
					Assert.Equal(new Size(204, 324), preview.Size);
				}

				var id = await AddRecordAsync(project, "Name", "WWWWWW");
				var record = (await project.GetPersonRecordsAsync(new[] { id })).Single();
				var images = new Dictionary<BiometricImageType, Stream>
				{
					{ BiometricImageType.PassportPhoto, TestProjects.Picture(Color.Red) },
					{ BiometricImageType.Signature, TestProjects.Picture(Color.Blue) }
				};
				var errors = new List<RenderError>();
				// Render errors go to the callback, here appended to errors.
				using (var stream = await project.GenerateCardDesignPreviewAsync(design.ID, true, false, record, images, errors.AddRange))
				using (var preview = new Bitmap(stream))
				{
					// Design coordinates are scaled by 150/96 to preview pixels: the
					// passport-photo box centre (55,120) maps to (85,187), and the second photo
					// box centre (155,80) maps to (242,125).
					const float scale = 150F / 96F;
					Assert.Equal(Color.Red.ToArgb(), preview.GetPixel((int)(55 * scale), (int)(120 * scale)).ToArgb());
					Assert.Equal(Color.Blue.ToArgb(), preview.GetPixel((int)(155 * scale), (int)(80 * scale)).ToArgb());
				}
				Assert.Empty(errors);

				var entries = new Dictionary<string, string>();
				// Unpack hands each entry's path and content to the callback; paths are prefixed
				// with the design folder "Staff/".
				Archive.Unpack(await project.GetCardDesignAsync(design.ID), (path, content) => entries[path] = new StreamReader(content).ReadToEnd());
				Assert.Equal(Scd, entries["Staff/Staff.scd"]);
				Assert.Contains("Staff/FrontPreview.png", entries.Keys);
				await project.CloseAsync();
			}
		}

		[Fact]
		public async Task PreviewReportsRenderErrorsAndUnknownDesignsSayDoesNotExist()
		{
			using (var projects = new TestProjects())
			{
				var project = await CreateWithDesignAsync(projects, TestProjects.Picture(Color.Green).ToArray());
				var design = (await project.GetProjectConfigurationAsync()).CardDesigns.Single();
				var record = (await project.GetPersonRecordsAsync(new[] { await AddRecordAsync(project, "Name", "Ada") })).Single();
				var images = new Dictionary<BiometricImageType, Stream> { { BiometricImageType.PassportPhoto, new MemoryStream(Encoding.ASCII.GetBytes("not an image")) } };
				var errors = new List<RenderError>();
				// A preview is still produced when an image cannot be decoded; the failure is
				// reported once through the callback as ImageNotLoaded.
				Assert.NotNull(await project.GenerateCardDesignPreviewAsync(design.ID, true, false, record, images, errors.AddRange));
				Assert.Equal(RenderErrorType.ImageNotLoaded, Assert.Single(errors).ErrorType);

				// The project has one design, so the next ID has none.
				var missing = design.ID + 1;
				var calls = new Func<Task>[]
				{
					() => project.GetCardDesignThumbnailAsync(missing, true),
					() => project.GetCardDesignDigitalIdPreviewAsync(missing, true),
					() => project.GenerateCardDesignPreviewAsync(missing, true, false, record, images, null),
					() => project.GetCardDesignAsync(missing)
				};
				// All four calls are expected to fail with the same error.
				foreach (var call in calls)
				{
					Assert.Equal(ProjectError.CardDesignDoesNotExist, (await Assert.ThrowsAsync<ProjectException>(call)).Error);
				}
				await project.CloseAsync();
			}
		}

		[Fact]
		public async Task CCIIsReadAsInstructionsAndAsStream()
		{
			using (var projects = new TestProjects())
			{
				// An empty thumbnail is enough here, since only the CCI is read.
				var project = await CreateWithDesignAsync(projects, new byte[0]);
				var cci = (await project.GetProjectConfigurationAsync()).CCIs.Single();
				// GetCCIAsync parses the stored file; its MifareDesfire element yields
				// MifareDesfireInstructions.
				Assert.IsType<MifareDesfireInstructions>((await project.GetCCIAsync(cci.ID)).EncodingInstructions);
				using (var reader = new StreamReader(await project.GetCCIStreamAsync(cci.ID)))
				{
					// The stream gives back the CCI file exactly as uploaded.
					Assert.Equal("<CCI><MifareDesfire /></CCI>", reader.ReadToEnd());
				}

				// Both the parsed read and the raw read report CCIFileDoesNotExist for an unknown
				// ID.
				Assert.Equal(ProjectError.CCIFileDoesNotExist, (await Assert.ThrowsAsync<ProjectException>(() => project.GetCCIAsync(cci.ID + 1))).Error);
				Assert.Equal(ProjectError.CCIFileDoesNotExist, (await Assert.ThrowsAsync<ProjectException>(() => project.GetCCIStreamAsync(cci.ID + 1))).Error);
				await project.CloseAsync();
			}
		}
	}
}
