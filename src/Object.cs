/*
 * Plain data holders: Point keeps three doubles, and Object ties a key to a position, a velocity
 * and an optional session, with ToString methods for printing them.
 */
using System;

namespace ObleNix
{
	
	public class Point{
		
		public Point() {
			_x = 0;
			_y = 0;
			_z = 0;			
		}
		
		public Point( double x, double y , double z) {
			_x = x;
			_y = y;
			_z = z;			
		}
		
		public override string ToString()
		{
			return ""+_x+" "+_y+" "+_z;
		}
		
		public double _x;
		public double _y;
		public double _z;
	}
	
	public class Object{
		
		public string _key;
		public Point _point = new Point(0.0,0.0,0.0);
		public Point _velocity = new Point(0.0,0.0,0.0);
		public Session _session = null;
		
		public override string ToString()
		{
			// The session part is empty when no session is attached.
			return "Object="+_key+"    "+"Session="+(null != _session ? _session._key : "")+"  "+"Position="+_point+"   "+"Velocity="+_velocity;
		}
	}
}
