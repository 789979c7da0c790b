/*
 * Runs program modes as separate dotnet processes of the built ObleNix.dll and asserts on lines
 * they print. Run gathers each process's standard output, can write lines to its standard input,
 * and kills it on dispose because these modes never exit on their own. The tests check UDP send
 * and receive, server detection through a loopback announcement, and an echo exchange.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ObleNix.Tests
{
	// 終わらないプログラムを別プロセスで起動し、出力を集める
	class Run : IDisposable
	{
		Process _process;
		StringBuilder _output = new StringBuilder();

		public Run(String args)
		{
			ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ObleNix.dll") + " " + args);
			info.UseShellExecute = false;
			info.RedirectStandardInput = true;
			info.RedirectStandardOutput = true;
			_process = Process.Start(info);
			// The handler runs on another thread, so appends and reads share a lock.
			_process.OutputDataReceived += (sender, e) => { lock (_output) _output.AppendLine(e.Data); };
			_process.BeginOutputReadLine();
		}

		public bool waitFor(String text)
		{
			return Wait.until(() => { lock (_output) return _output.ToString().Contains(text); });
		}

		public void input(String line)
		{
			_process.StandardInput.WriteLine(line);
		}

		public void Dispose()
		{
			// Waits after Kill so the process is gone and its ports are free before the next test.
			_process.Kill();
			_process.WaitForExit();
		}
	}

	public class UdpTests
	{
		[Fact]
		public void packetFromUdpClientReachesUdpServer()
		{
			using (Run server = new Run("udpserver"))
			{
				Assert.True(server.waitFor("Udp Bind Port = 9923"));
				// 空のデータグラムの後も受信を続ける
				using (Socket empty = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
				{
					// An empty datagram is sent first; the later match shows the server kept
					// receiving after it.
					empty.SendTo(new byte[0], new IPEndPoint(IPAddress.Loopback, 9923));
				}
				using (Run client = new Run("udpclient"))
				{
					Assert.True(client.waitFor("Sent "));
					Assert.True(server.waitFor("Receive Type=0   Spider"));
				}
			}
		}

		[Fact]
		public void announcementSentToLoopbackIsDetected()
		{
			using (Run detect = new Run("detect"))
			using (Run broadcast = new Run("broadcast 127.0.0.1"))
			{
				Assert.True(detect.waitFor("Detect Server=CatIsland   Address=127.0.0.1   Port=9280"));
			}
		}

		[Fact]
		public void echoPairAnswers()
		{
			using (Run server = new Run("echoserver"))
			{
				Assert.True(server.waitFor("Waiting for a client..."));
				using (Run client = new Run("echoclient"))
				{
					Assert.True(client.waitFor("Welcome to my test server"));
					client.input("ping");
					Assert.True(server.waitFor("ping"));
					Assert.True(client.waitFor("ping"));
					// Lines typed into the client go to the server, and "exit" stops the client.
					client.input("exit");
					Assert.True(client.waitFor("Stopping client"));
				}
			}
		}
	}
}
