// Stand-in for the maker's ToolBox library: Scorer<T> and its criteria.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ToolBox
{
	public interface IScorable
	{
		double ScoreValue { get; set; }
	}

	/// <summary>
	/// Each criterion gives a 0..1 value for each item that it handles; an item's ScoreValue is
	/// sum(weight · value) / sum(weight) over the criteria that handle it (unchanged when none does).
	/// </summary>
	public class Scorer<T> where T : IScorable
	{
		readonly List<Criterion> criteria = new List<Criterion>();

		public Scorer<T> AddCriterion(Criterion criterion)
		{
			criteria.Add(criterion);
			return this;
		}

		public void CalcScores(IEnumerable<T> items)
		{
			List<T> list = items.ToList();
			foreach (Criterion c in criteria)
				c.Prepare(list.Cast<object>().Where(c.Handles).ToList());
			foreach (T item in list)
			{
				double sum = 0, weights = 0;
				foreach (Criterion c in criteria.Where(c => c.Handles(item)))
				{
					sum += c.Weight * c.Value(item);
					weights += c.Weight;
				}
				if (weights > 0)
					item.ScoreValue = sum / weights;
			}
		}
	}

	public abstract class Criterion
	{
		protected Criterion(string name, double weight)
		{
			Weight = weight;
		}

		public double Weight { get; }
		/// <summary>Which items this criterion scores; null = all.</summary>
		public Func<object, bool> HandleItem { get; set; }
		/// <summary>The value of an item whose criterion value is null.</summary>
		public double ScoreForNullValue { get; set; }

		internal bool Handles(object item)
		{
			return HandleItem == null || HandleItem(item);
		}

		internal virtual void Prepare(IList<object> items)
		{
		}

		internal abstract double Value(object item);
	}

	/// <summary>true → 1, false → 0.</summary>
	public class BooleanCriterion : Criterion
	{
		public BooleanCriterion(string name, double weight) : base(name, weight)
		{
		}

		public Func<object, bool?> GetCritValue { get; set; }

		internal override double Value(object item)
		{
			bool? v = GetCritValue(item);
			return v == null ? ScoreForNullValue : v.Value ? 1 : 0;
		}
	}

	/// <summary>The value from the table; ScoreForItemNotFound for values not in it.</summary>
	public class ItemCriterion<TItem> : Criterion
	{
		readonly IDictionary<TItem, double> table;

		public ItemCriterion(string name, double weight, IDictionary<TItem, double> table) : base(name, weight)
		{
			this.table = table;
		}

		public Func<object, object> GetCritValue { get; set; }
		public double ScoreForItemNotFound { get; set; }

		internal override double Value(object item)
		{
			object v = GetCritValue(item);
			if (v == null)
				return ScoreForNullValue;
			return v is TItem key && table.TryGetValue(key, out double score) ? score : ScoreForItemNotFound;
		}
	}

	/// <summary>
	/// Places a value between a lower and an upper bound: (v − lower) / (upper − lower), clamped
	/// to 0..1, or 1 when the bounds are equal. Ascending (the constructor's flag) means larger
	/// values score higher; otherwise smaller ones do. WrkScorer: larger cover size and H/W,
	/// more original-tag matches are better (true); smaller ImageRatioDev is better (false); the
	/// date criterion is built with true and then set to Ascending = false, so older releases are better.
	/// </summary>
	public abstract class RangeCriterion : Criterion
	{
		double lower, upper;

		protected RangeCriterion(string name, double weight, bool ascending) : base(name, weight)
		{
			Ascending = ascending;
		}

		public bool Ascending { get; set; }

		protected abstract double? Raw(object item);
		/// <summary>Fixed bounds; where null, the range of the handled items' values is used.</summary>
		protected virtual double? FixedLower => null;
		protected virtual double? FixedUpper => null;

		internal override void Prepare(IList<object> items)
		{
			List<double> values = items.Select(Raw).Where(v => v.HasValue).Select(v => v.Value).ToList();
			lower = FixedLower ?? (values.Count > 0 ? values.Min() : 0);
			upper = FixedUpper ?? (values.Count > 0 ? values.Max() : 0);
		}

		internal override double Value(object item)
		{
			double? v = Raw(item);
			if (v == null)
				return ScoreForNullValue;
			if (upper <= lower)
				return 1;
			double position = Math.Max(0, Math.Min(1, (v.Value - lower) / (upper - lower)));
			return Ascending ? position : 1 - position;
		}
	}

	public class NumericCriterion : RangeCriterion
	{
		public NumericCriterion(string name, double weight, bool ascending) : base(name, weight, ascending)
		{
		}

		public Func<object, double?> GetCritValue { get; set; }
		public double? Min { get; set; }
		public double? Max { get; set; }

		protected override double? Raw(object item) => GetCritValue(item);
		protected override double? FixedLower => Min;
		protected override double? FixedUpper => Max;
	}

	public class DateCriterion : RangeCriterion
	{
		public DateCriterion(string name, double weight, bool ascending) : base(name, weight, ascending)
		{
		}

		public Func<object, DateTime?> GetCritValue { get; set; }

		protected override double? Raw(object item) => GetCritValue(item)?.Ticks;
	}
}
