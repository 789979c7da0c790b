/*
 * Static helpers: a millisecond clock, seconds since the class was initialized, an assertion that
 * throws, directory lookups and an easing curve.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ObleNix{
	public class Util
	{
		public static Int64 tick()
		{
			// DateTime ticks are 100 ns, so dividing by 10000 gives milliseconds of local
			// wall-clock time.
			return DateTime.Now.Ticks / 10000;
		}
		
		public static float time()
		{
			// 2.5 s elapsed is 25,000,000 ticks, 2500 ms and then 2.5f; anything under a
			// millisecond is truncated.
			Int64 s = DateTime.Now.Ticks - _initialTime;
			Int64 ms = s / 10000;
			
			return ms / 1000.0f;
		}
		
		public static void assert( object a )
		{
			// Asserts that the reference is not null.
			assert(a!=null);
		}
		
		public static void assert( bool a )
		{
			Debug.Assert(a);
			// Debug.Assert only acts in debug builds, but this check throws in every build.
			if( false == a )
			{
				Console.WriteLine("Assert Error");
				showStack();
				throw new Exception("Assert");
			}
		}

		public static string getCurrentDir()
		{
			return Directory.GetCurrentDirectory();
		}

		public static string getDocumentDir()
		{
			string s = ".";

			try{
				// Falls back to "." if the lookup throws; combining with "" leaves the path
				// unchanged.
				s = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "");
			}catch(Exception er){
				Util.trace("Util GetDocumentError="+er);
			}

			return s;
		}


		/// <summary>
		/// Calls are compiled only when DEBUG is defined.
		/// </summary>
		[Conditional("DEBUG")]
		static void showStack()
		{
			StackTrace t = new StackTrace();

			StackTrace st = new StackTrace(new StackFrame(true));
			Console.WriteLine(" Stack trace for Method1: {0}", st.ToString());
			Console.WriteLine( t.ToString() );
			StackTrace st1 = new StackTrace(new StackFrame(1, true));
			Console.WriteLine(" Stack trace for next level frame: {0}", st1.ToString());

		}
		
		[Conditional("DEBUG")]
		public static void trace( string a  )
		{
		}

		public static float getCos( float rate )
		{
			// Eases from 0 to 1: rate 0 gives 0, 0.5 gives 0.5, 1 gives 1.
			float r = 1.0f-(float)(Math.Cos(rate*Math.PI)+1)/2.0f;
			assert(0.0f<=r && r<=1.0f);
			return r;
		}
		
		/// <summary>
		/// Set when the type is initialized; time() counts from here.
		/// </summary>
		static Int64 _initialTime = DateTime.Now.Ticks; 

		public static bool isExists(string name)
		{
			return File.Exists(name);
		}
	}
}
