/*
 * Small data objects that hang in the link graph of a media item: service ids that compare by type
 * and value, web links to a proposal's page, cover hints that take their score from a linked
 * release, errors that wrap an exception, and the path of a file medium.
 */
using System;
using ALDATO.EcoSystem;

namespace ALDATO.Data
{
	/// <summary>
	/// An id of a service (see WellKnownUIDs); equal by type and value.
	/// </summary>
	public interface IUID : IDataIntfBase
	{
		string Type { get; }
		string Value { get; }
	}

	public class UID : DataIntfBase, IUID
	{
		public UID(string type, string value)
		{
			Type = type;
			Value = value;
		}

		public string Type { get; private set; }
		public string Value { get; private set; }

		/// <summary>
		/// Any IUID with the same type and value counts as equal, so Distinct and GroupBy over ids
		/// gathered from several tracks merge duplicates, as AlbumItem does.
		/// </summary>
		public override bool Equals(object obj)
		{
			var other = obj as IUID;
			return other != null && other.Type == Type && other.Value == Value;
		}

		public override int GetHashCode()
		{
			// Null parts hash as empty strings, so ids with a null type or value still hash
			// without throwing.
			return (Type ?? string.Empty).GetHashCode() ^ (Value ?? string.Empty).GetHashCode();
		}
	}

	/// <summary>
	/// A link to the page a proposal came from.
	/// </summary>
	public class WebLink : DataIntfBase
	{
		public WebLink()
		{
		}

		public WebLink(InfoSource source, string url, bool visible, bool navigationAllowed = false)
		{
			Source = source;
			Url = url;
			Visible = visible;
			NavigationAllowed = navigationAllowed;
		}

		public InfoSource Source { get; set; }
		public string Url { get; set; }
		public bool Visible { get; set; }
		public bool NavigationAllowed { get; set; }
	}

	/// <summary>
	/// Where a cover may be found (see WellKnownCoverHintTypes), scored by its linked release.
	/// </summary>
	public interface ICoverArtHint : IDataIntfBase
	{
		string Type { get; set; }
		string Url { get; set; }
		string Value { get; set; }
		double Score { get; }
	}

	public class CoverArtHint : DataIntfBase, ICoverArtHint
	{
		public string Type { get; set; }
		public string Url { get; set; }
		public string Value { get; set; }

		public double Score
		{
			get
			{
				// Only a directly linked release counts; without one the score is 0.
				var scoreRelease = GetDataIntf<IScoreRelease>();
				return scoreRelease == null ? 0 : scoreRelease.ScoreValue;
			}
		}
	}

	public interface IError : IDataIntfBase
	{
		string Message { get; }
		Exception Exception { get; }
	}

	public class Error : DataIntfBase, IError
	{
		public Error(Exception exception)
		{
			Exception = exception;
		}

		public Exception Exception { get; private set; }
		public string Message { get { return Exception.Message; } }
	}

	public interface IMediaFile : IDataIntfBase
	{
		string FilePath { get; }
	}
}
