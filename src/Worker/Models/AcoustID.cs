using System;
using System.Collections.Generic;

namespace ALDATO.Worker.AcoustID
{
	/// <summary>
	/// The answer of the AcoustID v2 lookup (XML) with meta releasegroups, tracks and artists.
	/// </summary>
	public class Response
	{
		public string status { get; set; }
		public Error error { get; set; }
		/// <summary>
		/// Empty, not null, in an error answer (which has no results element).
		/// </summary>
		public List<Result> results { get; set; } = new List<Result>();

		/// <summary>
		/// Sets each release's _ReleaseGroup to the release group that holds it.
		/// </summary>
		public void LinkReleaseGroups()
		{
			if (results == null)
				return;
			foreach (var result in results)
				foreach (var recording in result.recordings ?? new List<Recording>())
					foreach (var releaseGroup in recording.releasegroups ?? new List<ReleaseGroup>())
						foreach (var release in releaseGroup.releases ?? new List<Release>())
							release.LinkReleaseGroup(releaseGroup);
		}
	}

	public class Error
	{
		public string message { get; set; }
	}

	public class Result
	{
		public string id { get; set; }
		public decimal score { get; set; }
		public List<Recording> recordings { get; set; }
	}

	public class Recording
	{
		public string title { get; set; }
		public List<ReleaseGroup> releasegroups { get; set; }
	}

	public class ReleaseGroup
	{
		public string type { get; set; }
		public string title { get; set; }
		public List<Release> releases { get; set; }
	}

	public class Release
	{
		private ReleaseGroup releaseGroup;

		public string id { get; set; }
		public string title { get; set; }
		public string country { get; set; }
		public ReleaseDate date { get; set; }
		public List<Artist> artists { get; set; }
		public List<Medium> mediums { get; set; }

		/// <summary>
		/// The release group that holds this release; not part of the answer (see
		/// Response.LinkReleaseGroups).
		/// </summary>
		public ReleaseGroup _ReleaseGroup
		{
			get { return releaseGroup; }
		}

		internal void LinkReleaseGroup(ReleaseGroup releaseGroup)
		{
			this.releaseGroup = releaseGroup;
		}
	}

	public class ReleaseDate
	{
		public int? year { get; set; }
		public int? month { get; set; }
		public int? day { get; set; }

		/// <summary>
		/// The date with a missing month or day taken as the first; null without a valid year.
		/// </summary>
		public DateTime? date
		{
			get
			{
				if (year == null || year < 1 || year > 9999)
					return null;
				int m = month >= 1 && month <= 12 ? month.Value : 1;
				int d = day >= 1 && day <= DateTime.DaysInMonth(year.Value, m) ? day.Value : 1;
				return new DateTime(year.Value, m, d);
			}
		}
	}

	public class Medium
	{
		public int? track_count { get; set; }
		public List<Track> tracks { get; set; }
	}

	public class Track
	{
		public int? position { get; set; }
		public string title { get; set; }
		public List<Artist> artists { get; set; }
	}

	public class Artist
	{
		public string name { get; set; }
	}
}
