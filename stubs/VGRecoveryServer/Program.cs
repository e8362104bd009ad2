// Replacement for the recovery server: serves the app's calls on 127.0.0.1 until stopped.
// Usage: VGRecoveryServer [port, default 5080] [--maintenance] [--min-version A2.0]
using System;
using System.Threading;
using VGRecoveryServer;

RecoveryServer server = new RecoveryServer();
int port = 5080;
for (int i = 0; i < args.Length; i++)
{
	if (args[i] == "--maintenance") server.Maintenance = true;
	else if (args[i] == "--min-version") server.MinVersion = args[++i];
	else port = int.Parse(args[i]);
}
server.Start(port);
Console.WriteLine("Recovery server replacement: API root http://127.0.0.1:" + server.Port + "/VGRS/, website root http://127.0.0.1:" + server.Port + "/");
Thread.Sleep(Timeout.Infinite);
