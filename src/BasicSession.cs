/*
 * Runs one asynchronous TCP connection (or listening socket) that frames each Packet as a
 * fixed-length head followed by a body whose length the head carries. Outgoing packets wait in
 * _sendQueue; startSend sends the current packet's head, then its body, and each completion in
 * doSendCallback advances the cursor and calls startSend again until the queue is drained.
 * Receiving mirrors this: startReceive fills _receivePacket head-then-body, and doReceiveCallback
 * hands a finished packet to the inherited parse dispatcher. _isSending and _isReceiving track the
 * single pending send and receive. deactivate clears _active and closes the socket, and
 * closeSocket resets every cursor, queue and mode.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Threading;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace ObleNix
{
	// セッション情報クラス
	public class BasicSession : GameProtocol
	{
		/// <summary>
		/// Used as the capacity of _receivePacket; doReceiveCallback drops the connection when a
		/// head announces a body longer than that packet's body buffer.
		/// </summary>
		protected const int MaxSendBuffer = 100000; // 送信バッファの大きさ

		//*** 情報 ***
		public string _key = Guid.NewGuid().ToString(); // セッションキー
		public Socket _socket; // ソケット       

		//*** Send/Receiveデータ用ステート ***
		protected bool _isSending = false; // データ送信中かどうか
		protected bool _isReceiving = false; // データ受信中かどうか
		/// <summary>
		/// One packet object is reused for every incoming message: after each parse it is cleared
		/// and its head re-prepared to HeadLength bytes.
		/// </summary>
		protected Packet _receivePacket = new Packet (MaxSendBuffer); // 受信パケット
		/// <summary>
		/// The packet whose bytes are currently on the wire; null while idle, and startSend only
		/// dequeues the next packet when it is null.
		/// </summary>
		protected Packet _sendPacket; // 送信パケット
		public bool _isClient = false; // クライアント情報かどうか

		//*** 接続情報 ***
		public long _stateTime = Util.tick (); // 現在のフェーズに入った時刻
		/// <summary>
		/// In practice a last-heard time: set on connect, on every received alive-check packet and
		/// in reset; processAliveCheck measures silence against it.
		/// </summary>
		public long _loginTime = Util.tick (); // ログイン時刻
		public Mode _mode = Mode.Disconnected; // 現在の状態

		/// <summary>
		/// Throttle stamp for sendAliveCheck, compared with Util.tick in milliseconds.
		/// </summary>
		protected long _oldAliveTime = Util.tick (); // 前回送信した生存確認パケットの時刻
		protected long _oldConnectingTime = Util.tick (); 
		protected bool _active = true; // アクティブかどうか
		protected System.Collections.Queue _sendQueue = new System.Collections.Queue (); // パケット送信キュー

		
		/// <summary>
		/// Send cursor: which half of _sendPacket is in flight and how many bytes of that half are
		/// already sent. For a head of 8 bytes, a send that returns 6 leaves position 6 and the
		/// next BeginSend covers the last 2.
		/// </summary>
		bool _sendingHead = true;
		int _sendPosition = 0;
		/// <summary>
		/// Receive cursor with the same meaning for _receivePacket; both cursors restart at 0 when
		/// switching between head and body.
		/// </summary>
		bool _receivingHead = true;
		int _receivePosition = 0;

		public enum Mode
		{
			Disconnected,
			Connecting,
			Connected,
		}

		// 生存確認をするかどうか
		public bool active {
			get {
				return _active;
			}
			set {
				_active = value;
			}
		}

		public BasicSession ()
		{
			// Sizes the receive head to PacketHead.HeadLength, which startReceive asserts on every
			// call.
			_receivePacket.prepareHead ();
			Util.assert (PacketHead.HeadLength == _receivePacket._head.size);
		}

		~BasicSession ()
		{
			// Releases a socket still held when the object is collected; closeSocket does nothing
			// if _socket is already null.
			closeSocket ();
		}

		public override string ToString ()
		{
			return "SessionKey=" + _key + " ";
		}

		// 自身を接続する
		protected void startConnect (string serverip, int serverport)
		{		
			_active = true; // アクティフに
			Util.assert (_active);
			Util.assert (null == _socket);
			Util.assert (!_isSending);
			Util.assert (!_isReceiving);

			// The session must be Disconnected with no socket; connectCallback finishes the
			// connect on a worker thread.
			_socket = createSocket ();
			Util.assert (!_isSending);
			Util.assert (!_isReceiving);

			IPAddress remoteIP = IPAddress.Parse (serverip);

			IPEndPoint ipepServer = new IPEndPoint (remoteIP, serverport);
			
			Util.assert (Mode.Disconnected == _mode);
			_socket.BeginConnect (ipepServer, new AsyncCallback (connectCallback), _socket);

			_mode = BasicSession.Mode.Connecting;
			_oldConnectingTime = Util.tick ();
			
			// Starting the alive timeout at the connect attempt keeps processAliveCheck from
			// expiring a new connection because of an old timestamp.
			_loginTime = Util.tick ();
		}

		//　送信し終わるまで待つメソッド
		public void blockingClose ()
		{
			// deactivate closes the socket, so pending Begin calls complete with errors; the loop
			// below polls until both completion handlers have cleared their flags.
			deactivate ();
			
			while (true) {
				process ();
				if (!_isReceiving && !_isSending)
					break;
				// Sleep(0) only yields the thread, so this is a busy wait that does not return
				// while a send or receive remains pending.
				System.Threading.Thread.Sleep (0);
			}
			Util.assert (!_isReceiving && !_isSending);
			closeSocket ();
		}

		protected virtual void onConnected ()
		{
		}

		protected virtual void onDisconnected ()
		{
		}

		// 接続失敗
		protected virtual void onConnectionFailed ()
		{
		}

		// サーバ側に接続を開始
		protected virtual void connectCallback (IAsyncResult ar)
		{
			doConnectCallback (ar);
		}

		// 接続コールバック関数
		public void doConnectCallback (IAsyncResult ar)
		{
			Util.assert (Mode.Connecting == _mode);
			Util.assert (null != _socket);
			try {
				// The socket is passed as the async state by BeginConnect.
				Socket s = (Socket)ar.AsyncState;
				s.EndConnect (ar);
				
				_mode = BasicSession.Mode.Connected;
				
				// onConnected runs before the first receive is posted, so a subclass can queue
				// packets before any incoming data is parsed.
				onConnected ();
				startReceive ();
			} catch (SocketException) {
				// deactivate closes and resets the session (mode back to Disconnected) before the
				// failure hook runs.
				deactivate ();
				onConnectionFailed ();
			}
		}

		// accept時のコールバック処理
		protected virtual void acceptCallback (IAsyncResult ar)
		{
			doAcceptCallback (ar);
		}

		// accept時のコールバックの実際の処理
		public void doAcceptCallback (IAsyncResult asyn)
		{
			Socket newsocket = _socket.EndAccept (asyn);
			// The listener is re-armed before the new socket is handed on, so further clients can
			// connect while onAccepted runs.
			_socket.BeginAccept (new AsyncCallback (acceptCallback), null);
			onAccepted (newsocket);
		}

		protected virtual void onAccepted (Socket newsocket)
		{
		}

		// 接続しているかどうかの判定
		protected bool isConnected ()
		{
			return Mode.Connected == _mode;
		}

		// 生存確認のタイムアウトのチェック
		protected void processAliveCheck ()
		{
			if (!isConnected ()) {	
				return;
			}
			Util.assert (isConnected ());
			Util.assert (_socket);
			
			long currentTime = Util.tick (); // 現在時刻をミリ秒で取得
			// Both values are milliseconds from Util.tick; with Server._aliveCheckTime 5000 and
			// nothing heard for 6000 ms, the session is deactivated.
			long passTime = currentTime - _loginTime; // 生存確認時刻からの時間を求める

			
			// 生存確認の時間から引いて経過した時間が規定の時間を経過してる時
			if (passTime > Server._aliveCheckTime) {
				Util.assert (_socket);
				deactivate (); // 非アクティブに
				return;
			}
		}

		//　生存確認パケットを送信するかどうか
		protected void sendAliveCheck ()
		{
			if (!isConnected ()) {	// 接続していない時は生存確認をしない
				return;
			}
			Util.assert (isConnected ());

			long currentTime = Util.tick ();
			long passTime = currentTime - _oldAliveTime; // 現在の時刻から、最後に送信してから時間を引く
			// At most one keep-alive is sent per 1000 ms.
			if (passTime < 1000)
				return;

			_oldAliveTime = currentTime;

			// The payload is DateTime ticks, but onReceiveAliveCheck in this class ignores it and
			// only refreshes _loginTime.
			Packet p = sendAliveCheckPacket (System.DateTime.Now.Ticks);
			send (p);
		}

		// 生存確認パケットを受け取った時に処理(よって生存確認パケットは同期処理と同じ)
		public override void onReceiveAliveCheck (long time)
		{
			//logic --- ここから ->
			_loginTime = Util.tick (); // それぞれのセッションのログイン時刻を更新
			//logic --- ここまで ->
			if (Server._verbose) {
			}
		}

		// ソケットを作る関数
		public static Socket createSocket ()
		{
			// ソケットの初期化
			Socket socket = new Socket (AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			// All I/O on these sockets goes through Begin/End calls.
			socket.Blocking = false;
			return socket;
		}

		// 指定したポートで接続を受け入れ可能に
		public void accept (int port)
		{
			Util.assert (null == _socket);
			_socket = createSocket ();
			// Listens on every local interface with a backlog of 10; acceptCallback re-posts
			// BeginAccept after each client.
			_socket.Bind (new IPEndPoint (IPAddress.Any, port));
			_socket.Listen (10);
			_socket.BeginAccept (new AsyncCallback (acceptCallback), null);
		}

		// 送信キューにデータがあれば送信を開始する関数
		protected void startSend ()
		{
			// closeSocket nulls _socket, so a send attempted after closing just stops here.
			if (null == _socket) {
				return;
			}
			
			Util.assert (null != _socket);
			Util.assert (_active);
			Util.assert (!_isSending);
			
			// A new packet is taken only when none is in progress, so a partly sent packet always
			// finishes before the next one starts.
			if ((null == _sendPacket) && (0 < _sendQueue.Count)) {
				Packet p = _sendQueue.Dequeue () as Packet;
				Util.assert (p);
				_sendPacket = p;
			}
			
			if (null == _sendPacket) {
				return;
			}

			PacketBuffer buffer = null;
			if (_sendingHead) {
				buffer = _sendPacket._head;
				if (Server._verbose) {
				}
			} else {
				buffer = _sendPacket._body;
				if (Server._verbose) {
				}
			}

			Util.assert (null != buffer);
			
			// Remaining bytes of the current half; a body of size 40 with _sendPosition 25 sends
			// 15.
			int sendLength = buffer.size - _sendPosition;
			
			// テストのために小さく分割して送る
			if (Server._divideSmallPacket && (sendLength > Server._divideSmallPacketLength)) {
				Util.assert (false);
				sendLength = Server._divideSmallPacketLength;
			}
			
			Util.assert (0 < sendLength);
			
			Util.assert (!_isSending); // 送信中は送信しない
			// The flag is set before BeginSend, even for a callback that runs at once, and cleared only
			// in doSendCallback, so at most one send is ever outstanding.
			_isSending = true;
			_socket.BeginSend (buffer.data, _sendPosition, sendLength, SocketFlags.None, new AsyncCallback (SendCallback), _socket);
		}

		// パケット送信時のコールバック関数
		public virtual void SendCallback (IAsyncResult ar)
		{
			doSendCallback (ar);
		}

		// パケット送信時のコールバック処理本体
		public virtual void doSendCallback (IAsyncResult ar)
		{		
			Util.assert (_isSending);
			// Cleared before the _active check so a closed session can still reach canRemove,
			// which needs both flags false.
			_isSending = false;
			if (!_active) {
				return; // 送信の通知が出る以前にclose()されている
			}
			Util.assert (null != _sendPacket);

			try {
				Socket s = (Socket)ar.AsyncState;
				int sentSize = s.EndSend (ar);
				Util.assert (0 < sentSize);
				
				// EndSend may report fewer bytes than requested; the cursor lets startSend resume
				// from the right offset.
				_sendPosition += sentSize;

				if (!_active) {
					return; // 送信の通知が出る以前に送信をしていて送信に失敗している
				}		
				Util.assert (0 < sentSize);
				Util.assert (_active);
			
				//送信パケットはヘッダ送信中かどうか
				if (_sendingHead) {
					// A completed head switches to the body from offset 0; a partial head falls
					// through to startSend, which sends the remainder.
					if (_sendPosition == _sendPacket._head.size) {
						_sendingHead = false;
						_sendPosition = 0;
					} else if (_sendPosition < _sendPacket._head.size) {
					} else {
						Util.assert (false);
					}
				} else {		
					if (_sendPosition == _sendPacket._body.size) { // 全て送信が終わった
						_sendingHead = true;
						_sendPosition = 0;
						Util.assert (null != _sendPacket);
						// The key given to send(p, key) is reported only after the whole body has
						// gone out.
						onSent (_sendPacket.key);
						_sendPacket = null;
					} else if (_sendPosition < _sendPacket._body.size) { // データが送りきれていない時は送りきれていない部分を送る
					} else {
						Util.assert (false);
					}
				}
				startSend (); // 次のデータを送信
				
			} catch (ObjectDisposedException) {
				deactivate (); // 非アクティフに
			} catch (SocketException) {
				deactivate (); // 非アクティフに
			}
		}

		// アクティブでもういらなくなったら削除できる
		public bool canRemove ()
		{
			// True only when deactivated and no completion is still pending, so no callback will
			// touch this session afterwards.
			return !_active && !_isSending && !_isReceiving;
		}

		// 生存確認を行うかどうか
		public virtual void process ()
		{
			// A deactivated session with no pending operation releases any socket it still holds.
			if (!_active && !_isSending && !_isReceiving && null != _socket) {
				closeSocket (); // ソケットを閉じる
			}
			
			if (!active) {
				return;
			}
			Util.assert (active);

			// Both checks return early unless the mode is Connected.
			if (Server._useAliveCheck) {
				//　生存確認のタイムアウトが来てたらであってるか確認する
				processAliveCheck ();		
				// 自身がサーバなら生存のパケットを送信する
				sendAliveCheck ();
			}
		}

		// 非アクティブにする
		public void deactivate ()
		{
			// _active is cleared first so completion handlers that run after this call return
			// early.
			_active = false;
			if (null == _socket) {
				return;
			}
			closeSocket ();
		}

		// 指定したパケットを送信キューに入れる
		public void send (Packet p)
		{
			// Key 0 is what onSent reports for packets sent without a key.
			send (p, 0);
		}

		public void send (Packet p, int key)
		{
			if (!_active) { // アクティブでない時は送信できない
				return;
			}
			
			// The check runs before enqueuing: with Server._maxQueueCount 100, a send while 101
			// packets are queued disconnects the session.
			if (_sendQueue.Count > Server._maxQueueCount) {
				deactivate (); // キューが溢れたので切断
				return;
			}
			
			// The head is refreshed before queuing, because startSend sends the head as it stands.
			p.refreshHead ();
			Util.assert (null != p);
			p.key = key;
			Util.assert (0 < p._head.size);
			_sendQueue.Enqueue (p); // パケットをキューに入れる
			
			// When a send is pending, doSendCallback picks this packet up through startSend once
			// the current one finishes.
			if (!_isSending) { // 送信中だと送信を重複するので送信しない
				startSend (); // 送信キューのデータを処理する
			}
		}

		// データ受信開始
		protected void startReceive ()
		{
			
			if (null == _socket) {
				return;
			}
			Util.assert (PacketHead.HeadLength == _receivePacket._head.size);
			Util.assert (null != _socket);
			Util.assert (!_isReceiving);
			PacketBuffer buffer = null;
			if (_receivingHead) {
				buffer = _receivePacket._head; // ヘッダ
				Util.assert (PacketHead.HeadLength == buffer.size);
				if (Server._verbose) {
				}
			} else {
				buffer = _receivePacket._body; // データ部分
				if (Server._verbose) {
				}
			}
			Util.assert (null != buffer);
			Util.assert (0 < buffer.size);
			
			// Reads only the missing part of the current half; a head of 8 with 3 bytes already
			// received asks for 5.
			int receiveLength = buffer.size - _receivePosition;
			
			// テストのために小さく分割して受信する
			if (Server._divideSmallPacket && receiveLength > Server._divideSmallPacketLength) {
				Util.assert (false);
				receiveLength = Server._divideSmallPacketLength;
			}
			
			Util.assert (0 < receiveLength);

			_isReceiving = true;
			_socket.BeginReceive (buffer.data, _receivePosition, receiveLength, SocketFlags.None, new AsyncCallback (ReceiveCallback), _socket);
			
			if (Server._verbose) {
			}
		}

		// 受信したときのコールバック関数
		public virtual void ReceiveCallback (IAsyncResult ar)
		{
			doReceiveCallback (ar);
		}

		// 受信したときのコールバック関数の本体
		public virtual void doReceiveCallback (IAsyncResult ar)
		{
			Util.assert (_isReceiving);
			// Cleared before any other check, as in doSendCallback, so canRemove can become true
			// after a close.
			_isReceiving = false;
			Util.assert (PacketHead.HeadLength == _receivePacket._head.size);
			
			try {
				Socket s = (Socket)ar.AsyncState;
				Util.assert (null != s);
				int receivedSize = s.EndReceive (ar);
				// The position is advanced only while the session is active, so the reset done by
				// closeSocket stays in force for the next connection.
				if (!_active) {
					return;
				}
				_receivePosition += receivedSize;
				
				// 相手がソケットを閉じていた場合に切断処理をする
				if (0 == receivedSize) {
					deactivate ();
					onDisconnected ();
					return;
				}
				Util.assert (_active);
				Util.assert (null != _socket);
				
				// ヘッダー受信中(ヘッダーのバッファと受信したサイズを比べて)
				if (_receivingHead) {
					if (_receivePosition == _receivePacket._head.size) {
						_receivingHead = false;
						_receivePosition = 0;
						
						// read decodes the head bytes into fields such as _type and _bodyLength.
						_receivePacket._head.read (); // ヘッダーを読む
						
						Util.assert (_receivePacket._head.size == PacketHead.HeadLength);
						
						
						// データ部分の長さが受信バッファに収まらない場合は切断する
						if (_receivePacket._head._bodyLength <= 0 || _receivePacket._head._bodyLength > _receivePacket._body.data.Length) {
							deactivate (); // 非アクティフに
							return;
						}
						
						// Later receives stop exactly at this length, so the next packet's head is
						// never read into this body.
						_receivePacket._body.size = _receivePacket._head._bodyLength; // データ部分の長さを入れる
						Util.assert (0 < _receivePacket._body.size);
					} else if (_receivePosition < _receivePacket._head.size) {
						// 受信しきれていない場合は受信しきれていない部分を受信する
					} else {
						Util.assert (false);
					}
				} else {
					// データ受信中(データのバッファと受信したサイズを比べて)
					if (_receivePosition == _receivePacket._body.size) {
						_receivingHead = true;
						_receivePosition = 0;
						
						// parse picks the handler by the head type, and that handler reads the
						// body fields in order.
						parse (_receivePacket); // 受け取ったデータをパースする
						
						// Clearing and re-preparing here is what lets the assert at the top of
						// startReceive hold for the next head.
						_receivePacket.clear (); // 受信用のデータをクリア
						_receivePacket.prepareHead (); // ヘッダはデフォルトのデータをいれる
						
						Util.assert (_receivePacket._head.size == PacketHead.HeadLength);
					} else if (_receivePosition < _receivePacket._body.size) {
						// 受信しきれていない場合は受信しきれていない部分を受信する
					} else {
						Util.assert (false);
					}
				}

				// Re-arming happens on every path that did not return, so exactly one receive
				// stays pending while the session is active.
				startReceive ();  // 次のデータを受信
			} catch (ObjectDisposedException) {
				deactivate (); // 非アクティフに
			} catch (SocketException) {
				deactivate (); // 非アクティフに
			}
		}

		// パケットを送信し終わった時に呼ばれコールバック関数
		public virtual void onSent (int key)
		{
		}

		// ソケットを閉じる
		public bool closeSocket ()
		{
			// Returns false when there is no socket, true after a close and reset.
			if (null == _socket) {
				return false;
			}
			Util.assert (null != _socket);
			try {
				_socket.Shutdown (SocketShutdown.Both);
			} catch (ObjectDisposedException) {
				// Shutdownは片側だけ閉じようとするのでクライアントが切りやがると例外が発生するらしい
			} catch (SocketException) {
				// Shutdownは片側だけ閉じようとするのでクライアントが切りやがると例外が発生するらしい
			}

			Util.assert (null != _socket);
			// With Server._useAutoSocketClose, server-side sessions (_isClient false) skip Close,
			// but the reference is still dropped and the state reset.
			if (Server._useAutoSocketClose && !_isClient) {
				// サーバのオートクローズの時は明示的に閉じない
			} else {
				_socket.Close (); // ソケットを閉じる				
			}
			_socket = null;
			reset ();
			return true;
		}

		// プロパティのリセット
		void reset ()
		{
			// Drops the in-progress packet and every queued packet and rewinds both cursors, so a
			// later connection starts on a packet boundary; only call this after _socket has been
			// nulled.
			Util.assert (null == _socket); // ソケットは明示的に閉じること
			
			_loginTime = Util.tick ();
			_mode = Mode.Disconnected;
			_oldConnectingTime = Util.tick ();
			_stateTime = Util.tick ();
			_sendPacket = null;
			_sendingHead = true;
			_sendPosition = 0;
			_receivingHead = true;
			_receivePosition = 0;
			_receivePacket.clear (); // パケットをクリア
			Util.assert (PacketHead.HeadLength == _receivePacket._head.size);
			_sendQueue.Clear (); // 送信キューをクリア
			_socket = null;
		}
		
		public virtual void initialize ()
		{
			// Starts the receive loop on a socket already stored in _socket; it must not be null.
			Util.assert (null != _socket);
			startReceive ();
		}
	}
}
