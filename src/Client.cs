/*
 * Runs a client session on a worker thread that owns all connection work. Socket completions
 * (connect, send, receive) are wrapped in queue messages and pushed onto _queue, and threadLoop
 * pops and runs them, so their handlers run on the worker thread. Outgoing packets also go through
 * _queue via asyncSend, and the worker thread performs the actual send. Received events are passed
 * to the optional delegate fields. Host status comes from comparing the key in a set-host packet
 * with the key stored from the login reply, so the login reply must arrive first. The server sends
 * them in that order.
 */
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;

namespace ObleNix
{
	public class Client : BasicSession
	{
		/// <summary>
		/// Used both as the wait passed to _queue push and pop and as the minimum gap between
		/// reconnect attempts in checkConnection.
		/// </summary>
		const int RetryIntervalMilliseconds = 1000;

		/// <summary>
		/// Filled by onReceiveLoginReply; onReceiveSetHost asserts it is set and non-empty before
		/// comparing keys with it.
		/// </summary>
		String _sessionKey = null;
		/// <summary>
		/// Controls whether onReceiveAddForce forwards forces to _addForceCallback.
		/// </summary>
		bool _isHost = false;

		public AddObjectCallback _addObjectCallback = null;
		public UpdateObjectCallback _updateObjectCallback = null;
		public RemoveObjectCallback _removeObjectCallback = null;
		public AddForceCallback _addForceCallback = null;

		public ConnectedCallback _connectedCallback = null;
		public LoginCallback _loginCallback = null;
		public DisconnectedCallback _disconnectedCallback = null;

		public SetHostCallback _setHostCallback = null;

		/// <summary>
		/// Holds the most recently constructed Client; getSelf returns it, and a second
		/// construction replaces the first.
		/// </summary>
		static Client _self = null;

		Thread _thread = null;
		bool _finish = false;
		/// <summary>
		/// Socket callbacks and asyncSend push onto this queue; threadLoop and process pop from it.
		/// </summary>
		public Queue _queue = new Queue();

		String _serverIp = "127.0.0.1";
		int _serverPort = Server._port;

		public Client()
		{
			_self = this;
			_isClient = true;
		}

		static public Client getSelf()
		{
			Util.assert(null != _self);
			return _self;
		}

		/// <summary>
		/// Defers send completion by queuing it; ClientSentMessage later calls doSendCallback when
		/// the message is processed.
		/// </summary>
		public override void SendCallback(System.IAsyncResult result)
		{
			ClientSentMessage m = new ClientSentMessage();
			m._client = this;
			m._result = result;

			push(m);
		}

		~Client()
		{
		}

		public override void onReceiveTest(String d)
		{
		}
		public override void onReceiveAddObject(String key, Point d)
		{
			if (null != _addObjectCallback) _addObjectCallback(key, d);
		}
		public override void onReceiveRemoveObject(String key)
		{
			if (null != _removeObjectCallback) _removeObjectCallback(key);
		}
		public override void onReceiveUpdateObject(String key, Point pos, Point vel)
		{
			if (null != _updateObjectCallback) _updateObjectCallback(key, pos, vel);
		}
		public override void onReceiveAddPlayer(String key)
		{
		}
		public override void onReceiveRemovePlayer(String key)
		{
		}
		/// <summary>
		/// Sets _isHost only on an exact key match. For example, with _sessionKey "A", a packet
		/// naming "B" clears the flag and the callback receives false.
		/// </summary>
		public override void onReceiveSetHost(String key)
		{
			Util.assert(null != _sessionKey);
			Util.assert("" != _sessionKey);
			if (_sessionKey == key)
				_isHost = true;
			else
				_isHost = false;

			if (null != _setHostCallback) _setHostCallback(_isHost);
		}

		public override void onReceiveQueryInformation(String d)
		{
		}

		public override void onReceiveLoadChunkReply(Int64 index, int result, byte[] buffer)
		{
			Console.WriteLine("LoadChunk Index=" + index + "   Result=" + result + "   Size=" + buffer.Length);
		}
		public override void onReceiveSaveChunkReply(Int64 index, int result)
		{
			Console.WriteLine("SaveChunk Index=" + index + "   Result=" + result);
		}

		/// <summary>
		/// The key is stored before the callback runs, so handlers and later set-host packets see
		/// it.
		/// </summary>
		public override void onReceiveLoginReply(int success, String key)
		{
			_sessionKey = key;
			Util.assert(null != _sessionKey);
			Util.assert("" != _sessionKey);
			if (null != _loginCallback) _loginCallback(success, key);
		}

		/// <summary>
		/// Only the host client applies forces; any other client drops them. The server routes
		/// add-force packets to the host session.
		/// </summary>
		public override void onReceiveAddForce(String objectkey, Point power)
		{
			Util.assert("" != objectkey);
			if (_isHost)
			{
				if (null != _addForceCallback) _addForceCallback(objectkey, power);
			}
		}

