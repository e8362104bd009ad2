using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Runtime;
using GarraLin;
using GarraLin.Droid;
using VGRecoveryServer;
using VGRecoveryServer.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarraLin.Tests
{
	/// <summary>
	/// The app started as the example starts it (MainApplication, then MainActivity on the stand-in
	/// device), against the server replacement in this process. Dispose ends its main loop.
	/// </summary>
	public sealed class RunningApp : IDisposable
	{
		public static readonly RecoveryServer Server;

		public readonly MainActivity Activity = new MainActivity();
		public readonly DeviceLoop Device;
		public readonly MainPage Main;

		static RunningApp()
		{
			Server = new RecoveryServer();
			Server.Start(0);
			// Read once, when MainPage is first touched.
			Environment.SetEnvironmentVariable("GARRALIN_SERVER_URL", "http://127.0.0.1:" + Server.Port + "/VGRS/");
			Environment.SetEnvironmentVariable("GARRALIN_WWW_URL", "http://127.0.0.1:" + Server.Port + "/");
		}

		/// <param name="clientId">the id stored on the device before the start; null: none</param>
		public RunningApp(string clientId = null)
		{
			Xamarin.Essentials.Preferences.Remove("error");
			Xamarin.Essentials.Preferences.Set("cid", clientId);
			Xamarin.Forms.Forms.Alerts.Clear();
			Xamarin.Essentials.Browser.Opened.Clear();
			new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer).OnCreate();
			Device = DeviceLoop.Start(Activity);
			Main = (MainPage)Xamarin.Forms.Application.Current.MainPage;
		}

		public void Dispose()
		{
			Device.Stop();
		}

		/// <summary>
		/// A client of the given type and credits, made on the server as its own data.
		/// </summary>
		public static string NewClient(ClientType type, int credits)
		{
			lock (Server)
			{
				string id = "T" + Guid.NewGuid().ToString("N").Substring(0, 13).ToUpperInvariant();
				Server.Clients.Add(id, new RecoveryServer.Client() { Id = id, Type = type, Credits = credits });
				return id;
			}
		}

		/// <summary>
		/// Whether the client sent a log line holding the text.
		/// </summary>
		public static bool Logged(string cid, string text)
		{
			return OnServer(() => Server.ClientLogs.Any(l => l.StartsWith(cid) && l.Contains(text)));
		}

		public static T OnServer<T>(Func<T> read)
		{
			lock (Server) return read();
		}

		/// <summary>
		/// Runs on the app's main thread, as the renderer would.
		/// </summary>
		public Task<T> Ui<T>(Func<T> function)
		{
			return Device.Run(function);
		}

		public Task Ui(Action action)
		{
			return Device.Run(action);
		}

		/// <summary>
		/// Waits until the condition, read on the main thread, holds; fails after the timeout, which
		/// covers the session list's 15 s refresh cycle.
		/// </summary>
		public async Task Until(Func<bool> condition, string what, int seconds = 20)
		{
			DateTime end = DateTime.UtcNow.AddSeconds(seconds);
			while (!await Device.Run(condition))
			{
				Assert.True(DateTime.UtcNow < end, "timed out waiting for: " + what);
				await Task.Delay(50);
			}
		}

		public async Task<T> UntilPage<T>() where T : Xamarin.Forms.Page
		{
			await Until(() => Main.CurrentPage is T, "page " + typeof(T).Name);
			return await Ui(() => (T)Main.CurrentPage);
		}

		/// <summary>
		/// The session list, once it shows the given number of rows.
		/// </summary>
		public async Task<PageSessions> SessionList(int rows)
		{
			PageSessions sessions = await Ui(() => (PageSessions)Main.RootPage);
			await Until(() => sessions.BindingSessions.Count == rows, rows + " sessions listed");
			return sessions;
		}

		/// <summary>
		/// From the upload page that an empty first list opens by itself back to the list, which
		/// then shows that new session.
		/// </summary>
		public async Task<PageSessions> BackToTheNewSession()
		{
			await UntilPage<PageUpload>();
			await Ui(() => Main.PopAsync()).Unwrap();
			return await SessionList(1);
		}

		/// <summary>
		/// A session of the client on the server, as its own data.
		/// </summary>
		public static RecoveryServer.Session AddServerSession(string cid, EnumState state, ResponseTypeSessionActions actions)
		{
			return OnServer(() =>
			{
				RecoveryServer.Session session = new RecoveryServer.Session() { Guid = Guid.NewGuid().ToString(), ClientId = cid, State = state, Actions = (int)actions };
				Server.Sessions.Add(session);
				return session;
			});
		}

		/// <summary>
		/// An item of the images page as the renderer shows it: its template's view, given the image.
		/// </summary>
		public Task<Xamarin.Forms.Grid> ItemView(PageImages page, ImageType image)
		{
			return Ui(() =>
			{
				Xamarin.Forms.CollectionView images = (Xamarin.Forms.CollectionView)page.Content;
				Xamarin.Forms.Frame view = (Xamarin.Forms.Frame)images.ItemTemplate.CreateContent();
				images.AddLogicalChild(view);
				view.BindingContext = image;
				return (Xamarin.Forms.Grid)view.Content;
			});
		}

		/// <summary>
		/// Taps a row of a ListView as the renderer does.
		/// </summary>
		public Task Tap(Xamarin.Forms.Page page, string listView, int row)
		{
			return Ui(() => ((Xamarin.Forms.ListView)page.FindByName(listView)).NotifyRowTapped(row, null));
		}

		public bool Alerted(string message)
		{
			return Xamarin.Forms.Forms.Alerts.Any(a => a.Message.Contains(message));
		}

		public static string TempFile(string name, byte[] content)
		{
			string path = Path.Combine(Path.GetTempPath(), "garralin-tests", Guid.NewGuid().ToString("N"), name);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllBytes(path, content);
			return path;
		}

		/// <summary>
		/// The start of a JPEG of the given size: SOI, then a SOF0 segment.
		/// </summary>
		public static byte[] JpegHeader(int width, int height)
		{
			return new byte[] { 0xFF, 0xD8, 0xFF, 0xC0, 0, 11, 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 1, 1, 0x11, 0 };
		}
	}
}
