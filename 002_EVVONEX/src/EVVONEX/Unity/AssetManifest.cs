using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.Unity
{
	/// <summary>
	/// The list of downloadable content of one content version: the asset bundles (each with the
	/// assets it holds), the packages (archives of several bundles, unpacked after download) and the
	/// download groups (named sets of bundles, e.g. "Full", with the packages that carry them).
	/// Every download is named by its content hash, which is also its file name in the caches.
	/// The manifest is a JSON text:
	/// {"bundles": [{"name", "hash", "size", "packed", "assets": [..]}],
	///  "packages": [{"name", "hash", "size", "bundles": [bundle names]}],
	///  "groups": [{"name", "bundles": [bundle names], "packages": [package names]}]}.
	/// </summary>
	public class AssetManifest
	{
		/// <summary>
		/// A file to download, named by its hash. A packed file is an archive that is unpacked into
		/// the unpacked content cache after download; an unpacked one is downloaded straight there.
		/// </summary>
		public class DownloadEntry
		{
			public string name;
			public string hash;
			public long size;
			public bool packed;
		}

		/// <summary>
		/// An asset bundle and the names of the assets it holds.
		/// </summary>
		public class BundleEntry : DownloadEntry
		{
			public List<string> assets = new List<string>();
		}

		/// <summary>
		/// An archive of several bundles; always packed.
		/// </summary>
		public class PackageEntry : DownloadEntry
		{
			public List<BundleEntry> bundles = new List<BundleEntry>();

			public PackageEntry()
			{
				packed = true;
			}
		}

		/// <summary>
		/// A named set of bundles to download together, with the packages that carry some of them.
		/// </summary>
		public class DownloadGroup
		{
			public string name;
			public List<BundleEntry> bundles = new List<BundleEntry>();
			public List<PackageEntry> packages = new List<PackageEntry>();

			/// <summary>
			/// The group's package that holds the bundle, or null when the bundle is downloaded on
			/// its own.
			/// </summary>
			public PackageEntry GetPackageContainingBundle(BundleEntry bundle)
			{
				for (int i = 0; i < packages.Count; ++i)
				{
					if (packages[i].bundles.Contains(bundle))
					{
						return packages[i];
					}
				}
				return null;
			}
		}

		private List<BundleEntry> _bundles = new List<BundleEntry>();
		private List<PackageEntry> _packages = new List<PackageEntry>();
		private List<DownloadGroup> _groups = new List<DownloadGroup>();
		private Dictionary<string, BundleEntry> _bundlesByName = new Dictionary<string, BundleEntry>();
		private Dictionary<string, BundleEntry> _bundlesByAsset = new Dictionary<string, BundleEntry>(StringComparer.OrdinalIgnoreCase);

		public AssetManifest()
		{
		}

		/// <summary>
		/// Reads a manifest, replacing what this one held. Throws FormatException when the text is
		/// not a manifest object.
		/// </summary>
		public void Load(StreamReader reader)
		{
			var root = MiniJSON.Json.Deserialize(reader.ReadToEnd()) as Dictionary<string, object>;
			if (root == null)
			{
				throw new FormatException("Asset manifest is not a JSON object.");
			}

			_bundles.Clear();
			_packages.Clear();
			_groups.Clear();
			_bundlesByName.Clear();
			_bundlesByAsset.Clear();

			foreach (var item in GetList(root, "bundles"))
			{
				var dict = item as Dictionary<string, object>;
				if (dict == null)
				{
					continue;
				}

				var bundle = new BundleEntry();
				ReadEntry(dict, bundle);
				bundle.packed = MiniJSON.Json.GetValue<bool>(dict, "packed", false);
				foreach (var asset in GetList(dict, "assets"))
				{
					var assetName = asset as string;
					if (assetName != null)
					{
						bundle.assets.Add(assetName);
						_bundlesByAsset[assetName] = bundle;
					}
				}
				_bundles.Add(bundle);
				if (bundle.name != null)
				{
					_bundlesByName[bundle.name] = bundle;
				}
			}

			var packagesByName = new Dictionary<string, PackageEntry>();
			foreach (var item in GetList(root, "packages"))
			{
				var dict = item as Dictionary<string, object>;
				if (dict == null)
				{
					continue;
				}

				var package = new PackageEntry();
				ReadEntry(dict, package);
				package.bundles = GetBundles(dict);
				_packages.Add(package);
				if (package.name != null)
				{
					packagesByName[package.name] = package;
				}
			}

			foreach (var item in GetList(root, "groups"))
			{
				var dict = item as Dictionary<string, object>;
				if (dict == null)
				{
					continue;
				}

				var group = new DownloadGroup();
				group.name = MiniJSON.Json.GetValue<string>(dict, "name", null);
				group.bundles = GetBundles(dict);
				foreach (var packageName in GetList(dict, "packages"))
				{
					PackageEntry package;
					var name = packageName as string;
					if (name != null && packagesByName.TryGetValue(name, out package))
					{
						group.packages.Add(package);
					}
				}
				_groups.Add(group);
			}
		}

		/// <summary>
		/// Writes the manifest in the form Load reads.
		/// </summary>
		public void Save(StreamWriter writer)
		{
			var bundleList = new List<object>();
			foreach (var bundle in _bundles)
			{
				var dict = WriteEntry(bundle);
				dict["packed"] = bundle.packed;
				dict["assets"] = bundle.assets.ConvertAll(a => (object)a);
				bundleList.Add(dict);
			}

			var packageList = new List<object>();
			foreach (var package in _packages)
			{
				var dict = WriteEntry(package);
				dict["bundles"] = package.bundles.ConvertAll(b => (object)b.name);
				packageList.Add(dict);
			}

			var groupList = new List<object>();
			foreach (var group in _groups)
			{
				var dict = new Dictionary<string, object>();
				dict["name"] = group.name;
				dict["bundles"] = group.bundles.ConvertAll(b => (object)b.name);
				dict["packages"] = group.packages.ConvertAll(p => (object)p.name);
				groupList.Add(dict);
			}

			var root = new Dictionary<string, object>();
			root["bundles"] = bundleList;
			root["packages"] = packageList;
			root["groups"] = groupList;
			writer.Write(MiniJSON.Json.Serialize(root));
		}

		/// <summary>
		/// The bundle holding the named asset (names compared without case), or null.
		/// </summary>
		public BundleEntry GetBundleContainingAsset(string assetName)
		{
			BundleEntry bundle;
			if (assetName != null && _bundlesByAsset.TryGetValue(assetName, out bundle))
			{
				return bundle;
			}
			return null;
		}

		public BundleEntry GetBundleByName(string bundleName)
		{
			BundleEntry bundle;
			if (bundleName != null && _bundlesByName.TryGetValue(bundleName, out bundle))
			{
				return bundle;
			}
			return null;
		}

		/// <summary>
		/// The download group of that name, or null.
		/// </summary>
		public DownloadGroup GetDownloadGroupByName(string groupName)
		{
			for (int i = 0; i < _groups.Count; ++i)
			{
				if (_groups[i].name == groupName)
				{
					return _groups[i];
				}
			}
			return null;
		}

		private List<BundleEntry> GetBundles(Dictionary<string, object> dict)
		{
			var result = new List<BundleEntry>();
			foreach (var item in GetList(dict, "bundles"))
			{
				BundleEntry bundle;
				var name = item as string;
				if (name != null && _bundlesByName.TryGetValue(name, out bundle))
				{
					result.Add(bundle);
				}
			}
			return result;
		}

		private static IList GetList(Dictionary<string, object> dict, string key)
		{
			object value;
			if (dict.TryGetValue(key, out value) && value is IList)
			{
				return (IList)value;
			}
			return new object[0];
		}

		private static void ReadEntry(Dictionary<string, object> dict, DownloadEntry entry)
		{
			entry.name = MiniJSON.Json.GetValue<string>(dict, "name", null);
			entry.hash = MiniJSON.Json.GetValue<string>(dict, "hash", null);
			entry.size = MiniJSON.Json.GetValue<long>(dict, "size", 0);
		}

		private static Dictionary<string, object> WriteEntry(DownloadEntry entry)
		{
			var dict = new Dictionary<string, object>();
			dict["name"] = entry.name;
			dict["hash"] = entry.hash;
			dict["size"] = entry.size;
			return dict;
		}
	}
}
