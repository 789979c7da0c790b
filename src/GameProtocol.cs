/*
 * Defines the wire vocabulary shared by every session: each Protocol code has a sendXxxPacket
 * builder that sets the head type and puts body fields in a fixed order, and a parseXxxPacket
 * reader that takes them back in the same order and passes them to a virtual onReceiveXxx hook for
 * subclasses to override. The constructor registers each parse method in _functions under its
 * code, and parse routes an incoming packet by its head type. Since the body is read sequentially,
 * the field order in a builder and its reader must stay identical.
 */
using System;
using System.Net.Sockets;

using System.Collections.Generic;

namespace ObleNix
{
	public class GameProtocol{
		

		/// <summary>
		/// Keyed by the int value of Protocol; addProtocol asserts that no code is registered
		/// twice.
		/// </summary>
		Dictionary<int, ParsePacketFunction> _functions = new Dictionary<int, ParsePacketFunction>();
		
		/// <summary>
		/// DUMMY, POSITION_NOT_USE and UPDATE_PLAYER are not registered, so a packet with one of
		/// those types fails the assert in parse.
		/// </summary>
		public GameProtocol() {
			
			addProtocol( Protocol.TEST, new ParsePacketFunction( parseTestPacket ) );
			addProtocol( Protocol.ADD_OBJECT, new ParsePacketFunction( parseAddObjectPacket ) );
			addProtocol( Protocol.REMOVE_OBJECT, new ParsePacketFunction( parseRemoveObjectPacket ) );
			addProtocol( Protocol.UPDATE_OBJECT, new ParsePacketFunction( parseUpdateObjectPacket ) );

			addProtocol( Protocol.ADD_PLAYER, new ParsePacketFunction( parseAddPlayerPacket ) );
			addProtocol( Protocol.REMOVE_PLAYER, new ParsePacketFunction( parseRemovePlayerPacket ) );

			addProtocol( Protocol.SET_HOST, new ParsePacketFunction( parseSetHostPacket ) );
			addProtocol( Protocol.QUERY_INFORMATION, new ParsePacketFunction( parseQueryInformationPacket ) );
			addProtocol( Protocol.LOGIN, new ParsePacketFunction( parseLoginPacket ) );
			addProtocol( Protocol.LOGIN_REPLY, new ParsePacketFunction( parseLoginReplyPacket ) );
			addProtocol( Protocol.ADD_FORCE, new ParsePacketFunction( parseAddForcePacket ) );
			
			addProtocol( Protocol.ALIVE_CHECK, new ParsePacketFunction( parseAliveCheckPacket ) );
			
			addProtocol( Protocol.LOAD_CHUNK, new ParsePacketFunction( parseLoadChunkPacket ) );
			addProtocol( Protocol.LOAD_CHUNK_REPLY, new ParsePacketFunction( parseLoadChunkReplyPacket ) );
			addProtocol( Protocol.SAVE_CHUNK, new ParsePacketFunction( parseSaveChunkPacket ) );
			addProtocol( Protocol.SAVE_CHUNK_REPLY, new ParsePacketFunction( parseSaveChunkReplyPacket ) );
			
			addProtocol( Protocol.SET_WORLD, new ParsePacketFunction( parseSetWorldPacket ) );
		}



		public void addProtocol( Protocol key, ParsePacketFunction item )
		{
			Util.assert( !_functions.ContainsKey( (int)key ) );
			_functions.Add( (int)key, item );
		}
		
	/// <summary>
	/// These values are written into the head as the packet type, so both peers must use the same
	/// numbers.
	/// </summary>
	public enum Protocol:int{

		DUMMY = 100,
			TEST = 200,
			POSITION_NOT_USE = 201,
			LOGIN = 202,
			LOGIN_REPLY = 203,
			ADD_OBJECT = 204,
			REMOVE_OBJECT = 205,
			UPDATE_OBJECT = 206,
			ADD_PLAYER = 207,
			REMOVE_PLAYER = 208,
			UPDATE_PLAYER = 209,
			SET_HOST = 210,
			QUERY_INFORMATION = 211,
			ADD_FORCE = 212,
			ALIVE_CHECK = 213,
			LOAD_CHUNK = 214,
			LOAD_CHUNK_REPLY = 215,
			SAVE_CHUNK = 216,
			SAVE_CHUNK_REPLY = 217,
			SET_WORLD = 218,
			
	}

	public virtual void onReceiveTest(string d){}
		/// <summary>
		/// Body: one string.
		/// </summary>
		public virtual void parseTestPacket(Packet p)
		{
			string data = p._body.getString();
			onReceiveTest( data );
		}
		
		public virtual Packet sendTestPacket(string d)
		{
			Packet p = new Packet();
			p._head._type = (int)Protocol.TEST;
			p._body.put( d );
			return p;
		}
	public virtual void onReceiveLogin(string user, string password){}
		/// <summary>
		/// Body: user, then password, in the order sendLoginPacket writes them.
		/// </summary>
		public virtual void parseLoginPacket(Packet p)
		{
			string user = p._body.getString();
			string password = p._body.getString();
			onReceiveLogin( user, password );
		}
		
