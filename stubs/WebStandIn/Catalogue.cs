// Stand-in for the web services the workers call: the catalogue (catalogue.json: releases, recordings,
// artists, cover images, the stand-in keys) that every answer is computed from, and the audio
// fingerprints of the catalogue's audio files, taken with fpcalc (Chromaprint) at start.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

#pragma warning disable CS0649 // fields filled by the JSON reader
namespace WebStandIn
{
    class Catalogue
    {
        public string[] LastfmApiKeys = new string[0], AcoustidClients = new string[0];
        public AmazonKeys Amazon = new AmazonKeys();
        public int DiscogsImagesPerDay = 100;
        public List<Artist> Artists = new List<Artist>();
        public List<Recording> Recordings = new List<Recording>();
        public List<Release> Releases = new List<Release>();

        [JsonIgnore] public Dictionary<string, Img> ImagesByUrl = new Dictionary<string, Img>(StringComparer.Ordinal);

        public Artist ArtistOf(string id) => Artists.FirstOrDefault(a => a.Id == id) ?? new Artist { Id = id, Name = "" };
        public Recording RecordingOf(string id) => Recordings.FirstOrDefault(r => r.Id == id);
        public IEnumerable<Release> ReleasesWith(Recording rec) => Releases.Where(r => r.Tracks.Any(t => t.Recording == rec.Id));

        public static Catalogue Load(string path)
        {
            var cat = JsonConvert.DeserializeObject<Catalogue>(File.ReadAllText(path));
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            foreach (var rec in cat.Recordings)
                rec.Audio = (rec.Audio ?? new string[0]).Select(a => Path.Combine(dir, a)).ToArray();
            foreach (var rel in cat.Releases)
                foreach (var img in rel.Images)
                {
                    img.Release = rel;
                    cat.ImagesByUrl[UrlKey(img.Url)] = img;
                }
            return cat;
        }

        /// <summary>An image URL without its scheme: "host/path" (host lower-case).</summary>
        public static string UrlKey(string url)
        {
            var u = new Uri(url);
            return u.Host.ToLowerInvariant() + u.AbsolutePath;
        }

        /// <summary>Fingerprints every catalogue audio file twice, as AcoustID (fpcalc -raw -length 30)
        /// and as Last.fm (fpcalc -length 200, compressed) clients do.</summary>
        public void TakeFingerprints()
        {
            var jobs = Recordings.SelectMany(r => r.Audio.Select(f => (r, f))).ToList();
            var prints = new AudioPrint[jobs.Count];
            Parallel.For(0, jobs.Count, i =>
            {
                var file = jobs[i].f;
                if (!File.Exists(file)) throw new FileNotFoundException("catalogue audio file missing", file);
                var raw = Fp.Run("-raw -length 30", file);
                var lfm = Fp.Run("-length 200", file);
                prints[i] = new AudioPrint
                {
                    File = file,
                    Duration = int.Parse(raw["DURATION"]),
                    Raw = Fp.ParseRaw(raw["FINGERPRINT"]),
                    Compressed = lfm["FINGERPRINT"],
                    CompressedRaw = Fp.Decompress(lfm["FINGERPRINT"]),
                };
                if (prints[i].Raw == null || prints[i].CompressedRaw == null) throw new Exception("fpcalc gave no fingerprint for " + file);
            });
            for (int i = 0; i < jobs.Count; i++) jobs[i].r.Prints.Add(prints[i]);
        }
    }

    class AmazonKeys { public string AccessKeyId, SecretKey; public int TimestampToleranceMinutes = 15; }
    class Artist { public string Id, Name; }
    class Track { public int Position; public string Recording; }

    class Recording
    {
        public string Id, Title, Artist, LastfmId, Acoustid;
        public int Duration;
        public string[] Audio;
        [JsonIgnore] public List<AudioPrint> Prints = new List<AudioPrint>();
    }

    class Release
    {
        public string Id, ReleaseGroupId, Title, Artist, Type, Date, Country, Asin, LastfmId;
        public long? DiscogsId, ItunesId;
        public int[] CaaFront;
        public List<Track> Tracks = new List<Track>();
        public List<Img> Images = new List<Img>();

        public DateTime? When => DateTime.TryParse(Date, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var d) ? d : (DateTime?)null;
        public Img Image(string source, string sizeOrType) => Images.FirstOrDefault(i => i.Source == source && (i.Size == sizeOrType || i.Type == sizeOrType));
        public IEnumerable<Img> ImagesOf(string source) => Images.Where(i => i.Source == source);
        /// <summary>The largest picture of the release: the one the image searches find.</summary>
        public Img Largest => Images.OrderByDescending(i => i.Width * i.Height).FirstOrDefault();

