/*
 * Fetches a JSON config from ConfigUrl and exposes a demo server address, username and password
 * for the current language: the ru section when Localization.Language is "ru", the en section
 * otherwise. GetConfigAsync stores the first download task, so later callers await that same task
 * instead of downloading again. The download retries until it succeeds, waiting between tries.
 */
using PelraNia.Api2015;
using PelraNia.Implementations;
using PelraNia.Interfaces;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace PelraNia
{
	public class SNRemoteConfig
	{
		[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
		class config_server_dto
		{
			[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
			public string server_addr;

			[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
			public string username;

			[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
			public string password;
		}

		[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
		class config_dto
		{
			[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
			public config_server_dto demo_server_en;

			[AKJson.Serializable(AKJson.SerializableModes.WhiteList)]
			public config_server_dto demo_server_ru;
		}

		public readonly string ServerAddr;
		public readonly string Username;
		public readonly string Password;
		/// <summary>
		/// Set on the first GetConfigAsync call and never cleared, so changing ConfigUrl afterwards
		/// has no effect.
		/// </summary>
		static Task<SNRemoteConfig> configSource = null;
		/// <summary>
		/// Where the file is read; the host points it at a server that can be reached.
		/// </summary>
		public static string ConfigUrl = "https://push.example/mobile_config.html";

		private SNRemoteConfig(string json)
		{
			var config = AKJson.Decode<config_dto>(json);
			if (Localization.Language == "ru")
			{
				this.ServerAddr = config.ToMonad(it => it.demo_server_ru).Select(it => it.server_addr);
				this.Username = config.ToMonad(it => it.demo_server_ru).Select(it => it.username);
				this.Password = config.ToMonad(it => it.demo_server_ru).Select(it => it.password);
			}
			else
			{
				this.ServerAddr = config.ToMonad(it => it.demo_server_en).Select(it => it.server_addr);
				this.Username = config.ToMonad(it => it.demo_server_en).Select(it => it.username);
				this.Password = config.ToMonad(it => it.demo_server_en).Select(it => it.password);
			}
		}

		public static Task<SNRemoteConfig> GetConfigAsync()
		{
			if (configSource == null)
				configSource = GetConfigInternalAsync();
			return configSource;
		}

		private async static Task<SNRemoteConfig> GetConfigInternalAsync()
		{
			var start = 3;
			var shift = 5;
			var limit = 40;
			var counter = start;

			while (true)
			{
				// Any exception, from the download or from decoding, is swallowed and leads to the
				// next wait.
				try
				{
					var rest = new SNRestApi();

					return new SNRemoteConfig
					(
						await rest.DownloadStringAsync(ConfigUrl)
					);
				}
				catch (Exception) { ; }

				// In seconds, counter runs 3, 8, 13 … 38, 43, and the delay is counter % 40 + 3,
				// giving 6, 11, 16, 21, 26, 31, 36, 41. At 43 the remainder is 3, so the delay
				// drops back to 6 and the cycle of eight repeats.
				var delay = ((counter % limit + start) * 1000);
				counter += shift;
				await Task.Delay(delay);
			}
		}
	}
}
