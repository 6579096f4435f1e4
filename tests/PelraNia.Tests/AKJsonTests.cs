/*
 * Checks how AKJson turns JSON text into the app's data classes, dictionaries and lists, and how
 * it writes objects back out as JSON. The decode tests feed in text shaped like server replies and
 * compare the typed members, the untyped members and the object-or-array choice. Further tests
 * cover TransformObject, Encode and DecodeOrNull.
 */
using System.Collections;
using System.Collections.Generic;
using PelraNia.Api2015;
using Xunit;

namespace PelraNia.Tests
{
	public class AKJsonTests
	{
		[Fact]
		public void CameraDataTakesNumbersAndBooleansAsTextAndKeepsInitialValues()
		{
			// The string members id and ptz get a number and a boolean. _ptz_bool gets false but
			// is expected to stay true. The unknown object member must not make decoding fail.
			var data = AKJson.Decode<SNChannelData2015>(
				"{\"id\":17,\"name\":\"Gate\",\"ptz\":true,\"_ptz_bool\":false,\"unknown\":{\"a\":1},"
				+ "\"streams\":[{\"live\":\"rtmp://x\",\"width\":640}],\"modules\":[{\"name\":\"m\",\"topics\":[\"A\",\"B\"]}]}");

			Assert.Equal("17", data.id);
			Assert.Equal("true", data.ptz);
			Assert.True(data._ptz_bool);
			Assert.Equal(640, data.streams[0].width);
			// bypassed_until is missing from the input, so it keeps its null default.
			Assert.Null(data.bypassed_until);
			Assert.Equal(new[] { "A", "B" }, data.modules[0].topics);
		}

		[Fact]
		public void EventDataKeepsDatesAsTextAndUntypedMembersAsDictionariesAndLists()
		{
			var data = ("{\"id\":\"e1\",\"start_time\":\"2015-03-01T12:00:00.123456+03:00\",\"level\":\"2\","
				+ "\"params\":{\"object\":{\"classes\":[{\"class\":\"human\",\"similarity\":0.5}]},"
				+ "\"identity\":{\"id\":123456789012,\"at\":\"2015-03-01T12:00:00+03:00\",\"tags\":[1,\"x\"]}}}")
				.Decode<SNEvent2015.EventData>();

			Assert.Equal("2015-03-01T12:00:00.123456+03:00", data.start_time);
			// The level arrives as the text "2" and ends up as the number 2.
			Assert.Equal(2, data.level);
			Assert.Equal("human", data.@params.@object.classes[0].@class);
			// identity has no typed class, so it is decoded as a dictionary.
			var identity = Assert.IsAssignableFrom<IDictionary>(data.@params.identity);
			// 123456789012 is larger than int.MaxValue (2147483647), and untyped integers come
			// back as long.
			Assert.Equal(123456789012L, identity["id"]);
			// An untyped date stays exactly the text it was sent as.
			Assert.Equal("2015-03-01T12:00:00+03:00", identity["at"]);
			// Inside an untyped list, integers also become long (1L) and strings stay strings.
			Assert.Equal(new object[] { 1L, "x" }, (IEnumerable<object>)identity["tags"]);
		}

		[Fact]
		public void DecodeMatchesAnObjectWithItemsOrABareArray()
		{
			var shapes = new List<string>();
			// Match takes the object callback first and the array callback second, and only the
			// one matching the input's top-level shape runs.
			AKJson.Decode("{\"items\":[{\"id\":\"1\"}]}").Match(it => shapes.Add("object " + it["items"].TransformObject<List<SNEvent2015.EventData>>()[0].id), it => shapes.Add("array"));
			AKJson.Decode("[{\"id\":2}]").Match(it => shapes.Add("object"), it => shapes.Add("array " + it.TransformObject<List<SNEvent2015.EventData>>()[0].id));

			Assert.Equal(new[] { "object 1", "array 2" }, shapes);
		}

		[Fact]
		public void TransformObjectTurnsTextIntoNumbers()
		{
			var organization = new Dictionary<string, string> { { "id", "5" }, { "devices_level", "3" } }
				.TransformObject<SNOrganization2015.OrganizationData>();

			Assert.Equal(3, organization.devices_level);
			// A null source gives null instead of throwing.
			Assert.Null(AKJson.TransformObject<SNOrganization2015.OrganizationData>(null));
		}

		[Fact]
		public void EncodeWritesMemberNamesInvariantNumbersAndNulls()
		{
			var json = AKJson.Encode(new Dictionary<string, object>
			{
				{ "points", new List<SNChannel2015.XYData> { new SNChannel2015.XYData { x = 0.1f, y = 2 } } },
				{ "until", null },
			});

			// 0.1f is written as 0.1 and the float 2 as 2.0. A null value is written as the
			// literal null, not left out.
			Assert.Equal("{\"points\":[{\"x\":0.1,\"y\":2.0}],\"until\":null}", json);
		}

		[Fact]
		public void DecodeOrNullGivesNullForTextThatIsNotJson()
		{
			// "1.0.3" is not valid JSON, so the result is null instead of an exception. The same
			// holds for null input.
			Assert.Null(AKJson.DecodeOrNull<Dictionary<string, string>>("1.0.3"));
			Assert.Null(AKJson.DecodeOrNull<Dictionary<string, string>>(null));
			// The number 2.1 becomes the string "2.1" because the dictionary's values are strings.
			Assert.Equal("2.1", AKJson.DecodeOrNull<Dictionary<string, string>>("{\"version\":2.1}")["version"]);
		}
	}
}
