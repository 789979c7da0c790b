/*
 * Checks the packet layer without sockets and the message queue. Each send*Packet call builds a
 * Packet. The test packs it, unpacks the bytes the way a receiver would, and parses them into a
 * protocol subclass that logs every hook it reaches. Other checks cover malformed input and Queue
 * ordering and timeouts. Parallel runs are turned off for the whole assembly because other tests
 * change static Server settings and the process console.
 */
using System;
using System.Collections.Generic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObleNix.Tests
{
	// 受け取った値を文字列で記録するプロトコル
	class RecordingProtocol : GameProtocol
	{
		/// <summary>
		/// Holds one entry per hook call in arrival order, so a test can compare the whole sequence
		/// at once.
		/// </summary>
		public List<String> _received = new List<String>();

		public override void onReceiveTest(String d) { _received.Add("test " + d); }
		public override void onReceiveLogin(String user, String password) { _received.Add("login " + user + " " + password); }
		public override void onReceiveLoginReply(int success, String key) { _received.Add("loginreply " + success + " " + key); }
		public override void onReceiveUpdateObject(String key, Point position, Point velocity) { _received.Add("update " + key + " " + position + " " + velocity); }
		public override void onReceiveAddObject(String key, Point d) { _received.Add("add " + key + " " + d); }
		public override void onReceiveRemoveObject(String key) { _received.Add("remove " + key); }
		public override void onReceiveAddPlayer(String key) { _received.Add("addplayer " + key); }
		public override void onReceiveRemovePlayer(String key) { _received.Add("removeplayer " + key); }
		public override void onReceiveSetHost(String key) { _received.Add("host " + key); }
		public override void onReceiveQueryInformation(String d) { _received.Add("query " + d); }
		public override void onReceiveAddForce(String key, Point power) { _received.Add("force " + key + " " + power); }
		public override void onReceiveAliveCheck(Int64 time) { _received.Add("alive " + time); }
		public override void onReceiveLoadChunk(Int64 index) { _received.Add("load " + index); }
		/// <summary>
		/// BitConverter.ToString writes hyphenated hex, so the bytes {1,2,3} become "01-02-03".
		/// </summary>
		public override void onReceiveLoadChunkReply(Int64 index, int result, byte[] buffer) { _received.Add("loadreply " + index + " " + result + " " + BitConverter.ToString(buffer)); }
		public override void onReceiveSaveChunk(Int64 index, byte[] buffer) { _received.Add("save " + index + " " + BitConverter.ToString(buffer)); }
		public override void onReceiveSaveChunkReply(Int64 index, int result) { _received.Add("savereply " + index + " " + result); }
		public override void onReceiveSetWorld(String name, Position mapsize, Position chunksize) { _received.Add("world " + name + " " + mapsize + " " + chunksize); }
	}

	public class ProtocolTests
	{
		// 送信するバイト列を受信側と同じ手順でパケットに戻す
		static Packet unpack(Packet sent)
		{
			// The head must be copied and read first, because read() parses the type and body
			// length from it and checks the magic bytes. Only then is it known how many body bytes
			// follow.
			byte[] bytes = sent.pack();
			Packet p = new Packet(bytes.Length);
			Array.Copy(bytes, p._head.data, PacketHead.HeadLength);
			p._head.size = PacketHead.HeadLength;
			p._head.read();
			Array.Copy(bytes, PacketHead.HeadLength, p._body.data, 0, p._head._bodyLength);
			p._body.size = p._head._bodyLength;
			return p;
		}

		[Fact]
		public void everyPacketTypeReachesItsHookWithTheSentValues()
		{
			RecordingProtocol r = new RecordingProtocol();
			// Fractional and negative components check that doubles keep their sign and fraction
			// through packing.
			Point a = new Point(1.5, -2, 3);
			Point b = new Point(0.25, 4, -8);
			Packet[] packets = {
				r.sendTestPacket("hello"), r.sendLoginPacket("user", "pw"), r.sendLoginReplyPacket(1, "k1"),
				r.sendUpdateObjectPacket("o", a, b), r.sendAddObjectPacket("o", a), r.sendRemoveObjectPacket("o"),
				r.sendAddPlayerPacket("p"), r.sendRemovePlayerPacket("p"), r.sendSetHostPacket("h"),
				r.sendQueryInformationPacket("q"), r.sendAddForcePacket("o", b), r.sendAliveCheckPacket(123456789012L),
				r.sendLoadChunkPacket(-7), r.sendLoadChunkReplyPacket(7, 1, new byte[] { 1, 2, 3 }),
				r.sendSaveChunkPacket(8, new byte[] { 9, 8 }), r.sendSaveChunkReplyPacket(8, 1),
				r.sendSetWorldPacket("w", new Position(1, 2, 3), new Position(4, 5, 6)),
			};
			foreach (Packet p in packets)
			{
				r.parse(unpack(p));
			}
			// The expected strings follow the packet order one for one. Points are formatted with
			// their own ToString, and Position prints as "X=1 Y=2 Z=3".
			Assert.Equal(new String[] {
				"test hello", "login user pw", "loginreply 1 k1",
				"update o " + a + " " + b, "add o " + a, "remove o",
				"addplayer p", "removeplayer p", "host h",
				"query q", "force o " + b, "alive 123456789012",
				"load -7", "loadreply 7 1 01-02-03",
				"save 8 09-08", "savereply 8 1",
				"world w X=1 Y=2 Z=3 X=4 Y=5 Z=6",
			}, r._received);
		}

		[Fact]
		public void readerRejectsBadMagicUnknownTypeAndReadPastEnd()
		{
			RecordingProtocol r = new RecordingProtocol();

			Packet bad = r.sendTestPacket("x");
			// refreshHead writes the head fields into the data bytes, so flipping the first byte
			// corrupts real magic bytes and makes read throw.
			bad.refreshHead();
			bad._head.data[0] ^= 0xFF;
			Assert.Throws<Exception>(() => bad._head.read());

			Packet unknown = new Packet();
			// parse has no case for UPDATE_PLAYER, so a well-formed packet of that type still
			// throws.
			unknown._head._type = (int)GameProtocol.Protocol.UPDATE_PLAYER;
			unknown._body.put("x");
			Assert.Throws<Exception>(() => r.parse(unpack(unknown)));

			Packet empty = new Packet();
			// A LOGIN body needs a user and a password. With only the user present, reading the
			// password runs past the end and throws ArgumentOutOfRangeException.
			empty._head._type = (int)GameProtocol.Protocol.LOGIN;
			empty._body.put("user");
			Assert.Throws<ArgumentOutOfRangeException>(() => r.parse(unpack(empty)));
			// None of the three bad packets reached a hook, not even the partial login.
			Assert.Empty(r._received);
		}

		class NumberMessage : QueueMessage
		{
			public int _number;
		}

		[Fact]
		public void queueHandsMessagesOverInOrderAndPopTimesOutWithNull()
		{
			Queue queue = new Queue();
			for (int i = 0; i < 3; ++i)
			{
				NumberMessage m = new NumberMessage();
				m._number = i;
				queue.push(m, 10);
			}
			for (int i = 0; i < 3; ++i)
			{
				// Messages come out in the order they were pushed.
				Assert.Equal(i, ((NumberMessage)queue.pop(10))._number);
			}
			// On an empty queue, pop returns null after waiting instead of blocking forever.
			Assert.Null(queue.pop(50));
		}
	}
}
