/*
 * Persists device status, backlight level and local settings as an indented JSON file at the
 * configured path. Every public method holds one shared lock, so a setter's read, change and write
 * can't interleave with other calls in this process. Reads fall back to defaults, and writes retry
 * before throwing.
 */
using App.Dto;
using log4net;
using Newtonsoft.Json;

namespace App.Services
{
	static class LocalStoreService
	{
		private static readonly ILog _log = LogManager.GetLogger("LocalStoreService");
		private static readonly object _locker = new();

		public static LocalStoreData GetLoacalStore()
		{
			lock (_locker)
			{
				return ReadLoacalStore();
			}
		}

		public static void SaveLoacalStore(LocalStoreData store)
		{
			lock (_locker)
			{
				WriteLocalStore(store);
			}
		}

		public static void SetStatus(int statusId)
		{
			lock (_locker)
			{
				// The store is re-read inside the lock so the untouched fields keep their latest
				// saved values.
				var store = ReadLoacalStore();

				store.DeviceStatusId = statusId;

				WriteLocalStore(store);
			}
		}

		public static void SetBacklightLevel(int? backlightLevel)
		{
			lock (_locker)
			{
				var store = ReadLoacalStore();

				store.BacklightLevel = backlightLevel;

				WriteLocalStore(store);
			}
		}

		public class LocalStoreData
		{
			public int? DeviceStatusId { get; set; }
			public int? BacklightLevel { get; set; }

			public DeviceLocalSettingsDto DeviceLocalSettings { get; set; }
		}

		private static LocalStoreData ReadLoacalStore()
		{
			var content = "";

			if (File.Exists(Program.Config.LocalStoreFilePath))
			{
				content = File.ReadAllText(Program.Config.LocalStoreFilePath);
			}

			var store = !string.IsNullOrEmpty(content) ? JsonConvert.DeserializeObject<LocalStoreData>(content) : null;

			// A missing file, empty content or JSON null all give a fresh store, and callers never
			// see null settings.
			store ??= new LocalStoreData();
			store.DeviceLocalSettings ??= new DeviceLocalSettingsDto();

			return store;
		}

		private static void WriteLocalStore(LocalStoreData store)
		{
			int tryNo = 0;

			Exception lastException = null;

			// tryNo runs from 1 to 6, so there are six attempts, with a one-second pause after
			// each failure, the last included.
			do
			{
				tryNo++;
				try
				{
					File.WriteAllText(Program.Config.LocalStoreFilePath, JsonConvert.SerializeObject(store, Formatting.Indented));
					return;
				}
				catch (Exception ex)
				{
					_log.Error($"WriteLoacalStore [{Program.Config.LocalStoreFilePath}] try {tryNo} failed: {ex.Message}");

					lastException = ex;
				}

				Thread.Sleep(1000);

			} while (tryNo <= 5);

			throw new ApplicationException("Write local store [" + Program.Config.LocalStoreFilePath + "] file failed: " + lastException?.Message);
		}
	}
}
