using System;
using System.Collections.Generic;
using System.Threading;

namespace Jaltavia.EditVoicepack.DomainModel.Gvp.GvpGenerators
{
	/// <summary>
	/// A concurrent work queue that where the priority queues are partitioned so that each work item is only processed
	/// (and stored) once, but no one partition can starve other partitions out of processing time.  The total number of
	/// threads is determined by the number of processors with two threads per processor.
	/// </summary>
	internal class ConcurrentWorkQueue
	{
		/// <summary>
		/// The static constructor runs once, on first use of the class, so the worker threads start
		/// only when the queue is first touched. With 4 processors this starts 8 threads.
		/// </summary>
		static ConcurrentWorkQueue()
		{
			for (int i = 0; i < Environment.ProcessorCount*2; i++)
			{
				new Thread(Run)
					{
						Priority = ThreadPriority.Lowest, 
						IsBackground = true,
						Name = "WaveFileCalculator_" + i
					}.Start();
			}
		}

		/// <summary>
		/// Enqueues an action in the queue and queue partition specified.
		/// </summary>
		/// <param name="partitionKey">Identifies which partition to put the action and order it within the partition
		/// using the orderKey parameter.</param>
		/// <param name="orderKey">Identifies the order of this action within the partition queue.</param>
		/// <param name="action">The action to enqueue.  It returns a bool to indicate whether or not is was completed.
		/// The return value is only meaningful when an action was obtained from the queue.  If an action was obtained
		/// from the queue its return value indicates whether is was completed.  If it was not completed then the action
		/// will be re-queued at a lower priority.</param>
		public static void Enqueue(string partitionKey, string orderKey, Func<bool> action)
		{
			lock (lockObject)
			{
				FibonacciHeap<string, Func<bool>> workQueue;
				if (!workQueues.TryGetValue(partitionKey, out workQueue))
				{
					workQueue = new FibonacciHeap<string, Func<bool>>();
					workQueues.Add(partitionKey, workQueue);
					// Partitions are never removed, so the round-robin list only grows and keeps
					// the order in which keys first appeared.
					partitionKeys.Add(partitionKey);
				}
				workQueue.Push(orderKey, action);
				// The event stays set until a worker finds every partition empty, so all waiting
				// workers wake, not just one.
				dataAvailableEvent.Set();
			}
		}

		private static readonly ManualResetEvent dataAvailableEvent = new ManualResetEvent(false);
		private static readonly object lockObject = new object();
		private static int nextPartitionIndex;
		private static readonly List<string> partitionKeys = new List<string>();
		private static readonly Dictionary<string, FibonacciHeap<string, Func<bool>>> workQueues = new Dictionary<string, FibonacciHeap<string, Func<bool>>>();

		private static void Run()
		{
			while (true)
			{
				try
				{
					// The timeout bounds the wait: a worker checks for work at least once a second
					// even if no Set reaches it.
					dataAvailableEvent.WaitOne(1000); // Wake up every second to check for work.
					Func<bool> action;
					string partitionKey = null;
					lock (lockObject)
					{
						if (partitionKeys.Count == 0)
						{
							// Resetting makes idle workers block on the event instead of spinning
							// through the lock.
							dataAvailableEvent.Reset();
							continue;
						}

						// Find the next queue to process, alternating between partitions each time work is done.
						FibonacciHeap<string, Func<bool>> workQueue = null;
						bool foundNonEmptyQueue = false;
						for (int index = 0; index < partitionKeys.Count; index++)
						{
							// The scan starts just after the partition served last.
							// nextPartitionIndex may equal the list count, which the modulo wraps to
							// 0. Example: 3 partitions, next index 3, index 0 gives offset 0.
							int offset = (index + nextPartitionIndex)%partitionKeys.Count;
							partitionKey = partitionKeys[offset];
							workQueue = workQueues[partitionKey];
							if (workQueue.Count > 0)
							{
								// The next scan begins after this partition, so one busy partition
								// cannot take every turn while others have work.
								nextPartitionIndex = offset + 1;
								foundNonEmptyQueue = true;
								break;
							}
						}
						if (!foundNonEmptyQueue)
						{
							dataAvailableEvent.Reset();
							continue;
						}

						action = workQueue.Pop().Value;
					}
					// The action runs outside the lock so other workers can dequeue and enqueue
					// while it runs.
					bool result = action();
					if (!result)
					{
						// Add the action back on the queue at a lower priority.
						lock (lockObject)
						{
							// The lock is re-entrant, so Enqueue can take it again here. The
							// action goes back under the order key "ZZZ" and runs after items
							// whose order keys compare lower.
							Enqueue(partitionKey, "ZZZ", action);
						}
					}
				}
				catch (ThreadAbortException)
				{
				}
				catch (Exception ex)
				{
					Telemetry.TrackException(ex);
				}
			}
		}

