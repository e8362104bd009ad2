// Stand-in for the device side of Xamarin.Essentials: the members that GarraLin and MainActivity
// call, with the real package's signatures. Preferences live for the process; the mail and browser
// that the phone would open are printed and recorded.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
	public static class Preferences
	{
		/// <summary>
		/// Values live only for the process in this dictionary, whereas the real Preferences are
		/// stored on the device and survive restarts.
		/// </summary>
		private static readonly ConcurrentDictionary<string, string> values = new ConcurrentDictionary<string, string>();

		public static string Get(string key, string defaultValue)
		{
			return values.TryGetValue(key, out string value) ? value : defaultValue;
		}

		public static void Set(string key, string value)
		{
			values[key] = value;
		}

		public static void Remove(string key)
		{
			values.TryRemove(key, out _);
		}
	}

	public enum DeviceType
	{
		Unknown,
		Physical,
		Virtual
	}

	public readonly struct DeviceIdiom
	{
		private readonly string deviceIdiom;

		public DeviceIdiom(string deviceIdiom)
		{
			this.deviceIdiom = deviceIdiom;
		}

		public override string ToString()
		{
			return deviceIdiom;
		}
	}

	public readonly struct DevicePlatform
	{
		private readonly string devicePlatform;

		public DevicePlatform(string devicePlatform)
		{
			this.devicePlatform = devicePlatform;
		}

		public override string ToString()
		{
			return devicePlatform;
		}
	}

	public static class DeviceInfo
	{
		/// <summary>
		/// These are fixed values here, while the real DeviceInfo reads them from the device.
		/// </summary>
		public static DeviceType DeviceType => DeviceType.Virtual;

		public static DeviceIdiom Idiom => new DeviceIdiom("Phone");

		public static string Model => "stand-in";

		public static DevicePlatform Platform => new DevicePlatform("Android");

		public static string VersionString => Environment.OSVersion.VersionString;
	}

	public class EmailMessage
	{
		public string Subject { get; set; }
		public string Body { get; set; }
		public List<string> To { get; set; }
	}

	public static class Email
	{
		/// <summary>
		/// Every mail composed (tests read them).
		/// </summary>
		public static readonly ConcurrentQueue<EmailMessage> Composed = new ConcurrentQueue<EmailMessage>();

		public static Task ComposeAsync(EmailMessage message)
		{
			Console.WriteLine("[mail] to " + string.Join(", ", message.To) + ": " + message.Subject);
			Composed.Enqueue(message);
			return Task.CompletedTask;
		}
	}

	public enum BrowserLaunchMode
	{
		SystemPreferred = 0,
		External = 1
	}

	public class BrowserLaunchOptions
	{
		public BrowserLaunchMode LaunchMode { get; set; }
	}

	public static class Browser
	{
		/// <summary>
		/// Every address opened (tests read them).
		/// </summary>
		public static readonly ConcurrentQueue<Uri> Opened = new ConcurrentQueue<Uri>();

		/// <summary>
		/// The launch options are ignored and true is always returned, while the real call opens a
		/// browser on the device.
		/// </summary>
		public static Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
		{
			Console.WriteLine("[browser] " + uri);
			Opened.Enqueue(uri);
			return Task.FromResult(true);
		}
	}

	public static class Platform
	{
		public static global::Android.Content.Context AppContext { get; private set; }

		public static global::Android.App.Activity CurrentActivity { get; private set; }

		public static void Init(global::Android.App.Activity activity, global::Android.OS.Bundle bundle)
		{
			AppContext = activity;
			CurrentActivity = activity;
		}
	}
}
