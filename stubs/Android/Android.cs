// Stand-in for the Android API (Mono.Android and the support library) that MainActivity, IPNSender
// and MainApplication call: plain classes, no Android behind them.
using System;

namespace Android
{
	public static class Manifest
	{
		public static class Permission
		{
			public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
		}
	}
}

namespace Android.Runtime
{
	public enum JniHandleOwnership
	{
		DoNotTransfer
	}

	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public sealed class GeneratedEnumAttribute : Attribute
	{
	}
}

namespace Android.OS
{
	public class Bundle
	{
	}
}

namespace Android.Content
{
	public class Context
	{
	}

	public class Intent
	{
	}
}

namespace Android.Content.PM
{
	[Flags]
	public enum ConfigChanges
	{
		Orientation = 0x80,
		ScreenSize = 0x400
	}

	public enum Permission
	{
		Granted = 0
	}
}

namespace Android.App
{
	public enum Result
	{
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Theme { get; set; }
		public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
	}

	public class Activity : Android.Content.Context
	{
		/// <summary>
		/// Called by the device (DeviceLoop.Start) on its main thread.
		/// </summary>
		protected internal virtual void OnCreate(Android.OS.Bundle savedInstanceState)
		{
		}

		protected virtual void OnActivityResult(int requestCode, Result resultCode, Android.Content.Intent data)
		{
		}
	}

	public class Application : Android.Content.Context
	{
		/// <summary>
		/// Both arguments are ignored here, and no Java object stands behind this instance.
		/// </summary>
		public Application(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer)
		{
		}

		public virtual void OnCreate()
		{
		}
	}
}

namespace Android.Support.V4.Content
{
	public static class ContextCompat
	{
		/// <summary>
		/// The stand-in device has granted every permission.
		/// </summary>
		public static Android.Content.PM.Permission CheckSelfPermission(Android.Content.Context context, string permission)
		{
			return Android.Content.PM.Permission.Granted;
		}
	}
}

namespace Android.Support.V4.App
{
	public static class ActivityCompat
	{
		public static void RequestPermissions(Android.App.Activity activity, string[] permissions, int requestCode)
		{
			// Only logs the request here; on Android this shows the system permission dialog, and
			// the user's answer comes back to the activity through OnRequestPermissionsResult.
			Console.WriteLine("[device] permission requested: " + string.Join(", ", permissions));
		}
	}
}
