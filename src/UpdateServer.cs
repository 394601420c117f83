using System;
using System.Reflection;

using Logger;
using Microsoft.Win32;
using Roundabout;
using CMCCommon;

namespace Update
{
	/// <summary>
	/// Sets up server side of the Update Extension.  This class queries the 
	/// registry to get the location and file name of the SharedComponents update.  It then validates
	/// weather a new version of SharedComponents is available.  
	/// 
	/// Instructions for use:
	///  - Set up
	///      - Create an instance of UpdateServer
	///  - Server should be set up before UpdateClient
	/// </summary>
	public partial class UpdateServer	: IDisposable
	{				
		private ExtensionInterface mExtensionInterface;
		private string mRootSourceDirectory;
		private string mFileName;
		
		/// <summary>
		/// Creates the server and reads the update location from the registry.
		/// </summary>
		/// <param name="extInterface">Roundabout extension interface.</param>
		public UpdateServer(ExtensionInterface extInterface)
		{
			mExtensionInterface = extInterface;
			mExtensionInterface.DataReceived += new Roundabout.ClientEvents.DataReceivedCallback(OnDataReceived);
			
			RegistryKey regKey = null;
			
			try
			{
				regKey = Registry.LocalMachine.OpenSubKey(GetRegistryKey(), false);
				
				// If the key is absent, regKey is null and GetValue throws. A value that is not a
				// string fails the cast. Either way the empty catch leaves the remaining fields
				// null, and OnDataReceived then never replies.
				mRootSourceDirectory = (string)regKey.GetValue(LOCATION_PATH, null);
				mFileName = (string)regKey.GetValue(FILE_NAME, null);
			}
			catch
			{
			}
			finally
			{
				if (regKey != null)
				{
					// Closed in finally so the key handle is released even when reading fails.
					regKey.Close();
				}
			}
		}
		
		#region Private
		/// <summary>
		/// Get registry key to open
		/// </summary>
		private string GetRegistryKey()
		{
			return CMCCommonDefs.GetSharedComponentsRegistryRoot() + VERSION_COMPLETE_SUBPATH;
		}
		
		#endregion Private
		#region IDisposable method
		/// <summary>
		/// Release resources.
		/// </summary>
		public void Dispose()
		{
			if (mExtensionInterface != null)
			{
				mExtensionInterface.Release();
				mExtensionInterface = null;
			}
		}
		#endregion
		#region Handle data received
		/// <summary>
		/// Callback fro receiving data
		/// </summary>
		/// <param name="client">client associated with this data</param>
		/// <param name="b">Byre buffer where the data is.</param>
		private void OnDataReceived(IClient client, byte[] b)
		{
			RawPacket packet = new RawPacket(b);
			RawPacket.Property versionProp = packet.GetType(0);
			
			if (versionProp == null)
			{
				return;
			}
			
			if (versionProp.ValueString == null)
			{
				return;
			}
			
			if (versionProp.ValueString == String.Empty)
			{
				return;
			}
			
			// Without a configured location no reply is sent, so the client gets no event at all.
			if (mRootSourceDirectory == null ||
			    mFileName == null ||
			    mRootSourceDirectory == String.Empty ||
			    mFileName == String.Empty)
			{
				return;
			}
			
			if (!CompareSharedComponentsVersions(versionProp.ValueString))
			{
				return;
			}
			
			
			RawPacket Raw = new RawPacket();
			Raw.Add(new RawPacket.Property(1, mRootSourceDirectory));
			Raw.Add(new RawPacket.Property(2, mFileName));
			
			// The reply goes only to the client that asked.
			mExtensionInterface.SendData(client.UniqueId, Raw.Data, (int)Raw.DataLen);
		}
		
		/// <summary>
		/// Compare version parameter was passed in with current version of SharedComponents
		/// </summary>
		/// <param name="version">string version.</param>
		/// <returns>true if the current version is newer than the supplied one.</returns>
		private bool CompareSharedComponentsVersions(string version)
		{
			// The entry assembly of the running process is taken as the current SharedComponents
			// version.
			AssemblyName thisAssemblyName = new AssemblyName(Assembly.GetEntryAssembly().FullName);
			
			Version suppliedVersion;
			
			// TryParse needs two to four numeric parts, so "3" fails and no update is offered.
			if (!Version.TryParse(version, out suppliedVersion))
			{
				return false;
			}
			
			LoggerClient.Log.LogInformation("UpdateServer", "Current SharedComponents Version : " + thisAssemblyName.Version.ToString());
			LoggerClient.Log.LogInformation("UpdateServer", "Supplied Version : " + suppliedVersion);
			
			/* If same or less than the version supplied do not continue. */
			if (thisAssemblyName.Version <= suppliedVersion)
			{
				LoggerClient.Log.LogInformation("UpdateServer", "SharedComponents are the same or 'less' than the currently installed version");
				
				return false;
			}
			
			LoggerClient.Log.LogInformation("UpdateServer", "SharedComponents version will be updated.");
			
			return true;
		}
		#endregion Handle data received
	}
}
