/*
 * Listens on Server._udpPort for the two-field announcements UdpBroadcast sends and prints the
 * sender's label, address and announced port. threadLoop binds the socket, posts the first
 * BeginReceiveFrom and then runs queued messages; ReceiveCallback only wraps the completion, so
 * parsing and re-arming happen on the worker thread, and a single receive is pending at a time.
 * stop sets _finish and joins; the loop exits after its current 1000 ms pop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ObleNix{
	
	
	public class UdpDetectReceivedMessage : QueueMessage
	{
		public IAsyncResult _result;
		public UdpDetect _client;
		
		public override void process(){
			_client.doReceiveCallback(_result);
		}
	}
	
	public class UdpDetect
	{
		private Thread _thread;
		private bool _finish = false;
		
		private Socket _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

		private Queue _queue = new Queue();
		
		/// <summary>
		/// Every datagram lands here; doReceiveCallback copies out only the bytes received.
		/// </summary>
		private byte[] _receiveBuffer = new byte[100000];
		private IPEndPoint _sender = new IPEndPoint(IPAddress.Any, 0);
		
		private bool _isReceiving = false;
		
		public UdpDetect()
		{
		}
		
		~UdpDetect()
		{
			_socket.Close();
			_socket = null;
		}
		
		public void push(QueueMessage m )
		{
			_queue.push(m, 1000);
		}
		
		private void ReceiveCallback( IAsyncResult ar )
		{
			UdpDetectReceivedMessage m = new UdpDetectReceivedMessage();
			m._client = this;
			m._result = ar;
			push(m);
		}
		
		public void doReceiveCallback( IAsyncResult ar )
		{
			Util.assert(_isReceiving);
			
			Socket c = (Socket)ar.AsyncState;
			
			// EndReceiveFrom overwrites tempRemote with the sender's endpoint.
			EndPoint tempRemote = _sender;
			Util.assert(tempRemote);
			
			int nbytes = c.EndReceiveFrom(ar, ref tempRemote);
			_isReceiving = false;
			
			// Zero-length datagrams are skipped but still re-arm the receive.
			if( 0 < nbytes )
			{
				byte[] buffer = new byte[nbytes];
				Array.Copy(_receiveBuffer, buffer, nbytes);
				
				string msg = Encoding.UTF8.GetString(buffer);
				
				// "label 7000" yields two fields and port 7000; a message with another field count
				// or a non-numeric port is ignored.
				string[] strings = msg.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
				int port;
				if( 2 == strings.Length && int.TryParse(strings[1], out port) )
				{
					string net = strings[0];
					
					Util.assert(tempRemote);
					
					IPEndPoint ipep = (IPEndPoint)tempRemote;
					Console.WriteLine("Detect Server=" + net + "   Address=" + ipep.Address + "   Port=" + port);
				}
			}
			
			// Re-armed after every datagram, parsed or not.
			startReceive();
		}
		
		private void startReceive()
		{
			Util.assert(false==_isReceiving);
			
			EndPoint tempRemote = _sender;
			Util.assert(tempRemote);
			Util.assert(tempRemote == _sender);
			
			_socket.BeginReceiveFrom(_receiveBuffer, 0, _receiveBuffer.Length, SocketFlags.None, ref tempRemote, new AsyncCallback(ReceiveCallback), _socket);
			_isReceiving = true;
		}

		
		public void threadLoop()
		{
			IPEndPoint ip = new IPEndPoint(IPAddress.Any, Server._udpPort);
			
			// Bound to all interfaces before the first receive so broadcasts to that port are
			// delivered.
			_socket.Bind(ip);
			startReceive();
			
			while(!_finish )
			{
				QueueMessage m = _queue.pop(1000);
				if( m == null ) {
					continue;
				}
				Util.assert(m != null);
				m.process();
			}
		}
		
		public void start()
		{
			Util.assert(null == _thread );
			_thread = new Thread(new ThreadStart(threadLoop));
			_thread.Start();
		}
		
		public void stop()
		{
			Util.assert(_thread);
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
