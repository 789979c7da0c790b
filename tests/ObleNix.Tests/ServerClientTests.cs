/*
 * Runs a real Server and RecordingClients over loopback TCP, with a separate port per test. Each
 * test checks what arrives through client callbacks, session counts or server console lines.
 * Server settings are static fields, so each test sets them before starting the server and resets
 * any it changes. Results are polled through Wait.until rather than waited on directly, because
 * delivery happens on the server's and clients' own threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ObleNix.Tests
{
	// コールバックと受信フックを記録するクライアント
	class RecordingClient : Client
	{
		/// <summary>
		/// Callbacks fire on client threads while the test thread counts, so every access takes the
		/// lock.
		/// </summary>
		List<String> _events = new List<String>();

		public RecordingClient()
		{
			// Each callback becomes a string with a fixed prefix so count and waitFor can match on
			// it.
			_loginCallback = (success, key) => record("login " + success + " " + key);
			_disconnectedCallback = dummy => record("disconnected");
			_setHostCallback = isHost => record("host " + isHost);
			_addObjectCallback = (key, d) => record("add " + key + " " + d);
			_updateObjectCallback = (key, position, velocity) => record("update " + key + " " + position + " " + velocity);
			_removeObjectCallback = key => record("remove " + key);
			_addForceCallback = (key, power) => record("force " + key + " " + power);
		}

		public override void onReceiveTest(String d) { record("test " + d); }

		void record(String e)
		{
			lock (_events) _events.Add(e);
		}

		public int count(String prefix)
		{
			lock (_events) return _events.FindAll(e => e.StartsWith(prefix)).Count;
		}

		public bool waitFor(String prefix, int times = 1)
		{
			// Returns false after the default wait of 8000 ms if fewer than the given number of
			// matching events arrived.
			return Wait.until(() => count(prefix) >= times);
		}
	}

	static class Wait
	{
		/// <summary>
		/// Checks the condition every 20 ms and returns false once the deadline passes, so the
		/// caller can assert instead of hanging.
		/// </summary>
		public static bool until(Func<bool> condition, int milliseconds = 8000)
		{
			long end = Util.tick() + milliseconds;
			while (!condition())
			{
				if (Util.tick() > end) return false;
				Thread.Sleep(20);
			}
			return true;
		}
	}

	public class ServerClientTests
	{
		Server _server;
		List<RecordingClient> _clients = new List<RecordingClient>();

		// 各テストは自分のポートでサーバとクライアントを立ち上げる
		void startServer(int port)
		{
			// The port is static, so it must be set before the Server is constructed.
			Server._port = port;
			_server = new Server();
			_server.start();
		}

		RecordingClient connect()
		{
			RecordingClient c = new RecordingClient();
			c.start();
			// The host-status callback marks a completed login, so the client is ready once it
			// arrives.
			Assert.True(c.waitFor("host "));
			_clients.Add(c);
			return c;
		}

		void leave(RecordingClient c)
		{
			c.stop();
			c.deactivate();
			_clients.Remove(c);
		}

		void shutdown()
		{
			foreach (RecordingClient c in _clients.ToArray()) leave(c);
			_server.stop();
		}

		int sessionCount()
		{
			// Stays -1 if the server thread does not run the function within the 5 second wait.
			int count = -1;
			ManualResetEvent done = new ManualResetEvent(false);
			// Session data is read on the server's own thread through pushFunction; the event
			// hands the result back.
			_server.pushFunction(() => { count = _server.getAllSessions().Count; done.Set(); });
			done.WaitOne(5000);
			return count;
		}

		[Fact]
		public void clientLogsInTalksAndLogsInAgainAfterDisconnectSessions()
		{
			startServer(19301);
			RecordingClient c = connect();
			Assert.Equal(1, c.count("login 1 "));

			// 違うパスワードには返事をせずに切断する
			using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
			{
				s.Connect(IPAddress.Loopback, 19301);
				s.Send(c.sendLoginPacket("user", "wrong").pack());
				s.ReceiveTimeout = 5000;
				// A return of 0 means the server closed the socket without sending anything; a
				// reply or a timeout would fail here.
				Assert.Equal(0, s.Receive(new byte[100]));
			}

			c.testPacket("Hello");
			Assert.True(c.waitFor("test Hello Replied"));

			// The client reports the drop, then logs in again on its own, which gives a second
			// "login 1 " entry.
			_server.pushFunction(_server.disconnectSessions);
			Assert.True(c.waitFor("disconnected"));
			Assert.True(c.waitFor("login 1 ", 2));
			shutdown();
		}

		[Fact]
		public void clientReadsInStepAfterADropInTheMiddleOfAPacket()
		{
			// A bare listener plays the server so the test can send half a packet and then hang
			// up.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 19309);
			listener.Start();
			RecordingClient c = new RecordingClient();
			c.setServer("127.0.0.1", 19309);
			c.start();
			byte[] reply = c.sendLoginReplyPacket(1, "k1").pack();
			using (Socket s = listener.AcceptSocket())
			{
				Thread.Sleep(200);
				s.Receive(new byte[1000]); // ログイン要求
				// Only the first 10 bytes of the reply are sent before the socket closes. After
				// reconnecting, the client must drop them and parse the full reply cleanly.
				s.Send(reply, 10, SocketFlags.None);
			}
			Assert.True(Wait.until(() => listener.Pending()));
			using (Socket s = listener.AcceptSocket())
			{
				s.Send(reply);
				Assert.True(c.waitFor("login 1 k1"));
			}
			c.stop();
			c.deactivate();
			listener.Stop();
		}

		[Fact]
		public void aliveChecksHoldQuietConnectionAndDropSilentPeer()
		{
			Server._useAliveCheck = true;
			Server._aliveCheckTime = 2500;
			try
			{
				startServer(19302);
				RecordingClient c = connect();
				// 4000 ms is longer than the 2500 ms check interval, so at least one check ran on
				// the idle connection.
				Thread.Sleep(4000);
				Assert.Equal(0, c.count("disconnected"));
				Assert.Equal(1, c.count("login"));
				Assert.Equal(1, sessionCount());

				// 止まったクライアントは生存確認に答えない
				c.stop();
				_clients.Remove(c);
				Assert.True(Wait.until(() => 0 == sessionCount()));
				c.deactivate();
				shutdown();
			}
			finally
			{
				Server._useAliveCheck = false;
				// Resets the defaults in finally so later tests see checks off and a 10 second
				// interval.
				Server._aliveCheckTime = 1000 * 10;
			}
		}

		// コンソールへの出力を集めながら動かす
		static void withConsole(Action<StringWriter> body)
		{
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			// Server threads write while the test reads, so the writer is synchronized; the old
			// console is restored even if the body throws.
			Console.SetOut(TextWriter.Synchronized(output));
			try
			{
				body(output);
			}
			finally
			{
				Console.SetOut(console);
			}
		}

		[Fact]
		public void queryInformationListsSessionsOnServerConsole()
		{
			withConsole(output =>
			{
				startServer(19303);
				RecordingClient c = connect();
				c.asyncSend(c.sendQueryInformationPacket("query_information"));
				Assert.True(Wait.until(() => output.ToString().Contains("List Sessions=1")));
				shutdown();
			});
		}

		[Fact]
		public void objectMessagesGoToEveryOtherSessionOnly()
		{
			startServer(19304);
			RecordingClient a = connect();
			RecordingClient b = connect();
			RecordingClient c = connect();
			Point p = new Point(1, 2, 3);
			Point v = new Point(4, 5, 6);
			a.sendAddObject("o1", p);
			a.sendUpdateObject("o1", p, v);
			a.sendRemoveObject("o1");
			foreach (RecordingClient other in new RecordingClient[] { b, c })
			{
				// Waiting for the last message is enough, because add and update were sent before
				// it; each must have arrived exactly once.
				Assert.True(other.waitFor("remove o1"));
				Assert.Equal(1, other.count("add o1 " + p));
				Assert.Equal(1, other.count("update o1 " + p + " " + v));
			}
			// 送信元には戻らない(テストの返事より先に届くはず)
			a.testPacket("barrier");
			Assert.True(a.waitFor("test barrier Replied"));
			Assert.Equal(0, a.count("add") + a.count("update") + a.count("remove"));
			shutdown();
		}

		[Fact]
		public void resetConnectionsLeaveTheServerRunning()
		{
			startServer(19308);
			RecordingClient a = connect();
			bool sending = true;
			// Keeps a's connection busy while 40 short connections each send three test packets
			// and then close.
			Thread sender = new Thread(() => { while (sending) { a.sendAddObject("o", new Point(1, 2, 3)); Thread.Sleep(2); } });
			sender.Start();
			byte[] bytes = a.sendTestPacket("reset").pack();
			for (int i = 0; i < 40; i++)
			{
				using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
				{
					s.Connect(IPAddress.Loopback, 19308);
					for (int j = 0; j < 3; j++) s.Send(bytes);
					Thread.Sleep(10);
					// Linger on with zero time makes Dispose reset the connection instead of
					// closing it normally.
					s.LingerState = new LingerOption(true, 0);
				}
			}
			sending = false;
			sender.Join();
			a.testPacket("alive");
			Assert.True(a.waitFor("test alive Replied"));
			// The reset connections must all be gone, leaving only a's session.
			Assert.True(Wait.until(() => 1 == sessionCount()));
			shutdown();
		}

		[Fact]
		public void firstSessionIsHostAndHandsOverWhenItLeaves()
		{
			startServer(19305);
			RecordingClient a = connect();
			RecordingClient b = connect();
			Assert.Equal(1, a.count("host True"));
			Assert.Equal(1, b.count("host False"));

			leave(a);
			// Once the host leaves, the next session is told it is now host.
			Assert.True(b.waitFor("host True"));
			shutdown();
		}

		[Fact]
		public void addForceGoesToTheHostOnly()
		{
			startServer(19306);
			RecordingClient host = connect();
			RecordingClient b = connect();
			Point power = new Point(0, 9, 0);
			b.asyncSend(b.sendAddForcePacket("o2", power));
			Assert.True(host.waitFor("force o2 " + power));
			// A force packet from the host itself also comes back to the host.
			host.asyncSend(host.sendAddForcePacket("o3", power));
			Assert.True(host.waitFor("force o3 " + power));
			shutdown();
		}

		[Fact]
		public void savedChunkLoadsBackAndUnsavedChunkFails()
		{
			withConsole(output =>
			{
				startServer(19307);
				RecordingClient c = connect();
				c.asyncSend(c.sendSaveChunkPacket(5, new byte[] { 7, 8, 9 }));
				Assert.True(Wait.until(() => output.ToString().Contains("SaveChunk Index=5   Result=1")));
				c.asyncSend(c.sendLoadChunkPacket(5));
				Assert.True(Wait.until(() => output.ToString().Contains("LoadChunk Index=5   Result=1   Size=3")));
				c.asyncSend(c.sendLoadChunkPacket(6));
				// An index that was never saved loads with result 0 and no data.
				Assert.True(Wait.until(() => output.ToString().Contains("LoadChunk Index=6   Result=0   Size=0")));
				shutdown();
			});
		}
	}
}
