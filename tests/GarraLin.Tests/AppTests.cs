/*
 * Checks three app behaviours through the RunningApp harness: the About page's items and the mail
 * and browser actions its rows start, errors being kept, sent and removed along with plain log
 * sending, and how ServerResponse maps the "st" field to a state. The UI tests first wait for
 * PageUpload, which an app started with no stored client id reaches, and then read the id the app
 * stored in Preferences so they can match it in mails and server log lines.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using VGRecoveryServer.Common;
using Xamarin.Essentials;
using Xunit;
using static GarraLin.Tests.RunningApp;

namespace GarraLin.Tests
{
	public class AppTests
	{
		[Fact]
		public async Task Job12_AboutListsNineItems_SupportWritesAMail_LinksOpenTheBrowser()
		{
			using RunningApp app = new RunningApp();
			await app.UntilPage<PageUpload>();
			string cid = Preferences.Get("cid", null);
			await app.Ui(() => app.Main.ToolbarCommandAbout.Command.Execute(null));
			PageAbout about = await app.UntilPage<PageAbout>();
			// Sequence equality also checks order, so the item list must hold each AboutItemType
			// value once, in enum order; the row indexes 4 to 8 used below rely on that.
			Assert.Equal(Enum.GetValues<AboutItemType>(), about.BindingAboutItems.Select(i => i.Type));
			Assert.DoesNotContain(about.BindingAboutItems, i => string.IsNullOrEmpty(i.Label) || string.IsNullOrEmpty(i.Text));
			// Items 7 and 8 must show the client id and the app's version text, which the support
			// mail subject below also carries.
			Assert.Equal((cid, "A2.0.4"), (about.BindingAboutItems[7].Text, about.BindingAboutItems[8].Text));

			await app.Tap(about, "ListViewAboutItems", 4);
			// The mail must have exactly one recipient and a subject holding client id and
			// version; RunningApp never clears Email.Composed, so mails from earlier tests stay in
			// it.
			await app.Until(() => Email.Composed.Any(m => m.To.Single() == "support@photofix.example" && m.Subject.Contains(cid + " / A2.0.4")), "the support mail");
			await app.Tap(about, "ListViewAboutItems", 5);
			await app.Tap(about, "ListViewAboutItems", 6);
			// The website row only has to be a prefix of the opened address, while the privacy
			// policy must match it exactly.
			await app.Until(() => Browser.Opened.Any(u => u.AbsoluteUri.StartsWith(about.BindingAboutItems[5].Text))
				&& Browser.Opened.Any(u => u.AbsoluteUri == about.BindingAboutItems[6].Text), "website and privacy policy");
		}

		[Fact]
		public async Task Job13_ErrorsAreKeptSentWithTheDeviceAndRemoved_AndLogsSent()
		{
			using RunningApp app = new RunningApp();
			await app.UntilPage<PageUpload>();
			string cid = Preferences.Get("cid", null);
			// SendLog is started on the main thread, and Unwrap waits for the task it returns, so
			// the server log is checked directly afterwards without polling.
			await app.Ui(() => app.Main.SendLog("a line of info")).Unwrap();
			Assert.Contains(cid + " info: a line of info", OnServer(() => Server.ClientLogs.ToList()));

			// Called off the main thread; the two errors are expected to be joined in the "error"
			// preference in order, with " + " between them.
			app.Main.ErrorOccured(new InvalidOperationException("first"));
			app.Main.ErrorOccured(new InvalidOperationException("second"));
			string kept = Preferences.Get("error", null);
			Assert.True(kept.IndexOf("first") < kept.IndexOf(" + ") && kept.IndexOf(" + ") < kept.IndexOf("second"), kept);
			await app.Until(() => OnServer(() => Server.ClientLogs.Any(l => l.StartsWith(cid + " error: A2.0.4 - Virtual-Phone-stand-in-Android-")
				&& l.Contains("InvalidOperationException: first") && l.Contains("second"))), "the error sent within the 30 s cycle", 40);
			await app.Until(() => Preferences.Get("error", null) == null, "the error removed");
		}

		[Fact]
		public void ServerResponseStateIsErrorWhenMissingBlankOrUnknown()
		{
			// A missing, blank or unknown "st" gives ERROR; RATE_LIMIT is parsed but still reports
			// no Success, and in these cases only OK gives Success.
			Assert.Equal(ResponseState.ERROR, new ServerResponse(new JObject()).State);
			Assert.Equal(ResponseState.ERROR, new ServerResponse(new JObject() { { "st", " " } }).State);
			Assert.Equal(ResponseState.ERROR, new ServerResponse(new JObject() { { "st", "FINE" } }).State);
			ServerResponse limited = new ServerResponse(new JObject() { { "st", "RATE_LIMIT" }, { "trial", 1 } });
			Assert.Equal(ResponseState.RATE_LIMIT, limited.State);
			Assert.False(limited.Success);
			Assert.True(new ServerResponse(new JObject() { { "st", "OK" } }).Success);
		}
	}
}
