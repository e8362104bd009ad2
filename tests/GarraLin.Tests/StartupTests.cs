/*
 * Tests the app's startup, client-id handling and login against an in-process recovery server.
 * Each test builds its own RunningApp in a using block, reads views on the UI thread through
 * app.Ui, and polls with app.Until. Server state is read or changed through OnServer and Server,
 * and the stored client id comes from Preferences under "cid". Tests that change server-wide
 * settings restore them in a finally block so later tests see the defaults.
 */
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using VGRecoveryServer.Common;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using static GarraLin.Tests.RunningApp;

namespace GarraLin.Tests
{
	public class StartupTests
	{
		/// <summary>
		/// Reads both labels from the page's navigation title view; the casts throw if either named
		/// label is missing or is not a Label, so it is only called inside app.Ui or app.Until.
		/// </summary>
		private static (string header, string sub) Title(Page page)
		{
			View title = NavigationPage.GetTitleView(page);
			return (((Label)title.FindByName("LabelHeader")).Text, ((Label)title.FindByName("LabelHeaderSub")).Text);
		}

		[Fact]
		public async Task Job01_StartFetchesAFreeTrialAndShowsIt()
		{
			using RunningApp app = new RunningApp();
			PageSessions sessions = await app.Ui(() => (PageSessions)app.Main.RootPage);
			await app.Until(() => Title(sessions).header == "Free trial", "the trial title");
			// The trial id is stored under "cid" as soon as the trial title shows, and its 14
			// characters match the syntax that HasClientIDSyntax accepts.
			string cid = Preferences.Get("cid", null);
			Assert.Equal(14, cid.Length);
			// The subtitle shows only the first six characters, so an id "ABCDEFGHIJKLMN" gives
			// "Client ID: ABCDEF".
			Assert.Equal("Client ID: " + cid.Substring(0, 6), await app.Ui(() => Title(sessions).sub));
			Assert.Equal(ClientType.CUSTOMER_TRIAL, OnServer(() => Server.Clients[cid].Type));
			await app.Until(() => app.Main.CloudState == CloudState.SYNCED, "cloud synced");
		}

		[Fact]
		public async Task Startup_StoredIdIsCheckedAndAnUnknownOneReplaced()
		{
			// A full client with 7 credits, passed in as the stored id; its credits appear in
			// brackets as the subtitle "[7]".
			string full = NewClient(ClientType.CUSTOMER_FULL, 7);
			using (RunningApp app = new RunningApp(full))
			{
				await app.Until(() => app.Main.Header == "Client ID: " + full && app.Main.HeaderSub == "[7]", "the full client's title");
				// The 30 s reload shows new credits, changing the title on the main thread.
				bool? onMainThread = null;
				// The flag stays null until HeaderSub changes, then records whether that change
				// ran on the main thread.
				app.Main.PropertyChanged += (sender, e) => { if (e.PropertyName == "HeaderSub") onMainThread = app.Device.IsMainThread; };
				OnServer(() => Server.Clients[full].Credits = 8);
				// Passes 40 to Until so the wait can outlast one 30 s reload cycle.
				await app.Until(() => onMainThread.HasValue, "the reloaded title", 40);
				Assert.Equal(("[8]", true), (app.Main.HeaderSub, onMainThread));
			}
			// The id has valid 14-character syntax but is unknown to the server, so startup must
			// replace it with a new trial that the server registers.
			using (RunningApp app = new RunningApp("UNKNOWN0000000"))
			{
				await app.Until(() => app.Main.Header == "Free trial", "a new trial");
				string cid = Preferences.Get("cid", null);
				Assert.NotEqual("UNKNOWN0000000", cid);
				Assert.True(OnServer(() => Server.Clients.ContainsKey(cid)));
			}
		}

		[Fact]
		public async Task Startup_MaintenanceOrAnOldVersionStopsWithAnAlert_AndNoRequestGoesOut()
		{
			// Maintenance is shared server state, and the finally block below resets it even when
			// an assertion fails.
			Server.Maintenance = true;
			try
			{
				using RunningApp app = new RunningApp();
				await app.Until(() => app.Alerted("down for maintenance"), "the maintenance alert");
				Assert.Equal(CloudState.ERROR, app.Main.CloudState);
				// Comparing the request count before and after shows that DoRequest answered
				// NOT_CONNECTED without reaching the server.
				int before = OnServer(() => Server.Requests.Count);
				// Unwrap is needed because app.Ui returns a task wrapping the task that DoRequest
				// returns.
				ServerResponse response = await app.Ui(() => app.Main.DoRequest("MOB_GETCHECKOUTDEFAULT")).Unwrap();
				Assert.Equal(ResponseState.NOT_CONNECTED, response.State);
				Assert.Equal(before, OnServer(() => Server.Requests.Count));
				Assert.False(await app.Ui(() => app.Main.SendError("kept until sent")).Unwrap());
			}
			finally { Server.Maintenance = false; }

			// Raising the minimum version triggers the out-of-date alert; the finally block
			// restores "A2.0".
			Server.MinVersion = "A9.0";
			try
			{
				using RunningApp app = new RunningApp();
				await app.Until(() => app.Alerted("out of date"), "the version alert");
				// No id is stored, so the app stopped before it fetched a trial.
				Assert.Null(Preferences.Get("cid", null));
			}
			finally { Server.MinVersion = "A2.0"; }
		}

