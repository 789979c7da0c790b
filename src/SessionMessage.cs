/*
 * Queue messages that replay a session's receive or send completion through doReceiveCallback or
 * doSendCallback on whichever thread processes them.
 */
using System;

namespace ObleNix{
	public class SessionReceivedMessage : QueueMessage
	{
		public BasicSession _session;
		public IAsyncResult _result;
		
		public override void process(){
			_session.doReceiveCallback(_result);
		}
	}
	
	public class SessionSentMessage : QueueMessage
	{
		public BasicSession _session;
		public IAsyncResult _result;
		
		public override void process(){
			_session.doSendCallback(_result);
		}
	}

}
