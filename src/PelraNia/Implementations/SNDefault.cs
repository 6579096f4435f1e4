/*
 * Provides shared helpers and the factories that build the object graph for two API generations.
 * SNUtils parses date strings into UTC values and falls back when parsing fails, logging the
 * error. It also formats instants for query strings, appends query arguments and builds a
 * composite event id. LoggingExtensions attaches fault logging to tasks. SNFactoryBase holds a set
 * of Default context objects, and the 2014 and 2015 subclasses build each child entity from them,
 * so a caller sets the matching parent (DefaultServer, DefaultOrganization, DefaultZone or
 * DefaultChannel) before asking for its children. Many creators hand the new object a factory
 * obtained from CreateCopy().
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using TORVITRO;
using PelraNia;
using PelraNia.Api2014;
using PelraNia.Api2015;
using PelraNia.Interfaces;

namespace PelraNia.Implementations
{
    internal static class SNUtils
    {
        /// <summary>
        /// Returns null for null or empty text, and also for text that DateTime.Parse rejects,
        /// after logging the exception. Parsing uses the current culture. A result of Unspecified
        /// or Local kind is read as local time and converted to UTC, so 10:00 parsed on a machine
        /// at UTC+2 yields 08:00 UTC.
        /// </summary>
        public static DateTime? ParseDatetime(this string text)
        {
            try
            {
                if (String.IsNullOrEmpty(text))
                    return null;
                return DateTime.Parse(text).ToUniversalTime();
            }
            catch (Exception ex)
            {
                ex.LogException();
                return null;
            }
        }

        /// <summary>
        /// Works like the nullable overload but returns defolt on empty or bad input. The fallback
        /// is returned as given and is not converted to UTC.
        /// </summary>
        public static DateTime ParseDatetime(this string text, DateTime defolt)
        {
            try
            {
                if (String.IsNullOrEmpty(text))
                    return defolt;
                return DateTime.Parse(text).ToUniversalTime();
            }
            catch (Exception ex)
            {
                ex.LogException();
                return defolt;
            }
        }

        /// <summary>
        /// An offset written in the text is honoured, and text without one takes the local offset.
        /// ToOffset then keeps the same instant and only changes how it is shown, so 12:00 +00:00
        /// with an offset of +02:00 becomes 14:00 +02:00.
        /// </summary>
        public static DateTimeOffset ParseDatetime(this string text, DateTimeOffset defolt, TimeSpan offset)
        {
            try
            {
                if (String.IsNullOrEmpty(text))
                    return defolt;
                return DateTimeOffset.Parse(text).ToOffset(offset);
            }
            catch (Exception ex)
            {
                ex.LogException();
                return defolt;
            }
        }

        /// <summary>
        /// Gives the time elapsed since the Unix epoch in UTC, so TotalSeconds is the Unix
        /// timestamp.
        /// </summary>
        public static TimeSpan From1970(this DateTimeOffset self)
        {
            return self - new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
        }

        /// <summary>
        /// The epoch is built with Unspecified kind, and DateTime subtraction ignores Kind. A
        /// local-time value is therefore measured as if it were UTC, so the result is only a Unix
        /// offset when self is already UTC.
        /// </summary>
        public static TimeSpan From1970(this DateTime self)
        {
            return self - new DateTime(1970, 1, 1, 0, 0, 0);
        }

        /// <summary>
        /// Every exception is logged and swallowed, so the caller gets no sign that the action
        /// failed.
        /// </summary>
        public static void SafeCall(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                ex.LogException();
            }
        }

		public static string ToUriString(this DateTimeOffset self)
        {
			// The value is converted to UTC first so that the literal Z suffix is true. Six
			// fraction digits keep microsecond precision, and the invariant culture keeps ':' and
			// '-' as separators whatever the thread culture is.
			var date = self.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ", CultureInfo.InvariantCulture);
            // The format itself yields no space or plus sign; these replacements only
            // percent-encode them should a custom format introduce one.
            return date.Replace(" ", "%20").Replace("+", "%2B");
        }

		/// <summary>
		/// A value of Utc kind is kept as is, while Unspecified or Local values are treated as
		/// local time before the Z suffix is added.
		/// </summary>
		public static string ToUriString(this DateTime self)
        {
			var date = self.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ", CultureInfo.InvariantCulture);
            return date.Replace(" ", "%20").Replace("+", "%2B");
        }

        /// <summary>
        /// The separator depends on whether a '?' is already present, so "a/b" plus "x=1" gives
        /// "a/b?x=1", and adding "y=2" then gives "a/b?x=1&amp;y=2". The argument is appended
        /// without any encoding.
        /// </summary>
        public static string AppendUriArg(this string self, string arg)
        {
            return self + (self.Contains("?") ? "&" : "?") + arg;
        }

        /// <summary>
        /// String.Format runs without a format provider here, so numbers and dates in args follow
        /// the current culture.
        /// </summary>
        public static string AppendUriArgFormat(this string self, string format, params object[] args)
        {
            return self + (self.Contains("?") ? "&" : "?") + String.Format(format, args);
        }

        /// <summary>
        /// Joins the server, organization, zone, channel and event ids with underscores, walking
        /// the Channel.Zone.Organization.Server chain, so each link in it must be non-null.
        /// </summary>
        public static string GetId(this ISNEvent self)
        {
            return self.Channel.Zone.Organization.Server.ServerId + "_" + self.Channel.Zone.Organization.Id + "_" + self.Channel.Zone.Id + "_" + self.Channel.Id + "_" + self.Id;
        }
    }

    internal static class LoggingExtensions
    {
        /// <summary>
        /// The continuation runs only when the task faults and logs its AggregateException. The
        /// same task is returned, so callers can still await it and see the fault.
        /// </summary>
        public static Task<T> LogException<T>(this Task<T> self)
        {
            self.ContinueWith(task => LogException(task.Exception), TaskContinuationOptions.OnlyOnFaulted);
            return self;
        }

        public static Task LogException(this Task self)
        {
            self.ContinueWith(task => LogException(task.Exception), TaskContinuationOptions.OnlyOnFaulted);
            return self;
        }

        /// <summary>
        /// Forwards to the LogException overload that takes a level, using LogLevels.Error.
        /// </summary>
        public static void LogException(this Exception self)
        {
            self.LogException(LogLevels.Error);
        }

        /// <summary>
        /// Returns the string unchanged.
        /// </summary>
        public static string T(this string self)
        {
            return self;
        }
    }

    /// <summary>
    /// Holds the Default context objects that the creators read. Each New method builds its child
    /// from whichever parent Default is set at the time of the call.
    /// </summary>
    public abstract class SNFactoryBase : ISNFactory
    {
        public abstract ISNFactory CreateCopy();
        public abstract ISNServer NewServer(string serverAddress, string username, string serverId, string accessToken);
        public abstract ISNSubscriptionCollection NewSubscriptionCollection();
        public abstract ISNSubscription NewSubscription(Dictionary<string, string> args);
        public abstract ISNOrganizationCollection NewOrganizationCollection();
        public abstract ISNOrganization NewOrganization(Dictionary<string, string> item);
        public abstract ISNZoneCollection NewZoneCollection();
        public abstract ISNZone NewZone(Dictionary<string, object> args);
        public abstract ISNZone NewZone(SNLocationData2015 args);
        public abstract ISNChannelCollection NewChannelCollection();
        public abstract ISNChannel NewChannel(SNChannelData2015 args);
        public abstract ISNChannel NewChannel(Dictionary<string, object> args);
        public abstract ISNEvent NewEvent(Dictionary<string, object> args);
        public abstract ISNWebSocket NewWebSocket(string relativeUri);
        public abstract ISNRestApi NewRestClient();
        public abstract ISNDebugging ResolveLogger();
        public abstract TimeZoneInfo FindSystemTimeZoneById(string timezoneId);

        /// <summary>
        /// Copies all ten Default members from other and returns this, so a CreateCopy
        /// implementation can chain it.
        /// </summary>
        protected virtual ISNFactory CopyMembersFrom(ISNFactory other)
        {
            DefaultServer = other.DefaultServer;
            DefaultSubscriptionCollection = other.DefaultSubscriptionCollection;
            DefaultOrganizationCollection = other.DefaultOrganizationCollection;
            DefaultOrganization = other.DefaultOrganization;
            DefaultZoneCollection = other.DefaultZoneCollection;
            DefaultZone = other.DefaultZone;
            DefaultChannelCollection = other.DefaultChannelCollection;
            DefaultChannel = other.DefaultChannel;
            DefaultEventCollection = other.DefaultEventCollection;
            DefaultRestClient = other.DefaultRestClient;
            return this;
        }

        public ISNServer DefaultServer { get; set; }
        public ISNSubscriptionCollection DefaultSubscriptionCollection { get; set; }
        public ISNOrganizationCollection DefaultOrganizationCollection { get; set; }
        public ISNOrganization DefaultOrganization { get; set; }
        public ISNZoneCollection DefaultZoneCollection { get; set; }
        public ISNZone DefaultZone { get; set; }
        public ISNChannelCollection DefaultChannelCollection { get; set; }
        public ISNChannel DefaultChannel { get; set; }
        public ISNEventCollection DefaultEventCollection { get; set; }
        public ISNRestApi DefaultRestClient { get; set; }
    }

    /// <summary>
    /// Creators cast the Default members to concrete 2014 types. A default of another
    /// implementation throws InvalidCastException, and a null default is passed through as null.
    /// </summary>
    public abstract class SNFactory2014Base : SNFactoryBase
    {
        public override ISNServer NewServer(string serverAddress, string username, string serverId, string accessToken)
        {
            // The server gets a factory copy and a fresh client from NewRestClient rather than
            // DefaultRestClient.
            return new SNServer2014(CreateCopy(), serverAddress, username, serverId, accessToken, NewRestClient());
        }

        public override ISNSubscriptionCollection NewSubscriptionCollection()
        {
            return new SNSubscriptionCollection2014((SNServer2014)DefaultServer, DefaultRestClient);
        }

        public override ISNSubscription NewSubscription(Dictionary<string, string> args)
        {
            return new SNSubscription2014((SNServer2014)DefaultServer, args);
        }

        public override ISNOrganizationCollection NewOrganizationCollection()
        {
            return new SNOrganizationCollection2014(CreateCopy(), DefaultServer, DefaultRestClient);
        }

        public override ISNOrganization NewOrganization(Dictionary<string, string> args)
        {
            return new SNOrganization2014((SNServer2014)DefaultServer, args, DefaultRestClient);
        }

        public override ISNZoneCollection NewZoneCollection()
        {
            return new SNZoneCollection2014((SNOrganization2014)DefaultOrganization, DefaultRestClient);
        }

        public override ISNZone NewZone(Dictionary<string, object> args)
        {
            return new SNZone2014((SNOrganization2014)DefaultOrganization, args, DefaultRestClient);
        }

        /// <summary>
        /// The 2014 API has no zone built from location data.
        /// </summary>
        public override ISNZone NewZone(SNLocationData2015 data)
        {
            throw new NotSupportedException();
        }

        public override ISNChannelCollection NewChannelCollection()
        {
            return new SNChannelCollection2014((SNZone2014)DefaultZone, DefaultRestClient);
        }

        public override ISNChannel NewChannel(Dictionary<string, object> args)
        {
            return new SNChannel2014((SNZone2014)DefaultZone, args, DefaultRestClient);
        }

        public override ISNChannel NewChannel(SNChannelData2015 args)
        {
            throw new NotImplementedException();
        }

        public override ISNEvent NewEvent(Dictionary<string, object> args)
        {
            return new SNEvent2014((SNChannel2014)DefaultChannel, args, DefaultRestClient);
        }
    }

    /// <summary>
    /// Unlike the 2014 factory, most creators pass the Default interfaces without casting, and
    /// NewOrganization is the one creator that casts (DefaultServer to SNServer2015). The server,
    /// channel and event creators also receive a logger from ResolveLogger.
    /// </summary>
    public abstract class SNFactory2015Base : SNFactoryBase
    {
        public override ISNServer NewServer(string serverAddress, string username, string serverId, string accessToken)
        {
            return new SNServer2015(CreateCopy(), serverAddress, username, serverId, accessToken, NewRestClient(), ResolveLogger());
        }
        public override ISNSubscriptionCollection NewSubscriptionCollection()
        {
            return new SNSubscriptionCollection2015(DefaultServer, DefaultRestClient);
        }
        public override ISNSubscription NewSubscription(Dictionary<string, string> args)
        {
            return new SNSubscription2015(DefaultServer, args);
        }
        public override ISNOrganizationCollection NewOrganizationCollection()
        {
            return new SNOrganizationCollection2015(CreateCopy(), DefaultServer, DefaultRestClient);
        }
        public override ISNOrganization NewOrganization(Dictionary<string, string> args)
        {
            return new SNOrganization2015(CreateCopy(), (SNServer2015)DefaultServer, args, DefaultRestClient);
        }
        public override ISNZoneCollection NewZoneCollection()
        {
            return new SNZoneCollection2015(CreateCopy(), DefaultOrganization, DefaultRestClient);
        }
        public override ISNZone NewZone(Dictionary<string, object> args)
        {
            throw new NotSupportedException();
        }
        public override ISNZone NewZone(SNLocationData2015 data)
        {
            return new SNZone2015(CreateCopy(), DefaultOrganization, data, DefaultRestClient);
        }
        public override ISNChannelCollection NewChannelCollection()
        {
            return new SNChannelCollection2015(CreateCopy(), DefaultZone, DefaultRestClient);
        }
        public override ISNChannel NewChannel(Dictionary<string, object> args)
        {
            throw new NotImplementedException();
        }
        public override ISNChannel NewChannel(SNChannelData2015 args)
        {
            // Receives this factory itself rather than a CreateCopy result, unlike the other 2015
            // child creators that take a factory.
            return new SNChannel2015(this, DefaultZone, args, DefaultRestClient, ResolveLogger());
        }
        public override ISNEvent NewEvent(Dictionary<string, object> args)
        {
            // The loose dictionary is first converted into typed EventData through
            // AKJson.TransformObject.
            return new SNEvent2015(DefaultChannel, AKJson.TransformObject<SNEvent2015.EventData>(args), DefaultRestClient, ResolveLogger());
        }
    }

    public class DefaultServices
    {
        /// <summary>
        /// A process-wide static slot. It starts out null, and this class never assigns it.
        /// </summary>
        public static IServices Instance;
    }
}
