/*
 * Represents one organization from a flat string dictionary and creates its zone collection at
 * once, sharing the same REST API. Observe emits just this instance and then completes. After the
 * first download, the logo bytes are kept in a field and also written to the shared cache.
 */
namespace PelraNia.Api2014
{
    using System;
    using System.Collections.Generic;
    using PelraNia.Implementations;
    using PelraNia.Interfaces;
    using System.Reactive.Linq;
    using System.Threading.Tasks;

    public class SNOrganization2014 : ISNOrganization
    {
        public ISNServer Server { get; private set; }

        public string Id { get; private set; }

        public string Name { get; private set; }

        public string LogoUri;
        byte[] logoBytes;
        
        public int DevicesLevel { get; private set; }
        
        public ISNZoneCollection Zones { get; private set; }

        public bool HasOldApi;

        ISNRestApi rest;
        
        public SNOrganization2014(SNServer2014 server, Dictionary<string, string> data, ISNRestApi rest)
        {
            this.rest = rest;
            this.Server = server;
            // True exactly when the dictionary has two entries, e.g. only "id" and "title". Any
            // extra key such as "logo_uri" makes it false. "id" and "title" are both required, or
            // the indexers throw.
            HasOldApi = data.Count == 2;
            this.Id = data["id"];
            this.Name = data["title"];
            if(data.ContainsKey("logo_uri"))
            {
                this.LogoUri = data["logo_uri"];
            }
            this.Zones = new SNZoneCollection2014(this, rest);
        }

        public IObservable<ISNOrganization> Observe()
        {
            return (new[] { this }).ToObservable();
        }

        /// <summary>
        /// Returns null when there is no logo URI, otherwise the field copy. It downloads and
        /// writes the cache only while that field is null, and it never reads the shared cache
        /// itself.
        /// </summary>
        public async Task<byte[]> GetLogoImageAsync()
        {
            if(string.IsNullOrEmpty(LogoUri))
            {
                return null;
            }
            if(logoBytes != null) return logoBytes;
            logoBytes = await rest.DownloadAsync(LogoUri);
            DefaultServices.Instance.PutToCache(LogoUri, logoBytes);          
            return logoBytes;
        }

        /// <summary>
        /// Each of the three list methods completes synchronously with an empty list.
        /// </summary>
        public Task<IList<SNTopicInfo>> GetTopicsListAsync()
        {
            return Task.FromResult((IList<SNTopicInfo>)new List<SNTopicInfo>());
        }

        public Task<IList<SNFaceListInfo>> GetFaceListsAsync()
        {
            return Task.FromResult((IList<SNFaceListInfo>)new SNFaceListInfo[0]);
        }

        public Task<IList<SNPlateListInfo>> GetPlateListsAsync()
        {
            return Task.FromResult((IList<SNPlateListInfo>)new SNPlateListInfo[0]);
        }
    }
}
