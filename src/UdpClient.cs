/*
 * Sends queued packets over UDP to a local port, one at a time. _isSending allows only one send in
 * flight: startSend returns while a send is pending, and the completion callback clears the flag
 * and starts the next packet. initialize queues a single packet with a string body, and run then
 * spins forever.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Collections;

namespace ObleNix
{
	public class UdpClient
	{
		Socket _socket = null;
		/// <summary>
		/// Matches the port UdpServer binds to.
		/// </summary>
		int _port = 9923;
		bool _isSending = false;
		System.Collections.Queue _queue = new System.Collections.Queue();

		public UdpClient()
		{
		}
		
		/// <summary>
		/// Runs on the completion thread. It clears the flag before calling startSend so the next
		/// queued packet can go out.
		/// </summary>
		private void SendtoCallback(System.IAsyncResult ar)
		{
			Util.assert(_isSending);
			Socket s = (Socket)ar.AsyncState;
			int sent = s.EndSend(ar);
			Util.assert(0 < sent);
			Console.WriteLine("Sent " + sent);
			
			_isSending = false;
			
			startSend();
		}
		
		private void initialize()
		{
			_socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			
			Packet packet = new Packet();
			packet._body.put("Spider");
			
			_queue.Enqueue(packet);
			
			startSend();
		}
		
		/// <summary>
		/// Does nothing while a send is pending or the queue is empty. Otherwise it sends one
		/// packed packet to the loopback address.
		/// </summary>
		private void startSend()
		{
			if (true == _isSending) return;
			
			if (_queue.Count <= 0) return;
			Packet packet = _queue.Dequeue() as Packet;
			Byte[] data = packet.packBytes();
			
			IPEndPoint ep = new IPEndPoint(IPAddress.Parse("127.0.0.1"), _port);
			_isSending = true;
			_socket.BeginSendTo(data, 0, data.Length, SocketFlags.None, ep, new System.AsyncCallback(SendtoCallback), _socket);
		}

		public void run()
		{
			Console.WriteLine("UDP Client");
			
			initialize();
			
			while (true)
			{
				System.Threading.Thread.Sleep(0);
			}
		}
	}
}
