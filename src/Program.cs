/*
 * Starts one of the program's TCP or UDP modes, chosen by the first command-line argument; extra
 * arguments configure only the client and broadcast modes.
 */
using System;
using System.Net;

namespace ObleNix
{
	public class Program
	{
		// 最初の引数で起動するプログラムを選ぶ
		public static void Main(string[] args)
		{
			// With no arguments the mode is empty, so no branch matches and the usage line is
			// printed.
			String mode = (0 < args.Length) ? args[0] : "";
			if ("server" == mode)
			{
				new Server().run();
			}
			else if ("client" == mode)
			{
				Client client = new Client();
				// Both the address and the port must be given to override the server; int.Parse
				// throws on a non-numeric port.
				if (3 <= args.Length) client.setServer(args[1], int.Parse(args[2]));
				client.run();
			}
			else if ("broadcast" == mode)
			{
				// The address goes into a static Server field that UdpBroadcast reads, so it has
				// to be set before run.
				if (2 <= args.Length) Server._broadcastAddress = IPAddress.Parse(args[1]);
				new UdpBroadcast().run();
			}
			else if ("detect" == mode)
			{
				new UdpDetect().run();
			}
			else if ("udpserver" == mode)
			{
				new UdpServer().run();
			}
			else if ("udpclient" == mode)
			{
				new UdpClient().run();
			}
			else if ("echoserver" == mode)
			{
				new UdpSession().udpServer();
			}
			else if ("echoclient" == mode)
			{
				new UdpSession().udpClient();
			}
			else if ("echotest" == mode)
			{
				new UdpSession().test();
			}
			else
			{
				Console.WriteLine("Modes: server | client [ip port] | broadcast [address] | detect | udpserver | udpclient | echoserver | echoclient | echotest");
			}
		}
	}
}
