/*
 * Scores candidate release and cover-image results attached to a media item so better matches rank
 * higher. The static constructor fills weight and lookup tables and then lets a settings file
 * change them. ProcessIntern builds a ToolBox scorer from those tables, runs it over the item's
 * IScore entries, and then adjusts image scores by their source. WriteScorerSettings dumps the
 * tables to a template file that can be edited and renamed into the file that ReadScorerSettings
 * loads at type initialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALDATO.EcoSystem;
using Logging;
using ALDATO.Data;
using System.IO;
using System.Xml.Linq;
using ToolBox;

namespace ALDATO.Worker
{
    [Worker(sGuid)]
	public class WrkScorer : WrkBase, IBaseWorker
	{
        /// <summary>
        /// Used both by the Worker attribute and by the ID property, which parses it, so it must
        /// remain a valid GUID string.
        /// </summary>
        public const string sGuid = "{9C6B739B-7F2B-41BA-A501-3370529B1C11}";

        /// <summary>
        /// One weight per ScoreItem, applied to the matching criterion in ProcessIntern; the
        /// indexer lookups there depend on every enum value having an entry.
        /// </summary>
        static Dictionary<ScoreItem, double> scoreItemWeights = new Dictionary<ScoreItem, double>();
        /// <summary>
        /// Per-value scores for the AlbumType criterion, so Compilation ranks above Album and Album
        /// above Single.
        /// </summary>
        static Dictionary<ReleaseType, double> releaseTypeScores = new Dictionary<ReleaseType, double>();
        /// <summary>
        /// Country codes for the Country criterion; codes not listed here fall to
        /// ScoreForItemNotFound, which ProcessIntern sets to 0.5.
        /// </summary>
        static Dictionary<string, double> countryScores = new Dictionary<string, double>();
        /// <summary>
        /// Per-source scores for the ImageSource criterion; ProcessIntern also forces embedded
        /// images to zero and scales some sources down for albums.
        /// </summary>
        static Dictionary<InfoSource, double> infoSourceScores = new Dictionary<InfoSource, double>();

        static WrkScorer()
        {
            scoreItemWeights.Add(ScoreItem.ArtistMatches, 1d);
            scoreItemWeights.Add(ScoreItem.Type, 0.8d);
            scoreItemWeights.Add(ScoreItem.Country, 0.4d);
            scoreItemWeights.Add(ScoreItem.Date, 0.3d);
            scoreItemWeights.Add(ScoreItem.CoverExists, 1.2d);
            scoreItemWeights.Add(ScoreItem.CoverSize, 0.8d);
            scoreItemWeights.Add(ScoreItem.OriginalTagMatches, 1.5d);
            scoreItemWeights.Add(ScoreItem.ImageSource, 1.5d);
            scoreItemWeights.Add(ScoreItem.ImageHW, 0.5d);
            scoreItemWeights.Add(ScoreItem.ImageRatioDev, 0.5d);

            // An exception thrown here aborts type initialization, so any later use of WrkScorer
            // fails rather than hitting a missing key at scoring time.
            if (Enum.GetValues(typeof(ScoreItem)).Length != scoreItemWeights.Count)
                throw new Exception("Missing Score Item in dictionary");

            releaseTypeScores.Add(ReleaseType.Album, 0.6d);
            releaseTypeScores.Add(ReleaseType.Compilation, 1d);
            releaseTypeScores.Add(ReleaseType.EP, 0.8d);
            releaseTypeScores.Add(ReleaseType.Single, 0.2d);
            releaseTypeScores.Add(ReleaseType.Album_Live, 0.2d);
            releaseTypeScores.Add(ReleaseType.Album_Studio, 0.1d);
            releaseTypeScores.Add(ReleaseType.Compilation_Live, 0.1d);
            releaseTypeScores.Add(ReleaseType.Compilation_Studio, 0.1d);
            releaseTypeScores.Add(ReleaseType.Album_Compilation, 0.5d);
            releaseTypeScores.Add(ReleaseType.Album_Soundtrack, 0.5d);
            releaseTypeScores.Add(ReleaseType.Other, 0.1d);

            // Country and info source tables get no such check, so a missing InfoSource simply has
            // no table entry.
            if (Enum.GetValues(typeof(ReleaseType)).Length != releaseTypeScores.Count)
                throw new Exception("Missing Score Item in dictionary");

            countryScores.Add("DE", 1d);
            countryScores.Add("US", 0.6d);
            countryScores.Add("XW", 0.6d);
            countryScores.Add("GB", 0.3d);
            countryScores.Add("JP", 0.1d);
            countryScores.Add("SE", 0.5d);

            infoSourceScores.Add(InfoSource.musicbrainz, 0.2d);
            infoSourceScores.Add(InfoSource.embedded, 0d);
            infoSourceScores.Add(InfoSource.fanarttv, 0.9d);
            infoSourceScores.Add(InfoSource.lastfm, 0.8d);
            infoSourceScores.Add(InfoSource.slotify, 0.8d);
            infoSourceScores.Add(InfoSource.discogs, 0.9d);
            infoSourceScores.Add(InfoSource.deezer, 0.7d);
            infoSourceScores.Add(InfoSource.itunes, 0.4d);
            infoSourceScores.Add(InfoSource.coverartarchive, 0.3d);
            infoSourceScores.Add(InfoSource.wikipedia, 0.8d);
            infoSourceScores.Add(InfoSource.lidarr, 0.9d);

            // Runs after the defaults and the count checks, so the checks are not repeated for
            // file values: the file overwrites the weights it names and removes none; an info
            // source it names that has no weight yet is added.
            ReadScorerSettings();
        }
		
		public WrkScorer(IProcessWorker processWorker)
			: base(processWorker)
        {
        }

        protected override void Init()
        {
        }

		/// <summary>
		/// Builds a new Guid from sGuid on each read.
		/// </summary>
		public static Guid ID
		{
			get
			{
                return new Guid(sGuid);
			}
		}

		protected override ProceedingResult ProcessIntern(IJob job, IMediaItem mediaItem)
		{
			// Each entry is either a release candidate (IScoreRelease) or an image result
			// (IScoreResult), and the criteria below split along that line.
			IEnumerable<IScore> scores = mediaItem.GetDataIntfs<IScore>();

			// Every criterion's HandleItem tests for the same interface its GetCritValue lambda
			// casts to, pairing the cast with that type check. The release criteria use neutral
			// defaults such as 0.5 for missing values, so a missing field neither rewards nor
			// sinks a candidate, while a missing image size or source scores 0. The weights are
			// read from the static tables here, so changes made by ReadScorerSettings take effect
			// for every job.
			var scorer = new ToolBox.Scorer<IScore>()
				.AddCriterion(new BooleanCriterion("IsArtistSame", scoreItemWeights[ScoreItem.ArtistMatches]) 
					{
						GetCritValue = e => ((IScoreRelease)e).IsArtistSame, 
						HandleItem = e => e is IScoreRelease, 
						ScoreForNullValue = 0.5
					})
					.AddCriterion(new ItemCriterion<ReleaseType>("AlbumType", scoreItemWeights[ScoreItem.Type], releaseTypeScores)
					{
						GetCritValue = e => ((IScoreRelease)e).Type,
						HandleItem = e => e is IScoreRelease,
						ScoreForNullValue = 0.5
					})
					.AddCriterion(new ItemCriterion<string>("Country", scoreItemWeights[ScoreItem.Country], countryScores) 
					{
						GetCritValue = e => ((IScoreRelease)e).Country,
						HandleItem = e => e is IScoreRelease, 
						ScoreForNullValue = 0.5,
						ScoreForItemNotFound = 0.5
					})
					.AddCriterion(new DateCriterion("Date", scoreItemWeights[ScoreItem.Date], true) 
					{
						GetCritValue = e => ((IScoreRelease)e).Date,
						HandleItem = e => e is IScoreRelease, 
						ScoreForNullValue = 0.75,
						Ascending = false
					})
					.AddCriterion(new NumericCriterion("OriginalTagMatches", scoreItemWeights[ScoreItem.OriginalTagMatches], true) 
					{
						GetCritValue = e => ((IScoreRelease)e).OriginalTagMatches,
						HandleItem = e => e is IScoreRelease, 
						ScoreForNullValue = 1, 
						Min = 0,
						Max = 1
					})
                    // Image
                    .AddCriterion(new BooleanCriterion("CoverExists", scoreItemWeights[ScoreItem.CoverExists]) 
					{
						GetCritValue = e => ((IScoreResult)e).ImageSize.HasValue, 
						HandleItem = e => e is IScoreResult
					})
					.AddCriterion(new NumericCriterion("CoverSize", scoreItemWeights[ScoreItem.CoverSize], true) 
					{
						GetCritValue = e => ((IScoreResult)e).ImageSize,
						HandleItem = e => e is IScoreResult, 
						ScoreForNullValue = 0
					})
					.AddCriterion(new ItemCriterion<InfoSource>("ImageSource", scoreItemWeights[ScoreItem.ImageSource], infoSourceScores) 
					{
						GetCritValue = e => ((IScoreResult)e).ImageSource,
						HandleItem = e => e is IScoreResult, 
						ScoreForNullValue = 0
					})
					.AddCriterion(new NumericCriterion("ImageHW", scoreItemWeights[ScoreItem.ImageHW], true) 
					{
						GetCritValue = e => ((IScoreResult)e).ImageHW,
						HandleItem = e => e is IScoreResult,
						ScoreForNullValue = 0.5
					})
					.AddCriterion(new NumericCriterion("ImageRatioDev", scoreItemWeights[ScoreItem.ImageRatioDev], false) 
					{
						GetCritValue = e => ((IScoreResult)e).ImageRatioDev,
						HandleItem = e => e is IScoreResult,
						ScoreForNullValue = 0.5,
						Min = 0,
						Max = 0.2
					})
                ;

            // Must run before the two adjustments below, so that they apply to the computed scores
            // and are the final word.
            scorer.CalcScores(scores);

            // Embedded images end at zero whatever the criteria gave them, and zero stays zero
            // under the album penalty below.
            scores.OfType<IScoreResult>().Where(e => e.ImageSource == InfoSource.embedded).ForEach(e => e.ScoreValue = 0);

            // punishment for itunes, coverartarchive and wikipedia pictures of albums
            if (mediaItem is IAlbumItem)
                scores.OfType<IScoreResult>().Where(e => e.ImageSource == InfoSource.itunes || e.ImageSource == InfoSource.coverartarchive || e.ImageSource == InfoSource.wikipedia).ForEach(e => e.ScoreValue = e.ScoreValue * 0.7);

            return ProceedingResult.Completed;
		}

		/// <summary>
		/// Album items go through the same path, so the IAlbumItem test in ProcessIntern is true
		/// here.
		/// </summary>
		protected override ProceedingResult ProcessInternAlbum(IJob job, IAlbumItem albumItem)
		{
			return ProcessIntern(job, albumItem);
		}

        /// <summary>
        /// The template and live files share one folder, and the writer targets only the template,
        /// so a dump never overwrites the settings that ReadScorerSettings loads.
        /// </summary>
        public static string ScorerXmlFileName(bool template = false)
        {
            return template? Path.Combine(Toolbox.GetBasicPath(), "ALDATOScorer_template.xml"): Path.Combine(Toolbox.GetBasicPath(), "ALDATOScorer.xml");
        }

        /// <summary>
        /// Writes the current values, including any loaded from ALDATOScorer.xml, to the template file
        /// only. Countries are not written and so cannot be edited through the file.
        /// </summary>
        public static void WriteScorerSettings()
        {
            // Values are written through XAttribute, which formats doubles with XmlConvert, so
            // they round-trip through the (double) casts in ReadScorerSettings regardless of
            // culture.
            XDeclaration declaration = new XDeclaration("1.0", "utf-16", "yes");

            XDocument doc = new XDocument(
                declaration,
                new XElement("root", 
                    new XComment("Criterias Score"),
                    new XElement("ScoreItems",
                        new XComment("check ScoreItem enumeration"),
                        scoreItemWeights.Select(e => new XElement("Item", new XAttribute("Name", e.Key.ToString()), new XAttribute("Value", e.Value)))
                    ),
                    new XElement("ReleaseTypes",
                        new XComment("check ReleaseTypes enumeration"),
                        releaseTypeScores.Select(e => new XElement("Item", new XAttribute("Name", e.Key.ToString()), new XAttribute("Value", e.Value)))
                    ),
                    new XElement("InfoSources",
                        new XComment("check InfoSource enumeration"),
                        infoSourceScores.Select(e => new XElement("Item", new XAttribute("Name", e.Key.ToString()), new XAttribute("Value", e.Value)))
                    )
                )
            );

            doc.Save(WrkScorer.ScorerXmlFileName(true));
        }

        /// <summary>
        /// A missing file leaves the defaults in place without logging anything.
        /// </summary>
        public static void ReadScorerSettings()
        {
            string fileName = WrkScorer.ScorerXmlFileName();
            if (File.Exists(fileName))
            {
                // Any failure is caught below and logged, and it stops the remaining sections.
                // Examples are a missing root or section element, which yields null and then a
                // NullReferenceException, or a missing or non-numeric Value. Entries applied
                // before the failure are kept.
                try
                {
                    XDocument doc = XDocument.Load(fileName);

                    XElement root = doc.Element("root");
                    // Descendants matches Item elements at any depth under the section, not only
                    // direct children.
                    foreach (var node in root.Element("ScoreItems").Descendants("Item"))
                    {
                        string name = (string)node.Attribute("Name");
                        // The explicit cast throws when the attribute is absent or not a valid
                        // number.
                        double value = (double)node.Attribute("Value");

                        ScoreItem item;
                        // Names are matched case-insensitively, and unknown names are skipped
                        // without a log entry. A name that is a plain number can also parse as an
                        // enum value.
                        if (Enum.TryParse<ScoreItem>(name, true, out item))
                            scoreItemWeights[item] = value;
                    }
                    foreach (var node in root.Element("ReleaseTypes").Descendants("Item"))
                    {
                        string name = (string)node.Attribute("Name");
                        double value = (double)node.Attribute("Value");
                        
                        ReleaseType item;
                        if (Enum.TryParse<ReleaseType>(name, true, out item))
                            releaseTypeScores[item] = value;
                    }
                    foreach (var node in root.Element("InfoSources").Descendants("Item"))
                    {
                        string name = (string)node.Attribute("Name");
                        double value = (double)node.Attribute("Value");

                        InfoSource item;
                        if (Enum.TryParse<InfoSource>(name, true, out item))
                            infoSourceScores[item] = value;
                    }
                }
                catch (Exception ec)
                {
                    // Only the message is logged, not the stack trace, and the error is not
                    // rethrown, so type initialization still completes.
                    Log<WrkScorer>.LogError("Error in ReadScorerSettings ('{0}') -> '{1}'", fileName, ec.Message);
                }
            }


        }
    }
}
