/*
 * Binds a UDP port and receives datagrams into one shared 100,000-byte buffer. Each datagram is
 * rebuilt into a Packet by loading the 28-byte header and copying the body length it declares, and
 * PacketReceive prints the type and string body. After each datagram the receive is started again,
 * so one receive is pending at a time.
 */
using System;
using System.Net.Sockets;
using System.Net;

namespace ObleNix
{
	public class UdpServer
	{
		Socket _socket = null;
		int _port = 9923;
		Byte[] _receiveBuffer = new Byte[100*1000];
		EndPoint _remotePoint = new IPEndPoint(IPAddress.Any, 0);
		public UdpServer()
		{
		}

		/// <summary>
		/// Reads the body as a length-prefixed string, so it expects packets built with
		/// put(String).
		/// </summary>
		public void PacketReceive(int userData, Packet p)
		{
			String t = p._body.getString();
			Console.WriteLine("Receive Type=" + p._head._type + "   " + t);
		}

		private void ReceiveFromCallback(System.IAsyncResult ar)
		{
			Socket listener = (Socket)ar.AsyncState;
			EndPoint rep = new IPEndPoint(IPAddress.Any, 0);
			int received = listener.EndReceiveFrom(ar, ref rep);
			// A zero-length datagram is skipped, but a new receive is still started.
			if (0 == received)
			{
				_socket.BeginReceiveFrom(_receiveBuffer, 0, _receiveBuffer.Length, SocketFlags.None, ref _remotePoint, new System.AsyncCallback(ReceiveFromCallback), _socket);
				return;
			}
			
			// 受信したデータをパケットにして渡す
			Packet p = new Packet(received);
			Array.Copy(_receiveBuffer, p._head.data, PacketHead.HeadLength);
			p._head.size = PacketHead.HeadLength;
			p._head.read();
			Array.Copy(_receiveBuffer, PacketHead.HeadLength, p._body.data, 0, p._head._bodyLength);
			p._body.size = p._head._bodyLength;
			PacketReceive(0, p);
			
			_socket.BeginReceiveFrom(_receiveBuffer, 0, _receiveBuffer.Length, SocketFlags.None, ref _remotePoint, new System.AsyncCallback(ReceiveFromCallback), _socket);
			
		}
		private void initialize()
		{
			IPEndPoint ep = new IPEndPoint(IPAddress.Any, _port);
			_socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			_socket.Bind(ep);
			Console.WriteLine("Udp Bind Port = " + _port);
			
			_socket.BeginReceiveFrom(_receiveBuffer, 0, _receiveBuffer.Length, SocketFlags.None, ref _remotePoint, new System.AsyncCallback(ReceiveFromCallback), _socket);
			
		}

		public void run()
		{
			Console.WriteLine("UDP Server Running");
			
			initialize();
			
			while (true)
			{ 
				System.Threading.Thread.Sleep(0);
			}
		}
	}
}
