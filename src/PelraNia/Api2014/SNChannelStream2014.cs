/*
 * Holds URI templates and a frame size for one channel and turns the templates into concrete
 * playback addresses. It also fetches the channel's recording timeline through the REST client.
 * The templates are assigned from outside through the properties. The Rtmp methods fill in
 * placeholders with a fresh GUID and percent-encode spaces and plus signs. Snapshot requests and
 * the websocket playback start times make no network call: snapshots complete with null, and start
 * times with the local current time.
 */
using PelraNia.Implementations;
using PelraNia.Interfaces;
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

namespace PelraNia.Api2014
{
    public class SNChannelStream2014 : ISNChannelStream
    {
        private readonly ISNChannel channel;
        private readonly ISNRestApi rest;

        public String LiveUri { get; set; }
        public String PseudoLiveUri { get; set; }
        public String ArchiveUri { get; set; }
        public String TimelineUri { get; set; }
        public String SnapshotUri { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        public SNChannelStream2014(ISNChannel channel, ISNRestApi rest)
        {
            this.channel = channel;
            this.rest = rest;
        }

        public Task<byte[]> GetSnapshotAsync(DateTime time, int width, int height)
        {
            return Task.FromResult((byte[])null);
        }
        public Task<byte[]> GetSnapshotAsync(DateTime time, int width, int height, float left, float top, float right, float bottom)
        {
            return GetSnapshotAsync(time, width, height);
        }

        public virtual string GetRtmpLiveUri()
        {
            // Every call puts a new GUID into {uid}, so two calls never return the same address;
            // only spaces and '+' are escaped, nothing else in the template is encoded.
            return LiveUri.Replace("{uid}", Guid.NewGuid().ToString()).Replace(" ", "%20").Replace("+", "%2B");
        }

        public Task<String> GetRtmpArchiveUri(DateTime since)
        {
            // The until parameter is stripped whether it follows '&' or '?'; since uses the
            // round-trip "O" format, whose offset such as +03:00 is then turned into %2B03:00 by
            // the last Replace.
            return Task.FromResult(ArchiveUri.Replace("&until={until}", "").Replace("?until={until}", "?").Replace("{since}", since.ToString("O"))
                                                        .Replace("{uid}", Guid.NewGuid().ToString()).Replace(" ", "%20").Replace("+", "%2B"));
        }

        public async Task<SNTimeline[]> GetTimelineAsync()
        {
            // DecodeOrNull yields null for a body it cannot decode, which falls through to the
            // empty array below.
            var res = AKJson.DecodeOrNull<List<SNChannel2014.TimelineData>>(await rest.GetRequestAsync("me/channels/" + channel.Id + "/records_timeline"));
            if (res != null)
            {
                // Entries whose since parses to the DateTime.MinValue fallback are dropped; an
                // until that is earlier than since (including an unparsed one) is replaced by
                // since, so each timeline ends no earlier than it starts.
                return res
                    .Select(it => new { s = it.since.ParseDatetime(DateTime.MinValue), e = it.until.ParseDatetime(DateTime.MinValue) })
                    .Where(it => it.s != DateTime.MinValue)
                    .Select(it => new SNTimeline(it.s, it.s > it.e ? it.s : it.e))
                    .ToArray();
            }
            return new SNTimeline[] { };
        }

        public Task<DateTime> GetLiveWsPlaybackSince(CancellationToken token)
        {
            return Task.FromResult(DateTime.Now);
        }

        public Task<DateTime> GetArchiveWsPlaybackSince(CancellationToken token)
        {
            return Task.FromResult(DateTime.Now);
        }
    }
}
