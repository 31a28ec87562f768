// Stand-in for BepInEx, the plugin loader, which no registry serves: the plugin attribute, the
// plugin base class with its logger and config file, and the config folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public BepInPlugin(string GUID, string Name, string Version)
		{
			this.GUID = GUID;
			this.Name = Name;
		}

		public string GUID
		{
			get;
		}

		public string Name
		{
			get;
		}
	}

	public static class Paths
	{
		// The host's part may point this elsewhere before a plugin is added.
		public static string ConfigPath = Path.Combine("BepInEx", "config");
	}

	public class BaseUnityPlugin : MonoBehaviour
	{
		protected BaseUnityPlugin()
		{
			BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
			Logger = new ManualLogSource(metadata.Name);
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, String.Concat(metadata.GUID, ".cfg")));
		}

		protected ManualLogSource Logger
		{
			get;
		}

		public ConfigFile Config
		{
			get;
		}
	}
}

namespace BepInEx.Configuration
{
	public class ConfigFile
	{
		private readonly string configFilePath;

		public ConfigFile(string configPath)
		{
			configFilePath = configPath;
		}

		// Reads "key = value" under "[section]"; where the file lacks the entry, writes it with its
		// default and hands the default back.
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue)
		{
			List<string> lines = File.Exists(configFilePath) ? File.ReadAllLines(configFilePath).ToList() : new List<string>();
			int sectionLine = lines.IndexOf(String.Concat("[", section, "]"));
			for (int i = sectionLine + 1; sectionLine >= 0 && i < lines.Count && !lines[i].StartsWith("["); i++)
			{
				string[] pair = lines[i].Split('=');
				if (pair.Length == 2 && pair[0].Trim() == key)
				{
					return new ConfigEntry<T>((T)Convert.ChangeType(pair[1].Trim(), typeof(T)));
				}
			}
			if (sectionLine < 0)
			{
				lines.Add(String.Concat("[", section, "]"));
				sectionLine = lines.Count - 1;
			}
			lines.Insert(sectionLine + 1, String.Concat(key, " = ", defaultValue.ToString().ToLowerInvariant()));
			Directory.CreateDirectory(Path.GetDirectoryName(configFilePath));
			File.WriteAllLines(configFilePath, lines);
			return new ConfigEntry<T>(defaultValue);
		}
	}

	public class ConfigEntry<T>
	{
		public ConfigEntry(T value)
		{
			Value = value;
		}

		public T Value
		{
			get;
		}
	}
}

namespace BepInEx.Logging
{
	public class ManualLogSource
	{
		private readonly string sourceName;

		public ManualLogSource(string sourceName)
		{
			this.sourceName = sourceName;
		}

		public void LogWarning(object data)
		{
			Log("Warning", data);
		}

		public void LogError(object data)
		{
			Log("Error", data);
		}

		private void Log(string level, object data)
		{
			Console.WriteLine(String.Concat("[", level, ":", sourceName, "] ", data));
		}
	}
}
