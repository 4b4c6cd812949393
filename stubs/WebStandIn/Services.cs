// Stand-in for the web services the workers call: the answers of MusicBrainz, AcoustID, Last.fm, Discogs
// (API and image host), the Amazon Product Advertising API (signature version 2), Bing and Google image
// search, iTunes search, the Cover Art Archive, the catalogue's image hosts, and the licence service
// (which always refuses), each in that service's own format, computed from the request and the catalogue.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace WebStandIn
{
    class Services
    {
        readonly Catalogue cat;
        readonly object discogsLock = new object();
        int discogsLeft;
        DateTime discogsReset;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly XNamespace MbNs = "http://musicbrainz.org/ns/mmd-2.0#";
        static readonly XNamespace AwsNs = "http://webservices.amazon.com/AWSECommerceService/2011-08-01";
        static readonly XNamespace AwsErrorNs = "http://ecs.amazonaws.com/doc/2011-08-01/";

        public Services(Catalogue catalogue)
        {
            cat = catalogue;
            discogsLeft = cat.DiscogsImagesPerDay;
            discogsReset = DateTime.UtcNow.Date.AddDays(1);
        }

        public Resp Handle(Req q)
        {
            switch (q.Host)
            {
                case "licence.aldato.example": return Licence();
                case "musicbrainz.org": return MusicBrainz(q);
                case "api.acoustid.org": return AcoustId(q);
                case "ws.audioscrobbler.com": return Lastfm(q);
                case "api.discogs.com": return DiscogsApi(q);
                case "www.bing.com": return Bing(q);
                case "www.google.com": return Google(q);
                case "itunes.apple.com": return ITunes(q);
                case "coverartarchive.org": return CoverArtArchive(q);
            }
            if (q.Path == "/onca/xml") return Amazon(q);
            if (cat.ImagesByUrl.TryGetValue(q.Host + q.Path, out var img)) return Image(q, img);
            return NotFound(q);
        }

        static Resp NotFound(Req q) => Resp.Text(404, "Not Found: the stand-in serves nothing at " + q.Host + q.Path);

        // ---- licence service: always refuses ----
        static Resp Licence() => Resp.Xml(403, E("Fault", E("Code", "LicenceRefused"), E("Reason", "The licence service refuses this request.")), "application/xml");

        // ---- MusicBrainz WS/2: /ws/2/release/{mbid}?inc=... ----
        Resp MusicBrainz(Req q)
        {
            const string type = "application/xml; charset=UTF-8";
            Resp Err(int status, string text) => Resp.Xml(status, E("error", E("text", text), E("text", "For usage, please see: https://musicbrainz.org/development/mmd")), type);
            var m = Regex.Match(q.Path, "^/ws/2/release/([^/]*)/?$");
            if (!m.Success) return Err(404, "Not Found");
            var id = m.Groups[1].Value.ToLowerInvariant();
            if (!Guid.TryParseExact(id, "D", out _)) return Err(400, "Invalid mbid.");
            var inc = new HashSet<string>((q["inc"] ?? "").Split(new[] { ' ', '+' }, StringSplitOptions.RemoveEmptyEntries));
            var r = cat.Releases.FirstOrDefault(x => x.Id == id);
            if (r == null) return Err(404, "Not Found");
            var relations = new List<XElement>();
            if (r.Asin != null) relations.Add(MbUrlRel("amazon asin", AmazonProductUrl(r)));
            if (r.DiscogsId != null) relations.Add(MbUrlRel("discogs", DiscogsPage(r)));
            // The release answer holds only the title, the ASIN and, when inc has url-rels, the
            // URL relations. The real MusicBrainz service also gives fields such as status, date
            // and country. It also honours other inc values, such as artist-credits, which this
            // stub ignores.
            var release = E("release",
                E("title", r.Title),
                r.Asin != null ? E("asin", r.Asin) : null,
                inc.Contains("url-rels") && relations.Count > 0 ? E("relation-list", relations) : null);
            return Resp.Xml(200, WithNs(E("metadata", release), MbNs), type);
        }

        static XElement MbUrlRel(string type, string url) =>
            E("relation", new XAttribute("type", type), E("target", url));

        // ---- AcoustID: /v2/lookup ----
        Resp AcoustId(Req q)
        {
            if (q.Path.TrimEnd('/') != "/v2/lookup") return NotFound(q);
            Resp Err(string message) =>
                Resp.Xml(400, E("response", E("status", "error"), E("error", E("message", message))), "text/xml; charset=UTF-8");
            foreach (var p in new[] { "client", "duration", "fingerprint" })
                if (string.IsNullOrEmpty(q[p])) return Err("missing required parameter \"" + p + "\"");
            if (!cat.AcoustidClients.Contains(q["client"])) return Err("invalid API key");
            if (!int.TryParse(q["duration"], out var duration) || duration <= 0) return Err("invalid duration");
            var fp = Fp.ParseRaw(q["fingerprint"]);
            if (fp == null || fp.Length < 10) return Err("invalid fingerprint");
            var meta = new HashSet<string>((q["meta"] ?? "").Split(new[] { ' ', '+' }, StringSplitOptions.RemoveEmptyEntries));
            bool artists = meta.Contains("artists"), groups = meta.Contains("releasegroups"), tracks = meta.Contains("tracks");

            var results = cat.Recordings
                .Where(r => r.Acoustid != null)
                .Select(r => (rec: r, score: r.Prints.Where(p => Math.Abs(p.Duration - duration) <= 7).Select(p => Fp.Similarity(fp, p.Raw)).DefaultIfEmpty(0).Max()))
                .Where(x => x.score >= Fp.Threshold)
                .GroupBy(x => x.rec.Acoustid)
                .Select(g => (id: g.Key, score: g.Max(x => x.score), recs: g.Select(x => x.rec).ToList()))
                .OrderByDescending(x => x.score);

            XElement Artists(string id) => artists ? E("artists", E("artist", E("name", cat.ArtistOf(id).Name))) : null;
            XElement Release(Release r, Recording rec)
            {
                var d = r.When;
                return E("release", E("id", r.Id), E("title", r.Title), E("country", r.Country),
                    d != null ? E("date", E("year", d.Value.Year), E("month", d.Value.Month), E("day", d.Value.Day)) : null, Artists(r.Artist),
                    tracks ? E("mediums", E("medium", E("track_count", r.Tracks.Count),
                        E("tracks", r.Tracks.Where(t => t.Recording == rec.Id).Select(t =>
                            E("track", E("position", t.Position), E("title", rec.Title), Artists(rec.Artist)))))) : null);
            }
            XElement Recording(Recording rec)
            {
                var on = cat.ReleasesWith(rec).ToList();
                return E("recording", E("title", rec.Title),
                    groups ? E("releasegroups", on.GroupBy(r => r.ReleaseGroupId).Select(g => E("releasegroup",
                        E("type", g.First().Type), E("title", g.First().Title),
                        E("releases", g.Select(r => Release(r, rec)))))) : null);
            }
            return Resp.Xml(200, E("response", E("status", "ok"), E("results", results.Select(x => E("result",
                E("id", x.id), E("score", x.score.ToString("0.######", Inv)), E("recordings", x.recs.Select(Recording)))))), "text/xml; charset=UTF-8");
        }

        // ---- Last.fm: /2.0/?method=... ----
        Resp Lastfm(Req q)
        {
            const string type = "text/xml; charset=utf-8";
            Resp Err(int status, int code, string message) => Resp.Xml(status, E("lfm", new XAttribute("status", "failed"), E("error", new XAttribute("code", code), message)), type);
            Resp Ok(XElement x) => Resp.Xml(200, E("lfm", new XAttribute("status", "ok"), x), type);
            const string missing = "Invalid parameters - Your request is missing a required parameter";
            if (q.Path.TrimEnd('/') != "/2.0") return NotFound(q);
            if (string.IsNullOrEmpty(q["api_key"]) || !cat.LastfmApiKeys.Contains(q["api_key"]))
                return Err(403, 10, "Invalid API key - You must be granted a valid key by last.fm");
            switch ((q["method"] ?? "").ToLowerInvariant())
            {
                case "track.getfingerprintmetadata":
                {
                    var id = q["fingerprintid"];
                    if (string.IsNullOrEmpty(id)) return Err(400, 6, missing);
                    var fp = Fp.Decompress(id);
                    var hits = cat.Recordings.Where(r => r.Prints.Count > 0)
                        .Select(r => (rec: r, rank: r.Prints.Any(p => p.Compressed == id) ? 1.0 : fp == null ? 0 : r.Prints.Max(p => Fp.Similarity(fp, p.CompressedRaw))))
                        .Where(x => x.rank >= Fp.Threshold).OrderByDescending(x => x.rank);
                    return Ok(E("tracks", hits.Select(h =>
                    {
                        var a = cat.ArtistOf(h.rec.Artist);
                        return E("track", new XAttribute("rank", Math.Round(h.rank, 2).ToString("0.0#", Inv)),
                            E("name", h.rec.Title), E("duration", h.rec.Duration), E("mbid", h.rec.Id), E("url", LfmUrl(a.Name, null, h.rec.Title)),
                            E("artist", E("name", a.Name)), LfmImages(LfmAlbumOf(h.rec)));
                    })));
                }
                case "track.getinfo":
                {
                    string mbid = q["mbid"], track = q["track"], artist = q["artist"];
                    if (string.IsNullOrEmpty(mbid) && (string.IsNullOrEmpty(track) || string.IsNullOrEmpty(artist))) return Err(400, 6, missing);
                    var rec = cat.Recordings.FirstOrDefault(r => r.LastfmId != null && (!string.IsNullOrEmpty(mbid)
                        ? r.Id == mbid.ToLowerInvariant() : Same(r.Title, track) && Same(cat.ArtistOf(r.Artist).Name, artist)));
                    if (rec == null) return Err(404, 6, "Track not found");
                    var album = LfmAlbumOf(rec);
                    // This stub returns only the album element. The real Last.fm track.getInfo
                    // also gives the track's name, mbid, url, duration and artist.
                    return Ok(E("track",
                        album == null ? null : E("album", new XAttribute("position", album.Tracks.First(t => t.Recording == rec.Id).Position),
                            E("artist", cat.ArtistOf(album.Artist).Name), E("title", album.Title), E("mbid", album.Id))));
                }
                case "album.getinfo":
                {
                    string mbid = q["mbid"], title = q["album"], artist = q["artist"];
                    if (string.IsNullOrEmpty(mbid) && (string.IsNullOrEmpty(title) || string.IsNullOrEmpty(artist))) return Err(400, 6, missing);
                    var r = cat.Releases.FirstOrDefault(x => x.LastfmId != null && (!string.IsNullOrEmpty(mbid)
                        ? x.Id == mbid.ToLowerInvariant() : Same(x.Title, title) && Same(cat.ArtistOf(x.Artist).Name, artist)));
                    if (r == null) return Err(404, 6, "Album not found");
                    var d = r.When;
                    // This stub returns only id, release date and tracks. The real Last.fm
                    // album.getInfo also gives the album's name, artist, url and images.
                    return Ok(E("album", E("id", r.LastfmId),
                        E("releasedate", d == null ? "" : "    " + d.Value.Day + " " + d.Value.ToString("MMM yyyy", Inv) + ", 00:00"),
                        E("tracks", r.Tracks.Select(t =>
                        {
                            var rec = cat.RecordingOf(t.Recording);
                            var ta = cat.ArtistOf(rec.Artist);
                            return E("track", new XAttribute("rank", t.Position), E("name", rec.Title), E("duration", rec.Duration), E("mbid", rec.Id),
                                E("url", LfmUrl(ta.Name, null, rec.Title)), E("artist", E("name", ta.Name)));
                        }))));
                }
                default:
                    return Err(400, 3, "Invalid Method - No method with that name in this package");
            }
        }

        /// <summary>The album Last.fm files a recording under: the first catalogue release holding it.</summary>
        Release LfmAlbumOf(Recording rec) => cat.ReleasesWith(rec).FirstOrDefault(r => r.LastfmId != null);

        static IEnumerable<XElement> LfmImages(Release r) =>
            r == null ? Enumerable.Empty<XElement>() : r.ImagesOf("lastfm").Select(i => E("image", new XAttribute("size", i.Size), i.Url));

        static string LfmUrl(string artist, string album = null, string track = null)
        {
            string P(string s) => Uri.EscapeDataString(s).Replace("%20", "+");
            return "https://www.last.fm/music/" + P(artist) + (album != null ? "/" + P(album) : "") + (track != null ? "/_/" + P(track) : "");
        }

        // ---- Discogs API: /releases/{id} ----
        Resp DiscogsApi(Req q)
        {
            var m = Regex.Match(q.Path, @"^/releases/(\d+)/?$");
            if (!m.Success) return Resp.Json(404, new { message = "The requested resource was not found." });
            var r = cat.Releases.FirstOrDefault(x => x.DiscogsId?.ToString(Inv) == m.Groups[1].Value);
            if (r == null) return Resp.Json(404, new { message = "Release not found." });
            // This stub returns only an images array with a type and a uri per image. A real
            // Discogs release answer has many more fields, and each of its images also carries
            // uri150, width, height and resource_url.
            return Resp.Json(200, new { images = r.ImagesOf("discogs").Select(i => new { type = i.Type, uri = i.Url }) });
        }

        // ---- the catalogue's image hosts (Discogs' counts the day's downloads) ----
        Resp Image(Req q, Img img)
        {
            var headers = new Dictionary<string, string>();
            if (q.Host == "i.discogs.com")
                lock (discogsLock)
                {
                    var now = DateTime.UtcNow;
                    if (now >= discogsReset) { discogsLeft = cat.DiscogsImagesPerDay; discogsReset = now.Date.AddDays(1); }
                    bool refused = discogsLeft <= 0;
                    if (!refused) discogsLeft--;
                    headers["X-Discogs-Ratelimit-Daymax"] = cat.DiscogsImagesPerDay.ToString(Inv);
                    headers["X-Discogs-Ratelimit-Daylimit"] = discogsLeft.ToString(Inv);
                    headers["X-Discogs-Ratelimit-Dayrestriction"] = ((int)Math.Ceiling((discogsReset - now).TotalSeconds)).ToString(Inv);
                    if (refused)
                    {
                        var deny = Resp.Text(403, "You have reached the daily limit of image downloads.");
                        deny.Headers = headers;
                        return deny;
                    }
                }
            // Every catalogue image host answers with a plain JPEG of one colour in the
            // catalogue's size, not with the actual picture a real host would send.
            var resp = Jpeg(img.Width, img.Height, img.Release.Colour);
            resp.Headers = headers;
            return resp;
        }

        static readonly Dictionary<string, byte[]> JpegCache = new Dictionary<string, byte[]>();

        /// <summary>A plain picture of one colour as a JPEG (System.Drawing).</summary>
        static Resp Jpeg(int width, int height, Color colour)
        {
            var key = width + "x" + height + "#" + colour.ToArgb();
            lock (JpegCache)
            {
                if (!JpegCache.TryGetValue(key, out var bytes))
                    using (var bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb))
                    {
                        using (var g = Graphics.FromImage(bmp)) g.Clear(colour);
                        using (var ms = new MemoryStream()) { bmp.Save(ms, ImageFormat.Jpeg); JpegCache[key] = bytes = ms.ToArray(); }
                    }
                return new Resp { ContentType = "image/jpeg", Body = bytes };
            }
        }

        // ---- Cover Art Archive: /release/{mbid}/front-250 ----
        Resp CoverArtArchive(Req q)
        {
            var m = Regex.Match(q.Path, @"^/release/([^/]+)/front-250$");
            if (!m.Success) return NotFound(q);
            var id = m.Groups[1].Value.ToLowerInvariant();
            if (!Guid.TryParseExact(id, "D", out _)) return Resp.Text(400, "invalid MBID specified");
            var r = cat.Releases.FirstOrDefault(x => x.Id == id);
            if (r?.CaaFront == null) return Resp.Text(404, "No cover art found for release " + id);
            int w = r.CaaFront[0], h = r.CaaFront[1];
            double f = Math.Min(1.0, 250.0 / Math.Max(w, h));
            // The real Cover Art Archive answers front-250 with a redirect to the image. This stub
            // sends the JPEG itself, shrinking the longer side to at most 250 pixels and never
            // enlarging. For example, 1000x500 gives f = 0.25 and so 250x125, while 200x100 stays
            // 200x100.
            return Jpeg((int)Math.Round(w * f), (int)Math.Round(h * f), r.Colour);
        }

        // ---- Amazon Product Advertising API: /onca/xml (ItemLookup, signature version 2) ----
        Resp Amazon(Req q)
        {
            const string type = "text/xml;charset=UTF-8";
            var op = q["Operation"] ?? "ItemLookup";
            Resp Fail(int status, string code, string message) => Resp.Xml(status, WithNs(E(op + "ErrorResponse",
                E("Error", E("Code", code), E("Message", message)), E("RequestId", Guid.NewGuid())), AwsErrorNs), type);
            foreach (var p in new[] { "AWSAccessKeyId", "Signature", "Timestamp" })
                if (string.IsNullOrEmpty(q[p])) return Fail(400, "MissingParameter", "The request must contain the parameter " + p + ".");
            if (q["AWSAccessKeyId"] != cat.Amazon.AccessKeyId)
                return Fail(403, "InvalidClientTokenId", "The AWS Access Key Id you provided does not exist in our records.");
            if (AmazonSignature(q, cat.Amazon.SecretKey) != q["Signature"])
                return Fail(403, "SignatureDoesNotMatch", "The request signature we calculated does not match the signature you provided. Check your AWS Secret Access Key and signing method. Consult the service documentation for details.");
            if (!DateTime.TryParse(q["Timestamp"], Inv, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var stamp)
                || Math.Abs((DateTime.UtcNow - stamp).TotalMinutes) > cat.Amazon.TimestampToleranceMinutes)
                return Fail(403, "RequestExpired", "Request has expired. Timestamp date is " + q["Timestamp"] + ".");
            if (q["Service"] != "AWSECommerceService")
                return Fail(400, "AWS.InvalidServiceParameter", "The Service parameter is invalid. Please modify the Service parameter and retry. Valid values for the Service parameter include AWSECommerceService.");
            if (op != "ItemLookup")
                return Fail(400, "AWS.InvalidOperationParameter", "The Operation parameter is invalid. Please modify the Operation parameter and retry. Valid values for the Operation parameter include ItemLookup.");

            var asin = q["ItemId"];
            var groups = (q["ResponseGroup"] ?? "Small").Split(',').Select(s => s.Trim()).Where(s => s != "").ToList();
            // A missing AssociateTag or an unknown ItemId is an error of the request: no Item then.
            var r = string.IsNullOrEmpty(asin) || string.IsNullOrEmpty(q["AssociateTag"]) ? null : cat.Releases.FirstOrDefault(x => x.Asin == asin);
            XElement item = null;
            if (r != null)
            {
                bool images = groups.Intersect(new[] { "Images", "Medium", "Large" }).Any();
                XElement Picture(string name, string size) { var i = r.Image("amazon", size); return i == null ? null : E(name, E("URL", i.Url)); }
                // In this stub the Item holds only image elements. A real ItemLookup Item also
                // carries its ASIN and, depending on the response groups, more elements such as
                // DetailPageURL.
                item = E("Item", images ? new[] { Picture("SmallImage", "small"), Picture("MediumImage", "medium"), Picture("LargeImage", "large") } : null);
            }
            return Resp.Xml(200, WithNs(E("ItemLookupResponse", E("Items", E("Request", E("IsValid", "True")), item)), AwsNs), type);
        }

        /// <summary>Signature version 2: Base64(HMAC-SHA256(secret, METHOD \n host \n path \n canonical query)),
        /// the canonical query being every parameter but Signature, names and values RFC 3986
        /// percent-encoded (UTF-8, upper-case hex, only A-Z a-z 0-9 - _ . ~ left as they are), sorted by
        /// encoded name in byte order (then by value) and joined with '&'.</summary>
        static string AmazonSignature(Req q, string secret)
        {
            var canonical = string.Join("&", q.Params.Where(p => p.Key != "Signature")
                .Select(p => (k: Rfc3986(p.Key), v: Rfc3986(p.Value))).OrderBy(p => p.k, StringComparer.Ordinal).ThenBy(p => p.v, StringComparer.Ordinal)
                .Select(p => p.k + "=" + p.v));
            var toSign = q.Method.ToUpperInvariant() + "\n" + q.Host.ToLowerInvariant() + "\n" + q.Path + "\n" + canonical;
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
                return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(toSign)));
        }

        static string Rfc3986(string s)
        {
            var sb = new StringBuilder();
            foreach (var b in Encoding.UTF8.GetBytes(s))
                if ((b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9') || b == '-' || b == '_' || b == '.' || b == '~') sb.Append((char)b);
                else sb.Append('%').Append(b.ToString("X2", Inv));
            return sb.ToString();
        }

        // ---- image searches: Bing, Google, iTunes ----
        static List<string> Words(string s) => Regex.Matches((s ?? "").ToLowerInvariant(), @"[\p{L}\p{N}]+").Cast<Match>().Select(m => m.Value).ToList();

        /// <summary>The releases holding every word of the query among their title, artist, track titles and track artists.</summary>
        List<Release> Search(string query)
        {
            var words = Words(query);
            if (words.Count == 0) return new List<Release>();
            return cat.Releases.Where(r =>
            {
                var have = new HashSet<string>(Words(r.Title).Concat(Words(cat.ArtistOf(r.Artist).Name)).Concat(r.Tracks.SelectMany(t =>
                {
                    var rec = cat.RecordingOf(t.Recording);
                    return Words(rec.Title).Concat(Words(cat.ArtistOf(rec.Artist).Name));
                })));
                return words.All(have.Contains);
            }).ToList();
        }

        /// <summary>The page a search hit links to: the release on Discogs, else on Amazon, else on Last.fm.</summary>
        string PageOf(Release r) => r.DiscogsId != null ? DiscogsPage(r) : r.Asin != null ? AmazonProductUrl(r) : LfmUrl(cat.ArtistOf(r.Artist).Name, r.Title);

        static string H(string s) => WebUtility.HtmlEncode(s);

        Resp Bing(Req q)
        {
            if (q.Path.TrimEnd('/') != "/images") return NotFound(q);
            // Only the result links: the worker's parser (WrkBingSearchImage.ParseHtml) reads the
            // a.iusc elements wherever they are, and nothing else of the page.
            var sb = new StringBuilder();
            foreach (var r in Search(q["q"]))
            {
                var m = JsonConvert.SerializeObject(new { purl = PageOf(r), murl = r.Largest.Url });
                sb.Append("<a class=\"iusc\" m=\"").Append(H(m)).Append("\"></a>\n");
            }
            return Resp.Text(200, sb.ToString(), "text/html; charset=utf-8");
        }

        Resp Google(Req q)
        {
            if (q.Path != "/m/search") return NotFound(q);
            int num = int.TryParse(q["num"], out var n) && n > 0 ? n : 10;
            var sb = new StringBuilder();
            // Only the hits' "Save" links, which the worker's parser (WrkGoogleSearchImage.ParseHtml)
            // finds by their text. They carry a bare '&' between their parameters, as the parser
            // splits the URL-decoded link on '&' and '?'.
            foreach (var r in Search(q["q"]).Take(num))
            {
                sb.Append("<a href=\"/imgres?imgurl=").Append(Uri.EscapeDataString(r.Largest.Url)).Append("&imgrefurl=").Append(Uri.EscapeDataString(PageOf(r)))
                  .Append("\">Save</a>\n");
            }
            return Resp.Text(200, sb.ToString(), "text/html; charset=UTF-8");
        }

        Resp ITunes(Req q)
        {
            if (q.Path.TrimEnd('/') != "/search") return NotFound(q);
            int limit = int.TryParse(q["limit"], out var l) ? Math.Max(1, Math.Min(200, l)) : 50;
            bool albums = (q["entity"] ?? "album") == "album" && (q["media"] ?? "all") is var media && (media == "music" || media == "all");
            var results = (albums ? Search(q["term"]) : new List<Release>()).Where(r => r.ItunesId != null).Take(limit)
                .Select(r => new { artworkUrl100 = r.Image("itunes", "100")?.Url });
            return Resp.Json(200, new { results }, "text/javascript; charset=utf-8");
        }

        // ---- helpers ----
        static XElement E(string name, params object[] content) => new XElement(name, content);

        static XElement WithNs(XElement root, XNamespace ns)
        {
            foreach (var e in root.DescendantsAndSelf()) e.Name = ns + e.Name.LocalName;
            return root;
        }

        static bool Same(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

        static string DiscogsPage(Release r) => "https://www.discogs.com/release/" + r.DiscogsId;
        static string AmazonProductUrl(Release r) => "http://www.amazon." + (r.Country == "DE" ? "de" : r.Country == "GB" ? "co.uk" : "com") + "/gp/product/" + r.Asin;
    }
}
