/*
 * Resolves an open-video payload to a channel by walking servers, organizations, zones and
 * channels, refreshing each level before filtering the next. It returns the channel paired with
 * the requested time. If nothing matches, it shows an "Access is limited" alert and returns null.
 */
using TORVITRO;
using PelraNia.Interfaces;
using System;
using System.Linq;
using System.Threading.Tasks;
using static TORVITRO.GGAlert;

namespace PelraNia.Models
{
    class SNDeeplinkLoader
    {



        internal static async Task<Tuple<ISNChannel, DateTime>> LoadDeeplinkAsync(SNDeeplink.OpenVideoPayload payload)
        {
            await Task.Delay(5);

            var server = payload.ServerHost;
            var zone = payload.ZoneId;
            var channel = payload.ChannelId;
            var time = payload.Time;


            GGDebug.Trace("server:" + server + "; zone:" + zone + "; channel:" + channel + "; time:" + time);

            var allServers = await SNServerCollection.GetAll();
            // Compares against the payload's host, which the payload constructor has already
            // reduced. With no match, every later list is empty and the alert path follows.
            var servers = allServers.Where(it => it.ServerHost == server).ToList();

            // Each level is refreshed for all matching items concurrently and awaited before the
            // next level is read.
            await GGUtils.WhenAll(servers.Select(it => it.Update(true, false, false, false)));
            await GGUtils.WhenAll(servers.Select(it => it.Organizations.UpdateAsync()));

            await Task.Delay(50);

            var organizations = servers.SelectMany(it => it.Organizations).ToList();

            await GGUtils.WhenAll(organizations.Select(it => it.Zones.UpdateAsync()));

            // Zones are filtered by id only after the zones of every organization have been
            // refreshed.
            var zones = organizations.SelectMany(it => it.Zones).Where(it => it.Id == zone).ToList();

            await GGUtils.WhenAll(zones.Select(it => it.Channels.UpdateAsync()));

            // The first channel with a matching id across all matching zones wins.
            var foundChannel = zones.SelectMany(it => it.Channels).FirstOrDefault(it => it.Id == channel);
            if (foundChannel != null)
            {
                GGDebug.Trace(GGUtils.F("s:{0},o:{1},z:{2},c:{3}", allServers.Count, organizations.Count, zones.Count, foundChannel));
                await Task.Delay(50);
                return new Tuple<ISNChannel, DateTime>(foundChannel, time);
            }

            GGDebug.Trace(GGUtils.F("s:{0},o:{1},z:{2},c:{3}", allServers.Count, organizations.Count, zones.Count, foundChannel));

            var title = Localization.T("Access is limited");
            await new GGAlert { Title = title, NegativeButton = "OK" }.GetResult();

            // A null result tells the caller there is nothing to open.
            return null;



        }
    }
}
