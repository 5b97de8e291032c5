using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace EVVONEX.Config
{
	/// <summary>
	/// The values a build was made with (urls, versions, switches), read-only once loaded.
	/// A Build Config is a JSON object of named values, {"appUrl": "http://...", "enableAssetBundles": false},
	/// where a value may also be written as {"value": ...}; a file may instead hold the XML form,
	/// a root element whose child elements are the names, each with a "value" attribute, a "value"
	/// child element, or its text. Derived classes (AnvilBuildConfig) expose the values as properties.
	/// </summary>
	public abstract class BuildConfig
	{
		private Dictionary<string, object> mValues = new Dictionary<string, object>();

		/// <summary>
		/// Loads the values of a JSON Build Config, replacing values of the same name already loaded.
		/// Throws FormatException when the text is not a JSON object.
		/// </summary>
		public void LoadFromJson(string json)
		{
			var root = MiniJSON.Json.Deserialize(json) as Dictionary<string, object>;
			if (root == null)
			{
				throw new FormatException("Build Config is not a JSON object.");
			}

			foreach (var pair in root)
			{
				mValues[pair.Key] = UnwrapValue(pair.Value);
			}
		}

		/// <summary>
		/// Loads a Build Config file, JSON or XML (told apart by the first character), then sets the
		/// given options over the file's values, so a caller can override single values.
		/// Throws FileNotFoundException when the file does not exist.
		/// </summary>
		public void LoadFromFile(string path, Dictionary<string, string> options)
		{
			var text = File.ReadAllText(path).TrimStart();
			if (text.StartsWith("<"))
			{
				LoadFromXml(text);
			}
			else
			{
				LoadFromJson(text);
			}

			if (options != null)
			{
				foreach (var pair in options)
				{
					mValues[pair.Key] = pair.Value;
				}
			}
		}

		/// <summary>
		/// The named value converted to T, or defaultValue when it is missing, null or cannot be
		/// converted. Strings convert to numbers and bools ("true"/"false") in the invariant culture,
		/// so XML values (all text) read the same as JSON ones.
		/// </summary>
		public T GetValue<T>(string name, T defaultValue = default(T))
		{
			object value;
			if (name == null || !mValues.TryGetValue(name, out value) || value == null)
			{
				return defaultValue;
			}

			if (value is T)
			{
				return (T)value;
			}

			Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
			try
			{
				if (target == typeof(string))
				{
					return (T)(object)Convert.ToString(value, CultureInfo.InvariantCulture);
				}
				if (target.IsEnum)
				{
					var str = value as string;
					return (T)(str != null ? Enum.Parse(target, str, true) : Enum.ToObject(target, value));
				}
				if (value is IConvertible)
				{
					return (T)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
				}
			}
			catch (FormatException)
			{
			}
			catch (InvalidCastException)
			{
			}
			catch (OverflowException)
			{
			}
			catch (ArgumentException)
			{
			}
			return defaultValue;
		}

		private void LoadFromXml(string xml)
		{
			var root = XDocument.Parse(xml).Root;
			foreach (var element in root.Elements())
			{
				var attribute = element.Attribute("value");
				var valueElement = element.Element("value");
				if (attribute != null)
				{
					mValues[element.Name.LocalName] = attribute.Value;
				}
				else if (valueElement != null)
				{
					mValues[element.Name.LocalName] = valueElement.Value;
				}
				else
				{
					mValues[element.Name.LocalName] = element.Value;
				}
			}
		}

		/// <summary>
		/// {"value": x} stands for x; any other value is kept as it is.
		/// </summary>
		private static object UnwrapValue(object value)
		{
			var dict = value as IDictionary;
			if (dict != null && dict.Count == 1 && dict.Contains("value"))
			{
				return dict["value"];
			}
			return value;
		}
	}
}
