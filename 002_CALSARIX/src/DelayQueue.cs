/*
 * Holds items that become available only after a per-item delay and hands them out in start-time
 * order from a blocking Dequeue. A dictionary maps each item to its entry, so enqueueing an item
 * that is already present reschedules it rather than adding a second entry. A list kept sorted by
 * start time gives the next entry due. The delayItems lock guards both collections, while waitLock
 * is used only so Enqueue can pulse a sleeping Dequeue when the earliest start time moves earlier.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;

namespace CALSARIX
{
	public class DelayQueue<T>
	{
		private Dictionary<T, DelayItem> delayItems = new Dictionary<T, DelayItem>();
		private List<DelayItem> delayItemsSortedByStarttime = new List<DelayItem>();
		private DelayItemComparer delayItemComparer = new DelayItemComparer();
		private object waitLock = new object();

		private class DelayItemComparer : IComparer<DelayItem>
		{
			public int Compare(DelayItem x, DelayItem y)
			{
				// Equal start times compare as 1, so ties never count as equal.
				int cmp = x.StartTime.CompareTo(y.StartTime);
				if (cmp == 0)
					cmp = 1;

				return cmp;
			}
		}

		private class DelayItem
		{
			private TimeSpan delay;

			internal DelayItem(T item, TimeSpan delay)
			{
				this.Item = item;
				this.delay = delay;

				SetDelay(delay);
			}

			internal void SetDelay(TimeSpan delay)
			{
				// The start time is fixed from the local clock at the moment of scheduling.
				this.StartTime = DateTime.Now + delay;
			}

			internal T Item { get; set; }

			internal DateTime StartTime { get; set; }
		}

		public void Enqueue(T item, TimeSpan delay)
		{
			DelayItem delayItem = null;
			bool needToWake = false;
			DateTime? nearestStartTime = null;

			lock (delayItems)
			{
				nearestStartTime = null;
				// The earliest start time before this change, used below to decide whether a
				// waiting Dequeue must wake.
				if (HasNearestStartTime())
					nearestStartTime = GetNearestStartTime();

				// modification
				delayItem = FindDelayItem(item);
				if (delayItem != null)
				{
					delayItemsSortedByStarttime.Remove(delayItem);
					delayItem.SetDelay(delay);
					delayItemsSortedByStarttime.Add(delayItem);
					delayItemsSortedByStarttime.Sort(delayItemComparer);
				}

				// first add
				if (delayItem == null)
				{
					delayItem = new DelayItem(item, delay);
					delayItems[item] = delayItem;
					delayItemsSortedByStarttime.Add(delayItem);
					delayItemsSortedByStarttime.Sort(delayItemComparer);

					needToWake = true;
				}

				// Example: if the earliest item is due in 5 s and this item is rescheduled to 1 s,
				// the sleeper is woken to shorten its wait. A reschedule to 10 s leaves it
				// sleeping.
				if (nearestStartTime.HasValue)
				{
					if (delayItem.StartTime < nearestStartTime)
						needToWake = true;
				}
			}

			if (needToWake)
			{
				lock (waitLock)
				{
					Monitor.Pulse(waitLock);
				}
			}
		}

		public void Remove(T item)
		{
			lock (delayItems)
			{
				DelayItem delayItem = FindDelayItem(item);
				if (delayItem != null)
					RemoveDelayItem(delayItem);
			}
		}

		private DelayItem FindDelayItem(T item)
		{
			if (!delayItems.ContainsKey(item))
				return null;
			else
				return delayItems[item];
		}

		/// <summary>
		/// Blocks until an item's start time has passed, then removes and returns it. Each pass
		/// first tries under the data lock. It then sleeps on waitLock, without limit while the
		/// queue is empty or until the earliest start time otherwise. A pulse from Enqueue ends the
		/// sleep early and the loop checks again.
		/// </summary>
		public T Dequeue()
		{
			DateTime? nearestStartTime = null;

			T outItem;
			while (true)
			{
				nearestStartTime = null;

				lock (delayItems)
				{
					if (DoDequeue(out outItem))
						return outItem;

					if (HasNearestStartTime())
						nearestStartTime = GetNearestStartTime();
				}

				DateTime now = DateTime.Now;
				lock (waitLock)
				{
					if (delayItems.Count == 0)
						Monitor.Wait(waitLock);
					else if (nearestStartTime != null && now < nearestStartTime)
						Monitor.Wait(waitLock, nearestStartTime.Value - now);
				}
			}
		}

		/// <summary>
		/// Checks if there is at least one item in queue
		/// </summary>
		private bool HasNearestStartTime()
		{
			return !(delayItemsSortedByStarttime.Count == 0);
		}

		/// <summary>
		/// Gets (peek) start time of nearest item in queue
		/// </summary>
		private DateTime GetNearestStartTime()
		{
			return delayItemsSortedByStarttime.First().StartTime;
		}

		/// <summary>
		/// Removes the item with nearest start time if that time has passed
		/// </summary>
		/// <param name="outItem">Output element or default if no element is due</param>
		/// <returns>True if element was got</returns>
		private bool DoDequeue(out T outItem)
		{
			if (delayItemsSortedByStarttime.Count == 0)
			{
				outItem = default(T);
				return false;
			}
			else
			{
				DelayItem delayItem = delayItemsSortedByStarttime.First();
				// Only the first entry is checked, because the list is sorted by start time.
				if (delayItem.StartTime < DateTime.Now)
				{
					RemoveDelayItem(delayItem);
					outItem = delayItem.Item;
					return true;
				}
				else
				{
					outItem = default(T);
					return false;
				}
			}
		}

		private void RemoveDelayItem(DelayItem delayItem)
		{
			delayItems.Remove(delayItem.Item);
			delayItemsSortedByStarttime.Remove(delayItem);
		}

		private static DateTime MinDateTime(DateTime d1, DateTime d2)
		{
			if (d1 > d2)
				return d2;
			else if (d1 < d2)
				return d1;
			else
				return d1;
		}
	}
}
