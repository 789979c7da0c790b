/*
 * Queue messages run on the server thread. One finishes an accepted connection, one runs any
 * parameterless function, and one does nothing; stop pushes that empty message so a waiting pop
 * returns and the loop can see the finish flag.
 */
using System;
using System.Net.Sockets;

namespace ObleNix
{
	public class ServerConnectedMessage : QueueMessage
	{
		public Server _server = null;
		public System.IAsyncResult _result = null;
		public ServerConnectedMessage()
		{
		}
		public override void process()
		{
			Util.assert(null != _result);
			_server.doAcceptCallback(_result);
		}
	}
	public class ServerFunctionMessage : QueueMessage
	{
		public ServerFunction _function = null;
		public ServerFunctionMessage()
		{
		}
		public override void process()
		{
			Util.assert(null != _function);
			_function();
		}
	}
	public class ServerWakeupMessage : QueueMessage
	{
		public ServerWakeupMessage()
		{
		}
		public override void process()
		{
		}
	}

}
