/*
 * Declares the delegate types that set the callback signatures for received packets, packet
 * parsing, connection changes, login, and adding, updating, removing or pushing objects.
 */
namespace ObleNix
{
	// パケットを受け取った時のコールバック
	public delegate void PacketReceive (int userData, Packet p);
	
	// パーサ関数
	public delegate void ParsePacketFunction (Packet p);
	// パケット受信前に登録する関数
	public delegate void ServerFunction ();

	
	public delegate void SetHostCallback (bool isHost);
	public delegate void AddObjectCallback (string objectkey, Point d);
	public delegate void UpdateObjectCallback (string objectkey, Point position, Point velocity);
	/// <summary>
	/// Only the object key is passed, so a handler must find the object by that key.
	/// </summary>
	public delegate void RemoveObjectCallback (string objectkey);
	public delegate void AddForceCallback (string objectkey, Point power);
	public delegate void LoginCallback (int success, string sessionkey);
	
	// クライアントで処理する関数に登録する処理
	public delegate void ClientProcess (string text);
	// 接続した時のコールバック
	public delegate void ConnectedCallback (int dummy);
	// 切断した時のコールバック
	public delegate void DisconnectedCallback (int dummy);
	
}
