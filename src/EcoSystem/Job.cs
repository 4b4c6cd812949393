using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using ALDATO.Data;

namespace ALDATO.EcoSystem
{
	/// <summary>
	/// The media items that a caller hands to ProcessWorker.ProcessJob, with the job's options.
	/// </summary>
	public class Job : IJob
	{
		private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
		private List<IMediaItem> mediaItems;

		public Job(IEnumerable<IMediaItem> mediaItems, JobOptions options = null)
		{
			this.mediaItems = mediaItems.ToList();
			Options = options ?? new JobOptions();
			JobProgress = new JobProgress();
		}

		public IEnumerable<IMediaItem> MediaItems { get { return mediaItems; } }
		public JobOptions Options { get; private set; }
		public JobProgress JobProgress { get; private set; }
		public CancellationToken CancellationToken { get { return cancellation.Token; } }

		public void Cancel()
		{
			cancellation.Cancel();
		}

		/// <summary>
		/// Keeps the first count items.
		/// </summary>
		public void LimitMediaItems(int count)
		{
			mediaItems = mediaItems.Take(Math.Max(0, count)).ToList();
		}
	}

	/// <summary>
	/// How far a job is: items to do, items done, time taken.
	/// </summary>
	public class JobProgress
	{
		private readonly Stopwatch stopwatch = new Stopwatch();
		private int itemsDone;

		public int ItemsAll { get; set; }
		public int ItemsDone { get { return itemsDone; } }
		public TimeSpan Elapsed { get { return stopwatch.Elapsed; } }

		public void Clear()
		{
			ItemsAll = 0;
			Interlocked.Exchange(ref itemsDone, 0);
			stopwatch.Reset();
		}

		public void Start()
		{
			stopwatch.Start();
		}

		public void Stop()
		{
			stopwatch.Stop();
		}

		/// <summary>
		/// Counts one finished item; safe from parallel workers.
		/// </summary>
		public void ItemDone()
		{
			Interlocked.Increment(ref itemsDone);
		}
	}
}
