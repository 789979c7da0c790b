/*
 * Holds a three-axis position in long coordinates, with component-wise + and - operators and a
 * readable ToString.
 */
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;

namespace ObleNix
{
	// 位置情報(クラスだと高速化しにくいので構造体) 
	public struct Position
	{
		public long x;
		public long y;
		public long z;
		
		void test ()
		{
		}

		public Position (long sx, long sy, long sz)
		{
			
			x = sx;
			y = sy;
			z = sz;
		}

		public override string ToString ()
		{
			// For example, (1, 2, 3) prints as X=1 Y=2 Z=3.
			return "X=" + x + " Y=" + y + " Z=" + z;
		}

		// 演算子をオーバーロードしてベクトル演算を可能に(インラインで実装するとみづらいので・・・)
		public static Position operator + (Position a, Position b)
		{
			// Each axis is summed separately and wraps on long overflow in the default unchecked
			// context.
			Position result = new Position ();
			result.x = a.x + b.x;
			result.y = a.y + b.y;
			result.z = a.z + b.z;
			return result;
		}
		
		// 演算子をオーバーロードしてベクトル演算を可能に(インラインで実装するとみづらいので・・・)
		public static Position operator - (Position a, Position b)
		{
			Position result = new Position ();
			result.x = a.x - b.x;
			result.y = a.y - b.y;
			result.z = a.z - b.z;
			return result;
		}
	}
}