		/// <summary>
		/// A specialized type of minimum priority queue that does not support merging.  It is also trimmed down in size
		/// for the minimum necessary implementation for the queue used within this class.
		/// </summary>
		public sealed class FibonacciHeap<TKey, TValue>
		{
			private int count;
			private Node min;
			private readonly List<Node> root = new List<Node>();

			/// <summary>
			/// Gets the number of nodes currently in the queue.
			/// </summary>
			public int Count
			{
				get { return count; }
			}

			/// <summary>
			/// Peek at the minimum queued item without popping it from the queue.
			/// </summary>
			public KeyValuePair<TKey, TValue> Peek()
			{
				if (min == null)
				{
					throw new InvalidOperationException();
				}
				return new KeyValuePair<TKey, TValue>(min.Key, min.Value);
			}

		  /// <summary>
			/// Returns the minimum element in the queue and removes it from the queue.
			/// </summary>
			public KeyValuePair<TKey, TValue> Pop()
			{
				if (min == null)
				{
					throw new InvalidOperationException();
				}
				Node minimum = ExtractMin();
				return new KeyValuePair<TKey, TValue>(minimum.Key, minimum.Value);
			}

			/// <summary>
			/// Pushes an item onto the queue.
			/// </summary>
			public void Push(TKey key, TValue value)
			{
				Insert(new Node { Key = key, Value = value });
			}

			private class Node
			{
				public TKey Key;
				public bool Mark;
				public Node Parent;
				public TValue Value;

				public List<Node> Children = new List<Node>();

				public void AddChild(Node child)
				{
					child.Parent = this;
					Children.Add(child);
				}

				public override string ToString()
				{
					return string.Format("({0},{1})", Key, Value);
				}
			}

			/// <summary>
			/// Restructures the root list of the queue by linking trees of equal degree, for faster minimum and pop operations.
			/// </summary>
			private void Consolidate()
			{
				Node[] a = new Node[UpperBound()];
				for (int i = 0; i < root.Count; i++)
				{
					Node w = root[i];
					Node x = w;
					int d = x.Children.Count;
					while (a[d] != null)
					{
						Node y = a[d];
						if (Comparer<TKey>.Default.Compare(x.Key, y.Key) > 0)
						{
							Node t = x; // swapping x and y
							x = y;
							y = t;
						}
						root.Remove(y);
						// Each merge removes a root from the list, so the index steps back to stay
						// on the same logical position.
						i--;
						x.AddChild(y);
						y.Mark = false;
						a[d] = null; // delete entry
						d++;
					}
					a[d] = x;
				}
				min = null;
				for (int i = 0; i < a.Length; i++)
				{
					Node node = a[i];
					if (node != null)
					{
						if (min == null)
						{
							// The root list is rebuilt only from the surviving entries in the
							// degree table.
							root.Clear();
							min = node;
						}
						else
						{
							if (Comparer<TKey>.Default.Compare(node.Key, min.Key) < 0)
							{
								min = node;
							}
						}
						root.Add(node);
					}
				}
			}

			private Node ExtractMin()
			{
				Node old = min;
				if (old == null)
				{
					return null;
				}
				foreach (Node x in old.Children)
				{
					x.Parent = null;
					root.Add(x);
				}
				root.Remove(old);
				if (root.Count == 0)
				{
					min = null;
				}
				else
				{
					// The first root is only a provisional minimum; Consolidate recomputes min
					// from the merged roots.
					min = root[0];
					Consolidate();
				}
				// Consolidate runs before this decrement, so UpperBound still sees the count that
				// includes the popped node.
				count--;
				return old;
			}

			private void Insert(Node node)
			{
				count++;
				root.Add(node);
				if (min == null)
				{
					min = node;
					return;
				}
				if (Comparer<TKey>.Default.Compare(node.Key, min.Key) < 0)
				{
					min = node;
				}
			}

			private int UpperBound()
			{
				// The table size is floor(log base phi of count) + 1. For count 10, log is about
				// 4.78, giving 5 slots. A count of 1 gives 0 + 1 = 1 slot.
				return (Int32)Math.Floor(Math.Log(count, (1 + Math.Sqrt(5))/2)) + 1;
			}
		}
	}
}
