/*
 * Holds one channel's description as decoded from JSON: an id and name, several text fields, a
 * list of streams with their URLs, frame size, timeline and snapshot, and a list of modules, each
 * naming its topics. The ptz value stays as raw text, and _ptz_bool turns it into a flag.
 */
using System;
using System.Collections.Generic;

namespace PelraNia.Api2015
{
	[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
	public class SNChannelData2015
	{
		[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
		public class StreamData
		{
			[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
			public string live;
			[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
			public string live_ws;
			[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
			public string archive;
			[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
			public string archive_ws;
			[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
			public string pseudo_live;
			[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
			public int width;
			[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
			public int height;
            [AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
            public string timeline;
			[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
			public string snapshot;			
        }

		[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
		public class ModuleData
		{
			[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
			public string name;
			[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
			public List<string> topics;
		}

		[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
		public string id;
		[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
		public string name;
		[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
		public string ptz;
		[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
		public string snapshot;
		[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
		public string trajectories;
		[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
		public string abandoned;
		[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
		public List<StreamData> streams;
		[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
		public List<ModuleData> modules;
		/// <summary>
		/// Kept as raw text; nothing here parses it as a date.
		/// </summary>
		[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
		public string bypassed_until;

		/// <summary>
		/// The compare ignores case, so "True", "TRUE" and "true" all give true, while null or any
		/// other text, such as "1" or "yes", gives false.
		/// </summary>
		public bool _ptz_bool { get { return ptz != null && ptz.ToLower() == "true"; } }
	}
}
