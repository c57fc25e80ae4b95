using System;
using System.Threading;
using log4net;

namespace CALSARIX
{
	/// <summary>
	/// <code>DelayThread</code> accepts items of type T and processes it in separate thread. Uses feature of <code>DelayQueue</code>.
	/// <example>
	/// For example, code below will print "<code>CALSARIX.DelayThread<String> != hello</code>" after 1.5 seconds.
	/// <code>
	/// DelayThread&lt;String> delayThread = new DelayThread&lt;String> (item => log("CALSARIX.DelayThread<String> != " + item));
	/// delayThread.Enqueue ("hello", TimeSpan.FromSeconds (1.5));
	/// </code>
	/// </example>
	/// </summary>
	/// <typeparam name="T">type of elements passed</typeparam>
	public class DelayThread<T>
	{
		private static readonly ILog logger = LogManager.GetLogger ("DelayThread");

		DelayQueue<T> delayQueue = new DelayQueue<T>();

		private Action<T> action;

		private Thread thread;

		private bool shutdown;

		/// <summary>
		/// Initializes a new instance of the <see cref="CALSARIX.DelayThread"/> class.
		/// </summary>
		/// <param name="action">callback</param>
		public DelayThread(Action<T> action)
		{
			this.action = action;
		}

		/// <summary>
		/// Enqueue the specified item and delay.
		/// </summary>
		/// <param name="item">item.</param>
		/// <param name="delay">delay.</param>
		public void Enqueue(T item, TimeSpan delay)
		{
			delayQueue.Enqueue (item, delay);
		}

		/// <summary>
		/// Remove the specified item.
		/// </summary>
		/// <param name="item">item.</param>
		public void Remove (T item)
		{
			delayQueue.Remove (item);
		}

		/// <summary>
		/// Start this delay thread.
		/// </summary>
		public void Start() 
		{
			if (thread != null) {
				logger.Warn ("Start: already started");
				return;
			}
			logger.Debug ("Start");
			shutdown = false;
			thread = new Thread(
				() =>
				{
					try
					{
						while (!shutdown)
						{
							T item = delayQueue.Dequeue();
							if (shutdown) {
								break;
							}
							try
							{
								action(item);
							}
							catch (Exception e)
							{
								logger.Warn ("Thread: exception is occurred while processing an item", e);
							}
						}
					}
					catch (ThreadInterruptedException)
					{
						// ignored
					}
				});
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>
		/// Stop this delay thread.
		/// </summary>
		public void Stop()
		{   		
			if (thread == null) {
				logger.Warn ("Stop: already stopped");
				return;
			}
			shutdown = true;
			thread.Interrupt();
			thread = null;
		}
	}
}
