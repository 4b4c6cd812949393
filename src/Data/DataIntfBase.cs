using System.Collections.Generic;
using System.Linq;

namespace ALDATO.Data
{
	/// <summary>
	/// A data object that links to other data objects. Links go one way; callers that need both
	/// directions add both.
	/// </summary>
	public interface IDataIntfBase
	{
		void AddDataIntf(IDataIntfBase dataIntf);
		/// <summary>
		/// The object itself when it is a T, else the first linked T; with recursive the links of
		/// the links are searched too, nearest first. Null when there is none.
		/// </summary>
		T GetDataIntf<T>(bool recursive = false) where T : class;
		IEnumerable<T> GetDataIntfs<T>() where T : class;
		IEnumerable<IUID> GetUIDIntfs(string uidType);
	}

	public class DataIntfBase : IDataIntfBase
	{
		protected readonly List<IDataIntfBase> dataIntfs = new List<IDataIntfBase>();

		/// <summary>
		/// Null and objects already linked are ignored.
		/// </summary>
		public void AddDataIntf(IDataIntfBase dataIntf)
		{
			if (dataIntf == null)
				return;
			lock (dataIntfs)
			{
				if (!dataIntfs.Any(e => ReferenceEquals(e, dataIntf)))
					dataIntfs.Add(dataIntf);
			}
		}

		protected IDataIntfBase[] Links()
		{
			lock (dataIntfs)
			{
				return dataIntfs.ToArray();
			}
		}

		public T GetDataIntf<T>(bool recursive = false) where T : class
		{
			if (this is T)
				return this as T;

			var visited = new HashSet<IDataIntfBase>(new ReferenceComparer()) { this };
			var level = Links();
			while (level.Length > 0)
			{
				var found = level.OfType<T>().FirstOrDefault();
				if (found != null || !recursive)
					return found;
				level = level.Where(visited.Add).OfType<DataIntfBase>().SelectMany(e => e.Links()).Where(e => !visited.Contains(e)).ToArray();
			}
			return null;
		}

		/// <summary>
		/// A snapshot of the linked objects of type T, so callers may add links while they iterate.
		/// </summary>
		public IEnumerable<T> GetDataIntfs<T>() where T : class
		{
			return Links().OfType<T>().ToArray();
		}

		public IEnumerable<IUID> GetUIDIntfs(string uidType)
		{
			return GetDataIntfs<IUID>().Where(e => e.Type == uidType).ToArray();
		}

		/// <summary>
		/// Removes the links for which keep answers false.
		/// </summary>
		protected void RemoveDataIntfs(System.Func<IDataIntfBase, bool> keep)
		{
			lock (dataIntfs)
			{
				dataIntfs.RemoveAll(e => !keep(e));
			}
		}

		class ReferenceComparer : IEqualityComparer<IDataIntfBase>
		{
			public bool Equals(IDataIntfBase x, IDataIntfBase y) { return ReferenceEquals(x, y); }
			public int GetHashCode(IDataIntfBase obj) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj); }
		}
	}
}