        /// <summary>The release's picture colour, derived from its id.</summary>
        public System.Drawing.Color Colour
        {
            get
            {
                var h = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(Id));
                double hue = h[0] * 360.0 / 256, s = 0.55, v = 0.8, c = v * s, x = c * (1 - Math.Abs(hue / 60 % 2 - 1)), m = v - c;
                var (r, g, b) = hue < 60 ? (c, x, 0.0) : hue < 120 ? (x, c, 0.0) : hue < 180 ? (0.0, c, x) : hue < 240 ? (0.0, x, c) : hue < 300 ? (x, 0.0, c) : (c, 0.0, x);
                return System.Drawing.Color.FromArgb((int)((r + m) * 255), (int)((g + m) * 255), (int)((b + m) * 255));
            }
        }
    }

    class Img
    {
        public string Source, Type, Size, Url;
        public int Width, Height;
        [JsonIgnore] public Release Release;
    }

    class AudioPrint { public string File, Compressed; public int Duration; public uint[] Raw, CompressedRaw; }

    /// <summary>Chromaprint fingerprints: fpcalc, the compressed format, and the comparison.</summary>
    static class Fp
    {
        public static string Fpcalc = Environment.GetEnvironmentVariable("FPCALC") ?? "fpcalc";
        /// <summary>Below this similarity (1 - bit error rate) two fingerprints are different recordings.</summary>
        public const double Threshold = 0.75;

        /// <summary>Runs fpcalc and returns its KEY=VALUE lines. fpcalc 1.5.1 exits with 3 and
        /// "Error decoding audio frame (End of file)" when a file ends before -length: stdout is whole then.</summary>
        public static Dictionary<string, string> Run(string options, string file)
        {
            var psi = new ProcessStartInfo(Fpcalc, options + " \"" + file + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                p.ErrorDataReceived += (s, e) => { };
                p.BeginErrorReadLine();
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output.Split('\n').Select(l => l.Trim()).Where(l => l.Contains("="))
                    .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
            }
        }

        /// <summary>fpcalc -raw output: comma-separated 32-bit integers (unsigned, or signed with -signed).</summary>
        public static uint[] ParseRaw(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            var parts = s.Split(',');
            var r = new uint[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!long.TryParse(parts[i].Trim(), out var v) || v < int.MinValue || v > uint.MaxValue) return null;
                r[i] = unchecked((uint)v);
            }
            return r;
        }

        /// <summary>Decodes Chromaprint's compressed fingerprint (fpcalc's default output): URL-safe
        /// Base64 of a 4-byte header (algorithm, 24-bit count), then the XOR-deltas of successive
        /// sub-fingerprints as 3-bit bit-position steps (0 ends a sub-fingerprint, 7 means "add the next
        /// 5-bit exception value"), packed least significant bit first. Returns null if it is none.</summary>
        public static uint[] Decompress(string s)
        {
            byte[] d;
            try
            {
                var b64 = s.Trim().Replace('-', '+').Replace('_', '/');
                d = Convert.FromBase64String(b64.PadRight((b64.Length + 3) / 4 * 4, '='));
            }
            catch (FormatException) { return null; }
            if (d.Length < 5) return null;
            int count = (d[1] << 16) | (d[2] << 8) | d[3];
            if (count == 0) return null;
            long bits = d.Length * 8L, pos = 32;
            var normal = new List<int>();
            for (int zeros = 0; zeros < count;)
            {
                if (pos + 3 > bits) return null;
                int v = ReadBits(d, pos, 3); pos += 3;
                normal.Add(v);
                if (v == 0) zeros++;
            }
            long exc = (4 + (normal.Count * 3 + 7) / 8) * 8L;
            var result = new uint[count];
            int idx = 0, lastBit = 0; uint cur = 0;
            foreach (var n in normal)
            {
                int v = n;
                if (v == 7) { if (exc + 5 > bits) return null; v += ReadBits(d, exc, 5); exc += 5; }
                if (v == 0) { result[idx] = idx > 0 ? cur ^ result[idx - 1] : cur; idx++; cur = 0; lastBit = 0; }
                else { lastBit += v; if (lastBit > 32) return null; cur |= 1u << (lastBit - 1); }
            }
            return result;
        }

        static int ReadBits(byte[] d, long pos, int n)
        {
            int v = 0;
            for (int k = 0; k < n; k++, pos++) v |= ((d[pos >> 3] >> (int)(pos & 7)) & 1) << k;
            return v;
        }

        /// <summary>1 - bit error rate over the aligned 32-bit words, best over offsets of up to
        /// maxOffset words (about 0.12 s each) that overlap at least half the shorter print.</summary>
        public static double Similarity(uint[] a, uint[] b, int maxOffset = 10)
        {
            double best = 0;
            for (int off = -maxOffset; off <= maxOffset; off++)
            {
                long errors = 0; int n = 0;
                for (int i = Math.Max(0, -off); i < a.Length && i + off < b.Length; i++, n++)
                    errors += PopCount(a[i] ^ b[i + off]);
                if (n > 0 && n * 2 >= Math.Min(a.Length, b.Length))
                    best = Math.Max(best, 1.0 - errors / (32.0 * n));
            }
            return best;
        }

        static int PopCount(uint x)
        {
            x -= (x >> 1) & 0x55555555; x = (x & 0x33333333) + ((x >> 2) & 0x33333333);
            return (int)((((x + (x >> 4)) & 0x0F0F0F0F) * 0x01010101) >> 24);
        }
    }
}
