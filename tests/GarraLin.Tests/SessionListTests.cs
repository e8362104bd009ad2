/*
 * Checks the session list page against the in-process RecoveryServer: the empty first list leading
 * to a new session, rows following server changes, the New command, the tap action chosen from
 * each session's action flags, deletion, and how the list is merged with the server's answer.
 * Server data is changed through OnServer, then the app is either left to its 15 s refresh or told
 * at once through OnSessionListHasChanged, and Until polls the result on the main thread. The last
 * test checks SessionType's derived properties without starting the app.
 */
using System.Linq;
using System.Threading.Tasks;
using VGRecoveryServer;
using VGRecoveryServer.Common;
using Xamarin.Essentials;
using Xunit;
using static GarraLin.Tests.RunningApp;

namespace GarraLin.Tests
{
	public class SessionListTests
	{
		[Fact]
		public async Task Job03_TheListOpensANewSessionWhenEmptyAndFollowsTheServer()
		{
			using RunningApp app = new RunningApp();
			PageSessions sessions = await app.BackToTheNewSession();
			SessionType row = sessions.BindingSessions[0];
			// A fresh session is in INIT, with no progress bar and no download links.
			Assert.Equal(("New", "Add files and tap Repair"), (row.StateText, row.StateSubText));
			Assert.Equal(EnumState.INIT, row.SessionImage);
			Assert.False(row.ProgressVisible);
			Assert.False(row.DownloadsVisible);

			// Progress 2500 must show as 0.25, so the server's progress runs up to 10000; one
			// order gives one download link.
			OnServer(() => { RecoveryServer.Session s = Server.Sessions.Single(x => x.Guid == row.gd); s.State = EnumState.LOAD; s.Progress = 2500; s.Orders = 1; return s; });
			// This waits for the app's own refresh, which fits within the default 20 s timeout.
			await app.Until(() => row.st == EnumState.LOAD, "the next 15 s refresh");
			Assert.Equal("Uploading", row.StateText);
			Assert.True(row.ProgressVisible);
			Assert.Equal(0.25, row.ProgressValue);
			Assert.Single(row.Downloads);
			// The existing row object is updated in place rather than replaced by a new one.
			Assert.Same(row, sessions.BindingSessions.Single());
		}

		[Fact]
		public async Task Job04_NewOpensTheUploadPageOfANewSession()
		{
			using RunningApp app = new RunningApp();
			PageSessions sessions = await app.BackToTheNewSession();
			await app.Ui(() => sessions.ToolbarCommandNewSession.Command.Execute(null));
			await app.UntilPage<PageUpload>();
			string cid = Preferences.Get("cid", null);
			string newest = OnServer(() => Server.Sessions.Last(s => s.ClientId == cid).Guid);
			// The new session's upload page loads its files from the server, and the list then
			// shows both sessions.
			await app.Until(() => OnServer(() => Server.Requests.Contains("MOB_GETFILES " + newest + " OK")), "the new session's files loaded");
			await app.SessionList(2);
		}

		[Fact]
		public async Task Job07_TapEditsClonesPurchasesOrViews()
		{
			string cid = NewClient(ClientType.CUSTOMER_FULL, 0);
			// With EDIT, tapping the row opens the upload page of the session itself.
			RecoveryServer.Session session = AddServerSession(cid, EnumState.INIT, ResponseTypeSessionActions.EDIT | ResponseTypeSessionActions.DELETE);
			using RunningApp app = new RunningApp(cid);
			PageSessions sessions = await app.SessionList(1);

			await app.Tap(sessions, "ListViewSessions", 0);
			await app.UntilPage<PageUpload>();
			await app.Ui(() => app.Main.PopAsync()).Unwrap();

			// With CLONE instead, a tap makes a copy on the server, so the client then has two
			// sessions.
			OnServer(() => session.Actions = (int)(ResponseTypeSessionActions.CLONE | ResponseTypeSessionActions.DELETE));
			await app.Until(() => sessions.BindingSessions[0].AllowClone, "clone allowed");
			await app.Tap(sessions, "ListViewSessions", 0);
			await app.UntilPage<PageUpload>();
			Assert.Equal(2, OnServer(() => Server.Sessions.Count(s => s.ClientId == cid)));
			await app.Ui(() => app.Main.PopAsync()).Unwrap();
			await app.SessionList(2);

			// The row is found by Guid because the clone was added to the list and its position is
			// not fixed.
			int row = await app.Ui(() => sessions.BindingSessions.IndexOf(sessions.BindingSessions.Single(s => s.gd == session.Guid)));
			OnServer(() => session.Actions = (int)(ResponseTypeSessionActions.PURCHASE | ResponseTypeSessionActions.DELETE));
			// This calls the list update directly instead of waiting for the refresh cycle.
			await app.Ui(() => app.Main.OnSessionListHasChanged());
			await app.Until(() => sessions.BindingSessions[row].AllowPurchase, "purchase allowed");
			await app.Tap(sessions, "ListViewSessions", row);
			// With PURCHASE, the tap starts the purchase, which shows only in the client's log.
			await app.Until(() => Logged(cid, "OpenPurchase aufgerufen (BlockedSession)"), "the purchase");

			OnServer(() => session.Actions = (int)(ResponseTypeSessionActions.VIEW | ResponseTypeSessionActions.DELETE));
			await app.Ui(() => app.Main.OnSessionListHasChanged());
			await app.Until(() => sessions.BindingSessions[row].AllowView, "view allowed");
			// With VIEW, the tap opens the images page, which asks the server for the group count.
			await app.Tap(sessions, "ListViewSessions", row);
			await app.UntilPage<PageImages>();
			await app.Until(() => OnServer(() => Server.Requests.Contains("MOB_GETGROUPCOUNT " + session.Guid + " OK")), "its images asked for");
		}

