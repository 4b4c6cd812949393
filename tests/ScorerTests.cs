/*
 * Tests of WrkScorer's weighted scoring. Each test puts ScoreRelease and ScoreResult objects on a
 * media item and runs the worker's Process through the shared TestProcessWorker. It then compares
 * each ScoreValue with a weighted mean that Weighted builds from the expected value of each
 * criterion. Other tests write the settings template and read hand-written settings files back
 * under a decimal-comma culture. The weights read from settings persist between reads, so values
 * set in one read carry into the next, and SettingsFileOverridesWeights restores the defaults and
 * deletes the settings file in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using ALDATO.Data;
using ALDATO.EcoSystem;
using ALDATO.Worker;
using Xunit;

namespace ALDATO.Tests
{
	/// <summary>
	/// WrkScorer as the proceeding calls it: Process(job, item) on an item that carries score
	/// releases and score results.
	/// </summary>
	public class ScorerTests
	{
		// The default weights: IsArtistSame, Type, Country, Date, OriginalTagMatches; a result adds
		// CoverExists, CoverSize, ImageSource, ImageHW, ImageRatioDev.
		static readonly double[] ReleaseWeights = { 1, 0.8, 0.4, 0.3, 1.5 };
		/// <summary>
		/// The first five weights equal ReleaseWeights, so a result is scored on the release
		/// criteria plus five picture criteria.
		/// </summary>
		static readonly double[] ResultWeights = { 1, 0.8, 0.4, 0.3, 1.5, 1.2, 0.8, 1.5, 0.5, 0.5 };

		// First, so that the data path is redirected before WrkScorer's static constructor asks for it.
		readonly string dir = TestEnv.NewDir("scorer");
		readonly TestProcessWorker engine = new TestProcessWorker();

		/// <summary>
		/// Normalised weighted mean: each value is multiplied by its weight and the sum is divided
		/// by the sum of the weights. For example, ReleaseWeights sum to 4.0, and the values (1, 1,
		/// 1, 0.75, 1) give (1 + 0.8 + 0.4 + 0.225 + 1.5) / 4 = 0.98125.
		/// </summary>
		static double Weighted(double[] weights, params double[] values)
		{
			return weights.Zip(values, (weight, value) => weight * value).Sum() / weights.Sum();
		}

		/// <summary>
		/// A year becomes January 1st of that year; a null year leaves Date null, which the tests
		/// expect to score 0.75 on the date criterion.
		/// </summary>
		static ScoreRelease Release(bool? artistSame, ReleaseType? type, string country, int? year, double? tagMatches)
		{
			return new ScoreRelease { IsArtistSame = artistSame, Type = type, Country = country, Date = year.HasValue ? new DateTime(year.Value, 1, 1) : (DateTime?)null, OriginalTagMatches = tagMatches };
		}

		/// <summary>
		/// A result of the best release facts (same artist, compilation, DE, no date, all tags match).
		/// </summary>
		static ScoreResult Picture(InfoSource? source, int? size, double? height, double? ratioDev)
		{
			// Date is left unset, so every picture takes 0.75 on the date criterion.
			return new ScoreResult { IsArtistSame = true, Type = ReleaseType.Compilation, Country = "DE", OriginalTagMatches = 1, ImageSource = source, ImageSize = size, ImageHW = height, ImageRatioDev = ratioDev };
		}

		static IMediaItem ItemWith(IMediaItem item, IEnumerable<IScore> scores)
		{
			foreach (IScore score in scores)
				item.AddDataIntf(score);
			return item;
		}

		void Score(IMediaItem item)
		{
			// Wraps the item in a new job of its own; the worker must answer Completed.
			Assert.Equal(ProceedingResult.Completed, engine.Worker<WrkScorer>().Process(new Job(new[] { item }), item));
		}

		[Fact]
		public void ProcessWeighsEachCriterion()
		{
			var best = Release(true, ReleaseType.Compilation, "DE", null, 1);
			var otherArtist = Release(false, ReleaseType.Compilation, "DE", null, 1);
			var single = Release(true, ReleaseType.Single, "DE", null, 1);
			var japan = Release(true, ReleaseType.Compilation, "JP", null, 1);
			var unlisted = Release(true, ReleaseType.Compilation, "FR", null, 1);
			var halfMatch = Release(true, ReleaseType.Compilation, "DE", null, 0.5);
			var older = Release(true, ReleaseType.Compilation, "DE", 2004, 1);
			var newer = Release(true, ReleaseType.Compilation, "DE", 2010, 1);
			var unknown = Release(null, null, null, null, null);
			var large = Picture(InfoSource.discogs, 500, 500, 0);
			var small = Picture(InfoSource.discogs, 250, 250, 0);
			var itunes = Picture(InfoSource.itunes, 500, 500, 0);
			var oblong = Picture(InfoSource.discogs, 500, 500, 0.1);
			var noCover = Picture(null, null, null, null);
			var scores = new IScore[] { best, otherArtist, single, japan, unlisted, halfMatch, older, newer, unknown, large, small, itunes, oblong, noCover };
			// All scores sit on one item, so dates and sizes are placed relative to each other.
			// 2004 is the oldest and 2010 the newest, and 500 and 250 are the largest and smallest
			// sizes.
			Score(ItemWith(new MediaItemFile(TestEnv.Copy("morning-tide.mp3")), scores));

			// releases: dates place between the oldest (1) and the newest (0), no date gives 0.75
			Assert.Equal(Weighted(ReleaseWeights, 1, 1, 1, 0.75, 1), best.ScoreValue, 9);
			Assert.Equal(Weighted(ReleaseWeights, 0, 1, 1, 0.75, 1), otherArtist.ScoreValue, 9);
			// A Single takes 0.2 on Type where a Compilation takes 1.
			Assert.Equal(Weighted(ReleaseWeights, 1, 0.2, 1, 0.75, 1), single.ScoreValue, 9);
			// JP takes 0.1 on Country, and FR, not listed, takes 0.5.
			Assert.Equal(Weighted(ReleaseWeights, 1, 1, 0.1, 0.75, 1), japan.ScoreValue, 9);
			Assert.Equal(Weighted(ReleaseWeights, 1, 1, 0.5, 0.75, 1), unlisted.ScoreValue, 9);
			Assert.Equal(Weighted(ReleaseWeights, 1, 1, 1, 0.75, 0.5), halfMatch.ScoreValue, 9);
			Assert.Equal(Weighted(ReleaseWeights, 1, 1, 1, 1, 1), older.ScoreValue, 9);
			Assert.Equal(Weighted(ReleaseWeights, 1, 1, 1, 0, 1), newer.ScoreValue, 9);
			// All-null facts take the neutral 0.5 on each criterion except the date, which still
			// takes 0.75.
			Assert.Equal(Weighted(ReleaseWeights, 0.5, 0.5, 0.5, 0.75, 1), unknown.ScoreValue, 9);
			// results: sizes place between the results' smallest and largest, ratio deviation 0..0.2
			Assert.Equal(Weighted(ResultWeights, 1, 1, 1, 0.75, 1, 1, 1, 0.9, 1, 1), large.ScoreValue, 9);
			// Size and height both sit at the minimum of 250, so CoverSize and ImageHW are both 0.
			Assert.Equal(Weighted(ResultWeights, 1, 1, 1, 0.75, 1, 1, 0, 0.9, 0, 1), small.ScoreValue, 9);
			Assert.Equal(Weighted(ResultWeights, 1, 1, 1, 0.75, 1, 1, 1, 0.4, 1, 1), itunes.ScoreValue, 9);
			// A ratio deviation of 0.1 lies halfway across 0..0.2 and gives 0.5.
			Assert.Equal(Weighted(ResultWeights, 1, 1, 1, 0.75, 1, 1, 1, 0.9, 1, 0.5), oblong.ScoreValue, 9);
			// Without a source, size or ratio, CoverExists, CoverSize and ImageSource are 0 and
			// the last two criteria take 0.5.
			Assert.Equal(Weighted(ResultWeights, 1, 1, 1, 0.75, 1, 0, 0, 0, 0.5, 0.5), noCover.ScoreValue, 9);
		}

		[Fact]
		public void EmbeddedEndsAtZeroAndAlbumMarksDown()
		{
			string path = TestEnv.Copy("morning-tide.mp3");
			var track = new MediaItemFile(path);
			track.ReadMediaInfos();
			IAlbumItem album = track.CreateAlbumItem();
			var sources = new[] { InfoSource.embedded, InfoSource.discogs, InfoSource.itunes, InfoSource.coverartarchive, InfoSource.wikipedia };
			var single = sources.Select(s => Picture(s, 500, 500, 0)).ToArray();
			var ofAlbum = sources.Select(s => Picture(s, 500, 500, 0)).ToArray();
			Score(ItemWith(new MediaItemFile(path), single));
			Score(ItemWith(album, ofAlbum));

			// An embedded picture ends at exactly 0 despite the best release facts, on a track
			// item and on an album item alike.
			Assert.Equal(0, single[0].ScoreValue);
			Assert.Equal(0, ofAlbum[0].ScoreValue);
			Assert.True(single[1].ScoreValue > 0);
			// On the album item the discogs picture keeps its track score, while itunes,
			// coverartarchive and wikipedia are scaled by 0.7.
			Assert.Equal(single[1].ScoreValue, ofAlbum[1].ScoreValue, 9);
			for (int i = 2; i < sources.Length; i++)
				Assert.Equal(single[i].ScoreValue * 0.7, ofAlbum[i].ScoreValue, 9);
		}

		[Fact]
		public void TemplateHasEveryWeight()
		{
			WrkScorer.WriteScorerSettings();
			// Reads the template that WriteScorerSettings just wrote, at the path
			// ScorerXmlFileName(true) returns.
			XElement root = XDocument.Load(WrkScorer.ScorerXmlFileName(true)).Root;
			Func<string, IEnumerable<string>> names = section => root.Element(section).Elements("Item").Select(e => (string)e.Attribute("Name"));

			// Every ScoreItem and ReleaseType name must appear in its section; order is ignored.
			Assert.Equal(Enum.GetNames(typeof(ScoreItem)).OrderBy(e => e), names("ScoreItems").OrderBy(e => e));
			Assert.Equal(Enum.GetNames(typeof(ReleaseType)).OrderBy(e => e), names("ReleaseTypes").OrderBy(e => e));
			Assert.Equal("0.8", (string)root.Element("ScoreItems").Elements().Single(e => (string)e.Attribute("Name") == "Type").Attribute("Value"));
			// The Name attribute is parsed back into an InfoSource with Enum.Parse, which is
			// case-sensitive here.
			Assert.Contains(root.Element("InfoSources").Elements(), e => (InfoSource)Enum.Parse(typeof(InfoSource), (string)e.Attribute("Name")) == InfoSource.itunes && (string)e.Attribute("Value") == "0.4");
		}

		/// <summary>
		/// Reads the settings file (written first unless settings is null) in a culture with a
		/// decimal comma; answers the scores of a release (other artist, single, DE, all tags
		/// match) and of an iTunes picture.
		/// </summary>
		double[] ScoresOfSettings(string settings)
		{
			// With null the file already in place is read unchanged.
			if (settings != null)
				File.WriteAllText(WrkScorer.ScorerXmlFileName(), settings);
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			// de-DE writes decimals with a comma. The tests show that "0.95" is still read as a
			// point decimal and that "0,3" makes the read fail.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				WrkScorer.ReadScorerSettings();
			}
			finally
			{
				// Restored in finally, so a read that throws does not leave the culture changed
				// for later tests.
				Thread.CurrentThread.CurrentCulture = culture;
			}
			// Expected criterion values: other artist 0, Single by the ReleaseTypes weight, DE 1,
			// no date 0.75, tag matches 1.
			var release = Release(false, ReleaseType.Single, "DE", null, 1);
			var picture = Picture(InfoSource.itunes, 500, 500, 0);
			Score(ItemWith(new MediaItemFile(TestEnv.Copy("morning-tide.mp3")), new IScore[] { release, picture }));
			return new[] { release.ScoreValue, picture.ScoreValue };
		}

		[Fact]
		public void SettingsFileOverridesWeights()
		{
			WrkScorer.WriteScorerSettings();
			string defaults = Path.Combine(dir, "defaults.xml");
			// Kept aside so the defaults can be restored at the end, whatever the assertions do.
			File.Copy(WrkScorer.ScorerXmlFileName(true), defaults);
			var log = new StringWriter();
			var listener = new TextWriterTraceListener(log);
			// Captures trace output so the "Error in ReadScorerSettings" message can be checked.
			Trace.Listeners.Add(listener);
			try
			{
				// Names are matched regardless of case: "artistMATCHES", "single" and "ITUNES" all
				// take effect. The expected scores show that "NoSuchItem" changes none of the
				// weights.
				double[] scores = ScoresOfSettings("<root><ScoreItems><Item Name=\"artistMATCHES\" Value=\"2.5\"/><Item Name=\"NoSuchItem\" Value=\"9\"/></ScoreItems>"
					+ "<ReleaseTypes><Item Name=\"single\" Value=\"0.9\"/></ReleaseTypes><InfoSources><Item Name=\"ITUNES\" Value=\"0.95\"/></InfoSources></root>");
				var releaseWeights = new[] { 2.5, 0.8, 0.4, 0.3, 1.5 };
				var resultWeights = new[] { 2.5, 0.8, 0.4, 0.3, 1.5, 1.2, 0.8, 1.5, 0.5, 0.5 };
				// 0.9 is the Single value from this file, replacing the default 0.2.
				Assert.Equal(Weighted(releaseWeights, 0, 0.9, 1, 0.75, 1), scores[0], 9);
				Assert.Equal(Weighted(resultWeights, 1, 1, 1, 0.75, 1, 1, 1, 0.95, 1, 1), scores[1], 9);

				// the error in ReleaseTypes is logged; ScoreItems read before it count, InfoSources after it keep their values
				scores = ScoresOfSettings("<root><ScoreItems><Item Name=\"ArtistMatches\" Value=\"0.5\"/></ScoreItems>"
					+ "<ReleaseTypes><Item Name=\"Single\" Value=\"0,3\"/></ReleaseTypes><InfoSources><Item Name=\"itunes\" Value=\"0.1\"/></InfoSources></root>");
				// The failed read leaves Single at 0.9 and itunes at 0.95 from the previous read,
				// so the weights carry over from one read to the next.
				releaseWeights[0] = resultWeights[0] = 0.5;
				Assert.Equal(Weighted(releaseWeights, 0, 0.9, 1, 0.75, 1), scores[0], 9);
				Assert.Equal(Weighted(resultWeights, 1, 1, 1, 0.75, 1, 1, 1, 0.95, 1, 1), scores[1], 9);
				Assert.Contains("Error in ReadScorerSettings", log.ToString());

				// the template of the defaults is read back without an error and restores them
				log.GetStringBuilder().Clear();
				// Copies the saved template back so the next read starts from the defaults.
				File.Copy(defaults, WrkScorer.ScorerXmlFileName(), true);
				scores = ScoresOfSettings(null);
				// Single is back at 0.2 and itunes at 0.4, the default values.
				Assert.Equal(Weighted(ReleaseWeights, 0, 0.2, 1, 0.75, 1), scores[0], 9);
				Assert.Equal(Weighted(ResultWeights, 1, 1, 1, 0.75, 1, 1, 1, 0.4, 1, 1), scores[1], 9);
				Assert.DoesNotContain("Error in ReadScorerSettings", log.ToString());
			}
			finally
			{
				Trace.Listeners.Remove(listener);
				// Reads the defaults once more and deletes the file, so later tests start from the
				// default weights with no settings file in place.
				File.Copy(defaults, WrkScorer.ScorerXmlFileName(), true);
				WrkScorer.ReadScorerSettings();
				File.Delete(WrkScorer.ScorerXmlFileName());
			}
		}
	}
}
