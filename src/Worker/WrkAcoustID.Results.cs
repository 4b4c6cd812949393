/*
 * Turns AcoustID results into tag proposals on a media item, and saves them to or restores them
 * from a full cache. AddToResponseSet goes from a result's recordings through their release groups
 * to their releases. For each distinct release id it makes one proposal and hands it to
 * AddTagProposal, which ties the proposal, its score release, the MB release UID and the AcoustID
 * UID to one another and to the item. AddToCache later turns the proposals of one result group
 * into FullCacheRelease rows, stored as JSON under the group key. AddFromFullCache reads these
 * rows back instead of going through the response, but only when UseFullCache is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALDATO.Data;
using ALDATO.EcoSystem;
using ALDATO.Worker.AcoustID;
using Logging;
using ToolBox;

namespace ALDATO.Worker
{
    public partial class WrkAcoustID
    {
        /// <summary>
        /// Makes one tag proposal per release of the result's recordings (reached through their
        /// release groups), each with its score release, its MB release UID and the result's
        /// AcoustID UID. With UseFullCache, a full-cache entry for the result id replaces all of
        /// this and the item is marked with a FullCacheResultId UID.
        /// </summary>
        void AddToResponseSet(IJob job, IMediaItem mediaItem, Response response, IEnumerable<AcoustID.Result> results, AcoustID.Result result)
        {
            // The id serves as both the AcoustID UID value and the full-cache key, so a result
            // without one yields nothing.
            if (string.IsNullOrEmpty(result.id))
                return;

            UID acoustIdUid = new UID(WellKnownUIDs.AcoustID, result.id);
            // The index is found by reference and counted from one; the third of five results with
            // score 0.87 reads "AcoustID result 3 of 5, score 0.87".
            string position = string.Format("AcoustID result {0} of {1}, score {2}", results.TakeWhile(e => e != result).Count() + 1, results.Count(), result.score);

            // When a full-cache entry is found, the response is not read for this result at all.
            if (processWorker.UseFullCache && AddFromFullCache(mediaItem, acoustIdUid, position))
                return;

            // The release groups must be linked before _ReleaseGroup is read for the Album
            // fallback below. Linking again on a later result sets the same values again.
            response.LinkReleaseGroups();
            // Releases without an id are dropped, because the id becomes the MB release UID.
            // DistinctBy keeps the first pair for each id, so a release listed under two
            // recordings takes its fallback title from the first of them.
            var releases =
                (from recording in result.recordings ?? new List<Recording>()
                 from releaseGroup in recording.releasegroups ?? new List<ReleaseGroup>()
                 from release in releaseGroup.releases ?? new List<Release>()
                 where !string.IsNullOrEmpty(release.id)
                 select new { recording, release }).DistinctBy(e => e.release.id);

            foreach (var e in releases)
            {
                Track track = null;
                Medium medium = null;
                // When no medium has tracks, track and medium stay null: TrackNum and TrackCount
                // then come out null, and the title falls back to the recording's title.
                if (e.release.mediums != null)
                {
                    medium = e.release.mediums.FirstOrDefault(m => m.tracks != null && m.tracks.Any());
                    if (medium != null)
                        track = medium.tracks.First();
                }
                // The artist comes from the first track's first artist, or else from the release's
                // first artist.
                Artist artist = track != null && track.artists != null ? track.artists.FirstOrDefault() : null;
                if (artist == null && e.release.artists != null)
                    artist = e.release.artists.FirstOrDefault();

                // Zero or negative track positions and counts become null. Year comes from
                // ReleaseDate.date, so a release without a year between 1 and 9999 has no Year.
                TagProposal tagProposal = new TagProposal()
                {
                    Title = track != null && track.title != null ? track.title : e.recording.title,
                    Artist = artist != null ? artist.name : null,
                    Album = e.release.title ?? (e.release._ReleaseGroup != null ? e.release._ReleaseGroup.title : null),
                    TrackNum = track != null && track.position > 0 ? (uint?)track.position.Value : null,
                    TrackCount = medium != null && medium.track_count > 0 ? (uint?)medium.track_count.Value : null,
                    Year = e.release.date != null && e.release.date.date != null ? (uint?)e.release.date.date.Value.Year : null,
                    Source = InfoSource.AcousticId,
                    DebugOut = position
                };

                // The score release for this release is returned here and linked to the proposal
                // below.
                IScoreRelease scoreRelease = AddToResponseSet(e.release, mediaItem);
                AddTagProposal(mediaItem, tagProposal, scoreRelease, e.release.id, acoustIdUid);
                Log<WrkAcoustID>.LogInfo("[{0}] === Got: {1}", mediaItem.DebugDisplayName, tagProposal.ArtTitAlb);
            }
        }

        /// <summary>
        /// Links the proposal, its score release and the UIDs as WrkMBRelease, the cover workers and
        /// the results read them.
        /// </summary>
        static void AddTagProposal(IMediaItem mediaItem, TagProposal tagProposal, IScoreRelease scoreRelease, string releaseId, UID acoustIdUid)
        {
            // A new release UID is made for each proposal, while acoustIdUid is shared by all
            // proposals of the result and so collects every one of them.
            UID releaseUid = new UID(WellKnownUIDs.MB_Release, releaseId);
            releaseUid.AddDataIntf(tagProposal);
            releaseUid.AddDataIntf(scoreRelease);
            acoustIdUid.AddDataIntf(tagProposal);

            // The links run both ways, so any of these objects can be reached from the proposal
            // and the proposal from any of them.
            tagProposal.AddDataIntf(scoreRelease);
            tagProposal.AddDataIntf(releaseUid);
            tagProposal.AddDataIntf(acoustIdUid);

            mediaItem.AddDataIntf(releaseUid);
            mediaItem.AddDataIntf(acoustIdUid);
            mediaItem.AddDataIntf(tagProposal);
        }

        /// <summary>
        /// Stores the tag and release facts of the results that came from one AcoustID result (one
        /// entry per MB release) as JSON under CacheType_DataLookup, keyed by the result id.
        /// </summary>
        void AddToCache(IJob job, IMediaItem mediaItem, IGrouping<string, IResult> resultGroup)
        {
            // Only proposals that carry an MB release UID count, and the first proposal for each
            // release is kept. For example, three results that propose releases A, A and B give
            // two entries.
            var entries = resultGroup
                .Select(e => e._TagProposal)
                .Where(e => e != null)
                .Select(e => new { tagProposal = e, releaseUid = e.GetUIDIntfs(WellKnownUIDs.MB_Release).FirstOrDefault() })
                .Where(e => e.releaseUid != null)
                .DistinctBy(e => e.releaseUid.Value)
                .Select(e => FullCacheRelease.From(e.releaseUid.Value, e.tagProposal))
                .ToList();
            // When nothing is written, a later AddFromFullCache finds no entry and the response is
            // read as usual.
            if (!entries.Any())
                return;

            // AddFromFullCache looks entries up by the AcoustID result id, so the group key must
            // be that id for the two to meet.
            processWorker.Cache.Add(CacheType_DataLookup, resultGroup.Key, entries.ToJson());
            Log<WrkAcoustID>.LogInfo("Full cache entry for AcoustID result {0} added with {1} releases.", resultGroup.Key, entries.Count);
        }

        /// <summary>
        /// Builds the item's proposals from the full-cache entry of the result; false when there is
        /// none.
        /// </summary>
        bool AddFromFullCache(IMediaItem mediaItem, UID acoustIdUid, string position)
        {
            byte[] data;
            // With no cache, no entry or no data, the caller goes on to read the response.
            if (processWorker.Cache == null || !processWorker.Cache.Get(CacheType_DataLookup, acoustIdUid.Value, out data) || data == null)
                return false;

            List<FullCacheRelease> entries;
            try
            {
                // An entry that cannot be read is logged and treated as missing, so it does not
                // stop the item.
                entries = data.FromJson<List<FullCacheRelease>>();
            }
            catch (Exception ex)
            {
                Log<WrkAcoustID>.LogWarning("Unreadable full cache entry for AcoustID result {0}: {1}", acoustIdUid.Value, ex.Message);
                return false;
            }
            // An empty list is also treated as missing, which keeps a result from producing no
            // proposals at all.
            if (entries == null || !entries.Any())
                return false;

            foreach (FullCacheRelease entry in entries)
            {
                TagProposal tagProposal = entry.ToTagProposal();
                tagProposal.DebugOut = position + " (full cache)";
                ScoreRelease scoreRelease = entry.ToScoreRelease();
                // The original-tag matches are computed again against this item's own tags, using
                // the cached artist and title.
                scoreRelease.FillOriginalTagMatches(mediaItem._TagOriginal, tagProposal.Artist, tagProposal.Title);
                mediaItem.AddDataIntf(scoreRelease);
                AddTagProposal(mediaItem, tagProposal, scoreRelease, entry.ReleaseId, acoustIdUid);
            }
            // Marks the item as filled from the full cache; the value is the result id.
            mediaItem.AddDataIntf(new UID(WellKnownUIDs.FullCacheResultId, acoustIdUid.Value));
            Log<WrkAcoustID>.LogInfo("[{0}] {1} releases of AcoustID result {2} taken from the full cache.", mediaItem.DebugDisplayName, entries.Count, acoustIdUid.Value);
            return true;
        }

        /// <summary>
        /// One release of a full-cache entry. OriginalTagMatches is left out: it depends on the
        /// item and is computed again when the entry is read.
        /// </summary>
        class FullCacheRelease
        {
            public string ReleaseId { get; set; }
            public string Title { get; set; }
            public string Artist { get; set; }
            public string Album { get; set; }
            public uint? TrackNum { get; set; }
            public uint? TrackCount { get; set; }
            public uint? Year { get; set; }
            public bool? IsArtistSame { get; set; }
            public ReleaseType? Type { get; set; }
            public string Country { get; set; }
            public DateTime? Date { get; set; }

            /// <summary>
            /// When the proposal has no score release, its four fields are stored as null.
            /// </summary>
            internal static FullCacheRelease From(string releaseId, ITagProposal tagProposal)
            {
                IScoreRelease scoreRelease = tagProposal._ScoreRelease;
                return new FullCacheRelease()
                {
                    ReleaseId = releaseId,
                    Title = tagProposal.Title,
                    Artist = tagProposal.Artist,
                    Album = tagProposal.Album,
                    TrackNum = tagProposal.TrackNum,
                    TrackCount = tagProposal.TrackCount,
                    Year = tagProposal.Year,
                    IsArtistSame = scoreRelease != null ? scoreRelease.IsArtistSame : null,
                    Type = scoreRelease != null ? scoreRelease.Type : null,
                    Country = scoreRelease != null ? scoreRelease.Country : null,
                    Date = scoreRelease != null ? scoreRelease.Date : null
                };
            }

            /// <summary>
            /// Source is always AcousticId; the caller sets DebugOut.
            /// </summary>
            internal TagProposal ToTagProposal()
            {
                return new TagProposal()
                {
                    Title = Title,
                    Artist = Artist,
                    Album = Album,
                    TrackNum = TrackNum,
                    TrackCount = TrackCount,
                    Year = Year,
                    Source = InfoSource.AcousticId
                };
            }

            /// <summary>
            /// A restored score release always has IsOriginal false; its original-tag matches are
            /// filled in by the caller.
            /// </summary>
            internal ScoreRelease ToScoreRelease()
            {
                return new ScoreRelease()
                {
                    IsOriginal = false,
                    IsArtistSame = IsArtistSame,
                    Type = Type,
                    Country = Country,
                    Date = Date
                };
            }
        }
    }
}
