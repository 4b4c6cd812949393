using System;
using System.Linq;
using ALDATO.EcoSystem;

namespace ALDATO.Data
{
	public interface IScore : IDataIntfBase, ToolBox.IScorable
	{
	}

	/// <summary>
	/// The facts of a release that the scorer weighs.
	/// </summary>
	public interface IScoreRelease : IScore
	{
		bool IsOriginal { get; set; }
		bool? IsArtistSame { get; set; }
		ReleaseType? Type { get; set; }
		string Country { get; set; }
		DateTime? Date { get; set; }
		double? OriginalTagMatches { get; set; }
		void FillOriginalTagMatches(ITagProposal originalTag, string artist, string title);
	}

	/// <summary>
	/// A release's facts together with the facts of the picture proposed for it.
	/// </summary>
	public interface IScoreResult : IScoreRelease
	{
		InfoSource? ImageSource { get; set; }
		int? ImageSize { get; set; }
		double? ImageHW { get; set; }
		double? ImageRatioDev { get; set; }
	}

	public class ScoreRelease : DataIntfBase, IScoreRelease
	{
		public double ScoreValue { get; set; }
		public bool IsOriginal { get; set; }
		public bool? IsArtistSame { get; set; }
		public ReleaseType? Type { get; set; }
		public string Country { get; set; }
		public DateTime? Date { get; set; }
		public double? OriginalTagMatches { get; set; }

		/// <summary>
		/// The share of artist and title that equal the original tag's (case and outer blanks
		/// ignored); null without an original tag or when the original has neither.
		/// </summary>
		public void FillOriginalTagMatches(ITagProposal originalTag, string artist, string title)
		{
			OriginalTagMatches = null;
			if (originalTag == null)
				return;
			var pairs = new[] { Tuple.Create(originalTag.Artist, artist), Tuple.Create(originalTag.Title, title) }
				.Where(e => !string.IsNullOrWhiteSpace(e.Item1)).ToArray();
			if (pairs.Length > 0)
				OriginalTagMatches = pairs.Count(e => string.Equals(e.Item1.Trim(), (e.Item2 ?? string.Empty).Trim(), StringComparison.InvariantCultureIgnoreCase)) / (double)pairs.Length;
		}
	}

	public class ScoreResult : ScoreRelease, IScoreResult
	{
		public InfoSource? ImageSource { get; set; }
		public int? ImageSize { get; set; }
		public double? ImageHW { get; set; }
		public double? ImageRatioDev { get; set; }

		/// <summary>
		/// A copy of the facts and the score (not the links).
		/// </summary>
		public static ScoreResult FromScoreResult(IScoreResult source)
		{
			return new ScoreResult
			{
				ScoreValue = source.ScoreValue,
				IsOriginal = source.IsOriginal,
				IsArtistSame = source.IsArtistSame,
				Type = source.Type,
				Country = source.Country,
				Date = source.Date,
				OriginalTagMatches = source.OriginalTagMatches,
				ImageSource = source.ImageSource,
				ImageSize = source.ImageSize,
				ImageHW = source.ImageHW,
				ImageRatioDev = source.ImageRatioDev
			};
		}
	}

	/// <summary>
	/// One proposal to the user: a tag proposal, a picture proposal and their score.
	/// </summary>
	public interface IResult : IDataIntfBase
	{
		ITagProposal _TagProposal { get; }
		IPictureProposal _PictureProposal { get; }
		IScoreResult _ScoreResult { get; }
		/// <summary>
		/// The AcoustID result id that the tag proposal came from, or null.
		/// </summary>
		string GetAccoustID();
	}

	public class Result : DataIntfBase, IResult
	{
		public ITagProposal _TagProposal { get { return GetDataIntf<ITagProposal>(); } }
		public IPictureProposal _PictureProposal { get { return GetDataIntf<IPictureProposal>(); } }
		public IScoreResult _ScoreResult { get { return GetDataIntf<IScoreResult>(); } }

		public string GetAccoustID()
		{
			var tagProposal = _TagProposal;
			var uid = tagProposal == null ? null : tagProposal.GetUIDIntfs(WellKnownUIDs.AcoustID).FirstOrDefault();
			return uid == null ? null : uid.Value;
		}
	}
}
