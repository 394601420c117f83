using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

using Roundabout;
using Logger;
using CMCCommon;
namespace Update
{
	/// <summary>
	/// Sets up client side of the Update Extension.  This class queries the 
	/// UpdateServer object to see if server has a more up to date version of the SharedComponents
	/// 
	/// Instructions for use:
	///  - Set up
	///      - Ensure the UpdateServer object is already running.
	///      - Create an instance of UpdateClient
	///      - Subscribe to all events in UpdateClient
	///      - Call QueryVersionUpdate
	///  
	/// </summary>
	public class UpdateClient : IDisposable
	{			
		private delegate void CopyCallback(string SrcUpdateFile, string DestUpdateFile);
		
		// Delegate for starting
		public delegate void UpdateReceiveStart(string SrcUpdateFile, string DestUpdateFile);
		
		// Delegate for finished
		public delegate void UpdateReceiveFinished(string SrcUpdateFile, string DestUpdateFile);
		
		// delegate for error
		public delegate void UpdateReceiveError(string SrcUpdateFile, string DestUpdateFile, string error);
		
		private UpdateReceiveStart mUpdateReceiveStart;
		
		private UpdateReceiveFinished mUpdateReceiveFinished;
		
		private UpdateReceiveError mUpdateReceiveError;
		
		
		private ExtensionInterface mExtensionInterface;
		
		private string mVersion;
		
		private string mDestSaveLocationRoot;
		
		private string mSrcUpdateRootDirectory;
		
		private string mSrcUpdateFile;
		
		private Thread mCopyThread;
		
		/// <summary>
		/// Creates the client and subscribes to data from the server.
		/// </summary>
		/// <param name="extInterface">Roundabout client extension iterface</param>
		/// <param name="aVersion">The version, in string format, of the running SharedComponents.</param>
		/// <param name="copyLocation">Location where to place the new SharedComponents when update is complete</param>
		public UpdateClient(ExtensionInterface extInterface, string aVersion, string copyLocation)
		{
			if (aVersion == null)
			{
				throw new InvalidOperationException("Version cannot be null");
			}
			
			if (copyLocation == null)
			{
				throw new InvalidOperationException("DLL Save location cannot be null");
			}
			
			mVersion = aVersion;
			mDestSaveLocationRoot = copyLocation;
			
			// The trailing backslash lets file names be appended by plain concatenation, for
			// example C:\Dest plus a.dll giving C:\Dest\a.dll.
			if (!mDestSaveLocationRoot.EndsWith("\\"))
			{
				mDestSaveLocationRoot += "\\";
			}
			
			mExtensionInterface = extInterface;
			mExtensionInterface.DataReceived += new Roundabout.ClientEvents.DataReceivedCallback(OnDataReceived);
		}
		
		/// <summary>
		/// Cleanup.
		/// </summary>
		~UpdateClient()
		{
			if (mCopyThread != null)
			{
				mCopyThread.Abort();
			}
			
			mCopyThread = null;
		}
		#region IDisposable method
		/// <summary>
		/// Release resources.
		/// </summary>
		public void Dispose()
		{
			if (mExtensionInterface != null)
			{
				// Nulling the interface makes a second Dispose skip the release.
				mExtensionInterface.Release();
				mExtensionInterface = null;
			}
			
			if (mCopyThread != null)
			{
				mCopyThread.Abort();
			}
			
			mCopyThread = null;
		}
		#endregion
		/// <summary>
		/// Called on data. Expecting a tag-type-len-value file.
		/// </summary>
		/// <param name="client">Client the data came from.</param>
		/// <param name="b">Byte buffer where the data is.</param>
		private void OnDataReceived(IClient client, byte[] b)
		{
			// Tag 1 is the source root directory and tag 2 the file name, as written by
			// UpdateServer.
			RawPacket packet = new RawPacket(b);
			
			RawPacket.Property srcRootDirectory = packet.GetType(1);
			
			RawPacket.Property fileName = packet.GetType(2);
			
			// Big problems. 
			if (srcRootDirectory == null || fileName == null)
			{
				// A packet missing either tag is dropped without raising any event.
				return;
			}
			
			mSrcUpdateRootDirectory = srcRootDirectory.ValueString;
			mSrcUpdateFile = fileName.ValueString;
			
			
			// Same trailing-backslash rule as the destination root, so the source path can be
			// built by concatenation.
			if (!mSrcUpdateRootDirectory.EndsWith("\\"))
			{
				mSrcUpdateRootDirectory += "\\";
			}
			
			// Start new thread to do copy.
			mCopyThread = new Thread(new ThreadStart(AsyncCopy));
			// The copy runs on its own thread so the data-received callback returns at once. Each
			// packet overwrites the paths and starts another thread.
			mCopyThread.Start();
		}
		
