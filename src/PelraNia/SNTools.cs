/*
 * Extension helpers that read inside the 2015 event and channel classes. On any other ISNEvent or
 * ISNChannel they return null, an empty topic or an empty module array. The float overloads format
 * with the invariant culture.
 */
using PelraNia.Api2015;
using PelraNia.Interfaces;
using System;
using System.Globalization;
using System.Linq;

namespace PelraNia
{
	public static class SNTools
	{
		public static Tuple<string, double> GetMovingObject(this ISNEvent self)
		{
			// Picks the class with the highest similarity; the result is null when any link in the
			// chain is null or the list of classes is empty.
			return (((self as SNEvent2015)?._data)?.@params?.@object?.classes?.OrderByDescending(it => it.similarity))?.Select(it => Tuple.Create(it.@class, it.similarity)).FirstOrDefault();
		}

		public static string GetTopic(this ISNEvent self)
		{
			return (self as SNEvent2015)?._data?.topic ?? "";
		}

		public static string[] GetModules(this ISNChannel self)
		{
			return (self as SNChannel2015)?.Modules ?? new string[0];
		}

		public static string ToInvariantString(this float self, string format)
		{
			return self.ToString(format, CultureInfo.InvariantCulture);
        }

        public static string ToInvariantString(this float self)
        {
            return self.ToString(CultureInfo.InvariantCulture);
        }
	}
}
