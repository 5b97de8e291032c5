// Stand-in for the Unity engine: PlayerPrefs, kept in a file whose path the host sets
// (Engine.PlayerPrefsPath). Read on first use; written by Save() and when the process exits.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
	/// <summary>Thrown when PlayerPrefs cannot be written.</summary>
	public class PlayerPrefsException : Exception
	{
		public PlayerPrefsException(string error) : base(error)
		{
		}
	}

	/// <summary>Small named int, float and string values kept between runs.</summary>
	public static class PlayerPrefs
	{
		static readonly object s_Lock = new object();
		static Dictionary<string, object> s_Values;
		static string s_FilePath;
		static bool s_Dirty;

		static PlayerPrefs()
		{
			AppDomain.CurrentDomain.ProcessExit += (sender, args) =>
			{
				try
				{
					Save();
				}
				catch (PlayerPrefsException)
				{
				}
			};
		}

		/// <summary>The file the values are kept in (default: playerprefs.txt in Application.persistentDataPath).</summary>
		internal static string FilePath
		{
			get
			{
				if (string.IsNullOrEmpty(s_FilePath))
					s_FilePath = Path.Combine(Application.persistentDataPath, "playerprefs.txt");
				return s_FilePath;
			}
			set
			{
				lock (s_Lock)
				{
					if (s_Values != null && s_Dirty)
						SaveLocked();
					s_FilePath = value;
					s_Values = null;
					s_Dirty = false;
				}
			}
		}

		static Dictionary<string, object> Values
		{
			get
			{
				if (s_Values == null)
					s_Values = Load(FilePath);
				return s_Values;
			}
		}

		// File format: one value a line, "type<TAB>key<TAB>value", with \\, \t, \n, \r escaped.
		static Dictionary<string, object> Load(string path)
		{
			Dictionary<string, object> values = new Dictionary<string, object>();
			if (!File.Exists(path))
				return values;
			foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
			{
				string[] parts = line.Split('\t');
				if (parts.Length != 3)
					continue;
				string key = Unescape(parts[1]);
				string raw = Unescape(parts[2]);
				switch (parts[0])
				{
					case "i":
						int i;
						if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
							values[key] = i;
						break;
					case "f":
						float f;
						if (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
							values[key] = f;
						break;
					case "s":
						values[key] = raw;
						break;
				}
			}
			return values;
		}

		static string Escape(string s)
		{
			return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
		}

		static string Unescape(string s)
		{
			StringBuilder sb = new StringBuilder(s.Length);
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				if (c == '\\' && i + 1 < s.Length)
				{
					char n = s[++i];
					switch (n)
					{
						case 't': sb.Append('\t'); break;
						case 'n': sb.Append('\n'); break;
						case 'r': sb.Append('\r'); break;
						default: sb.Append(n); break;
					}
				}
				else
				{
					sb.Append(c);
				}
			}
			return sb.ToString();
		}

		static void Set(string key, object value)
		{
			if (key == null)
				throw new ArgumentNullException("key");
			lock (s_Lock)
			{
				Values[key] = value;
				s_Dirty = true;
			}
		}

		public static void SetInt(string key, int value) { Set(key, value); }
		public static void SetFloat(string key, float value) { Set(key, value); }
		public static void SetString(string key, string value) { Set(key, value ?? ""); }

		public static int GetInt(string key) { return GetInt(key, 0); }
		public static int GetInt(string key, int defaultValue) { return Get(key, defaultValue); }
		public static float GetFloat(string key, float defaultValue) { return Get(key, defaultValue); }
		public static string GetString(string key) { return GetString(key, ""); }
		public static string GetString(string key, string defaultValue) { return Get(key, defaultValue); }

		/// <summary>The value kept under the key if it is of that type, else the default.</summary>
		static T Get<T>(string key, T defaultValue)
		{
			lock (s_Lock)
			{
				object v;
				if (key != null && Values.TryGetValue(key, out v) && v is T)
					return (T)v;
				return defaultValue;
			}
		}

		public static bool HasKey(string key)
		{
			lock (s_Lock)
				return key != null && Values.ContainsKey(key);
		}

		public static void DeleteKey(string key)
		{
			lock (s_Lock)
			{
				if (key != null && Values.Remove(key))
					s_Dirty = true;
			}
		}

		/// <summary>Writes the values to the file.</summary>
		public static void Save()
		{
			lock (s_Lock)
			{
				if (s_Values == null || !s_Dirty)
					return;
				SaveLocked();
			}
		}

		static void SaveLocked()
		{
			string path = FilePath;
			StringBuilder sb = new StringBuilder();
			foreach (KeyValuePair<string, object> kv in s_Values)
			{
				string type;
				string raw;
				if (kv.Value is int)
				{
					type = "i";
					raw = ((int)kv.Value).ToString(CultureInfo.InvariantCulture);
				}
				else if (kv.Value is float)
				{
					type = "f";
					raw = ((float)kv.Value).ToString("R", CultureInfo.InvariantCulture);
				}
				else
				{
					type = "s";
					raw = (string)kv.Value;
				}
				sb.Append(type).Append('\t').Append(Escape(kv.Key)).Append('\t').Append(Escape(raw)).Append('\n');
			}
			try
			{
				string dir = Path.GetDirectoryName(path);
				if (!string.IsNullOrEmpty(dir))
					Directory.CreateDirectory(dir);
				string tmp = path + ".tmp";
				File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
				if (File.Exists(path))
					File.Delete(path);
				File.Move(tmp, path);
				s_Dirty = false;
			}
			catch (IOException e)
			{
				throw new PlayerPrefsException("Could not save PlayerPrefs to " + path + ": " + e.Message);
			}
		}
	}
}
