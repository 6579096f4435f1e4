/*
 * Parses deep links into one of two payloads, open a video at a time or sign in to a server, and
 * builds such links back. FromAnyLink picks a parser by scheme. The custom-scheme parser reads
 * query arguments. The HTTP parser either unwraps an embedded "url" argument or decodes a base64
 * text after "/deeplink/". Results come back as a Matchable two-case union, read through Match or
 * MatchAsync callbacks. Payload constructors reduce the server to a bare host so links round-trip.
 * Malformed input ends in an exception (ArgumentException, KeyNotFoundException, FormatException
 * and the like), never a null result.
 */
using TORVITRO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace PelraNia.Models
{

    static class SNDeeplink
    {

        public const string OPENVIDEO_HOST = "openvideo";
        public const string OPENVIDEO_SHORT = "ov";

        public const string SIGNIN_HOST = "signin";
        public const string SIGNIN_SHORT = "si";

        static public Matchable<OpenVideoPayload, SingInPayload> FromAnyLink(Uri uri)
        {
            // The suffix test is case-insensitive, so both "vamobile" and "atlasvamobile" go to
            // the custom parser. Any other scheme ending that way passes here but is rejected
            // there.
            if (uri.Scheme.EndsWith("vamobile", StringComparison.OrdinalIgnoreCase))
                return FromObbevioLink(uri);
            else
                return FromHttpLink(uri);
        }

        static public Matchable<OpenVideoPayload, SingInPayload> FromObbevioLink(string uriString)
        {
            return FromObbevioLink(new Uri(uriString));
        }

        //vamobile://openvideo/?server=<host>&zone=0&channel=4_Наружное_1244705126&time=2019-06-12T15%3A40%3A17Z

        static public Matchable<OpenVideoPayload, SingInPayload> FromObbevioLink(Uri uri)
        {
            // This check is exact and case-sensitive, unlike the suffix test in FromAnyLink.
            if (uri.Scheme != "vamobile" && uri.Scheme != "atlasvamobile")
                throw new ArgumentException("unknown scheme " + uri.Scheme);
            // The values are still escaped. A missing key throws KeyNotFoundException, and a key
            // written without "=" maps to null, which UnescapeDataString rejects.
            var args = GetQueryArgs(uri);
            if (uri.Host == OPENVIDEO_HOST)
            {
                var server = Uri.UnescapeDataString(args["server"]);
                var zone = Uri.UnescapeDataString(args["zone"]);
                var channel = Uri.UnescapeDataString(args["channel"]);
                // DateTime.Parse is culture-sensitive. A trailing "Z" yields a time converted to
                // local kind.
                var time = DateTime.Parse(Uri.UnescapeDataString(args["time"]));

                return Matchable<OpenVideoPayload, SingInPayload>.FromFirst(new OpenVideoPayload(server, zone, channel, time));
            }
            else if (uri.Host == SIGNIN_HOST)
            {
                var server = Uri.UnescapeDataString(args["server"]);
                var username = Uri.UnescapeDataString(args["username"]);
                var password = Uri.UnescapeDataString(args["password"]);

                return Matchable<OpenVideoPayload, SingInPayload>.FromSecond(new SingInPayload(server, username, password));
            }

            throw new ArgumentException("unknown action '" + uri.Host + "'");
        }

        static public Matchable<OpenVideoPayload, SingInPayload> FromHttpLink(Uri uri)
        {
            var args = GetQueryArgs(uri);
            // The "url" argument carries a whole escaped custom-scheme link. That link is
            // unescaped and parsed as if it had been received directly.
            if (args.ContainsKey("url"))
                return FromObbevioLink(Uri.UnescapeDataString(args["url"]));

            string prefix = "/deeplink/";
            // The prefix may sit anywhere in the path, in any case, and everything after it is the
            // encoded payload.
            int prefixIndex = uri.AbsolutePath.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            if (prefixIndex == -1)
                throw new ArgumentException("does not contain /deeplink/");
            string base64String = uri.AbsolutePath.Substring(prefixIndex + prefix.Length);
            // Restores stripped base64 padding. Example: a 10-character text has 10 % 4 = 2, so
            // "==" makes it 12. A remainder of 1 is never valid and FromBase64String throws
            // FormatException.
            if (base64String.Length % 4 == 2)
                base64String = base64String + "==";
            else if (base64String.Length % 4 == 3)
                base64String += "=";
            string[] items;
            // A "/" in the decoded text marks the "action/fields" format. Without it, the text
            // must be the four-field open-video format.
            if (Encoding.UTF8.GetString(Convert.FromBase64String(base64String)).Contains("/"))
            {

                // Splits at the first "/". Example: "ov/host&0&ch&120" gives action "ov" and items
                // host, 0, ch, 120.
                int idx = Encoding.UTF8.GetString(Convert.FromBase64String(base64String)).IndexOf("/");
                var action= Encoding.UTF8.GetString(Convert.FromBase64String(base64String)).Substring(0, idx);

                 items = Encoding.UTF8.GetString(Convert.FromBase64String(base64String)).Substring(idx+1).Split('&');
                // Fields beyond those used are ignored. Too few fields throw
                // IndexOutOfRangeException.
                if (action== OPENVIDEO_SHORT)
                {
                    // The fourth field is whole seconds since the Unix epoch, so the time has UTC
                    // kind. Example: 120 is two minutes past the epoch.
                    return Matchable<OpenVideoPayload, SingInPayload>.FromFirst(new OpenVideoPayload(
                        Uri.UnescapeDataString(items[0]), Uri.UnescapeDataString(items[1]), Uri.UnescapeDataString(items[2]), _1970.AddSeconds(long.Parse(items[3]))));
                }

                if (action== SIGNIN_SHORT)
                {
                    return Matchable<OpenVideoPayload, SingInPayload>.FromSecond(new SingInPayload(
                        Uri.UnescapeDataString(items[0]), Uri.UnescapeDataString(items[1]), Uri.UnescapeDataString(items[2])));
                }

                throw new ArgumentException("unknown action '" + action + "'");
            }

            // Legacy form with no action prefix, always treated as open-video.
            items = Encoding.UTF8.GetString(Convert.FromBase64String(base64String)).Split('&');

            if (items.Length != 4)
                throw new ArgumentException("does not contain 4 items");
            return Matchable<OpenVideoPayload, SingInPayload>.FromFirst(new OpenVideoPayload(
                Uri.UnescapeDataString(items[0]), Uri.UnescapeDataString(items[1]), Uri.UnescapeDataString(items[2]), _1970.AddSeconds(long.Parse(items[3]))));

        }

        /// <summary>
        /// Target of an open-video link. Only ServerHost can be changed after construction.
        /// </summary>
        public class OpenVideoPayload
        {
            public string ServerHost { get; set; }

            public string ZoneId { get; private set; }

            public string ChannelId { get; private set; }

            public DateTime Time { get; private set; }

            /// <summary>
            /// Converts Time to UTC before subtracting; the cast drops fractional seconds. An
            /// Unspecified-kind time is treated as local by ToUniversalTime.
            /// </summary>
            public long Time1970 => (long)(Time.ToUniversalTime() - _1970).TotalSeconds;

            internal OpenVideoPayload(string serverHost, string zoneId, string channelId, DateTime time)
            {
                ServerHost = serverHost.Split(new string[] { "://" }, StringSplitOptions.RemoveEmptyEntries).Last().Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries).First();
                ZoneId = zoneId;
                ChannelId = channelId;
                Time = time;
            }

            /// <summary>
            /// Produces a link that FromObbevioLink reads back. The time is written in UTC with a
            /// "Z", using invariant culture, so sub-second precision is lost.
            /// </summary>
            public string ToObbevioLink()
            {
                return string.Format("vamobile://openvideo/?server={0}&zone={1}&channel={2}&time={3}",
                    Uri.EscapeDataString(ServerHost),
                    Uri.EscapeDataString(ZoneId),
                    Uri.EscapeDataString(ChannelId),
                    Uri.EscapeDataString(Time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture)));
            }

            /// <summary>
            /// Each field is escaped so an "&amp;" inside a value cannot split the list. The epoch
            /// seconds match what FromHttpLink feeds into AddSeconds.
            /// </summary>
            public string ToHttpLink()
            {
                string s = $"{OPENVIDEO_SHORT}/"
                    + Uri.EscapeDataString(ServerHost)
                    + '&'
                    + Uri.EscapeDataString(ZoneId)
                    + '&'
                    + Uri.EscapeDataString(ChannelId)
                    + '&'
                    + Time1970.ToString();

                // Standard base64 keeps its "=" padding, so the parser's length check leaves it
                // unchanged.
                var plainTextBytes = Encoding.UTF8.GetBytes(s);
                return string.Format("http://push.example/deeplink/{0}", Convert.ToBase64String(plainTextBytes));
            }



            // https://<host>/#/org/locations/0eb5a58d1/plan?action=video&camera=c4a87c2b3&time=2021-04-20T14:35:54Z            
            internal string ToStationLink()
            {
                return string.Format("https://{0}/#/org/locations/{1}/plan?action=video&camera={2}&time={3}",
                    ServerHost,
                    ZoneId,
                    ChannelId,
                    Time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture));
            }

        }

        public class SingInPayload
        {
            public string ServerHost { get; set; }
            public string Username { get; private set; }
            public string Password { get; private set; }

            internal SingInPayload(string serverHost,  string username, string password)
            {
                // Reduces the server to a bare host, the same way as OpenVideoPayload.
                ServerHost = serverHost.Split(new string[] { "://" }, StringSplitOptions.RemoveEmptyEntries).Last().Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries).First();
                Username = username;
                Password = password;
            }

            public string ToObbevioLink()
            {
                return string.Format("vamobile://signin/?server={0}&username={1}&password={2}",
                    Uri.EscapeDataString(ServerHost),
                    Uri.EscapeDataString(Username),
                    Uri.EscapeDataString(Password));
            }
            /// <summary>
            /// The "si/" prefix routes this link to the sign-in branch of FromHttpLink.
            /// </summary>
            public string ToHttpLink()
            {
                string s = $"{SIGNIN_SHORT}/"
                    + Uri.EscapeDataString(ServerHost)
                    + '&'
                    + Uri.EscapeDataString(Username)
                    + '&'
                    + Uri.EscapeDataString(Password);

                var plainTextBytes = Encoding.UTF8.GetBytes(s);
                return string.Format("https://push.example/deeplink/{0}", Convert.ToBase64String(plainTextBytes));
            }
        }

        /// <summary>
        /// The Unix epoch in UTC, shared by both parsers and by Time1970.
        /// </summary>
        static DateTime _1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Drops "?" and anything after "#", then splits pairs on "&amp;" and each pair on "=". A
        /// value is only the text between the first and second "=", so "a=b=c" maps a to "b". A key
        /// with no "=" maps to null, and repeated keys make ToDictionary throw ArgumentException.
        /// </summary>
        static Dictionary<string, string> GetQueryArgs(Uri self)
        {
            return self
                .Query
                .TrimStart('?')
                .Split('#')
                .First()
                .Split('&')
                .Select(it => it.Split('='))
                .ToDictionary(it => it.First(), it => it.Skip(1).FirstOrDefault())
                ;
        }

        /// <summary>
        /// Two-case union. The stored resolver closure calls exactly one of the two callbacks with
        /// the captured value, and FromFirst and FromSecond are the only ways to build one.
        /// </summary>
        public class Matchable<T1, T2>
        {
            static public Matchable<T1, T2> FromFirst(T1 arg1)
            {
                return new Matchable<T1, T2>((a1, a2) => a1(arg1));
            }
            static public Matchable<T1, T2> FromSecond(T2 arg2)
            {
                return new Matchable<T1, T2>((a1, a2) => a2(arg2));
            }

            private readonly Action<Action<T1>, Action<T2>> resolver;

            private Matchable(Action<Action<T1>, Action<T2>> resolver)
            {
                this.resolver = resolver;
            }

            /// <summary>
            /// Only the callback for the stored case runs; the other is never invoked.
            /// </summary>
            public void Match(Action<T1> action1, Action<T2> action2)
            {
                resolver(action1, action2);
            }

            /// <summary>
            /// The callbacks are wrapped as async lambdas passed where an Action is expected, so
            /// nothing awaits them directly. The TaskCompletionSource carries their completion or
            /// exception back to the returned task instead.
            /// </summary>
            public Task MatchAsync(Func<T1, Task> action1, Func<T2, Task> action2)
            {
                var completion = new TaskCompletionSource<bool>();
                resolver(
                    async it => {
                        try
                        {
                            await action1(it);
                            completion.TrySetResult(true);
                        }
                        catch (Exception ex)
                        {
                            // Catching here keeps an exception from escaping the fire-and-forget
                            // lambda; it faults the returned task instead.
                            completion.TrySetException(ex);
                        }
                    },
                    async it =>
                    {
                        try
                        {
                            await action2(it);
                            completion.TrySetResult(true);
                        }
                        catch (Exception ex)
                        {
                            completion.TrySetException(ex);
                        }
                    });
                return completion.Task;
            }
        }

    }
}
