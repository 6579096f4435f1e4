/*
 * Wraps one camera stream's endpoint URIs, taken from the stream data at construction, and turns
 * them into snapshot downloads, RTMP live and archive addresses, timeline ranges and playback
 * start times read over a web socket. All HTTP goes through the injected ISNRestApi. Only the
 * first snapshot overload uses the shared cache. GetRtmpArchiveUri reloads the camera record and
 * may replace ArchiveWsUri, so calling it first changes which socket GetArchiveWsPlaybackSince
 * opens.
 */
using PelraNia.Interfaces;
using System.Linq;
using System;
using TORVITRO;
using PelraNia.Implementations;
using System.Threading.Tasks;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Collections.Generic;
using System.Threading;

namespace PelraNia.Api2015
{
	class SNChannelStream2015 : ISNChannelStream
	{
		public SNChannelStream2015(ISNFactory factory, ISNRestApi rest, ISNChannel channel, SNChannelData2015.StreamData data)
		{
			this.factory = factory;
			this.rest = rest;
			this.channel = channel;
			ArchiveUri = data.archive;
			ArchiveWsUri = data.archive_ws;
			LiveUri = data.live;
			LiveWsUri = data.live_ws;
			PseudoLiveUri = data.pseudo_live;
			SnapshotUri = data.snapshot;
			TimelineUri = data.timeline;

			Height = data.height;
			Width = data.width;
		}

		public string LiveUri { get; private set; }
		public string LiveWsUri { get; private set; }
		public string PseudoLiveUri { get; private set; }
		public string ArchiveUri { get; private set; }
		public string ArchiveWsUri { get; private set; }
		public string TimelineUri { get; private set; }
		public string SnapshotUri { get; private set; }
		public int Width { get; private set; }
		public int Height { get; private set; }

		public async Task<byte[]> GetSnapshotAsync(DateTime time, int width, int height)
		{
			// Whole seconds go into the cache key, so two times within the same second share one
			// cached image.
			var epochSeconds = (long)SNUtils.From1970(time).TotalSeconds;
			// A non-positive width or height makes both fall back to the stream's own size; if
			// that is zero too, no size argument is sent.
			if (width <= 0 || height <= 0)
			{
				width = Width;
				height = Height;
			}
			string key = string.Format("snapshot_{0}x{1}_{2}_ch_{3}_s_{4}", width, height, epochSeconds, channel.Id, channel.Zone.Organization.Server.ServerId);
			byte[] snapshot = DefaultServices.Instance.GetFromCache(key);
			if (snapshot == null)
			{
				string uri = SnapshotUri;
				uri = uri.AppendUriArg(string.Format("timestamp={0}", SNUtils.ToUriString(time)));
				if (width > 0 && height > 0)
					uri = uri.AppendUriArg(string.Format("size={0}x{1}", width, height));
				snapshot = await rest.DownloadAsync(uri);
				// A failed download throws before this line, so nothing is cached for it.
				DefaultServices.Instance.PutToCache(key, snapshot);
			}
			return snapshot;
		}

		public async Task<byte[]> GetSnapshotAsync(DateTime time, int width, int height, float left, float top, float right, float bottom)
		{
			// Four decimals, with any comma turned into a dot so the query does not depend on the
			// current culture; e.g. 0.5 becomes 0.5000.
			Func<float, string> fn = it => it.ToString("0.0000").Replace(',', '.');

			var uri = SnapshotUri
				.AppendUriArg(string.Format("timestamp={0}", SNUtils.ToUriString(time)))
				.AppendUriArgFormat("size={0}x{1}", width, height)
				.AppendUriArgFormat("left={0}&top={1}&right={2}&bottom={3}", fn(left), fn(top), fn(right), fn(bottom));
			try
			{
				return await rest.DownloadAsync(uri);
			}
			catch (Exception ex)
			{
				ex.LogException();
				throw;
			}
		}

