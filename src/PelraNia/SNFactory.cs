/*
 * Two concrete factories, one for each base class version, supply identical platform services: a
 * shared logger, system time-zone lookup, a fresh REST client per call, and WebSocket clients
 * bound to the base class's DefaultServer. CreateCopy builds a new instance of the same concrete
 * type and fills it from the current one, so a copy keeps its version.
 */
using PelraNia.Implementations;
using PelraNia.Interfaces;
using System;

namespace PelraNia
{
    public class SNFactory2015 : SNFactory2015Base
    {
        public override ISNFactory CreateCopy()
        {
            return new SNFactory2015().CopyMembersFrom(this);
        }

        public override ISNDebugging ResolveLogger()
        {
            return SNDebugging.Shared;
        }

        public override TimeZoneInfo FindSystemTimeZoneById(string timezoneId)
        {
            return TimeZoneInfo.FindSystemTimeZoneById(timezoneId);
        }

        public override ISNRestApi NewRestClient()
        {
            return new SNRestApi();
        }

        /// <summary>
        /// The socket holds the DefaultServer object, and that server's address is read only when
        /// Start runs. An absolute URI bypasses the server entirely.
        /// </summary>
        public override ISNWebSocket NewWebSocket(string relativeUri)
        {
            return new SNWebSocket(DefaultServer, relativeUri);
        }
    }
    
    public class SNFactory2014 : SNFactory2014Base
    {
        public override ISNFactory CreateCopy()
        {
            return new SNFactory2014().CopyMembersFrom(this);
        }

        public override ISNDebugging ResolveLogger()
        {
            return SNDebugging.Shared;
        }

        public override TimeZoneInfo FindSystemTimeZoneById(string timezoneId)
        {
            return TimeZoneInfo.FindSystemTimeZoneById(timezoneId);
        }

        public override ISNRestApi NewRestClient()
        {
            return new SNRestApi();
        }

        public override ISNWebSocket NewWebSocket(string relativeUri)
        {
            return new SNWebSocket(DefaultServer, relativeUri);
        }
    }
}
