/*
 * Standalone blocking UDP examples with fixed addresses. test sends one datagram to loopback port
 * 9999 and prints one reply. udpClient and udpServer form an echo pair on port 9050: the client
 * sends a greeting, prints the reply, then sends each console line and prints its echo until
 * "exit"; the server waits for a first datagram, answers with a welcome, then echoes every
 * datagram with no exit. Each ReceiveFrom blocks with no timeout.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;




namespace ObleNix
{
	public class UdpSession {
		
		public UdpSession()
		{
		}
		
		public void test() {
		        byte[] data = new byte[1024];
		        IPEndPoint ipep = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 9999);

		        using Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			data = Encoding.ASCII.GetBytes("Hello");
		        socket.SendTo(data, data.Length, SocketFlags.None, ipep);

		        // ReceiveFrom replaces this placeholder with the replier's endpoint.
		        EndPoint Remote = new IPEndPoint(IPAddress.Any, 0);

		        data = new byte[1024];
		        // Replies longer than 1024 bytes do not fit this buffer.
		        int recv = socket.ReceiveFrom(data, ref Remote);

		        Console.WriteLine("Message received from {0}:", Remote.ToString());
		        Console.WriteLine(Encoding.ASCII.GetString(data, 0, recv));

		        socket.Close();
		    }
		
		public void udpClient() {
		        byte[] data = new byte[1024];

		        IPEndPoint ipep = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 9050);

		        using Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

		        string welcome = "Hello, are you there?";
		        data = Encoding.ASCII.GetBytes(welcome);
		        socket.SendTo(data, data.Length, SocketFlags.None, ipep);

		        EndPoint Remote = new IPEndPoint(IPAddress.Any, 0);

		        data = new byte[1024];
		        int recv = socket.ReceiveFrom(data, ref Remote);

		        Console.WriteLine("Message received from {0}:", Remote.ToString());
		        Console.WriteLine(Encoding.ASCII.GetString(data, 0, recv));

		        while(true)
		        {
		            string input = Console.ReadLine();
		            if (input == "exit")
		                break;
		            // Later lines go to the endpoint of the last reply, not to ipep.
		            socket.SendTo(Encoding.ASCII.GetBytes(input), Remote);
		            data = new byte[1024];
		            recv = socket.ReceiveFrom(data, ref Remote);
		            string stringData = Encoding.ASCII.GetString(data, 0, recv);
		           Console.WriteLine(stringData);
		        }
		        Console.WriteLine("Stopping client");
		        socket.Close();
		}
		
		public void udpServer() {
		        int recv;
		        byte[] data = new byte[1024];

		        // Listens on every interface at the port the client targets.
		        IPEndPoint ipep = new IPEndPoint(IPAddress.Any, 9050);

		        Socket newsock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

		        newsock.Bind(ipep);
		        Console.WriteLine("Waiting for a client...");

		        EndPoint Remote = new IPEndPoint(IPAddress.Any, 0);

		        // Blocks until the first client datagram; Remote then names that client.
		        recv = newsock.ReceiveFrom(data, ref Remote);

		        Console.WriteLine("Message received from {0}:", Remote.ToString());
		        Console.WriteLine(Encoding.ASCII.GetString(data, 0, recv));

		        string welcome = "Welcome to my test server";
		        data = Encoding.ASCII.GetBytes(welcome);
		        newsock.SendTo(data, data.Length,SocketFlags.None, Remote);

		        while (true)
		        {
		            data = new byte[1024];
		            // Remote is updated on each datagram, so the echo returns to whoever sent
		            // last.
		            recv = newsock.ReceiveFrom(data, ref Remote);
		            Console.WriteLine(Encoding.ASCII.GetString(data, 0, recv));
		            // Echoes exactly the recv bytes received, not the whole buffer.
		            newsock.SendTo(data, recv, SocketFlags.None, Remote);
		        }
		}
    }
}
