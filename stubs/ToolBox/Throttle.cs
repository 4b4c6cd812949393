// Stand-in for the maker's ToolBox library: Throttle, a limit on concurrent and per-second starts.
using System;
using System.Diagnostics;
using System.Threading;

namespace ToolBox
{
	public class Throttle
	{
		static readonly Stopwatch Clock = Stopwatch.StartNew();

		readonly object sync = new object();
		readonly int? maxConcurrent;
		readonly double intervalSeconds;
		readonly int timeout;
		int running;
		double nextStart;

		/// <param name="maxConcurrent">callers inside at once; null = unlimited</param>
		/// <param name="perSecond">starts per second, spread evenly; 0 or less = unlimited</param>
		/// <param name="name">label for logs</param>
		/// <param name="timeout">milliseconds that WaitOne may wait before it throws TimeoutException; -1 = forever</param>
		/// <param name="minSpacing">smallest gap in seconds between two starts, whatever the rate</param>
		public Throttle(int? maxConcurrent, double perSecond, string name = null, int timeout = -1, double minSpacing = 0.05)
		{
			this.maxConcurrent = maxConcurrent;
			this.intervalSeconds = Math.Max(perSecond > 0 ? 1d / perSecond : 0d, minSpacing);
			this.timeout = timeout;
			Name = name;
		}

		public string Name { get; }

		public void WaitOne()
		{
			double started = Clock.Elapsed.TotalSeconds;
			lock (sync)
			{
				while (true)
				{
					double now = Clock.Elapsed.TotalSeconds;
					int waitMs = Timeout.Infinite;
					if (maxConcurrent == null || running < maxConcurrent.Value)
					{
						if (now >= nextStart)
						{
							running++;
							nextStart = now + intervalSeconds;
							return;
						}
						waitMs = (int)Math.Ceiling((nextStart - now) * 1000);
					}
					if (timeout >= 0)
					{
						int left = timeout - (int)((now - started) * 1000);
						if (left <= 0)
							throw new TimeoutException(string.Format("Throttle '{0}': no slot within {1} ms.", Name, timeout));
						waitMs = waitMs == Timeout.Infinite ? left : Math.Min(waitMs, left);
					}
					Monitor.Wait(sync, waitMs);
				}
			}
		}

		public void Release()
		{
			lock (sync)
			{
				if (running > 0)
					running--;
				Monitor.PulseAll(sync);
			}
		}
	}
}
