/*
 * Builds wire packets from a 28-byte header and a variable body. The header holds, in order, magic
 * int32, type int32, body-length int32, data int64 and time int64 (4+4+4+8+8 = 28). pack refreshes
 * the header's body length from the body size, writes the header, and joins header bytes and body
 * bytes into one array.
 */
using System;

namespace ObleNix
{
	public class PacketHead : PacketBuffer
	{
		public const int HeadLength = 28;
		public const int MagicKey = 317978876;

		public int _magic = MagicKey;
		public int _type = 0;
		public int _bodyLength = 0;
		public Int64 _data = 0;
		public Int64 _time = System.DateTime.Now.Ticks;

		public PacketHead()
		{
		}

		public void clearHead()
		{
			_magic = PacketHead.MagicKey;
			_type = 0;
			_bodyLength = 0;
			_data = 0;
			_time = System.DateTime.Now.Ticks;
		}

		/// <summary>
		/// Needs exactly 28 bytes loaded. It resets the read cursor and reads fields in the order
		/// write puts them.
		/// </summary>
		public void read()
		{
			Util.assert(PacketHead.HeadLength == this.size);
			_readPosition = 0;

			// Magic
			_magic = this.getInt32();
			Util.assert(PacketHead.MagicKey == _magic);

			_type = this.getInt32();

			_bodyLength = this.getInt32();

			_data = this.getInt64();

			_time = this.getInt64();
		}

		public void write()
		{
			this.clear();
			Util.assert(0 == this.size);

			this.put(_magic);
			Util.assert(PacketHead.MagicKey == _magic);

			this.put(_type);

			// Writing needs a positive body length, so pack works only once the body has content.
			Util.assert(0 < _bodyLength);
			this.put(_bodyLength);

			this.put(_data);

			this.put(_time);

			Util.assert(PacketHead.HeadLength == this.size);
		}
	};

	/// <summary>
	/// A packet keeps header and body as separate buffers, with no automatic limit on the body
	/// beyond its buffer capacity.
	/// </summary>
	public class Packet
	{
		public PacketHead _head = new PacketHead();
		public PacketBuffer _body;

		private int _key = 0;
		public int key
		{
			get { return _key; }
			set { _key = value; }
		}
		public Packet()
		{
			_body = new PacketBuffer();
		}

		public Packet(int maxBuffer)
		{
			_body = new PacketBuffer(maxBuffer);
		}

		public void clear()
		{
			_head.clear();
			_body.clear();
			Util.assert(0 == _head.size);
			Util.assert(0 == _body.size);
			prepareHead();
		}

		public void writeTo(ref Byte[] dst)
		{
			dst = pack();
		}

		/// <summary>
		/// Marks the header as 28 bytes long without writing any bytes; pack later overwrites them
		/// through refreshHead.
		/// </summary>
		public void prepareHead()
		{
			_head.clear();
			_head.clearHead();
			_head.size = PacketHead.HeadLength;
		}
		public void refreshHead()
		{
			_head._bodyLength = _body.size;
			_head.write();
		}
		public Byte[] pack()
		{
			refreshHead();

			Util.assert(_head.size == PacketHead.HeadLength);

			Byte[] src = new Byte[_head.size + _body.size];

			System.Array.Copy(_head.data, 0, src, 0, _head.size);

			System.Array.Copy(_body.data, 0, src, _head.size, _body.size);

			return src;
		}

		public Byte[] packBytes()
		{
			return pack();
		}
		/// <summary>
		/// Packs the packet and lists each byte as "index : value" on its own line.
		/// </summary>
		public override String ToString()
		{
			Byte[] bytes = packBytes();
			string st = "";
			for (int i = 0; i < bytes.Length; ++i)
			{
				st += i + " : " + bytes[i] + "\n";
			}
			return st;
		}


	};
}
