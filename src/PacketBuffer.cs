/*
 * Provides a fixed-capacity byte buffer with a write length and a separate read cursor. The put
 * overloads append values after converting them to the chosen wire byte order, and the get methods
 * read from the cursor forward. Strings and byte arrays are written with an int32 length prefix,
 * and a Point is written as three doubles (24 bytes). The buffer never grows: add asserts that new
 * data fits.
 */
using System;
using System.Text;

namespace ObleNix
{
	public class PacketBuffer
	{
		protected static int _defaultLength = 200;
		protected Byte[] _buffer;
		protected int _bufferLength = 0;
		protected int _readPosition = 0;
		public static bool _useLittleEndian = true;
		/// <summary>
		/// Host byte order, read once from BitConverter; _useLittleEndian selects the wire order.
		/// </summary>
		public static bool _littleEndian = BitConverter.IsLittleEndian;

		public PacketBuffer()
		{
			_buffer = new Byte[_defaultLength];
		}

		public PacketBuffer(int length)
		{
			_buffer = new Byte[length];
		}

		public void add(Byte[] src)
		{
			Util.assert(_bufferLength + src.Length <= _buffer.Length);

			// copy
			src.CopyTo(_buffer, _bufferLength);

			// update length
			_bufferLength += src.Length;
			Util.assert(_bufferLength <= _buffer.Length);
		}

		public Byte[] data
		{
			get { return _buffer; }
			set { _buffer = value; }
		}

		public int size
		{
			get
			{
				Util.assert(_bufferLength <= _buffer.Length);
				return _bufferLength;
			}
			set
			{
				Util.assert(0 <= value && value <= _buffer.Length);
				_bufferLength = value;
			}
		}

		/// <summary>
		/// Setting it replaces the storage and resets length and cursor, discarding any content.
		/// </summary>
		public int capacity
		{
			get
			{
				Util.assert(0 < _buffer.Length);
				return _buffer.Length;
			}
			set
			{
				_buffer = new Byte[value];
				this.clear();
			}
		}

		virtual public void clear()
		{
			_bufferLength = 0;
			_readPosition = 0;
		}
		private void rewind()
		{
			_readPosition = 0;
		}

		/// <summary>
		/// Reverses the bytes in place when host order differs from wire order. With both
		/// little-endian it changes nothing.
		/// </summary>
		public void convertEndian(Byte[] data)
		{
			if (_useLittleEndian)
			{
				if (_littleEndian) return;
				Util.assert(false);
				Array.Reverse(data);
			} else
			{
				if (!_littleEndian) return;
				Array.Reverse(data);
			}
		}

		public int getInt32()
		{
			Byte[] data = this.readBytes(4);
			this.convertEndian(data);

			return System.BitConverter.ToInt32(data, 0);
		}
		public void put(int v)
		{
			Byte[] data = System.BitConverter.GetBytes(v);
			this.convertEndian(data);
			this.add(data);
		}

		public Int64 getInt64()
		{
			Byte[] data = this.readBytes(8);
			this.convertEndian(data);

			return System.BitConverter.ToInt64(data, 0);
		}
		public void put(Int64 v)
		{
			Byte[] data = System.BitConverter.GetBytes(v);
			this.convertEndian(data);
			this.add(data);
		}

		/// <summary>
		/// Writes the UTF-8 byte count first, then the bytes. "abc" takes 4 + 3 = 7 bytes;
		/// non-ASCII characters make the count larger than the character count.
		/// </summary>
		public void put(String s)
		{
			Byte[] data = System.Text.Encoding.UTF8.GetBytes(s);
			this.put(data.Length);
			this.add(data);
		}
		public String getString()
		{
			int length = this.getInt32();
			Byte[] data = this.readBytes(length);
			return System.Text.Encoding.UTF8.GetString(data);
		}

		public void put(Point s)
		{
			this.put(s._x);
			this.put(s._y);
			this.put(s._z);
		}
		public Point getPoint()
		{
			Point p = new Point();
			p._x = this.getDouble();
			p._y = this.getDouble();
			p._z = this.getDouble();
			return p;
		}

		public float getFloat()
		{
			Byte[] data = this.readBytes(4);
			this.convertEndian(data);

			return System.BitConverter.ToSingle(data, 0);
		}
		public void put(float v)
		{
			Byte[] data = System.BitConverter.GetBytes(v);
			this.convertEndian(data);
			this.add(data);
		}

		public Double getDouble()
		{
			Byte[] data = this.readBytes(8);
			this.convertEndian(data);

			return System.BitConverter.ToDouble(data, 0);
		}
		public void put(Double v)
		{
			Byte[] data = System.BitConverter.GetBytes(v);
			this.convertEndian(data);
			this.add(data);
		}

		/// <summary>
		/// Reads an int32 length and then that many bytes, mirroring put(Byte[]).
		/// </summary>
		public Byte[] getBuffer()
		{
			int length = this.getInt32();
			Util.assert(0 <= length);
			return this.readBytes(length);
		}
		public void put(Byte[] buffer)
		{
			int length = buffer.Length;
			Util.assert(0 <= length);
			this.put(length);
			this.writeBytes(buffer);
		}

		/// <summary>
		/// Removes bytes from the front and shifts the rest down, clamping the request to the
		/// written length. With size 10, popping 4 returns bytes 0–3, moves 4–9 to 0–5 and leaves
		/// size 6. _readPosition is not adjusted.
		/// </summary>
		public Byte[] popBytes(int length)
		{
			if (length > _bufferLength) length = _bufferLength;
			Util.assert(length <= _buffer.Length);

			Byte[] dst = new Byte[length];
			System.Array.Copy(_buffer, 0, dst, 0, length);

			int restLength = this.size - length;
			Util.assert(0 <= restLength && length + restLength <= _buffer.Length);
			System.Array.Copy(_buffer, length, _buffer, 0, restLength);

			_bufferLength = restLength;

			return dst;
		}

		public Byte[] pop(int length)
		{
			return popBytes(length);
		}
		public void push(Byte[] src)
		{
			write(src);
		}


		public void write(Byte[] src)
		{
			this.writeBytes(src);
		}
		public void writeBytes(Byte[] src)
		{
			this.add(src);
		}

		/// <summary>
		/// Throws when the request is negative or goes past the written length, then advances the
		/// cursor.
		/// </summary>
		public Byte[] readBytes(int length)
		{
			if (length < 0 || length > _bufferLength - _readPosition)
			{
				throw new ArgumentOutOfRangeException("length");
			}
			Byte[] dst = new Byte[length];
			System.Array.Copy(_buffer, _readPosition, dst, 0, dst.Length);
			_readPosition += length;
			return dst;
		}

		public void debug()
		{
			System.Console.WriteLine("Little Endian=" + _littleEndian);

			System.Console.WriteLine("Packet Length=" + _bufferLength);
			for (int i = 0; i < _bufferLength; ++i)
			{
				int data = _buffer[i];
				System.Console.WriteLine(i + "=" + data);
			}
		}
	};

}