		public override void ReceiveCallback(System.IAsyncResult ar)
		{
			ClientReceivedMessage m = new ClientReceivedMessage();
			m._client = this;
			m._result = ar;

			push(m);
		}

		public void start()
		{
			Util.assert(null == _thread);

			ThreadStart ts = new ThreadStart(threadLoop);
			_thread = new Thread(ts);
			_thread.Start();
		}
		public void stop()
		{
			Util.assert(_thread);
			_finish = true;
			_thread.Join();
			_thread = null;
		}

		/// <summary>
		/// Starts a connect attempt, then repeats until stop sets _finish. Each pass runs process,
		/// which may handle one queued message without waiting, and then waits for one more. A
		/// single pass can therefore handle two messages, and _finish is seen only after the
		/// waiting pop returns.
		/// </summary>
		public void threadLoop()
		{
			startNetwork();
			while (false == _finish)
			{
				process();

				QueueMessage qm = _queue.pop(RetryIntervalMilliseconds);
				if (null == qm) continue;

				Util.assert(null != qm);
				qm.process();
			}
		}

		public void testPacket(String message)
		{
			Packet p = new Packet();
			p._head._type = (int)Protocol.TEST;
			p._body.put(message);

			asyncSend(p);
		}

		/// <summary>
		/// Runs one non-blocking step: base processing, the throttled reconnect check, then at most
		/// one queued message.
		/// </summary>
		public override void process()
		{
			base.process();

			checkConnection();

			QueueMessage qm = _queue.pop(0);
			if (null == qm) return;

			Util.assert(null != qm);
			qm.process();
		}

		/// <summary>
		/// Queues the connect completion so doConnectCallback runs on the worker thread.
		/// </summary>
		override protected void connectCallback(System.IAsyncResult ar)
		{
			ClientConnectedMessage m = new ClientConnectedMessage();
			m._client = this;
			m._result = ar;

			push(m);
		}

		public void startNetwork()
		{
			startConnect(_serverIp, _serverPort);
		}

		/// <summary>
		/// Console menu on the calling thread that starts the worker first and stops it after "q".
		/// Object options act on every key in the local keys list, which option 7 fills and option
		/// 8 empties.
		/// </summary>
		public void run()
		{
			start();

			ArrayList keys = new ArrayList();

			Console.WriteLine("Client Started");
			while (true)
			{
				Console.WriteLine("1. Display Information");
				Console.WriteLine("2. Send Test Packet");
				Console.WriteLine("3. Create Room");
				Console.WriteLine("4. Remove Room");
				Console.WriteLine("5. Join Room");

				Console.WriteLine("6. Update Object");
				Console.WriteLine("7. Add Object");
				Console.WriteLine("8. Remove Object");
				Console.WriteLine("9. Add Force");

				Console.WriteLine("10. Load Chunk");
				Console.WriteLine("11. Save Chunk");
				Console.WriteLine("q. exit");

				String input = Console.ReadLine();
				if ("1" == input)
				{
					ClientPacketMessage m = new ClientPacketMessage();
					m._client = this;
					m._packet = sendQueryInformationPacket("query_information");
					push(m);
				}
				else if ("2" == input)
				{
					Console.WriteLine("Enter Message to send");
					String message = Console.ReadLine();
					testPacket(message);
				}
				else if ("3" == input)
				{
					Console.WriteLine("Create Room");
				}
				else if ("4" == input)
				{
					Console.WriteLine("Remove Room");
				}
				else if ("5" == input)
				{
					Console.WriteLine("Join Room");
				}

				else if ("6" == input)
				{
					/*
					 * UpdateObject
					 */
					Console.ReadLine();
					Console.WriteLine("Position");
					Point position = new Point();
					position._x = Double.Parse(Console.ReadLine());
					position._y = Double.Parse(Console.ReadLine());
					position._z = Double.Parse(Console.ReadLine());

					Console.WriteLine("Velocity");
					Point velocity = new Point();
					velocity._x = Double.Parse(Console.ReadLine());
					velocity._y = Double.Parse(Console.ReadLine());
					velocity._z = Double.Parse(Console.ReadLine());

					// Stacks objects vertically 3 units apart. For example, a y of 10 with three
					// keys gives 10, 13 and 16, with x, z and velocity shared.
					int stackCount = 0;
					foreach (String key in keys)
					{
						Point p = new Point();
						p._x = position._x;
						p._y = position._y + stackCount;
						p._z = position._z;
						Packet packet = sendUpdateObjectPacket(key, p, velocity);
						Console.WriteLine("UpdateObject Position=" + p + "   Velocity=" + velocity);
						asyncSend(packet);
						stackCount += 3;
					}
				}
				else if ("7" == input)
				{
					/*
					 * AddObject
					 */
					Console.ReadLine();
					Console.WriteLine("Position");
					Point position = new Point();
					position._x = Double.Parse(Console.ReadLine());
					position._y = Double.Parse(Console.ReadLine());
					position._z = Double.Parse(Console.ReadLine());

					// The loop runs from 0 to max inclusive, so it creates 6 objects. Each y is y
					// + 3·i + 2; for y = 0 that gives 2, 5, 8, 11, 14 and 17. Each object gets a
					// fresh GUID key.
					const int max = 5;
					for (int createCount = 0; createCount <= max; createCount++)
					{
						Point p = new Point();
						p._x = position._x;
						p._y = position._y + createCount * 3 + 2;
						p._z = position._z;
						String key = System.Guid.NewGuid().ToString();
						{
							Packet packet = sendAddObjectPacket(key, p);
							asyncSend(packet);
							keys.Add(key);
						}
					}
				}
				else if ("8" == input)
				{
					/*
					 * RemoveObject
					 */
					Console.WriteLine("Remove Object");

					foreach (String key in keys)
					{
						Packet packet = sendRemoveObjectPacket(key);
						asyncSend(packet);
					}
					// Emptying the list keeps later update, remove or force options from naming
					// objects already removed.
					keys.Clear();
				}
				else if ("9" == input)
				{
					/*
					 * AddForce
					 */
					Console.ReadLine();
					Console.WriteLine("Add Force");
					Point power = new Point();
					power._x = Double.Parse(Console.ReadLine());
					power._y = Double.Parse(Console.ReadLine());
					power._z = Double.Parse(Console.ReadLine());

					foreach (String key in keys)
					{
						Packet packet = sendAddForcePacket(key, power);
						asyncSend(packet);
					}
				}
				else if ("q" == input)
				{
					break;
				}
				else if ("10" == input)
				{
					/*
					 * LoadChunk
					 */
					Console.WriteLine("LoadChunk");
					Console.WriteLine("Index");
					Int64 index = Int64.Parse(Console.ReadLine());
					Packet packet = sendLoadChunkPacket(index);
					asyncSend(packet);
				}
				else if ("11" == input)
				{
					/*
					 * SaveChunk
					 */
					Console.WriteLine("SaveChunk");
					Console.WriteLine("Index");
					Int64 index = Int64.Parse(Console.ReadLine());
					// Sends a 2000-byte zero-filled payload as the chunk contents.
					Byte[] buffer = new Byte[2000];
					Packet packet = sendSaveChunkPacket(index, buffer);
					asyncSend(packet);
				}
				Thread.Sleep(0);
			}

			stop();
		}

