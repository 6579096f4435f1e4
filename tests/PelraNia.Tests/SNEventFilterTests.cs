/*
 * Checks, without a server, how an SNEventFilter becomes the GET query of a channel's event list
 * and how later pages are requested. Each test instance installs TestServices, then builds a zone
 * and a channel through SNFactory2015 with a RecordingRest as the factory's REST client. Tests
 * queue the JSON replies that RecordingRest hands back in order, then assert on the loaded events
 * and on the recorded requests.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using PelraNia.Api2015;
using PelraNia.Interfaces;
using Xunit;

namespace PelraNia.Tests
{
	public class SNEventFilterTests
	{
		readonly RecordingRest rest = new RecordingRest();
		readonly ISNChannel channel;

		public SNEventFilterTests()
		{
			TestServices.Install();
			var factory = new SNFactory2015 { DefaultRestClient = rest };
			factory.DefaultZone = factory.NewZone(AKJson.Decode<SNLocationData2015>("{\"id\":\"l1\",\"name\":\"Office\",\"timezone\":\"UTC\",\"modules\":{}}"));
			channel = factory.NewChannel(AKJson.Decode<SNChannelData2015>("{\"id\":\"c1\",\"name\":\"Gate\",\"streams\":[]}"));
		}

		/// <summary>
		/// Builds an events reply with one Motion event of camera c1 for each minute given, in the
		/// order given. For example, Events(30, 20) gives e30 starting at minute 30 past twelve,
		/// then e20. ToString("00") pads single digits, so 5 becomes "05".
		/// </summary>
		static string Events(params int[] minutes)
		{
			return "{\"items\":[" + string.Join(",", minutes.Select(it =>
				"{\"id\":\"e" + it + "\",\"topic\":\"Motion\",\"camera_id\":\"c1\",\"start_time\":\"2015-03-01T12:" + it.ToString("00") + ":00Z\"}")) + "]}";
		}

		[Fact]
		public async Task TheFilterBecomesTheQueryOfTheCamerasEvents()
		{
			var filter = new SNEventFilter(0, null, channel)
			{
				Topics = new System.Collections.Generic.List<string> { "FaceMatched", "Motion" },
				Objects = new System.Collections.Generic.List<SNEventFilter.ObjectsTypes> { SNEventFilter.ObjectsTypes.Human, SNEventFilter.ObjectsTypes.Vehicle },
				Until = new DateTime(2015, 3, 1, 12, 0, 0, DateTimeKind.Utc),
				Text = "gate",
			};
			// The reply is an empty list; only the request matters in this test.
			rest.Replies.Enqueue("[]");

			await channel.GetEvents(filter).UpdateAsync();

			var query = rest.Requests.Single();
			Assert.Equal("s7/events", query["path"]);
			// The filter's count is 0, but the query asks for 1.
			Assert.Equal("1", query["count"]);
			Assert.Equal("desc", query["order_type"]);
			Assert.Equal("c1", query["camera_id"]);
			Assert.Equal("FaceMatched,Motion", query["topics"]);
			Assert.Equal("Human,Vehicle", query["objects"]);
			Assert.Equal("2015-03-01T12:00:00.000000Z", query["until"]);
			Assert.Equal("gate", query["text"]);
			// Options that were never set are left out of the query entirely.
			Assert.False(query.ContainsKey("priority") || query.ContainsKey("status") || query.ContainsKey("since"));
		}

		[Fact]
		public async Task TheQueryTimeIsWrittenTheSameUnderAnotherCalendar()
		{
			// The th-TH culture uses the Buddhist calendar, so formatting that depended on the
			// culture would write another year. CurrentCulture stays changed for the rest of the
			// thread.
			System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
			rest.Replies.Enqueue("[]");

			await channel.GetEvents(new SNEventFilter(1, null, channel) { Until = new DateTime(2015, 3, 1, 12, 0, 0, DateTimeKind.Utc) }).UpdateAsync();

			Assert.Equal("2015-03-01T12:00:00.000000Z", rest.Requests.Single()["until"]);
		}

		[Fact]
		public async Task NextPagesGoBackFromTheOldestOrOnFromTheNewestUntilTheServerHasNoMore()
		{
			var filter = new SNEventFilter(2, null, channel);
			// The past list is created before PassToFuture is set on the shared filter, and it
			// still pages backward.
			var past = channel.GetEvents(filter);
			filter.PassToFuture = true;
			var future = channel.GetEvents(filter);
			// Replies are taken in the order of the calls below: the past list's update and its
			// two next pages, then the future list's update and its next page.
			rest.Replies.Enqueue(Events(30, 20));
			rest.Replies.Enqueue(Events(20, 10));
			rest.Replies.Enqueue("[]");
			rest.Replies.Enqueue(Events(20, 30));
			rest.Replies.Enqueue(Events(30, 40));

			await past.UpdateAsync();
			Assert.True(await past.LoadNext(5));
			Assert.False(await past.LoadNext(5));
			await future.UpdateAsync();
			Assert.True(await future.LoadNext(5));

			// Page two also returned e20, yet the list holds it only once.
			Assert.Equal(new[] { "e30", "e20", "e10" }, past.Select(it => it.Id));
			Assert.Equal(new[] { "e20", "e30", "e40" }, future.Select(it => it.Id));
			// The next past page ends one second after the oldest loaded event (e20, at minute
			// 20). The count is the 5 passed to LoadNext.
			Assert.Equal("2015-03-01T12:20:01.000000Z", rest.Requests[1]["until"]);
			Assert.Equal("5", rest.Requests[1]["count"]);
			Assert.Equal("2015-03-01T12:10:01.000000Z", rest.Requests[2]["until"]);
			Assert.Equal("asc", rest.Requests[4]["order_type"]);
			// The next future page starts one second before the newest loaded event (e30) and asks
			// in ascending order.
			Assert.Equal("2015-03-01T12:29:59.000000Z", rest.Requests[4]["since"]);
			// Paging never writes into the caller's filter.
			Assert.Null(filter.Until);
		}

		[Fact]
		public async Task TheCamerasLatestEventsStayNewestFirstWhenNewOnesArrive()
		{
			rest.Replies.Enqueue(Events(20, 10));
			// The second reply overlaps the first. The list must merge it, without duplicates,
			// newest first.
			rest.Replies.Enqueue(Events(30, 20, 10));

			await channel.Events16.UpdateAsync();
			await channel.Events16.UpdateAsync();

			Assert.Equal(new[] { "e30", "e20", "e10" }, channel.Events16.Select(it => it.Id));
		}
	}
}