		public virtual Packet sendLoginPacket(string user, string password )
		{
			Packet p = new Packet();
			p._head._type = (int)Protocol.LOGIN;
			p._body.put( user );
			p._body.put( password );
			return p;
		}
	public virtual void onReceiveLoginReply(int success, string key){}
		/// <summary>
		/// Body: an Int32 success code, then a key string.
		/// </summary>
		public virtual void parseLoginReplyPacket(Packet p)
		{
			int success = p._body.getInt32();
			string key = p._body.getString();
			onReceiveLoginReply( success, key );
		}
		
		public virtual Packet sendLoginReplyPacket(int success, string d )
		{
			Packet p = new Packet();
			p._head._type = (int)Protocol.LOGIN_REPLY;
			p._body.put( success );
			p._body.put( d );
			return p;
		}

		public virtual void onReceiveUpdateObject(string key, Point position, Point velocity){}
		/// <summary>
		/// Body: object key, position Point, velocity Point.
		/// </summary>
		public virtual void parseUpdateObjectPacket(Packet p)
		{
			string key = p._body.getString();
			Point position = p._body.getPoint();
			Point velocity = p._body.getPoint();
			onReceiveUpdateObject( key, position, velocity );
		}

	public virtual Packet sendUpdateObjectPacket(string key, Point position, Point velocity )
		{
			Packet p = new Packet();
			p._head._type = (int)Protocol.UPDATE_OBJECT;
			p._body.put( key );
			p._body.put( position );
			p._body.put( velocity );
			return p;
		}
	
	public virtual void onReceiveAddObject(string key, Point d){}
		/// <summary>
		/// Body: key, then one Point.
		/// </summary>
		public virtual void parseAddObjectPacket(Packet p)
		{
			string key = p._body.getString();
			Point d = p._body.getPoint();
			onReceiveAddObject( key, d );
		}
		
		public virtual Packet sendAddObjectPacket(string key,Point d )
		{
			Packet p = new Packet();
			p._head._type = (int)Protocol.ADD_OBJECT;
			p._body.put( key );
			p._body.put( d );
			return p;
		}
		
	public virtual void onReceiveRemoveObject(string key){}
		public virtual void parseRemoveObjectPacket(Packet p)
		{
			string key = p._body.getString();
			onReceiveRemoveObject( key );
		}
		
		public virtual Packet sendRemoveObjectPacket(string key )
		{
			Packet p = new Packet();
			p._head._type = (int)Protocol.REMOVE_OBJECT;
			p._body.put( key );
			return p;
		}
		
		
	
	public virtual void onReceiveAddPlayer(string key){}
		public virtual void parseAddPlayerPacket(Packet p)
		{
			string key = p._body.getString();
			onReceiveAddPlayer( key );
		}
		
		public virtual Packet sendAddPlayerPacket(string key )
		{
			Packet p = new Packet();
			p._head._type = (int)Protocol.ADD_PLAYER;
			p._body.put( key );
			return p;
		}
	public virtual void onReceiveRemovePlayer(string key){}
		public virtual void parseRemovePlayerPacket(Packet p)
		{
			string key = p._body.getString();
			onReceiveRemovePlayer( key );
		}
		
		public virtual Packet sendRemovePlayerPacket(string key )
		{
			Packet p = new Packet();
			p._head._type = (int)Protocol.REMOVE_PLAYER;
			p._body.put( key );
			return p;
		}

	public virtual void onReceiveSetHost(string key){}
		public virtual void parseSetHostPacket(Packet p)
		{
			string key = p._body.getString();
			onReceiveSetHost( key );
		}
		
		public virtual Packet sendSetHostPacket(string key)
		{
			Util.assert( key != null);
			Packet p = new Packet();
			p._head._type = (int)Protocol.SET_HOST;
			p._body.put( key );
			return p;
		}

	public virtual void onReceiveQueryInformation(string d){}
		public virtual void parseQueryInformationPacket(Packet p)
		{
			string data = p._body.getString();
			onReceiveQueryInformation( data );
		}
		
		public virtual Packet sendQueryInformationPacket(string d)
		{
			Util.assert( d != null);
			Packet p = new Packet();
			p._head._type = (int)Protocol.QUERY_INFORMATION;
			p._body.put( d );
			return p;
		}

	
		public virtual void onReceiveAddForce(string objectkey, Point power ){}
		/// <summary>
		/// Body: object key, then a force Point.
		/// </summary>
		public virtual void parseAddForcePacket(Packet p)
		{
			string key = p._body.getString();
			Point power = p._body.getPoint();
			onReceiveAddForce( key, power );
		}
		
		public virtual Packet sendAddForcePacket(string key, Point power )
		{
			Util.assert( key != null);
			Packet p = new Packet();
			p._head._type = (int)Protocol.ADD_FORCE;
			p._body.put( key );
			p._body.put( power );
			return p;
		}