		/// <summary>
		/// Asynchronously copy...
		/// </summary>
		private void AsyncCopy()
		{
			try
			{
				// The name is checked before the start event, so a rejected name raises only the
				// error event. GetFullPath resolves ".." segments, so a destination root of
				// C:\Upd\ with a file name of ..\x.dll gives C:\x.dll and is refused.
				if (!IsWithinFolder(mDestSaveLocationRoot, mDestSaveLocationRoot + mSrcUpdateFile))
				{
					throw new InvalidOperationException("Update file name resolves outside the destination folder");
				}
				
				if (mUpdateReceiveStart != null)
				{
					mUpdateReceiveStart(mSrcUpdateRootDirectory + mSrcUpdateFile, mDestSaveLocationRoot + mSrcUpdateFile);
				}
				
				// An existing file of the same name at the destination is overwritten.
				File.Copy(mSrcUpdateRootDirectory + mSrcUpdateFile, mDestSaveLocationRoot + mSrcUpdateFile, true);
				
				if (mUpdateReceiveFinished != null)
				{
					mUpdateReceiveFinished(mSrcUpdateRootDirectory + mSrcUpdateFile, mDestSaveLocationRoot + mSrcUpdateFile);
				}
			}
			catch (Exception e)
			{
				// Every failure, including the folder check, is reported through this event.
				// Nothing escapes the copy thread.
				if (mUpdateReceiveError != null)
				{
					mUpdateReceiveError(mSrcUpdateRootDirectory + mSrcUpdateFile, mDestSaveLocationRoot + mSrcUpdateFile, e.ToString());
				}
			}
		}
		
		/// <summary>
		/// Checks that a path resolves to a location inside the given folder.
		/// </summary>
		private static bool IsWithinFolder(string root, string path)
		{
			// Both paths are fully resolved before comparing. The root always ends in a backslash,
			// so C:\Upd2\a.dll does not match C:\Upd\.
			string fullRoot = Path.GetFullPath(root);
			string fullPath = Path.GetFullPath(path);
			
			// The length test also refuses a path equal to the root itself, as when the file name
			// is empty. Case is ignored, as in Windows paths.
			return fullPath.Length > fullRoot.Length &&
				fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
		}
		
		/// <summary>
		/// Query version_manager to see if there is an update available If there is
		/// this client will get notified
		/// </summary>
		public void QueryVersionUpdate()
		{
			// The reply can end in start, finished or error, so all three handlers must be set
			// before asking.
			if (mUpdateReceiveStart == null || mUpdateReceiveFinished == null || mUpdateReceiveError == null)
			{
				throw new InvalidOperationException("Must set up all callback functions before calling QueryVersionUpdate");
			}
			
			RawPacket packet = new RawPacket();
			// Tag 0 carries the running version, which UpdateServer reads.
			packet.Add(new RawPacket.Property(0, mVersion));
			
			mExtensionInterface.SendDataToServer(packet.Data, (int)packet.DataLen);
		}
		
		#region Events
		/// <summary>
		/// Subscribe to this to be notified when the copy begins.
		/// </summary>
		public event UpdateReceiveStart eUpdateReceiveStarted
		{
			// Custom accessors keep the handlers in the m fields, which AsyncCopy and
			// QueryVersionUpdate read directly.
			[MethodImpl(MethodImplOptions.Synchronized)]add
			{
				mUpdateReceiveStart += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]remove
			{
				mUpdateReceiveStart -= value;
			}
		}
		
		/// <summary>
		/// Subscribe to this to be notified when updating has finished.
		/// </summary>
		public event UpdateReceiveFinished eUpdateReceiveFinished
		{
			[MethodImpl(MethodImplOptions.Synchronized)]add
			{
				mUpdateReceiveFinished += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]remove
			{
				mUpdateReceiveFinished -= value;
			}
		}
		
		/// <summary>
		/// SUbscribe to this to be notified when an error occured.
		/// </summary>
		public event UpdateReceiveError eUpdateReceiveError
		{
			[MethodImpl(MethodImplOptions.Synchronized)]add
			{
				mUpdateReceiveError += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]remove
			{
				mUpdateReceiveError -= value;
			}
		}
		#endregion
	}
}
