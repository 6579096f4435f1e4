/*
 * Data shape for one location record, decoded through AKJson. Every field and nested class carries
 * the WhiteList serializable mode, so each one is part of the mapped shape.
 */
using System;
using System.Collections.Generic;
using static AKJson;
using SerializableAttribute = AKJson.SerializableAttribute;


namespace PelraNia.Api2015
{
	[Serializable(SerializableModes.WhiteList)]
	public class SNLocationData2015
	{
		[Serializable(SerializableModes.WhiteList)]
		public String id;

        /// <summary>
        /// String-to-string map. Keys and values come straight from the decoded payload.
        /// </summary>
        [Serializable(SerializableModes.WhiteList)]
        public Dictionary<string, String> kp_zone;

		[Serializable(SerializableModes.WhiteList)]
		public String name;

		[Serializable(SerializableModes.WhiteList)]
		public Double latitude;

		[Serializable(SerializableModes.WhiteList)]
		public Double longitude;

        [Serializable(SerializableModes.WhiteList)] 
        public String armed;

        [Serializable(SerializableModes.WhiteList)]
        public Int32 time_zone_minutes;

        [Serializable(SerializableModes.WhiteList)]
        public Int32 tz_offset;

        [Serializable(SerializableModes.WhiteList)]
        public String timezone;

		/// <summary>
		/// Modules keyed by string. Each module holds topics keyed by string, and each topic holds
		/// an en and a ru text.
		/// </summary>
		[Serializable(SerializableModes.WhiteList)]
		public Dictionary<String, ModuleData> modules;

		[Serializable(SerializableModes.WhiteList)]
		public class ModuleData
		{
			[Serializable(SerializableModes.WhiteList)]
			public Dictionary<String, TopicData> topics;

			[Serializable(SerializableModes.WhiteList)]
			public class TopicData
			{
				/// <summary>
				/// English and Russian texts side by side, the same two languages
				/// SNOrganization2015 chooses between when it builds topic names.
				/// </summary>
				[Serializable(SerializableModes.WhiteList)]
				public String en;

				[Serializable(SerializableModes.WhiteList)]
				public String ru;
			}
		}
	}
}
