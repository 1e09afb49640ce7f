/*
 * Keeps the list of download records and mirrors it to a UTF-8 JSON file at DownInfoPath. Records
 * are matched by the JSON form of their Pinfo. Set replaces or adds a record, and Del removes one,
 * both under one lock and only while Start is true. Each change rewrites the whole file.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Mode;

namespace Common
{
	public static  class DownListInfo
	{
		public static bool Start;
		private static object syncRoot;
		private static List<JJ_DownInfo> downInfos;
		public static List<JJ_DownInfo> downListInfo
		{
			get
			{
				// An empty list triggers a reload on every read, so the file is read again until
				// it yields entries.
				if (downInfos.Count == 0)
				{
					Load();
				}
				return downInfos;
			}
		}

		private static void Load()
		{
			try
			{
				if (File.Exists(PubliConfig.DownInfoPath))
				{
					// A missing file or a parse failure leaves the current list unchanged.
					downInfos = JsonToDictionary.JSONToObject<List<JJ_DownInfo>>(File.ReadAllText(PubliConfig.DownInfoPath, Encoding.UTF8));
				}
			}
			catch
			{
			}
		}

		public static void Set(JJ_DownInfo Info)
		{
			if (!Start)
			{
				return;
			}
			lock (syncRoot)
			{
				// Two records count as the same download when their Pinfo serializes to identical
				// JSON.
				int index = downInfos.FindIndex((JJ_DownInfo d) => JsonToDictionary.ObjectToJSON(d.Pinfo) == JsonToDictionary.ObjectToJSON(Info.Pinfo));
				if (index >= 0)
				{
					downInfos[index] = Info;
				}
				else
				{
					downInfos.Add(Info);
				}
				Save();
			}
		}

		public static void Del(JJ_DownInfo Info)
		{
			if (!Start)
			{
				return;
			}
			lock (syncRoot)
			{
				int index = downInfos.FindIndex((JJ_DownInfo d) => JsonToDictionary.ObjectToJSON(d.Pinfo) == JsonToDictionary.ObjectToJSON(Info.Pinfo));
				if (index >= 0)
				{
					downInfos.RemoveAt(index);
					// The file is rewritten only when a record was actually removed.
					Save();
				}
			}
		}

		private static void Save()
		{
			try
			{
				File.WriteAllText(PubliConfig.DownInfoPath, JsonToDictionary.ObjectToJSON(downInfos), Encoding.UTF8);
			}
			catch
			{
			}
		}

		static DownListInfo()
		{
			Start = false;
			syncRoot = new object();
			downInfos = new List<JJ_DownInfo>();
		}
	}
}