		public virtual string GetRtmpLiveUri()
		{
			return LiveUri;
		}

		public async Task<string> GetRtmpArchiveUri(DateTime since)
		{
			var channelData = AKJson.DecodeOrNull<SNChannelData2015>(await rest.GetRequestAsync("s7/cameras/" + channel.Id,
				 new[] {
					new[] { "location_id", channel.Zone.Id },
					new[] { "include_player_links", "true" } }));

			var url = ArchiveUri;
			if (channelData != null)
			{
				// Picks the stream whose pixel area is nearest this one's; e.g. for 1280x720
				// (921600) a 1920x1080 stream differs by 1152000 and a 640x360 one by 691200, so
				// 640x360 wins. If the reload does not decode, the stored ArchiveUri is kept.
				var matched = channelData.streams.OrderBy(it => Math.Abs(it.height * it.width - Width * Height)).FirstOrDefault();
				if (matched != null)
				{
					url = matched.archive;
					ArchiveWsUri = matched.archive_ws;
				}
			}

			// since is joined with an ampersand, then spaces and plus signs in the whole string
			// are escaped.
			return string.Format("{0}&since={1}", url, SNUtils.ToUriString(since)).Replace(" ","%20").Replace("+","%2B");
		}

        public async Task<SNTimeline[]> GetTimelineAsync()
		{
            if (TimelineUri != null)
            {
                var url = TimelineUri;
                // A relative timeline path gets exactly one leading slash; absolute URLs pass
                // through.
                if (!url.Contains("://"))
                    url = "/" + url.TrimStart('/');
				var response = AKJson.DecodeOrNull<List<SNChannel2015.TimelineData>>(await rest.DownloadStringAsync(url));
				if (response != null)
                {
					// Entries whose since does not parse are dropped; an until that is missing,
					// unparsable or earlier than since becomes a zero-length range at since.
					return (from it in response
							select new { s = it.since.ParseDatetime(DateTime.MinValue),
								e = it.until.ParseDatetime(DateTime.MinValue) }
						   into it where it.s != DateTime.MinValue select new SNTimeline(it.s, it.s <= it.e ? it.e : it.s)).ToArray();
				}
			}
			// A null TimelineUri or an undecodable reply both give an empty array, not null.
			return new SNTimeline[] { };
		}


		[AKJson.Serializable(AKJson.SerializableModes.PublicProperties)]
		private class WsMessageData
		{
			[AKJson.Serializable(AKJson.SerializableModes.PublicProperties)]
			public class Data
			{
				public string playback_since { get; set; }
			}

			public Data data { get; set; }
		}

		private async Task<DateTime> StartWs(string uri, CancellationToken token)
		{
			var completion = new TaskCompletionSource<DateTime>();
			var ws = factory.NewWebSocket(uri);
			ws.ObserveMessages().Subscribe(it =>
			{
				DateTime playbackSince;
				var data = AKJson.DecodeOrNull<WsMessageData>(it);
				var timeString = data?.data?.playback_since;

				// Messages without a parseable playback_since are ignored, and TrySetResult keeps
				// only the first time that parses.
				if (DateTime.TryParse(timeString ?? "", out playbackSince))
					completion.TrySetResult(playbackSince);
			});

			// The socket runs unawaited; cancelling the token before such a message arrives cancels
			// the returned task.
			GGUtils.DoNotAwait(ws.Start(token));
			using (token.Register(() => completion.TrySetCanceled()))
				return await completion.Task;
		}

		public Task<DateTime> GetLiveWsPlaybackSince(CancellationToken token)
		{
			return StartWs(LiveWsUri, token);
		}

		public Task<DateTime> GetArchiveWsPlaybackSince(CancellationToken token)
		{
			return StartWs(ArchiveWsUri, token);
		}


		private readonly ISNFactory factory;
		private readonly ISNRestApi rest;
		private readonly ISNChannel channel;
	}
}
