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

            var sn = await SNServerCollection.GetAll();
            var ss = sn.Where(it => it.ServerHost == server).ToList();

            await GGUtils.WhenAll(ss.Select(it => it.Update(true, false, false, false)));
            await GGUtils.WhenAll(ss.Select(it => it.Organizations.UpdateAsync()));

            await Task.Delay(50);

            var oo = ss.SelectMany(it => it.Organizations).ToList();

            await GGUtils.WhenAll(oo.Select(it => it.Zones.UpdateAsync()));

            var zz = oo.SelectMany(it => it.Zones).Where(it => it.Id == zone).ToList();

            await GGUtils.WhenAll(zz.Select(it => it.Channels.UpdateAsync()));

            var cc = zz.SelectMany(it => it.Channels).FirstOrDefault(it => it.Id == channel);
            if (cc != null)
            {
                GGDebug.Trace(GGUtils.F("s:{0},o:{1},z:{2},c:{3}", sn.Count, oo.Count, zz.Count, cc));
                await Task.Delay(50);
                return new Tuple<ISNChannel, DateTime>(cc, time);
            }

            GGDebug.Trace(GGUtils.F("s:{0},o:{1},z:{2},c:{3}", sn.Count, oo.Count, zz.Count, cc));

            var title = Localization.T("Access is limited");
            await new GGAlert { Title = title, NegativeButton = "OK" }.GetResult();

            return null;



        }
    }
}
