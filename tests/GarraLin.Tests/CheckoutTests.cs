using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Plugin.InAppBilling;
using Plugin.InAppBilling.Abstractions;
using VGRecoveryServer;
using VGRecoveryServer.Common;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using static GarraLin.Tests.RunningApp;

namespace GarraLin.Tests
{
	public class CheckoutTests
	{
		/// <summary>
		/// A recovered session on the server: one image a group.
		/// </summary>
		private static RecoveryServer.Session Recovered(string cid, int images)
		{
			RecoveryServer.Session session = AddServerSession(cid, EnumState.FINISHED, ResponseTypeSessionActions.VIEW);
			return OnServer(() =>
			{
				for (int i = 0; i < images; i++)
				{
					// Image i gets Id i+1 and Group i; its bytes are a 640x480 JPEG header
					// followed by the byte i, so every image's bytes differ. For example, two
					// images give Ids 1 and 2 in groups 0 and 1.
					session.Images.Add(new RecoveryServer.Image() { Id = i + 1, Group = i, Width = 640, Height = 480, Bytes = JpegHeader(640, 480).Append((byte)i).ToArray() });
				}
				return session;
			});
		}

		[Fact]
		public async Task Job09_ImagesPageSelectsPreviewsAndDownloads()
		{
			// The client starts with 0 credits, so the first download attempt below has to go
			// through the store.
			string cid = NewClient(ClientType.CUSTOMER_FULL, 0);
			RecoveryServer.Session session = Recovered(cid, 2);
			using RunningApp app = new RunningApp(cid);
			PageSessions sessions = await app.SessionList(1);
			await app.Tap(sessions, "ListViewSessions", 0);
			PageImages page = await app.UntilPage<PageImages>();
			await app.Until(() => page.BindingImages.Count == 2, "both groups");
			ImageType image = page.BindingImages[0].Single();
			// A group of one image is expected to be complete and to have no completeness text.
			Assert.Equal((false, null), (image.IsIncomplete, image.Completeness));
			// Every MOB_GETGROUPINFO request the server logged for this session must have ended
			// with OK.
			Assert.DoesNotContain(OnServer(() => Server.Requests.ToList()), l => l.StartsWith("MOB_GETGROUPINFO " + session.Guid) && !l.EndsWith(" OK"));

			// The item as shown: its thumbnail comes from the server, through the app's store.
			Grid item = await app.ItemView(page, image);
			// The template's grid is expected to hold the thumbnail at child 0, a stack with the
			// size label at 1, and the checkout button at 2; reordering the template breaks these
			// casts.
			ImageButton thumb = (ImageButton)item.Children[0], checkout = (ImageButton)item.Children[2];
			Assert.Equal("640x480", ((Label)((StackLayout)item.Children[1]).Children[0]).Text);
			// The thumbnail source must deliver exactly the stored bytes of the first image.
			using (Stream stream = await ((UriImageSource)thumb.Source).GetStreamAsync())
			using (MemoryStream bytes = new MemoryStream())
			{
				stream.CopyTo(bytes);
				Assert.Equal(session.Images[0].Bytes, bytes.ToArray());
			}

			await app.Ui(() => thumb.Command.Execute(thumb.CommandParameter));
			// Tapping the thumbnail opens the preview of image Id 1 in the browser.
			await app.Until(() => Browser.Opened.Any(u => u.AbsoluteUri.EndsWith("/VGRS/previews/" + session.Guid + "/1.jpg")), "the preview");

			await app.Ui(() => page.ToolbarCommandDownloadImages.Command.Execute(null));
			// With nothing in the cart, the download command shows an alert instead of buying.
			await app.Until(() => app.Alerted("select the images"), "the nothing-selected alert");

			await app.Ui(() => checkout.Command.Execute(checkout.CommandParameter));
			// The toolbar item's Execute flag has to follow the cart: true once it holds an image,
			// false after the selection reset.
			await app.Until(() => image.Checkout == CheckoutState.CART && page.ToolbarCommandDownloadImages.Execute, "the image in the cart");
			await app.Ui(() => page.ToolbarCommandResetSelection.Command.Execute(null));
			await app.Until(() => image.Checkout == CheckoutState.NONE && !page.ToolbarCommandDownloadImages.Execute, "the selection reset");
			await app.Ui(() => checkout.Command.Execute(checkout.CommandParameter));
			await app.Until(() => page.ToolbarCommandDownloadImages.Execute, "the image in the cart again");

			// No credits: the store is asked for the product that the checkout names, and sells nothing.
			await app.Ui(() => page.ToolbarCommandDownloadImages.Command.Execute(null));
			await app.Until(() => Logged(cid, "(Downloadmenu). Ergebnis: NOT PURCHASED: Android OpenPurchase: PurchaseAsync() - purchase == null"), "the purchase");
			Assert.Null(Preferences.Get("error", null));

			// With 5 credits the download goes through: the app returns to the session list,
			// alerts the one credit needed, and the server ends with 4 credits, the first image
			// bought and the second untouched.
			OnServer(() => Server.Clients[cid].Credits = 5);
			await app.Ui(() => page.ToolbarCommandDownloadImages.Command.Execute(null));
			await app.UntilPage<PageSessions>();
			Assert.True(app.Alerted("Credits needed: 1"));
			await app.Until(() => sessions.BindingSessions[0].Downloads.Count == 1, "the download button");
			Assert.Equal((4, CheckoutState.BOUGHT, CheckoutState.NONE), OnServer(() => (Server.Clients[cid].Credits, session.Images[0].Checkout, session.Images[1].Checkout)));
		}

