/*
 * QueueMessage is a unit of work whose process method runs on whatever thread pops it, and Queue
 * is a locked FIFO that hands such messages from callback threads to one worker loop. Producers
 * call push and consumers call pop with a timeout; the two AutoResetEvents let a consumer wait for
 * a new item and let a blocked producer wake when an item is taken. The size limit is soft: push
 * waits at most the given time and then enqueues anyway.
 */
using System;
using System.Threading;

namespace ObleNix{
	
	public class QueueMessage{
		
		public virtual void process( ) {}
		
	}
	
	public class Queue{

		public System.Collections.Queue _queue = new System.Collections.Queue();
		public AutoResetEvent _event = new AutoResetEvent(false);
		public AutoResetEvent _queueEvent = new AutoResetEvent(false);
		public int _maxQueue = 10;
		
		public Queue()
		{
		}
		
		public void push(QueueMessage m, int milli)
		{
			bool overflow = false;
			lock(_queue){
				// The wait starts only when more than _maxQueue items are queued; with the default
				// 10, the push that finds 11 items waits.
				if( _maxQueue < _queue.Count  )
				{
					overflow = true;
				}
			}
			
			if( overflow )
			{
				// After a signal or a timeout the message is enqueued regardless, so the queue can
				// grow past _maxQueue.
				_event.WaitOne(TimeSpan.FromMilliseconds(milli));
			}

			lock(_queue){
				_queue.Enqueue(m);
			}
			
			_queueEvent.Set();

		}
		
		public QueueMessage pop(int milliseconds)
		{
			bool ok = false;
			
			lock(_queue){
				if( 0 < _queue.Count )
				{
					ok = true;
				}
			}
			
			if( !ok )
			{
				// WaitOne returns false on timeout, in which case pop returns null.
				ok = _queueEvent.WaitOne(TimeSpan.FromMilliseconds(milliseconds));
			}
			
			if( ok )
			{
				QueueMessage m = null;
				lock(_queue){
					// Rechecked under the lock because another consumer may have taken the item,
					// so a signalled wait can still return null.
					if( 0 < _queue.Count )
					{
						Util.assert(0<_queue.Count);
						m = (QueueMessage)_queue.Dequeue();
					}
				}
				
				if( m != null )
				{
					// Releases one producer that may be waiting in push.
					_event.Set();
					return m;
				}
			}
			
			return null;
		}
		
		public int getCount()
		{
			int c;
			lock(_queue){
				c = _queue.Count;
			}
			return c;
		}
		
		public void clearQueue()
		{
			int c = 0;
			
			lock(_queue)
			{
				c = _queue.Count;
			}
			
			// Pops only the count seen at the start, with no waiting; items pushed meanwhile can
			// remain.
			for(int i=0; i<c; ++i)
			{
				pop(0);
			}
		}
	}
}
