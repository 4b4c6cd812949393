// Stand-in for the maker's ToolBox and Ixrolia.REST libraries: the connection dispatchers and the ConnectionLimiter that listens to them.
using System;
using System.Collections.Generic;
using System.Threading;

namespace ToolBox
{
	public class ConnectionEventArgs : EventArgs
	{
		public long Id { get; internal set; }
		public CancellationToken CancellationToken { get; internal set; }
	}

	/// <summary>One dispatcher's events; the two public dispatchers each hold one.</summary>
	internal class ConnectionEvents
	{
		static long lastId;

		internal static long NewId()
		{
			return Interlocked.Increment(ref lastId);
		}

		internal event EventHandler<ConnectionEventArgs> Starting;
		internal event EventHandler<ConnectionEventArgs> Done;

		internal void RaiseStarting(long id, CancellationToken ct)
		{
			Starting?.Invoke(null, new ConnectionEventArgs { Id = id, CancellationToken = ct });
		}

		internal void RaiseDone(long id)
		{
			Done?.Invoke(null, new ConnectionEventArgs { Id = id });
		}
	}

	public static class ConnectionLimiterDispatcher
	{
		internal static readonly ConnectionEvents Events = new ConnectionEvents();

		public static event EventHandler<ConnectionEventArgs> ConnectionStarting { add { Events.Starting += value; } remove { Events.Starting -= value; } }
		public static event EventHandler<ConnectionEventArgs> ConnectionDone { add { Events.Done += value; } remove { Events.Done -= value; } }

		/// <summary>Announces a connection (the handlers may block until it may go) and returns its id.</summary>
		public static long StartConnection(CancellationToken ct)
		{
			long id = ConnectionEvents.NewId();
			Events.RaiseStarting(id, ct);
			return id;
		}

		public static void StopConnection(long id, long? bytes)
		{
			Events.RaiseDone(id);
		}
	}

	/// <summary>
	/// Lets at most ConcurrentConnections connections run at once; StartConnection blocks until a
	/// slot is free. Slots are counted by connection id, so a connection announced through both
	/// dispatchers holds one slot.
	/// </summary>
	public static class ConnectionLimiter
	{
		static readonly object sync = new object();
		static readonly HashSet<long> active = new HashSet<long>();
		static int concurrentConnections = 8;

		public static int ConcurrentConnections
		{
			get { return concurrentConnections; }
			set
			{
				lock (sync)
				{
					concurrentConnections = value;
					Monitor.PulseAll(sync);
				}
			}
		}

		public static int CurrentConnections
		{
			get { lock (sync) return active.Count; }
		}

		public static void StartConnection(object sender, ConnectionEventArgs e)
		{
			lock (sync)
			{
				if (active.Contains(e.Id))
					return;
				while (active.Count >= concurrentConnections)
				{
					e.CancellationToken.ThrowIfCancellationRequested();
					Monitor.Wait(sync, 100);
				}
				active.Add(e.Id);
			}
		}

		public static void StopConnection(object sender, ConnectionEventArgs e)
		{
			lock (sync)
			{
				if (active.Remove(e.Id))
					Monitor.PulseAll(sync);
			}
		}
	}
}

namespace Ixrolia.REST.ToolBox
{
	using System;
	using global::ToolBox;

	/// <summary>The REST library's own dispatcher; every HTTP request raises it beside ToolBox's, with the same id.</summary>
	public static class ConnectionLimiterDispatcher
	{
		internal static readonly ConnectionEvents Events = new ConnectionEvents();

		public static event EventHandler<ConnectionEventArgs> ConnectionStarting { add { Events.Starting += value; } remove { Events.Starting -= value; } }
		public static event EventHandler<ConnectionEventArgs> ConnectionDone { add { Events.Done += value; } remove { Events.Done -= value; } }
	}
}
