// Stand-in for the Forms Android platform (Xamarin.Forms.Platform.Android): FormsAppCompatActivity
// and Forms.Init give Xamarin.Forms its platform services and answer its alerts; no page is drawn.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
	public static class Forms
	{
		private static bool alertsAnswered;

		/// <summary>
		/// Every alert shown, in order (tests read them).
		/// </summary>
		public static readonly ConcurrentQueue<AlertArguments> Alerts = new ConcurrentQueue<AlertArguments>();

		/// <summary>
		/// Called on the main thread, as on the device.
		/// </summary>
		public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
		{
			Device.PlatformServices = new PlatformServices((global::Android.App.DeviceLoop)SynchronizationContext.Current);
			DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
			if (!alertsAnswered)
			{
				alertsAnswered = true;
				// The user reads the alert and presses its accept button.
				MessagingCenter.Subscribe<Page, AlertArguments>(Alerts, Page.AlertSignalName, (page, alert) =>
				{
					Console.WriteLine("[alert] " + alert.Title + ": " + alert.Message);
					Alerts.Enqueue(alert);
					// This completes the alert at once with true. On a device, the Android
					// platform shows a dialog and sets the result only when the user presses a
					// button.
					alert.SetResult(true);
				});
			}
		}

		private class SystemResourcesProvider : ISystemResourcesProvider
		{
			public IResourceDictionary GetSystemResources()
			{
				return new ResourceDictionary();
			}
		}

		/// <summary>
		/// The app's own store: a folder of this machine (UriImageSource caches its images there).
		/// </summary>
		private class IsolatedStorageFile : IIsolatedStorageFile
		{
			private readonly string root;

			public IsolatedStorageFile(string root)
			{
				this.root = root;
				Directory.CreateDirectory(root);
			}

			public Task CreateDirectoryAsync(string path)
			{
				Directory.CreateDirectory(Path.Combine(root, path));
				return Task.CompletedTask;
			}

			public Task<bool> GetDirectoryExistsAsync(string path)
			{
				return Task.FromResult(Directory.Exists(Path.Combine(root, path)));
			}

			public Task<bool> GetFileExistsAsync(string path)
			{
				return Task.FromResult(File.Exists(Path.Combine(root, path)));
			}

			public Task<DateTimeOffset> GetLastWriteTimeAsync(string path)
			{
				return Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Path.Combine(root, path))));
			}

			public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access)
			{
				return OpenFileAsync(path, mode, access, FileShare.Read);
			}

			public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
			{
				return Task.FromResult<Stream>(new FileStream(Path.Combine(root, path), mode, access, share));
			}
		}

		private class PlatformServices : IPlatformServices
		{
			private readonly global::Android.App.DeviceLoop loop;

			public PlatformServices(global::Android.App.DeviceLoop loop)
			{
				this.loop = loop;
			}

			public bool IsInvokeRequired => !loop.IsMainThread;

			public string RuntimePlatform => Device.Android;

			/// <summary>
			/// This is always Light here, whereas the Android platform reports the device's current
			/// night-mode setting.
			/// </summary>
			public OSAppTheme RequestedTheme => OSAppTheme.Light;

			public void BeginInvokeOnMainThread(Action action)
			{
				loop.Post(_ => action(), null);
			}

			public Ticker CreateTicker()
			{
				throw new NotSupportedException("The stand-in draws no animations.");
			}

			public Assembly[] GetAssemblies()
			{
				return AppDomain.CurrentDomain.GetAssemblies();
			}

			public string GetHash(string input)
			{
				return GetMD5Hash(input);
			}

			public string GetMD5Hash(string input)
			{
				return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
			}

			public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
			{
				switch (size)
				{
					case NamedSize.Micro: return 10;
					case NamedSize.Small: return 12;
					case NamedSize.Medium: return 18;
					case NamedSize.Large: return 22;
					default: return 14;
				}
			}

			public Color GetNamedColor(string name)
			{
				return Color.Default;
			}

			public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
			{
				return new HttpClient().GetStreamAsync(uri, cancellationToken);
			}

			public IIsolatedStorageFile GetUserStoreForApplication()
			{
				return new IsolatedStorageFile(Path.Combine(Path.GetTempPath(), "garralin-store"));
			}

			public void OpenUriAction(Uri uri)
			{
				// This only prints the URI, whereas the Android platform starts an activity to
				// view it.
				Console.WriteLine("[device] open " + uri);
			}

			public void StartTimer(TimeSpan interval, Func<bool> callback)
			{
				Timer timer = null;
				timer = new Timer(_ => loop.Post(__ => { if (!callback()) timer.Dispose(); }, null), null, interval, interval);
			}

			public void QuitApplication()
			{
			}

			public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
			{
				// This is always a zero size here, whereas the Android platform measures the
				// view's native renderer.
				return new SizeRequest(new Size(0, 0));
			}
		}
	}
}

namespace Xamarin.Forms.Platform.Android
{
	public class FormsAppCompatActivity : global::Android.App.Activity
	{
		public static int TabLayoutResource { get; set; }

		public static int ToolbarResource { get; set; }

		protected internal override void OnCreate(global::Android.OS.Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
		}

		/// <summary>
		/// Shows the app: its pages count as drawn, so Forms hands their alerts to the platform.
		/// </summary>
		protected void LoadApplication(Application application)
		{
			// This only sets the current application and enables its elements. The Android
			// platform also builds the native renderers and sets the activity's content view.
			Application.Current = application;
			foreach (Element element in application.Descendants())
			{
				if (element is VisualElement visual) visual.IsPlatformEnabled = true;
			}
			application.DescendantAdded += (sender, e) =>
			{
				if (e.Element is VisualElement visual) visual.IsPlatformEnabled = true;
			};
		}

		protected override void OnActivityResult(int requestCode, global::Android.App.Result resultCode, global::Android.Content.Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);
		}
	}
}
