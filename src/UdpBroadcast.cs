/*
 * Announces this server on the LAN by broadcasting a short UDP text naming Server._port to
 * Server._broadcastAddress at Server._udpPort. A timer fires every 1000 ms and only pushes a check
 * message; threadLoop, on its own thread, pops messages and runs them, so doCheck and
 * doSendCallback both execute there. A new send starts only after the previous one has completed,
 * because SendCallback also just posts the completion back into the queue. stop disables the
 * timer, sets _finish and joins the thread, which notices within one 1000 ms pop timeout.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;

namespace ObleNix{
	
	
	public class UdpBroadcastSentMessage : QueueMessage
	{
		public IAsyncResult _result;
		public UdpBroadcast _client;
		
		public override void process(){
			_client.doSendCallback(_result);
		}
	}
	
	public class UdpBroadcastCheckMessage : QueueMessage
	{
		public UdpBroadcast _client;
		public override void process(){
			_client.doCheck();
		}
	}
	
	
	public class UdpBroadcast
	{
		private Thread _thread;
		private bool _finish = false;
		
		private Socket _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

		private Queue _queue = new Queue();
		private AutoResetEvent _event = new AutoResetEvent(false);
		private bool _isSending = false;
		
		private System.Timers.Timer _timer = new System.Timers.Timer();
		
		public UdpBroadcast()
		{
			_timer.Interval = 1000;
			// Elapsed is raised on a thread-pool thread, so it only posts a message rather than
			// touching the socket.
			_timer.Elapsed += new ElapsedEventHandler(timerElapsed);
			_timer.Enabled = true;
		}
		
		void timerElapsed(object sender, ElapsedEventArgs e)
		{
			UdpBroadcastCheckMessage m = new UdpBroadcastCheckMessage();
			m._client = this;
			push(m);
		}
		
		public void doCheck()
		{
			// A tick that arrives while a send is still pending is skipped instead of stacking
			// sends.
			if( false == _isSending ){
				startSend();
			}
		}
		
		~UdpBroadcast()
		{
			_socket.Close();
			_socket = null;
		}
		
		public void push(QueueMessage m )
		{
			_queue.push(m, 1000);
		}
		
		private void SendCallback( IAsyncResult ar )
		{
			UdpBroadcastSentMessage m = new UdpBroadcastSentMessage();
			m._client = this;
			m._result = ar;
			push(m);
		}
		
		public void doSendCallback( IAsyncResult ar )
		{
			Util.assert(_isSending);
			
			Socket c = (Socket)ar.AsyncState;
			
			int nbytes = c.EndSendTo(ar);
			Util.assert(0<nbytes);
			
			// Clearing the flag lets the next timer tick start another broadcast.
			_isSending = false;
		}
		
		public void threadLoop()
		{
			Util.assert(_socket);
			
			// The broadcast option must be set before sending to a broadcast address.
			_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
			
			while(!_finish )
			{
				Util.assert(_socket);
				QueueMessage m = _queue.pop(1000);
				if( m == null ) {
					continue;
				}
				Util.assert(m != null);
				m.process();
			}
		}
		
		private void startSend()
		{
			// The payload is a label, a space and the port in decimal, the two-field form
			// UdpDetect parses.
			string msg = "CatIsland "+Server._port;
			byte[] data = Encoding.UTF8.GetBytes(msg);
			Util.assert(data);
			Util.assert(0<data.Length);
			
			Util.assert(false == _isSending);
			
			IPEndPoint ipep = new IPEndPoint(Server._broadcastAddress, Server._udpPort);

			_socket.BeginSendTo(data, 0, data.Length, SocketFlags.None, ipep, new AsyncCallback(SendCallback), _socket);
			_isSending = true;
		}
		
		public void start()
		{
			Util.assert(null == _thread );
			_thread = new Thread(new ThreadStart(threadLoop));
			_thread.Start();
		}
		
		public void stop()
		{
			_timer.Enabled = false;
			Util.assert(_thread);
			_event.Set();
			_finish = true;
			_thread.Join();
		}
		
		public void run()
		{
			start();
			
			Console.WriteLine("Server Started");

			while(true)
			{
				Console.WriteLine("q. exit");
				
				// Console.Read returns one character per call, so the newline after a key also
				// loops once before the next read.
				int c = Console.Read();
				Console.WriteLine("");
				
				if( c == 'q' )
				{
					break;
				}
				
				Thread.Sleep(0);
			}
			
			stop();
		}

		
	}
}