		[Fact]
		public async Task Job10_PurchaseIsUnpaid_OffersTheOrderPageWithoutStore_AndAddsCreditsWhenVerified()
		{
			using RunningApp app = new RunningApp();
			// This test uses the client id the app gets on first start, which begins with 0
			// credits on the server.
			PageSessions sessions = await app.BackToTheNewSession();
			string cid = Preferences.Get("cid", null);

			await app.Ui(() => sessions.ToolbarCommandPurchase.Command.Execute(null));
			await app.Until(() => Logged(cid, "(Mainmenu). Ergebnis: NOT PURCHASED"), "the unpaid purchase");
			Assert.Equal(0, OnServer(() => Server.Clients[cid].Credits));

			// While the store is unreachable, the app is expected to ask first and then open the
			// order page with the client id in its query.
			CrossInAppBilling.Reachable = false;
			try
			{
				await app.Ui(() => sessions.ToolbarCommandPurchase.Command.Execute(null));
				await app.Until(() => Browser.Opened.Any(u => u.Query.EndsWith("st=order&cl=" + cid)), "the order page");
				Assert.True(app.Alerted("Open the order page in the browser?"));
			}
			finally { CrossInAppBilling.Reachable = true; }

			// The test's own purchase, and the server told to accept its verification.
			CrossInAppBilling.PutPurchase(new InAppBillingPurchase() { Id = "GPA." + cid, ProductId = RecoveryServer.CreditPack, PurchaseToken = "token-" + cid });
			// With AcceptIpn set, the server accepts the purchase's verification; the credit pack
			// must then be added, the purchase consumed, and no purchase left in the store.
			Server.AcceptIpn = true;
			try
			{
				await app.Ui(() => sessions.ToolbarCommandPurchase.Command.Execute(null));
				await app.Until(() => Logged(cid, "(Mainmenu). Ergebnis: PURCHASED"), "the verified purchase");
			}
			finally { Server.AcceptIpn = false; }
			Assert.Equal(RecoveryServer.CreditPackCredits, OnServer(() => Server.Clients[cid].Credits));
			Assert.True(Logged(cid, ": consuming finished"));
			Assert.Empty(await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.InAppPurchase, null));
		}

		[Fact]
		public async Task Job11_DownloadButtonOpensTheLinkThatServesTheBoughtImages()
		{
			string cid = NewClient(ClientType.CUSTOMER_FULL, 0);
			RecoveryServer.Session session = Recovered(cid, 2);
			// The second image is marked bought under order 1, so the session offers one download
			// link; the first image stays unbought.
			OnServer(() => { session.Orders = 1; session.Images[1].Checkout = CheckoutState.BOUGHT; return session.Images[1].CheckoutNumber = 1; });
			using RunningApp app = new RunningApp(cid);
			PageSessions sessions = await app.SessionList(1);
			DownloadLink link = sessions.BindingSessions[0].Downloads.Single();
			await app.Ui(() => sessions.CommandDownloadFile.Execute(link));
			await app.Until(() => Browser.Opened.Any(u => u.AbsoluteUri == link.Link), "the browser");

			using HttpClient http = new HttpClient();
			using ZipArchive zip = new ZipArchive(new MemoryStream(await http.GetByteArrayAsync(link.Link)));
			ZipArchiveEntry entry = Assert.Single(zip.Entries);
			Assert.Equal("2.jpg", entry.Name);
			using MemoryStream bytes = new MemoryStream();
			entry.Open().CopyTo(bytes);
			Assert.Equal(session.Images[1].Bytes, bytes.ToArray());
		}
	}
}
