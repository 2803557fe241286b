/*
 * Wraps a Queue<T> behind a lock on that queue, with a stop flag checked both before and inside
 * the lock. Once stopped, Enqueue returns false, Dequeue returns default(T), Count returns -1 and
 * Clear does nothing. Dequeue does not wait: it calls Queue.Dequeue, which throws on an empty
 * queue.
 */
using System.Collections.Generic;
using System.Threading;

namespace QuaneVex.DataTypes
{
	public class ThreadedQueue<T>
	{
		readonly Queue<T> _queue = new Queue<T>();

		bool _stopped;

		public bool Enqueue (T item)
		{
			if (_stopped)
				return false;

			lock (this._queue) {
				if (_stopped)
					return false;

				_queue.Enqueue (item);
				Monitor.Pulse (this._queue);
			}

			return true;
		}
	
		public T Dequeue ()
		{
			if (_stopped)
				return default(T);

			lock (this._queue) {
				if (_stopped)
					return default(T);

				return _queue.Dequeue ();
			}
		}

		public void Stop ()
		{
			if (_stopped)
				return;

			lock (this._queue) {
				if (_stopped)
					return;

				_stopped = true;
				Monitor.PulseAll (this._queue);
			}
		}

		public void Clear ()
		{
			if (_stopped)
				return;

			lock (this._queue) {
				if (_stopped)
					return;
				_queue.Clear ();
			}
		}

		public int Count {
			get {
				if (_stopped)
					return -1;

				lock (this._queue) {
					if (_stopped)
						return -1;

					return _queue.Count;
				}
			}
		}
	}
}