	public virtual void onReceiveAliveCheck(Int64 time){}
		/// <summary>
		/// Body: one Int64; BasicSession fills it with DateTime.Now.Ticks.
		/// </summary>
		public virtual void parseAliveCheckPacket(Packet p)
		{
			Int64 time = p._body.getInt64();
			onReceiveAliveCheck(time );
		}
		
		public virtual Packet sendAliveCheckPacket(Int64 time)
		{
			Packet p = new Packet();
			p._head._type = (int)Protocol.ALIVE_CHECK;
			p._body.put( time );
			return p;
		}
		

	public virtual void onReceiveLoadChunk(Int64 index ){}
		public virtual void parseLoadChunkPacket(Packet p)
		{
			// Body: a single Int64 chunk index.
			Int64 index = p._body.getInt64();
			onReceiveLoadChunk( index );
		}
		
		public virtual Packet sendLoadChunkPacket(Int64 index )
		{
			Packet p = new Packet();
			p._head._type = (int)Protocol.LOAD_CHUNK;
			p._body.put( index );
			return p;
		}
		

		public virtual void onReceiveLoadChunkReply(Int64 index, int result, byte[] buffer ){}
		/// <summary>
		/// Order is index, result, then the buffer, as written by sendLoadChunkReplyPacket below.
		/// </summary>
		public virtual void parseLoadChunkReplyPacket(Packet p)
		{
			Int64 index = p._body.getInt64();
			int result = p._body.getInt32();
			byte[] buffer = p._body.getBuffer();
			onReceiveLoadChunkReply( index, result, buffer );
		}
		public virtual Packet sendLoadChunkReplyPacket(Int64 index, int result, byte[] buffer )
		{
			// Built with capacity 100000, unlike the default Packet(), so it can carry chunk data.
			Packet p = new Packet(100000);
			p._head._type = (int)Protocol.LOAD_CHUNK_REPLY;
			p._body.put( index );
			p._body.put( result );
			p._body.put( buffer );
			return p;
		}


		public virtual void onReceiveSaveChunk(Int64 index, byte[] buffer ){}
		public virtual void parseSaveChunkPacket(Packet p)
		{
			Int64 index = p._body.getInt64();
			byte[] buffer = p._body.getBuffer();
			onReceiveSaveChunk( index, buffer );
		}
		public virtual Packet sendSaveChunkPacket(Int64 index, byte[] buffer )
		{
			// Same larger capacity as the load reply, because the body carries a chunk buffer.
			Packet p = new Packet(100000);
			p._head._type = (int)Protocol.SAVE_CHUNK;
			p._body.put( index );
			p._body.put( buffer );
			return p;
		}

		public virtual void onReceiveSaveChunkReply(Int64 index, int result ){}
		public virtual void parseSaveChunkReplyPacket(Packet p)
		{
			// Body: index, then an Int32 result.
			Int64 index = p._body.getInt64();
			int result = p._body.getInt32();
			onReceiveSaveChunkReply( index, result );
		}
		public virtual Packet sendSaveChunkReplyPacket(Int64 index, int result )
		{
			Packet p = new Packet();
			p._head._type = (int)Protocol.SAVE_CHUNK_REPLY;
			p._body.put( index );
			p._body.put( result );
			return p;
		}

	public void parse(Packet p)
		{
			int type = p._head._type;
			// Util.assert throws, so an unregistered type raises an exception instead of being
			// skipped.
			if( _functions.ContainsKey(type) )
			{
				ParsePacketFunction f = _functions[type];
				f( p );
			}
			else{
				Util.assert(false);
			}
		}

	
	public virtual void onReceiveSetWorld(string name, Position mapsize, Position chunksize) {}
		public virtual void parseSetWorldPacket(Packet p)
		{
			// Body: name, then six Int64 values, map x, y, z followed by chunk x, y, z, matching
			// sendSetWorldPacket.
			string name = p._body.getString();
			Position mapsize = new Position();
			Position chunksize = new Position();
			mapsize.x = p._body.getInt64();
			mapsize.y = p._body.getInt64();
			mapsize.z = p._body.getInt64();
			chunksize.x = p._body.getInt64();
			chunksize.y = p._body.getInt64();
			chunksize.z = p._body.getInt64();
			onReceiveSetWorld( name, mapsize, chunksize);
		}
		
		public virtual Packet sendSetWorldPacket(string name, Position mapsize, Position chunksize)
		{
			Util.assert(name != null);
			Packet p = new Packet();
			p._head._type = (int)Protocol.SET_WORLD;
			p._body.put( name );
			p._body.put( mapsize.x );
			p._body.put( mapsize.y );
			p._body.put( mapsize.z );
			p._body.put( chunksize.x );
			p._body.put( chunksize.y );
			p._body.put( chunksize.z );
			return p;
		}
		
	}
}
