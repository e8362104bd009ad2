// Stand-in for the device's start: Android runs an activity on its main thread, whose message loop
// (the main Looper) is the SynchronizationContext of that thread.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Android.App
{
	public sealed class DeviceLoop : SynchronizationContext
	{
		private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
		private readonly Thread thread;

		private DeviceLoop()
		{
			thread = new Thread(Loop) { IsBackground = true, Name = "main" };
			thread.Start();
		}

		/// <summary>
		/// Starts a main thread, calls activity.OnCreate(null) on it and keeps its loop running.
		/// </summary>
		public static DeviceLoop Start(Activity activity)
		{
			DeviceLoop loop = new DeviceLoop();
			loop.Run(() => activity.OnCreate(null)).GetAwaiter().GetResult();
			return loop;
		}

		public bool IsMainThread
		{
			get { return Thread.CurrentThread == thread; }
		}

		/// <summary>
		/// Runs a function on the main thread.
		/// </summary>
		public Task<T> Run<T>(Func<T> function)
		{
			TaskCompletionSource<T> result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
			Post(_ =>
			{
				try { result.SetResult(function()); }
				catch (Exception e) { result.SetException(e); }
			}, null);
			return result.Task;
		}

		public Task Run(Action action)
		{
			return Run(() => { action(); return true; });
		}

		/// <summary>
		/// Ends the loop: work posted afterwards is dropped, as when the app's process is gone.
		/// </summary>
		public void Stop()
		{
			queue.CompleteAdding();
		}

		public override void Post(SendOrPostCallback d, object state)
		{
			try { queue.Add(() => d(state)); }
			catch (InvalidOperationException) { }
		}

		public override void Send(SendOrPostCallback d, object state)
		{
			if (IsMainThread) d(state);
			else Run(() => d(state)).GetAwaiter().GetResult();
		}

		private void Loop()
		{
			SetSynchronizationContext(this);
			foreach (Action action in queue.GetConsumingEnumerable())
			{
				try { action(); }
				catch (Exception e) { Console.Error.WriteLine("[device] unhandled on the main thread: " + e); }
			}
		}
	}
}