		[Fact]
		public async Task Job08_DeleteAfterTheConfirmation()
		{
			using RunningApp app = new RunningApp();
			PageSessions sessions = await app.BackToTheNewSession();
			SessionType row = sessions.BindingSessions[0];
			// Deleting must show the confirmation alert and then remove the session both from the
			// list and from the server.
			await app.Ui(() => sessions.CommandDeleteSession.Execute(row));
			await app.SessionList(0);
			Assert.True(app.Alerted("Delete this session?"));
			Assert.False(OnServer(() => Server.Sessions.Any(s => s.Guid == row.gd)));
		}

		[Fact]
		public async Task ListDiff_InsertsOnTop_UpdatesGivenFieldsOnly_Removes_AndRebuildsAfterADuplicate()
		{
			string cid = NewClient(ClientType.CUSTOMER_FULL, 0);
			RecoveryServer.Session older = AddServerSession(cid, EnumState.FINISHED, ResponseTypeSessionActions.VIEW);
			OnServer(() => older.Names = "a.jpg");
			RecoveryServer.Session newer = AddServerSession(cid, EnumState.INIT, ResponseTypeSessionActions.EDIT);
			using RunningApp app = new RunningApp(cid);
			PageSessions sessions = await app.SessionList(2);
			// The newer session comes first, so the list puts new sessions on top.
			Assert.Equal(new[] { newer.Guid, older.Guid }, await app.Ui(() => sessions.BindingSessions.Select(s => s.gd).ToArray()));

			// Only the state changes: the update leaves the name and actions as they were.
			SessionType row = sessions.BindingSessions[1];
			// Only the state changes on the server; the same row object must keep its name and
			// actions.
			OnServer(() => older.State = EnumState.PACKING);
			await app.Ui(() => app.Main.OnSessionListHasChanged());
			await app.Until(() => row.st == EnumState.PACKING, "the update");
			Assert.Equal("a.jpg", row.nf);
			Assert.True(row.AllowView);

			// A duplicate row placed in the list must make the next update rebuild the list,
			// leaving the two distinct sessions.
			await app.Ui(() => sessions.BindingSessions.Add(sessions.BindingSessions[0]));
			await app.Ui(() => app.Main.OnSessionListHasChanged());
			await app.Until(() => sessions.BindingSessions.Count == 2 && sessions.BindingSessions.Select(s => s.gd).Distinct().Count() == 2, "the list rebuilt");

			// A session gone from the server has to disappear from the list.
			OnServer(() => Server.Sessions.Remove(newer));
			await app.Ui(() => app.Main.OnSessionListHasChanged());
			await app.Until(() => sessions.BindingSessions.Count == 1 && sessions.BindingSessions[0].gd == older.Guid, "the removal");
		}

		[Fact]
		public void SessionTypeFlagsProgressAndImage()
		{
			// Each flag comes from a bit in ac, so EDIT and PURCHASE set only AllowEdit and
			// AllowPurchase; a default SessionType has none.
			SessionType session = new SessionType() { ac = (int)(ResponseTypeSessionActions.EDIT | ResponseTypeSessionActions.PURCHASE) };
			Assert.Equal(new[] { false, true, false, false, false, true },
				new[] { session.AllowStart, session.AllowEdit, session.AllowClone, session.AllowView, session.AllowDelete, session.AllowPurchase });
			Assert.False(new SessionType().AllowEdit);

			Assert.False(session.ProgressVisible);
			// A pr of -1 shows an indeterminate bar with value 0; 10000 gives a determinate bar at
			// 1.0; the default pr hides the bar.
			session.pr = -1;
			Assert.True(session.ProgressVisible && session.ProgressIndeterminate);
			Assert.Equal(0, session.ProgressValue);
			session.pr = 10000;
			Assert.Equal(1.0, session.ProgressValue);
			Assert.False(session.ProgressIndeterminate);

			// Twelve states, shown with the seven images PageSessions.xaml has.
			EnumState[] images = System.Enum.GetValues<EnumState>().Select(st => new SessionType() { st = st }.SessionImage).ToArray();
			// GetValues returns the states ordered by value; a SessionType created without setting
			// st shows PREPARED.
			Assert.Equal(new[] { EnumState.INIT, EnumState.LOAD, EnumState.PREPARED, EnumState.FINISHED, EnumState.EMPTY, EnumState.PREPARED,
				EnumState.PREPARED, EnumState.PREPARED, EnumState.PREPARED, EnumState.LOAD, EnumState.INVALIDPATTERN, EnumState.WAIT }, images);
			Assert.Equal(EnumState.PREPARED, new SessionType().SessionImage);
		}
	}
}
