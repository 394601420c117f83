using System;
using System.Threading;

using CMCCommon;
using Microsoft.Win32;
using Roundabout;
using Update;

/// <summary>
/// Example host: offers an update in the registry as an installer would, then lets one client ask for it.
/// This program's own version, 2.0.0.0, is the SharedComponents version the server compares against.
/// </summary>
public static class Program
{
	public static int Main(string[] args)
	{
		if (args.Length != 4)
		{
			Console.WriteLine("usage: mono Example.exe <update folder> <update file name> <client version> <client folder>");
			return 1;
		}
		
		using (RegistryKey key = Registry.LocalMachine.CreateSubKey(CMCCommonDefs.GetSharedComponentsRegistryRoot() + UpdateServer.VERSION_COMPLETE_SUBPATH))
		{
			key.SetValue(UpdateServer.LOCATION_PATH, args[0]);
			key.SetValue(UpdateServer.FILE_NAME, args[1]);
		}
		
		ManualResetEvent done = new ManualResetEvent(false);
		ExtensionInterface serverSide = new ExtensionInterface();
		
		using (UpdateServer server = new UpdateServer(serverSide))
		using (UpdateClient client = new UpdateClient(new ExtensionInterface(serverSide), args[2], args[3]))
		{
			client.eUpdateReceiveStarted += (src, dest) => Console.WriteLine("Started: " + src + " -> " + dest);
			client.eUpdateReceiveFinished += (src, dest) => { Console.WriteLine("Finished: " + src + " -> " + dest); done.Set(); };
			client.eUpdateReceiveError += (src, dest, error) => { Console.WriteLine("Error: " + src + " -> " + dest + Environment.NewLine + error); done.Set(); };
			
			client.QueryVersionUpdate();
			
			if (!done.WaitOne(3000))
			{
				Console.WriteLine("No update was offered.");
			}
		}
		
		return 0;
	}
}
