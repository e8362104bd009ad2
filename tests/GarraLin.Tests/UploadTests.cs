/*
 * Tests the upload page and the Android file access behind it: adding files through queued
 * file-picker choices, deleting them, starting a repair, the trial limit, and the background
 * upload that follows. Add, Repair and Pattern drive the page the same way a user would. Each
 * waits on the page's bound lists or commands and then checks the server state through OnServer.
 * The last test calls the activity's picking and chunk-reading methods directly to check their
 * offsets, ends of file and how they record missing files.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Plugin.FilePicker;
using VGRecoveryServer;
using VGRecoveryServer.Common;
using Xamarin.Essentials;
using Xunit;
using static GarraLin.Tests.RunningApp;

namespace GarraLin.Tests
{
	public class UploadTests
	{
		/// <summary>
		/// Queues the path so that the next picker call returns it, then waits until the damaged
		/// and pattern lists together hold one more entry; counting both lists lets one helper
		/// serve either command.
		/// </summary>
		private static async Task Add(RunningApp app, PageUpload upload, string path, bool pattern)
		{
			CrossFilePicker.QueueChoice(path);
			int before = await app.Ui(() => upload.BindingFilesDamaged.Count + upload.BindingFilesPattern.Count);
			await app.Ui(() => (pattern ? upload.CommandUploadPattern : upload.CommandUploadDamaged).Execute(null));
			await app.Until(() => upload.BindingFilesDamaged.Count + upload.BindingFilesPattern.Count == before + 1, "the file listed");
		}

		/// <summary>
		/// Waits until the start command's Execute flag is true, runs the command, and then waits
		/// for the session list that a started repair opens.
		/// </summary>
		private static async Task Repair(RunningApp app, PageUpload upload)
		{
			await app.Until(() => upload.ToolbarCommandStartUpload.Execute, "repair possible");
			await app.Ui(() => upload.ToolbarCommandStartUpload.Command.Execute(null));
			await app.UntilPage<PageSessions>();
		}

		/// <summary>
		/// Builds a 640x480 JPEG header followed by the FF D9 end-of-image marker.
		/// </summary>
		private static string Pattern()
		{
			return TempFile("pattern.jpg", JpegHeader(640, 480).Concat(new byte[] { 0xFF, 0xD9 }).ToArray());
		}

		[Fact]
		public async Task Job05_UploadPageListsAddsDeletesAndStartsTheRepair()
		{
			using RunningApp app = new RunningApp();
			PageUpload upload = await app.UntilPage<PageUpload>();
			Assert.False(upload.ToolbarCommandAddDataCarrier.Active);

			// With no files at all, the start command alerts about the damaged files first, and
			// with only a damaged file it asks for a pattern file.
			await app.Ui(() => upload.ToolbarCommandStartUpload.Command.Execute(null));
			await app.Until(() => app.Alerted("add the damaged files first"), "the no-damaged alert");
			await Add(app, upload, TempFile("damaged.jpg", new byte[] { 1, 2, 3 }), false);
			Assert.Equal("damaged.jpg", upload.BindingFilesDamaged[0].nm);
			await app.Ui(() => upload.ToolbarCommandStartUpload.Command.Execute(null));
			await app.Until(() => app.Alerted("at least one pattern file"), "the no-pattern alert");

			// The empty file is still listed, because Add's count grows, but it raises an alert
			// and is deleted again.
			await Add(app, upload, TempFile("empty.jpg", new byte[0]), true);
			await app.Until(() => app.Alerted("Empty files cannot be repaired"), "the empty-file alert");
			ResponseTypeSessionFile empty = upload.BindingFilesPattern.Single();
			await app.Ui(() => upload.CommandDeleteFile.Execute(empty));
			await app.Until(() => upload.BindingFilesPattern.Count == 0, "the file deleted");
			string cid = Preferences.Get("cid", null);
			RecoveryServer.Session session = OnServer(() => Server.Sessions.Single(s => s.ClientId == cid));
			// After the delete, only the damaged file remains among the server's session files.
			await app.Until(() => OnServer(() => session.Files.Count) == 1, "the file deleted on the server");

			await Add(app, upload, Pattern(), true);
			await Repair(app, upload);
			Assert.Equal(EnumState.LOAD, OnServer(() => session.State));

			// Reopened, the page lists the session's files again.
			await app.Ui(() => app.Main.ShowUploadview(session.Guid)).Unwrap();
			PageUpload again = await app.UntilPage<PageUpload>();
			await app.Until(() => again.BindingFilesDamaged.Count == 1 && again.BindingFilesPattern.Count == 1, "the files listed");
			Assert.Equal("pattern.jpg", again.BindingFilesPattern[0].nm);
		}

		[Fact]
		public async Task Repair_ATrialOverItsLimitGetsTheTrialAlertAndTheSessionIsBlocked()
		{
			using RunningApp app = new RunningApp();
			PageUpload upload = await app.UntilPage<PageUpload>();
			string cid = Preferences.Get("cid", null);
			// Setting RepairsStarted to the trial allowance leaves the trial with no repair, so
			// starting one alerts and the session stays in WAIT.
			OnServer(() => Server.Clients[cid].RepairsStarted = RecoveryServer.TrialRepairs);
			await Add(app, upload, TempFile("damaged.jpg", new byte[] { 1 }), false);
			await Add(app, upload, Pattern(), true);
			await app.Until(() => upload.ToolbarCommandStartUpload.Execute, "repair possible");
			await app.Ui(() => upload.ToolbarCommandStartUpload.Command.Execute(null));
			await app.Until(() => Xamarin.Forms.Forms.Alerts.Any(a => a.Title == "The free trial allows 1 repair(s)" && a.Message == "Free trial"), "the trial alert");
			Assert.Equal(EnumState.WAIT, OnServer(() => Server.Sessions.Single(s => s.ClientId == cid).State));
		}

		[Fact]
		public async Task Job06_BackgroundUploadSendsTheFilesByteForByte_AndHidesASessionWhoseFileIsGone()
		{
			// In the data below, 4096 - 115 fills the first chunk when the 100 junk bytes are
			// followed by a 15-byte header, so the whole file is 3 × 4096 + 1 = 12289 bytes.
			string cid = NewClient(ClientType.CUSTOMER_FULL, 0);
			// Chunks of 4096: a JPEG after some junk, all zeros, all 0xFF, one last byte.
			byte[] damaged = Enumerable.Repeat((byte)0x11, 100).Concat(JpegHeader(800, 600)).Concat(Enumerable.Repeat((byte)0x22, 4096 - 115))
				.Concat(new byte[4096]).Concat(Enumerable.Repeat((byte)0xFF, 4096)).Concat(new byte[] { 0xD9 }).ToArray();
			using RunningApp app = new RunningApp(cid);
			PageUpload upload = await app.UntilPage<PageUpload>();
			await Add(app, upload, TempFile("damaged.bin", damaged), false);
			await Add(app, upload, Pattern(), true);
			await Repair(app, upload);
			PageSessions sessions = await app.SessionList(1);
			string good = sessions.BindingSessions[0].gd;

			await app.Ui(() => sessions.ToolbarCommandNewSession.Command.Execute(null));
			upload = await app.UntilPage<PageUpload>();
			// This second session's damaged file is deleted after its repair starts, so the
			// background upload cannot read it: it alerts and hides that session, which leaves one
			// row.
			string gone = TempFile("gone.jpg", new byte[] { 5 });
			await Add(app, upload, gone, false);
			await Add(app, upload, Pattern(), true);
			await Repair(app, upload);
			File.Delete(gone);

			await app.Until(() => app.Alerted("not found on this device: " + gone), "the missing-file alert");
			await app.Until(() => sessions.BindingSessions.Count == 1 && sessions.BindingSessions[0].st == EnumState.FINISHED, "the recovered session");
			SessionType row = sessions.BindingSessions[0];
			Assert.Equal(good, row.gd);
			Assert.Equal("damaged.bin", row.nf);
			Assert.Equal(EnumState.FINISHED, row.SessionImage);
			RecoveryServer.Session session = OnServer(() => Server.Sessions.Single(s => s.Guid == good));
			// The server's FILE item equals the local bytes exactly, including the all-zero chunk,
			// the all-0xFF chunk and the single trailing byte.
			Assert.Equal(damaged, OnServer(() => session.Files.Single(f => f.Type == FileItemType.FILE).Data));
			// The server records the 800x600 size written in the JPEG header.
			Assert.Equal((800, 600), OnServer(() => (session.Images[0].Width, session.Images[0].Height)));
			Assert.Contains("MOB_LEAVE_UPLOADTOKEN " + good + " OK", OnServer(() => Server.Requests.ToList()));

			// A third of the image lies in the all-zero chunk, and the images page says so.
			await app.Tap(sessions, "ListViewSessions", 0);
			PageImages images = await app.UntilPage<PageImages>();
			await app.Until(() => images.BindingImages.Count == 1, "the recovered image");
			Xamarin.Forms.Grid item = await app.ItemView(images, images.BindingImages[0].Single());
			// Relies on the item template: the grid's second child is a StackLayout whose second
			// child is the completeness label.
			Xamarin.Forms.Label completeness = (Xamarin.Forms.Label)((Xamarin.Forms.StackLayout)item.Children[1]).Children[1];
			Assert.Equal((true, "66%"), (completeness.IsVisible, completeness.Text));
		}

		[Fact]
		public async Task Job14_AndroidFileAccessPicksFilesReadsChunksAndReportsWhatIsMissing()
		{
			using RunningApp app = new RunningApp();
			await app.UntilPage<PageUpload>();
			// The bytes are 0 to 9, so each byte's value equals its offset and the chunk results
			// below can be read directly.
			string path = TempFile("photo.jpg", Enumerable.Range(0, 10).Select(i => (byte)i).ToArray());

			CrossFilePicker.QueueChoice(path);
			RequestTypeSessionFile picked = Assert.Single(await app.Activity.GetFilesToUpload(FileItemType.FILE));
			// ct equals the file's 10-byte length, and cd holds the picked path.
			Assert.Equal((10L, 1, "photo.jpg", path, FileItemType.FILE), (picked.ct, picked.sz, picked.nm, picked.cd, picked.tp));
			// The PATTERN and EXTRACTED picks both return null, and an "Invalid FileItemType"
			// error ends up stored in Preferences under "error".
			Assert.Null(await app.Activity.GetFilesToUpload(FileItemType.PATTERN));
			Assert.Null(await app.Activity.GetFilesToUpload(FileItemType.EXTRACTED));
			Assert.Contains("Invalid FileItemType", Preferences.Get("error", null));

			// Offset 4 with length 4 gives bytes 4 to 7; offset 8 has only two bytes left, so it
			// returns {8, 9}; offset 10 is the end of the file and gives null.
			Assert.Equal(new byte[] { 4, 5, 6, 7 }, await app.Activity.UploadFile("g", path, 4, 4));
			Assert.Equal(new byte[] { 8, 9 }, await app.Activity.UploadFile("g", path, 8, 4));
			Assert.Null(await app.Activity.UploadFile("g", path, 10, 4));
			// Opening the file with FileShare.None only succeeds if none of the reads above left a
			// handle open.
			using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None)) { }

			// A missing path returns null, alerts with the path, and records session "g1" as
			// having a missing file.
			Assert.Null(await app.Activity.UploadFile("g1", path + ".gone", 0, 4));
			await app.Until(() => app.Alerted("not found on this device: " + path + ".gone"), "the missing-file alert");
			// An unreadable drive returns null with mode 0 and records "g2", so the missing-file
			// list holds g1 and then g2.
			Assert.Null(app.Activity.UploadDrive("g2", "/dev/sdx", 0, 4, out int mode));
			Assert.Equal(0, mode);
			Assert.Equal(new[] { "g1", "g2" }, app.Main.SessionsWithMissingFiles);
		}
	}
}