		/// <summary>
		/// Builds the update packet on the calling thread and queues it; the send happens on the
		/// worker thread.
		/// </summary>
		public void sendMove(String key, Point position, Point velocity)
		{
			ClientPacketMessage m = new ClientPacketMessage();
			m._client = this;
			m._packet = sendUpdateObjectPacket(key, position, velocity);
			push(m);

		}
		public void push(QueueMessage m)
		{
			_queue.push(m, RetryIntervalMilliseconds);
		}

		/// <summary>
		/// Runs its body at most once per interval. A new connect starts only when the session is
		/// disconnected and no receive or send is outstanding.
		/// </summary>
		public void checkConnection()
		{
			long tick = Util.tick();
			long delta = (tick - _oldConnectingTime);
			if (delta < RetryIntervalMilliseconds) return;
			_oldConnectingTime = tick;

			if (_mode == Mode.Disconnected && !_isReceiving && !_isSending)
			{
				startConnect(_serverIp, _serverPort);
			}
		}
		public void sendAddObject(String key, Point p)
		{
			Packet packet = sendAddObjectPacket(key, p);
			asyncSend(packet);
		}
		public void sendRemoveObject(String key)
		{
			Packet packet = sendRemoveObjectPacket(key);
			asyncSend(packet);
		}
		public void sendUpdateObject(String key, Point pos, Point vel)
		{
			Packet packet = sendUpdateObjectPacket(key, pos, vel);
			asyncSend(packet);
		}

		public static String makeGuid()
		{
			return System.Guid.NewGuid().ToString();
		}


		/// <summary>
		/// Reports the connection, then logs in at once with fixed credentials using send rather
		/// than the queue.
		/// </summary>
		override protected void onConnected()
		{
			if (null != _connectedCallback) _connectedCallback(0);

			Packet packet = sendLoginPacket("user", "password");
			send(packet);
		}
		override protected void onDisconnected()
		{
			if (null != _disconnectedCallback) _disconnectedCallback(0);
		}

		/// <summary>
		/// Changes only the stored target, which startNetwork and checkConnection use on their next
		/// connect.
		/// </summary>
		public void setServer(String ip, int port)
		{
			Util.assert("" != ip);
			Util.assert(0 < port);
			_serverIp = ip;
			_serverPort = port;
		}

		/// <summary>
		/// Does not send immediately; the packet is wrapped and queued so that send runs on the
		/// worker thread.
		/// </summary>
		public void asyncSend(Packet p)
		{
			ClientPacketMessage m = new ClientPacketMessage();
			m._client = this;
			m._packet = p;

			push(m);
		}
	}
}
