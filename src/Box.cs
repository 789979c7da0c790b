/*
 * Holds two Position values, _min and _max, as one box value.
 */
namespace ObleNix
{
	// ボックス(これもクラスよりは構造体のほうが早い)
	public struct Box
	{
		public Position _min;
		public Position _max;
	}
}
