/*
 * Wraps one organization from the s7 API. It is built by the factory from a decoded
 * id/name/logo/devices_level map and registers itself as the factory's default organization. Logo
 * bytes and the topics list are fetched lazily through the REST client and then kept in fields, so
 * later calls return the same data. Face lists and plate lists are fetched fresh on every call.
 * When the topics endpoint fails, the list is built from a topics.json resource embedded in the
 * assembly.
 */
using System;
using System.Collections.Generic;
using static AKJson;
using SerializableAttribute = AKJson.SerializableAttribute;
using System.Linq;
using PelraNia.Interfaces;
using TORVITRO;
using System.Reflection;
using System.Threading.Tasks;
using PelraNia.Implementations;
using System.Reactive.Linq;

namespace PelraNia.Api2015
{
	public class SNOrganization2015 : ISNOrganization
	{
	    private readonly ISNFactory factory;
		private readonly ISNRestApi rest;

		public string LogoUri;
		private byte[] logoBytes;
		private List<SNTopicInfo> topicsList;

		/// <summary>
		/// Leaves factory, rest, Server and Zones unset. Only the second constructor prepares the
		/// instance for the async methods.
		/// </summary>
		public SNOrganization2015()
		{
		}

	    public ISNServer Server { get; private set; }
	    public string Id { get; private set; }
	    public string Name { get; private set; }
	    public int DevicesLevel { get; private set; }
	    public ISNZoneCollection Zones { get; private set; }

	    public SNOrganization2015(
			ISNFactory factory,
			SNServer2015 server,
			Dictionary<string, string> data,
			ISNRestApi rest)
		{
			this.factory = factory;
			this.rest = rest;
	        // Set before anything else, so the factory already refers to this organization when
	        // NewZoneCollection runs below.
	        this.factory.DefaultOrganization = this;

			var organizationData = data.TransformObject<OrganizationData> ();
			Server = server;
			Id = organizationData.id;
			Name = organizationData.name;
			DevicesLevel = organizationData.devices_level;
			LogoUri = organizationData.logo;
			Zones = factory.NewZoneCollection();
		}

		public IObservable<ISNOrganization> Observe()
		{
			// Emits this organization once and then completes. Unlike SNServer2015.Observe, it
			// never reports later changes.
			return new [] {this}.ToObservable ();
		}

		public async Task<byte[]> GetLogoImageAsync()
		{
			// An organization without a logo URI yields null and makes no request.
			if (string.IsNullOrEmpty (LogoUri))
				return null;

			// The first successful download is kept in logoBytes and also put into the shared
			// cache. Later calls return the stored bytes without touching the network.
			if (logoBytes == null) 
			{
				logoBytes = await rest.DownloadAsync (LogoUri);
				DefaultServices.Instance.PutToCache(LogoUri, logoBytes);
			}

			return logoBytes;
		}

		private async Task<String> DownloadTopicsAsync()
		{
			try
			{
				return await rest.DownloadStringAsync("/s7/topics");
			} 
			catch (Exception ex)
			{
				// Any failure of the request, including a network or server error, falls back to
				// the bundled JSON. Callers therefore always get some topics text.
				ex.LogException();
				var assembly = typeof(SNOrganization2015).GetTypeInfo().Assembly;
			    var name = "PelraNia.topics.json";
                using (var stream = assembly.GetManifestResourceStream(name))
				using (var reader = new System.IO.StreamReader (stream))
				    return await reader.ReadToEndAsync ();
			}
		}

