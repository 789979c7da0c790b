/*
 * Queue message types whose process method calls back into a Client. They carry either an async
 * result, a packet or a delegate with its text. Client creates them in its callbacks and
 * asyncSend, and the thread that pops them runs the matching do-callback or send.
 */
using System;
using System.Net.Sockets;

namespace ObleNix
{
	public class ClientReceivedMessage : QueueMessage
	{
		public Client _client = null;
		public System.IAsyncResult _result = null;
		public ClientReceivedMessage()
		{
		}
		public override void process()
		{
			_client.doReceiveCallback(_result);
		}
	}
	public class ClientSentMessage : QueueMessage
	{
		public Client _client = null;
		public System.IAsyncResult _result = null;
		public ClientSentMessage()
		{
		}
		public override void process()
		{
			_client.doSendCallback(_result);
		}
	}
	public class ClientConnectedMessage : QueueMessage
	{
		public Client _client = null;
		public System.IAsyncResult _result = null;
		public ClientConnectedMessage()
		{
		}
		public override void process()
		{
			_client.doConnectCallback(_result);
		}
	}
	/// <summary>
	/// Calls the stored delegate with _text; _process must be set before the message is processed.
	/// </summary>
	public class ClientFunctionMessage : QueueMessage
	{
		public ClientProcess _process = null;
		public String _text = null;
		public ClientFunctionMessage()
		{
		}
		public override void process()
		{
			Util.assert(null != _process);
			_process(_text);
		}
	}
	public class ClientPacketMessage : QueueMessage
	{
		public Packet _packet = null;
		public Client _client = null;
		public ClientPacketMessage()
		{
		}
		public override void process()
		{
			_client.send(_packet);

		}
	}
}