		[Fact]
		public async Task DoRequest_TakesUpTheIssuedSession_AndCloudErrorLastsUntilTheNextRequest()
		{
			using RunningApp app = new RunningApp();
			await app.UntilPage<PageUpload>();
			var log = OnServer(() => Server.Requests.ToList());
			// If no retry is logged, FindLastIndex gives -1 and Skip(-1) keeps the whole log;
			// otherwise only an OK after the last OTHER_SESSION_REQUIRED passes.
			int retry = log.FindLastIndex(l => l == "MOB_CHECK_VERSION - OTHER_SESSION_REQUIRED");
			Assert.Contains("MOB_CHECK_VERSION - OK", log.Skip(retry));
			string guid = OnServer(() => Server.Sessions.Last(s => s.ClientId == Preferences.Get("cid", null)).Guid);

			// On the session list, the server fails (no image given): its error is shown and the
			// cloud stays ERROR after that request has ended.
			await app.Ui(() => app.Main.PopToRootAsync()).Unwrap();
			await app.Until(() => app.Main.CloudState == CloudState.SYNCED, "list loaded");
			ServerResponse failed = await app.Ui(() => app.Main.DoRequest("MOB_TOGGLECHECKOUT", null, guid)).Unwrap();
			Assert.Equal(ResponseState.SERVER_ERROR, failed.State);
			Assert.Equal(CloudState.ERROR, app.Main.CloudState);
			Assert.True(app.Alerted("An error occurred: "));

			// A successful follow-up request brings CloudState back to SYNCED, which shows that
			// the earlier ERROR lasts only until the next request.
			ServerResponse next = await app.Ui(() => app.Main.DoRequest("MOB_GETGROUPCOUNT", null, guid, new JObject())).Unwrap();
			Assert.True(next.Success);
			await app.Until(() => app.Main.CloudState == CloudState.SYNCED, "synced again");
		}

		[Fact]
		public async Task Job02_LoginChecksTheIdAndLoadsIt()
		{
			using RunningApp app = new RunningApp();
			await app.UntilPage<PageUpload>();
			// "SHORT" fails the length check locally, while "NOSUCHCLIENT00" has 14 characters and
			// is checked by the server, which is why only it appears in the request log.
			foreach (string wrong in new[] { "SHORT", "NOSUCHCLIENT00" })
			{
				await app.Ui(() => app.Main.ToolbarCommandLogin.Command.Execute(null));
				PageLogin bad = await app.UntilPage<PageLogin>();
				await app.Ui(() => { bad.ClientID = wrong; bad.CommandLogin.Execute(null); });
				await app.Until(() => bad.IsIDInvalid, "the red hint for " + wrong);
				await app.Ui(() => app.Main.PopAsync()).Unwrap();
			}
			Assert.Contains("MOB_CHECK_CLIENT_ID NOSUCHCLIENT00 CLIENT_ID_NOT_FOUND", OnServer(() => Server.Requests.ToList()));

			string id = NewClient(ClientType.CUSTOMER_FULL, 3);
			await app.Ui(() => app.Main.ToolbarCommandLogin.Command.Execute(null));
			PageLogin login = await app.UntilPage<PageLogin>();
			// The spaces around the id check that login trims the input before it checks and
			// stores the id.
			await app.Ui(() => { login.ClientID = " " + id + " "; login.CommandLogin.Execute(null); });
			await app.UntilPage<PageSessions>();
			await app.Until(() => app.Main.Header == "Client ID: " + id && app.Main.HeaderSub == "[3]", "the new id's title");
			Assert.Equal(id, Preferences.Get("cid", null));
			Assert.False(login.IsIDInvalid);
			Assert.Contains("MOB_GETSESSIONS " + id + " OK", OnServer(() => Server.Requests.ToList()));
		}

		[Fact]
		public void ClientIdSyntaxIsFourteenCharacters()
		{
			using RunningApp app = new RunningApp();
			// Exactly 14 characters pass, while 13, 15, fourteen spaces and null all return false
			// without throwing.
			Assert.True(app.Main.HasClientIDSyntax("ABCDEFGHIJKLMN"));
			Assert.False(app.Main.HasClientIDSyntax("ABCDEFGHIJKLM"));
			Assert.False(app.Main.HasClientIDSyntax("ABCDEFGHIJKLMNO"));
			Assert.False(app.Main.HasClientIDSyntax("              "));
			Assert.False(app.Main.HasClientIDSyntax(null));
		}
	}
}