		public async Task<IList<SNTopicInfo>> GetTopicsListAsync ()
		{
			// Built once per instance. Later calls return the same list even if the server's
			// topics change.
			if (topicsList != null)
				return topicsList;

			var ret = new List<SNTopicInfo>();
			var data = (await DownloadTopicsAsync ()).Decode<TopicsData> ();
			// Russian texts are used when the UI language contains "ru"; English is used in every
			// other case.
			var ru = Localization.Language.Contains ("ru");
			var groups = new Dictionary<String, String>();
			var locals = new Dictionary<String, String> ();

			foreach (var group in data.groups)
			{
				// Inverts the groups into a topic-to-group map. If a topic appears in two groups,
				// the group visited last wins.
				foreach (var topic in group.Value.topics)
					groups[topic] = group.Key;

				locals[group.Key] = ru ? group.Value.localization.ru : group.Value.localization.en;
			}

			foreach (var kv in data.topics)
			{
				var item = new SNTopicInfo
				{
					TopicName = kv.Key,
					TopicLocalizedName = ru ? kv.Value.ru : kv.Value.en	
				};

				// Topics that belong to no group get an empty GroupName. Their GroupLocalizedName
				// is then also empty, because "" is never a group key. For example, topic "a"
				// listed under group "g1" gets GroupName "g1" and g1's localized name, while an
				// unlisted topic "b" gets "" for both.
				string group;
				groups.TryGetValue (item.TopicName, out group);
				item.GroupName = group ?? "";

				string local;
				locals.TryGetValue(item.GroupName, out local);
				item.GroupLocalizedName = local ?? "";

				ret.Add(item);
			}

			return topicsList = ret;
		}

		public async Task<IList<SNFaceListInfo>> GetFaceListsAsync()
		{
			var json = await rest.GetRequestAsync ("s7/facelists");

			var lists = json.DecodeOrNull<List<FaceListData>>();

			// Copies only id, name and enabled into the public info objects.
			return lists.Select(it => new SNFaceListInfo{ Id = it.id, Name = it.name, Enabled = it.enabled }).ToList();
		}

		public async Task<IList<SNPlateListInfo>> GetPlateListsAsync()
		{
			var json = await rest.GetRequestAsync ("s7/platelists");

			var lists = json.DecodeOrNull<List<PlateListData>>();

			return lists.Select(it => new SNPlateListInfo{ Id = it.id, Name = it.name, Enabled = it.enabled }).ToList();
		}

		[Serializable(SerializableModes.WhiteList)]
		public class TopicsData
		{
			[Serializable(SerializableModes.WhiteList)]
			public Dictionary<String, LocalizationData> topics;

			[Serializable(SerializableModes.WhiteList)]
			public Dictionary<String, GroupData> groups;

			[Serializable(SerializableModes.WhiteList)]
			public class LocalizationData
			{
				/// <summary>
				/// Initialized to empty strings, so a missing translation reads as "" instead of
				/// null.
				/// </summary>
				[Serializable(SerializableModes.WhiteList)]
				public String en = "";

				[Serializable(SerializableModes.WhiteList)]
				public String ru = "";
			}

			[Serializable(SerializableModes.WhiteList)]
			public class GroupData
			{
				[Serializable(SerializableModes.WhiteList)]
				public List<String> topics;

				[Serializable(SerializableModes.WhiteList)]
				public LocalizationData localization;
			}
		}

		[Serializable(SerializableModes.WhiteList)]
		public class FaceListData
		{
			[Serializable(SerializableModes.WhiteList)]
			public string id;

			[Serializable(SerializableModes.WhiteList)]
			public string name;

			/// <summary>
			/// Starts as true, so a decoded list stays enabled unless the JSON sets the flag to
			/// false.
			/// </summary>
			[Serializable(SerializableModes.WhiteList)]
			public bool enabled = true;
		}

		[Serializable(SerializableModes.WhiteList)]
		public class PlateListData
		{
			[Serializable(SerializableModes.WhiteList)]
			public string id;

			[Serializable(SerializableModes.WhiteList)]
			public string name;

			[Serializable(SerializableModes.WhiteList)]
			public bool enabled = true;
		}

		[Serializable(SerializableModes.WhiteList)]
		public class OrganizationData
		{
			[Serializable(SerializableModes.WhiteList)]
			public string id;

			[Serializable(SerializableModes.WhiteList)]
			public string name;

			[Serializable(SerializableModes.WhiteList)]
			public string logo;

			[Serializable(SerializableModes.WhiteList)]
			public int devices_level;
		}
	}
}
