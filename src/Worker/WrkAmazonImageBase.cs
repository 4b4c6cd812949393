/*
 * Shared base for workers that turn Amazon image URLs into picture proposals.
 * CreatePictureProposal downloads an image, wraps it as a front-cover proposal with a product link
 * and the given tag proposal, and attaches it to the media item. The static helpers read Amazon
 * image URLs with regexpAmazonUrl, map a suffix to an image host, build a product page link, and
 * cut the ASIN from a URL.
 */
using System;
using ALDATO.EcoSystem;
using ALDATO.Data;
using ToolBox;
using Logging;
using System.Text.RegularExpressions;

namespace ALDATO.Worker
{
    public abstract class WrkAmazonImageBase : WrkBase
    {
        /// <summary>
        /// Passed as the tag parameter of every product link this class builds.
        /// </summary>
        protected const string MY_AWS_ASSOCIATE_TAG = @"ASSOCIATE_TAG_PLACEHOLDER";

        private string[] amazonSizesToTry = new string[] { @"LZZZZZZZ", @"MZZZZZZZ", @"SCLZZZZZZZ", @"SCMZZZZZZZ", @"SCZZZZZZZ", @"SITBD-L", @"SITBD", @"SL75", @"SL90", @"SL100", @"SL110", @"SL115" };

        public WrkAmazonImageBase(ALDATO.EcoSystem.IProcessWorker processWorker) : base(processWorker) { }

        /// <summary>
        /// Captures an 8 to 10 character ASIN, allowing an optional B0 prefix with a separator, and
        /// takes everything after the jpg part as the suffix group.
        /// </summary>
        public static System.Text.RegularExpressions.Regex regexpAmazonUrl = new Regex(@"^http://ec[bX].images-amazon.com/images/P/(?:B0[-_.]?)?(?<asin>[0-9A-Z]{8,10})[.](?:[-X]?(?:[_]SCL[XY][0-9]+_?[_]|[_][A-Z]{2}\d+[_]|[_](?:AA|S|SY))?[.]|[._])([A-Z]+.jpg)(?:[?]{1})?[_]?(?<suffix>.*)?", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns null when imageUrl is empty or the download yields nothing, so callers must
        /// check for null. The product link uses the last path segment of productUrl as the ASIN.
        /// </summary>
        protected PictureProposal CreatePictureProposal(EcoSystem.IJob job, EcoSystem.IMediaItem mediaItem, string imageUrl, string productUrl, ITagProposal tagProposal)
        {
            if (string.IsNullOrEmpty(imageUrl))
            {
                return null;
            }

            byte[] image = WrkBase.GetImage<WrkAmazonImageBase>(job, this.processWorker, mediaItem, imageUrl, InfoSource.Amazon, null, true);
            if (image == null)
            {
                return null;
            }

            PictureProposal pictureProposal = new PictureProposal(PictureType.FrontCover, image, InfoSource.Amazon, imageUrl)
            {
                DebugOut = @"WrkAmazonImage"
            };

            pictureProposal.AddDataIntf(new WebLink(InfoSource.Amazon, ALDATO.Worker.WrkAmazonImageBase.GetAmazonProductURL(productUrl, AsinFromUrl(productUrl), WrkAmazonImageBase.MY_AWS_ASSOCIATE_TAG), true, true));
            pictureProposal.AddDataIntf(tagProposal);

            mediaItem.AddDataIntf(pictureProposal);

            // Integer division, so 150000 bytes is logged as 146 KiB.
            Log<WrkAmazonImageBase>.LogInfo("Amazon image added to MediaItem {0} with {1} KiB.", mediaItem.DebugDisplayName, image.Length / 1024);

            return pictureProposal;
        }

        /// <summary>
        /// The suffix is lowercased before the switch, so "_SL75_" maps to the ecj host. An empty
        /// URL or a failed match leaves ".", which falls to the default branch; there a debug build
        /// asserts, and "Unknown_Path" is returned.
        /// </summary>
        public static string GetAmazonURL(string imageUrl)
        {
            string sfix = @".";
            if (!string.IsNullOrEmpty(imageUrl))
            {
                Match m = regexpAmazonUrl.Match(imageUrl);
                if (m.Success)
                {
                    sfix = m.Groups["suffix"].Value;
                }
            }

            switch (sfix.ToLowerInvariant())
            {
                case ".jpg":
                case "sitbd-l":
                    return @"http://ecx.images-amazon.com";
                case ".amazon":
                case "sitbd":
                    return @"http://ec2.images-amazon.com";
                case "_sl30_":
                case "_aa120_":
                    return @"http://ecs.images-amazon.com";
                case "._sl75_":
                case "_sl75_":
                    return @"http://ecj.images-amazon.com";
                case "._sl90_":
                case "_sl90_":
                    return @"http://ecb.images-amazon.com";
                case "._sl100_":
                case "_sl100_":
                    return @"http://ecp.images-amazon.com";
                case "._sl110_":
                case "_sl110_":
                    return @"http://ect.images-amazon.com";
                case "._sl160_":
                case "_sl160_":
                    return @"http://ecs.images-amazon.com";
                case "._sl232_":
                case "_sl232_":
                    return @"http://ec2.images-amazon.com";
                case "._sl300_":
                case "_sl300_":
                    return @"http://ecx5.images-amazon.com";
                case "._sy445_":
                case "_sy445_":
                    return @"http://ec5.images-amazon.com";
                case "._sl500_":
                case "_sl500_":
                    return @"http://ec2.images-amazon.com";
                case "._sx690_ss800_":
                case "_sx690_ss800_":
                    return @"http://ec3.images-amazon.com";
                default:
                    System.Diagnostics.Debug.Assert(false, "Unknown suffix value.");
                    return @"Unknown_Path";
            }
        }

        public static string GetAmazonProductURL(string imageUrl, string asin, string associateTag)
        {
            string serverPath = @"";
            if (!string.IsNullOrEmpty(imageUrl))
            {
                Match m = regexpAmazonUrl.Match(imageUrl);
                if (m.Success)
                {
                    serverPath = m.Groups["suffix"].Value;
                }
            }
            // Inserts the ASIN and associate tag into an amazon.de product page link, e.g. ASIN
            // "B00X" gives .../gp/product/B00X/ref=... with tag set to associateTag.
            return string.Format(@"http://www.amazon.de/gp/product/{1}/ref=as_li_ss_tl?ie=UTF8&tag={2}&link_code=as2&camp=1638&creative=19454", serverPath, asin, associateTag);
        }

        public static string AsinFromUrl(string url)
        {
            string asin = null;
            if (!string.IsNullOrEmpty(url))
            {
                url = url.Trim();
                int i = url.LastIndexOf(@"/", StringComparison.InvariantCulture);
                if (i >= 0)
                {
                    asin = url.Substring(i + 1);
                }
            }

            return asin;
        }
    }
}
