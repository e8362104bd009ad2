// The host's part, as Android does it: create MainApplication and call its OnCreate, then run
// MainActivity on the stand-in device's main thread, until stopped (Ctrl+C).
using System;
using System.Threading;
using Android.App;
using Android.Runtime;
using GarraLin.Droid;

new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer).OnCreate();
DeviceLoop.Start(new MainActivity());
Thread.Sleep(Timeout.Infinite);
