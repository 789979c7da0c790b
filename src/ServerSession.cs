/*
 * Runs a TCP server that starts listening when constructed and keeps sessions keyed by session
 * key. A single worker thread loops: update hook, a once-per-second sweep of removable sessions,
 * each session's process, then one queued message. Session socket callbacks push onto the server
 * queue, so session handling happens on that thread. Sessions relay object changes to every other
 * session, route forces to the host, and store chunks in memory. The first session to log in
 * becomes host; if it is removed, another is promoted.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.Collections.Generic;

namespace ObleNix
{
	public class Server : BasicSession
	{
		public static bool _useAliveCheck = false;

		public static bool _divideSmallPacket = false;
		public static int _divideSmallPacketLength = 3;

		public static int _aliveCheckTime = 1000 * 10;
		public static int _port = 9280;
		public static int _udpPort = 8050;
		public static System.Net.IPAddress _broadcastAddress = System.Net.IPAddress.Broadcast;
		public static int _maxQueueCount = 500;
		public static bool _useAutoSocketClose = true;
		public static bool _verbose = false;
		public static String _user = "user"; // ログインできるアカウント
		public static String _password = "password";

		static Server _self = null;
		
		private Dictionary<String, Session> _sessions = null;
		private Thread _thread = null;
		private long _oldCheckTime = 0;
		public GameProtocol _protocol = new GameProtocol();
		
		private Queue _queue = new Queue();
		private bool _finish = false;
		/// <summary>
		/// Chunk store held only in memory and keyed by index; a later save to the same index
		/// replaces the bytes.
		/// </summary>
		public Dictionary<Int64, byte[]> _chunks = new Dictionary<Int64, byte[]>();

		/// <summary>
		/// Starts listening in the constructor, so connections can be accepted before start
		/// launches the loop.
		/// </summary>
		public Server()
		{
			_self = this;
			_oldCheckTime = Util.tick();
			_sessions = new Dictionary<String, Session>();
			
			accept(_port);
		}


		public void push(QueueMessage m)
		{
			_queue.push(m, 1000);
		}

		// サーバのスレッドで関数を実行する
		public void pushFunction(ServerFunction f)
		{
			ServerFunctionMessage m = new ServerFunctionMessage();
			m._function = f;
			push(m);
		}

		public virtual void stopSocket()
		{
			_socket.Close();
			foreach (Session s in getAllSessions()) s.closeSocket();
			_sessions.Clear();
		}

		static public Server getSelf()
		{
			Util.assert(null != _self);
			return _self;
		}

		/// <summary>
		/// The session leaves the dictionary before a new host is chosen, so it cannot choose
		/// itself. The replacement is whichever session the dictionary enumerates first, and only
		/// that session gets a set-host packet.
		/// </summary>
		virtual public void removeSession(Session session)
		{
			Util.assert(null != session._key);
			bool removed = _sessions.Remove(session._key);
			Util.assert(removed);

			Util.assert(null != session);
			session.closeSocket();

			// ホストがいなくなったら最初のセッションをホストにする
			if (session._isHost && 0 < _sessions.Count)
			{
				Session host = getAllSessions()[0] as Session;
				host._isHost = true;
				host.send(host.sendSetHostPacket(host._key));
			}
		}

		public void addSession(Session newsession)
		{
			Util.assert(null != newsession);
			Util.assert(null != newsession._socket);
			Util.assert(null != newsession._key);

			// Dictionary.Add throws on a duplicate key, so each session key must be unique.
			_sessions.Add(newsession._key, newsession);
		}

		override protected void acceptCallback(System.IAsyncResult asyn)
		{
			ServerConnectedMessage m = new ServerConnectedMessage();
			m._server = this;
			m._result = asyn;

			this.push(m);
		}

		/// <summary>
		/// The session is marked connected and registered after initialize, so it is in the
		/// dictionary for the next processClients pass.
		/// </summary>
		override protected void onAccepted(Socket newsocket)
		{
			Session newsession = buildSession();
			newsession._socket = newsocket;
			newsession._server = this;

			// session initialize
			newsession.initialize();

			newsession._mode = Mode.Connected;

			// add
			addSession(newsession);
		}

		/// <summary>
		/// Performs one pass of the same steps as threadLoop.
		/// </summary>
		public override void process()
		{
			update();

			checkClients();
			
			processClients();

			QueueMessage qm = _queue.pop(1000);
			if (null == qm) return;

			Util.assert(null != qm);
			qm.process();
		}
		
		public void threadLoop()
		{
			Console.WriteLine("Start");
			while (false == _finish)
			{
				update();

				checkClients();
				
				processClients();
				
				QueueMessage qm = _queue.pop(1000);
				if (null == qm) continue;
				
				Util.assert(null != qm);
				qm.process();
			} 
			stopSocket();
			
			Console.WriteLine("Server End");
		}
		
		public void start()
		{
			Util.assert(null == _thread);
			
			ThreadStart ts = new ThreadStart(threadLoop);
			_thread = new Thread(ts);
			_thread.Start();
		}
		
		/// <summary>
		/// The wakeup message lets a pop that is waiting up to 1000 ms return, so the loop sees
		/// _finish and Join does not wait out the timeout.
		/// </summary>
		public void stop()
		{
			Util.assert(_thread);
			_finish = true;
			
			ServerWakeupMessage m = new ServerWakeupMessage();
			this.push(m);
			
			_thread.Join();
			_thread = null;
		}
		
		public void run()
		{
			start();

			Console.WriteLine("Server Started");
			while (true)
			{
				Console.WriteLine("1. List Sessions");
				Console.WriteLine("2. Disconnect Sessions");
				Console.WriteLine("q. exit");

				String input = Console.ReadLine();
				if ("1" == input)
				{
					pushFunction(new ServerFunction(listSessions));
				}
				else if ("2" == input)
				{
					pushFunction(new ServerFunction(disconnectSessions));
				}
				else if ("q" == input || null == input)
				{
					break;
				}
				Thread.Sleep(0);
			}

			stop();
		}

		/// <summary>
		/// Returns the first flagged session in enumeration order, or null when none is host.
		/// </summary>
		public Session getHost()
		{
			foreach (Session s in getAllSessions())
			{
				if (s._isHost) return s;
			}
			return null;
		}

		/// <summary>
		/// Returns a copy, so callers can remove or add sessions while iterating it.
		/// </summary>
		public ArrayList getAllSessions()
		{
			ArrayList list = new ArrayList();
			foreach (KeyValuePair<String, Session> p in _sessions)
			{
				Session s = p.Value;
				Util.assert(null != s);
				list.Add(s);
			}
			return list;
		}
		
		public void processClients()
		{
			foreach(KeyValuePair<String, Session> p in _sessions)
			{
				Session s = p.Value;
				s.process();
			}
		}
		
		/// <summary>
		/// Runs at most once per 1000 ticks. Removable sessions are collected first and removed
		/// afterward, because changing a Dictionary during foreach throws
		/// InvalidOperationException.
		/// </summary>
		public void checkClients()
		{
			long current = Util.tick();
			long delta = current - _oldCheckTime;
			if (delta < 1000) return;
			_oldCheckTime = current;
			
			// Check Death
			ArrayList removes = new ArrayList();
			foreach (KeyValuePair<String, Session> p in _sessions)
			{
				Session s = p.Value;
				Util.assert(null!=s);
				if (true == s.canRemove())
				{
					removes.Add(s);
				}
			}
			foreach (Session s in removes)
			{
				Util.assert(null!=s);
				Util.assert(false==s.active);
				removeSession(s);
			}
		}
		
		public void listSessions()
		{
			Console.WriteLine("List Sessions=" + _sessions.Count);
			int total = _sessions.Count;
			int concount = 1;
			foreach (KeyValuePair<String, Session> p in _sessions)
			{
				Session s = p.Value;
				Util.assert(null!=s);
				Console.WriteLine("Session "+concount+"/"+total+"   "+p.Value);
				concount++;
			}
		}
		
		/// <summary>
		/// Only deactivates sessions; they are removed later when the checkClients sweep finds them
		/// removable.
		/// </summary>
		public void disconnectSessions()
		{
			Console.WriteLine("Disconnect Sessions="+_sessions.Count);
			int total = _sessions.Count;
			int concount = 1;
			foreach (KeyValuePair<String, Session> p in _sessions)
			{
				Session s = p.Value;
				s.deactivate();
				Util.assert(null!=s);
				Console.WriteLine("Session "+concount+"/"+total+"   "+p.Value);
				concount++;
			}
		}

		virtual public Session buildSession()
		{
			return new Session();
		}
		virtual public void update()
		{
		}
	}

	/// <summary>
	/// Server-side peer of one client, with socket completions handled through the owning server's
	/// queue.
	/// </summary>
	public class Session : BasicSession
	{
		public Server _server = null;
		public bool _isHost = false;
		public Session()
		{
		}

		override public void SendCallback(System.IAsyncResult ar)
		{
			SessionSentMessage m = new SessionSentMessage();
			m._session = this;
			m._result = ar;

			_server.push(m);
		}

		override public void ReceiveCallback(System.IAsyncResult ar)
		{
			SessionReceivedMessage m = new SessionReceivedMessage();
			m._session = this;
			m._result = ar;

			_server.push(m);
		}

		override public void onReceiveTest(String d)
		{
			Console.WriteLine(d);

			Packet packet = new Packet();
			packet._head._type = (int)Protocol.TEST;
			packet._body.put(d + " Replied");

			this.send(packet);
		}

		/// <summary>
		/// The login reply carries the session key before the set-host packet, because the client
		/// needs its key to compare against the host key. The first session to log in while no host
		/// exists becomes host.
		/// </summary>
		override public void onReceiveLogin(String user, String password)
		{
			Util.assert(null != _key);
			// アカウントが違えば切断する
			if (Server._user != user || Server._password != password)
			{
				deactivate();
				return;
			}
			Packet packet = sendLoginReplyPacket(1, _key);
			send(packet);

			Session host = _server.getHost();
			if (null == host)
			{
				_isHost = true;
				host = this;
			}
			send(sendSetHostPacket(host._key));
		}

		override public void onReceiveQueryInformation(String d)
		{
			_server.listSessions();
		}

		/// <summary>
		/// Relays to every session except the sender; the server keeps no copy of objects.
		/// </summary>
		override public void onReceiveAddObject(String key, Point d)
		{
			foreach (Session s in _server.getAllSessions())
			{
				if (s != this) s.send(sendAddObjectPacket(key, d));
			}
		}

		override public void onReceiveUpdateObject(String key, Point position, Point velocity)
		{
			foreach (Session s in _server.getAllSessions())
			{
				if (s != this) s.send(sendUpdateObjectPacket(key, position, velocity));
			}
		}

		override public void onReceiveRemoveObject(String key)
		{
			foreach (Session s in _server.getAllSessions())
			{
				if (s != this) s.send(sendRemoveObjectPacket(key));
			}
		}

		/// <summary>
		/// Sends the force only to the host, even when the host itself sent it; it is dropped when
		/// no host exists.
		/// </summary>
		override public void onReceiveAddForce(String objectkey, Point power)
		{
			Session host = _server.getHost();
			if (null != host) host.send(sendAddForcePacket(objectkey, power));
		}

		/// <summary>
		/// Stores the buffer by reference and always replies with result 1.
		/// </summary>
		override public void onReceiveSaveChunk(Int64 index, byte[] buffer)
		{
			_server._chunks[index] = buffer;
			send(sendSaveChunkReplyPacket(index, 1));
		}

		/// <summary>
		/// Replies 1 with the stored bytes, or 0 with an empty array when the index was never
		/// saved.
		/// </summary>
		override public void onReceiveLoadChunk(Int64 index)
		{
			byte[] buffer;
			if (_server._chunks.TryGetValue(index, out buffer))
			{
				send(sendLoadChunkReplyPacket(index, 1, buffer));
			}
			else
			{
				send(sendLoadChunkReplyPacket(index, 0, new byte[0]));
			}
		}
	}
}
