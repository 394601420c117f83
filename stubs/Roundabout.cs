// Stand-in for the maker's Roundabout message router: an in-process router joining one extension's
// server-side interface to its client-side interfaces, and the tag-type-len-value packet they exchange.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Roundabout
{
	public interface IClient
	{
		int UniqueId { get; }
	}
	
	public static class ClientEvents
	{
		public delegate void DataReceivedCallback(IClient client, byte[] data);
	}
	
	/// <summary>
	/// An extension's interface to the router. Made with no server it is the server side;
	/// made with a server it is a client side joined to that server.
	/// </summary>
	public class ExtensionInterface : IClient
	{
		private static int sLastId;
		private readonly ExtensionInterface mServer;
		private readonly Dictionary<int, ExtensionInterface> mClients = new Dictionary<int, ExtensionInterface>();
		private bool mReleased;
		
		public event ClientEvents.DataReceivedCallback DataReceived;
		
		public int UniqueId { get; } = Interlocked.Increment(ref sLastId);
		
		public ExtensionInterface(ExtensionInterface server = null)
		{
			mServer = server;
			if (server != null)
			{
				lock (server.mClients)
				{
					server.mClients[UniqueId] = this;
				}
			}
		}
		
		public void SendDataToServer(byte[] data, int len)
		{
			Deliver(mServer, data, len);
		}
		
		public void SendData(int clientId, byte[] data, int len)
		{
			ExtensionInterface client;
			lock (mClients)
			{
				mClients.TryGetValue(clientId, out client);
			}
			Deliver(client, data, len);
		}
		
		public void Release()
		{
			mReleased = true;
		}
		
		private void Deliver(ExtensionInterface to, byte[] data, int len)
		{
			if (to == null || mReleased || to.mReleased || to.DataReceived == null)
			{
				return;
			}
			byte[] copy = new byte[len];
			Array.Copy(data, copy, len);
			to.DataReceived(this, copy);
		}
	}
	
	/// <summary>
	/// A packet of properties, each written as its type (tag, 4 bytes), the value's length (4 bytes) and the UTF-8 value.
	/// </summary>
	public class RawPacket
	{
		private readonly List<Property> mProperties = new List<Property>();
		private readonly MemoryStream mData = new MemoryStream();
		
		public class Property
		{
			public Property(int type, string value)
			{
				Type = type;
				ValueString = value;
			}
			
			public int Type { get; }
			
			public string ValueString { get; }
		}
		
		public RawPacket()
		{
		}
		
		public RawPacket(byte[] data)
		{
			int pos = 0;
			while (data != null && pos + 8 <= data.Length)
			{
				int type = BitConverter.ToInt32(data, pos);
				int len = BitConverter.ToInt32(data, pos + 4);
				pos += 8;
				if (len < 0 || len > data.Length - pos)
				{
					break;
				}
				Add(new Property(type, Encoding.UTF8.GetString(data, pos, len)));
				pos += len;
			}
		}
		
		public void Add(Property property)
		{
			mProperties.Add(property);
			byte[] value = Encoding.UTF8.GetBytes(property.ValueString ?? "");
			BinaryWriter writer = new BinaryWriter(mData);
			writer.Write(property.Type);
			writer.Write(value.Length);
			writer.Write(value);
		}
		
		public Property GetType(int type)
		{
			return mProperties.Find(p => p.Type == type);
		}
		
		public byte[] Data
		{
			get { return mData.ToArray(); }
		}
		
		public uint DataLen
		{
			get { return (uint)mData.Length; }
		}
	}
}
