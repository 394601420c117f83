/*
 * Exercises the update exchange end to end: each test gets fresh temporary source and destination
 * folders, Offer writes the update's location to the registry and starts a server on the shared
 * server-side interface, and Query joins a client to it and records the client's events in order.
 * Assertions check which events fire and whether the file reaches the destination.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using CMCCommon;
using Microsoft.Win32;
using Roundabout;
using Update;
using Xunit;

public class UpdateTests : IDisposable
{
	/// <summary>
	/// A new GUID folder per test instance keeps tests from sharing files.
	/// </summary>
	private readonly string mRoot = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
	private readonly string mSource;
	private readonly string mDest;
	private readonly ExtensionInterface mServerSide = new ExtensionInterface();
	private readonly List<string> mEvents = new List<string>();
	private readonly ManualResetEvent mDone = new ManualResetEvent(false);
	private UpdateServer mServer;
	
	public UpdateTests()
	{
		// Source and destination sit under different parents, so a name climbing one level
		// resolves to a/x.dll from the source but b/x.dll from the destination.
		mSource = Directory.CreateDirectory(Path.Combine(mRoot, "a", "src")).FullName;
		mDest = Directory.CreateDirectory(Path.Combine(mRoot, "b", "dest")).FullName;
		File.WriteAllText(Path.Combine(mSource, "u.dll"), "new");
	}
	
	public void Dispose()
	{
		// mServer stays null in tests that never call Offer.
		mServer?.Dispose();
		Directory.Delete(mRoot, true);
	}
	
	// Writes the update's location as an installer would, then starts the server.
	private void Offer(string fileName)
	{
		using (RegistryKey key = Registry.LocalMachine.CreateSubKey(CMCCommonDefs.GetSharedComponentsRegistryRoot() + UpdateServer.VERSION_COMPLETE_SUBPATH))
		{
			key.SetValue(UpdateServer.LOCATION_PATH, mSource);
			key.SetValue(UpdateServer.FILE_NAME, fileName);
		}
		mServer = new UpdateServer(mServerSide);
	}
	
	private List<string> Query(string version)
	{
		using (UpdateClient client = new UpdateClient(new ExtensionInterface(mServerSide), version, mDest))
		{
			client.eUpdateReceiveStarted += (src, dest) => mEvents.Add("started");
			client.eUpdateReceiveFinished += (src, dest) => { mEvents.Add("finished"); mDone.Set(); };
			client.eUpdateReceiveError += (src, dest, error) => { mEvents.Add("error"); mDone.Set(); };
			client.QueryVersionUpdate();
			// Waits at most one second; when nothing is offered no event arrives and the list
			// stays empty.
			mDone.WaitOne(1000);
		}
		// The same list is returned each time, so events from several queries in one test add up.
		return mEvents;
	}
	
	[Fact]
	public void OlderClientGetsTheUpdateCopied()
	{
		Offer("u.dll");
		Assert.Equal(new[] { "started", "finished" }, Query("0.0"));
		Assert.Equal("new", File.ReadAllText(Path.Combine(mDest, "u.dll")));
	}
	
	[Fact]
	public void SameNewerOrUnreadableVersionIsOfferedNothing()
	{
		Offer("u.dll");
		Version own = Assembly.GetEntryAssembly().GetName().Version;
		// The entry assembly's own version and one major version higher must both get nothing.
		Assert.Empty(Query(own.ToString()));
		Assert.Empty(Query(new Version(own.Major + 1, 0).ToString()));
		Assert.Empty(Query("abc"));
		Assert.False(File.Exists(Path.Combine(mDest, "u.dll")));
	}
	
	[Fact]
	public void QueryBeforeAllEventsAreSubscribedThrows()
	{
		using (UpdateClient client = new UpdateClient(new ExtensionInterface(mServerSide), "0.0", mDest))
		{
			client.eUpdateReceiveStarted += (src, dest) => { };
			client.eUpdateReceiveFinished += (src, dest) => { };
			// The error event is left unsubscribed here.
			Assert.Throws<InvalidOperationException>(() => client.QueryVersionUpdate());
		}
	}
	
	[Fact]
	public void MissingSourceFileRaisesError()
	{
		Offer("missing.dll");
		Assert.Equal(new[] { "started", "error" }, Query("0.0"));
	}
	
	[Fact]
	public void FileNameOutsideTheDestinationRaisesErrorAndCopiesNothing()
	{
		File.WriteAllText(Path.Combine(mRoot, "a", "x.dll"), "new");
		Offer("..\\x.dll");
		// Only "error" is expected, with no "started" before it.
		Assert.Equal(new[] { "error" }, Query("0.0"));
		Assert.False(File.Exists(Path.Combine(mRoot, "b", "x.dll")));
	}
	
	[Fact]
	public void DisposedServerAnswersNoQueries()
	{
		Offer("u.dll");
		mServer.Dispose();
		Assert.Empty(Query("0.0"));
	}
}
