/*
 * Sends requests to the MusicBrainz version 2 web service and deserializes the XML replies into
 * the requested type, with every call gated by one shared static throttle. Each call waits on the
 * throttle, builds its own client, and releases the throttle in a finally block even when the
 * request throws.
 */
using System;
using System.Collections.Generic;
using ALDATO.EcoSystem;
using Ixrolia.REST.Deserialize;
using Ixrolia.REST.Http;
using ToolBox;
using Logging;
using System.Threading;

namespace ALDATO.Worker
{
    public static class WrkMBRequest
    {
        static WrkMBRequest()
        {
            throttle = new ToolBox.Throttle(1, 1.0f, "MBRequest", -1, 0.05);
        }
        private static Throttle _throttle;
        public static Throttle throttle
        {
            get { return _throttle; }
            private set{ _throttle = value; }
        }

        public static RestResponse<TType> Exec<TType>(String resource, IEnumerable<KeyValuePair<string, object>> parameters, CancellationToken cancellationToken) where TType : new()
        {
            // The wait sits outside the try block, so Release runs only after a completed wait.
            throttle.WaitOne();
            try
            {
                using (var restClient = new RestClient(new Uri("http://musicbrainz.org/ws/2/"), null))
                {
                    restClient.DeserializerTypes["application/xml; charset=UTF-8"] = typeof(XmlAttributeDeserializer);
                    // Replies labelled as form-urlencoded are still parsed as XML.
                    restClient.DeserializerTypes["application/x-www-form-urlencoded"] = typeof(XmlAttributeDeserializer);
                    restClient.SetUserAgent(WrkBase.UserAgent);
                    RestRequest r = restClient.GetNewRequest(string.Format("{0}", resource));
                    // Only the caller's parameters are sent, for example
                    // inc=labels+url-rels+annotation; null sends none.
                    r.Parameters.Clear();
                    if (parameters != null)
                    {
                        r.Parameters.AddRange(parameters);
                    }
                    return restClient.ExecuteWithErrLog<TType>(cancellationToken, r, "Mitkopierter Code t2c983v2");
                }
            }
            finally
            {
                throttle.Release();
            }
        }
    }
}
