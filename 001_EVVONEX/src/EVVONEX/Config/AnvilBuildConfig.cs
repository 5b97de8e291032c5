using System.Collections.Generic;

namespace EVVONEX.Config
{
	/// <summary>
	/// Represents BuildConfig elements specific to Anvil Unity.
	/// </summary>
	public class AnvilBuildConfig : BuildConfig
	{
		/// <summary>
		/// Parameterless so CreateFromFile can build an empty instance before loading the file into
		/// it.
		/// </summary>
		public AnvilBuildConfig() {}

		/// <summary>
		/// The command that was issued to build the Build Config.
		/// </summary>
		/// <remarks>You can only retrieve a "value" element in the Build Config XML. Setting is not supported to preserve the integrity of the Build Config.</remarks>
		public string name {
			// The key string is the element name looked up in the Build Config XML, so renaming
			// the property does not change what is read.
			get { return GetValue<string>( "name" ); }
		}

		/// <summary>
		/// The value of <see cref="UnityEditor.PlayerSettings.bundleVersion"/>.
		/// </summary>
		/// <remarks>You can only retrieve a "value" element in the Build Config XML. Setting is not supported to preserve the integrity of the Build Config.</remarks>
		public string bundleVersion {
			get { return GetValue<string>( "bundleVersion" ); }
		}

		/// <summary>
		/// The value of <see cref="UnityEditor.PlayerSettings.bundleIdentifier"/>.
		/// </summary>
		/// <remarks>You can only retrieve a "value" element in the Build Config XML. Setting is not supported to preserve the integrity of the Build Config.</remarks>
		public string bundleIdentifier {
			get { return GetValue<string>( "bundleIdentifier" ); }
		}

		/// <summary>
		/// The value of <see cref="UnityEditor.PlayerSettings.bundleDisplayName"/>.
		/// </summary>
		/// <remarks>You can only retrieve a "value" element in the Build Config XML. Setting is not supported to preserve the integrity of the Build Config.</remarks>
		public string bundleDisplayName {
			get { return GetValue<string>( "bundleDisplayName" ); }
		}

		/// <summary>
		/// The value of <see cref="UnityEditor.PlayerSettings.productName"/> when building a local executable file.
		///
		/// For example, the local executable name using MacOS X is "[productName] Installer" and using Windows/Linux is "[productName] Installer.exe".
		/// </summary>
		/// <remarks>You can only retrieve a "value" element in the Build Config XML. Setting is not supported to preserve the integrity of the Build Config.</remarks>
		public string bundleName {
			get { return GetValue<string>( "bundleName" ); }
		}

		/// <summary>
		/// The URL returned after a successful deploy when using a distribution protocol.
		/// </summary>
		/// <remarks>You can only retrieve a "value" element in the Build Config XML. Setting is not supported to preserve the integrity of the Build Config.</remarks>
		public string appUrl {
			get { return GetValue<string>( "appUrl" ); }
		}

		/// <summary>
		/// The version of the Server Content Pack after a successful deploy.
		/// </summary>
		/// <remarks>You can only retrieve a "value" element in the Build Config XML. Setting is not supported to preserve the integrity of the Build Config.</remarks>
		public string defaultServerVersion {
			get { return GetValue<string>( "defaultServerVersion" ); }
		}

		/// <summary>
		/// Read-only like the documented values above, keyed by the same name as the property.
		/// </summary>
		public string appStoreURL {
			get { return GetValue<string>( "appStoreURL" ); }
		}

		/// <summary>
		/// Read-only, keyed by "helpPageURL", so the XML element must use this exact spelling.
		/// </summary>
		public string helpPageURL {
			get { return GetValue<string>( "helpPageURL" ); }
		}

		/// <summary>
		/// Read-only, keyed by "assetPlatform".
		/// </summary>
		public string assetPlatform
		{
			get { return GetValue<string>( "assetPlatform" ); }
		}

		/// <summary>
		/// Creates a new instance of <see cref="AnvilBuildConfig"/> from a local Build Config XML.
		/// </summary>
		/// <param name="path">The path to the local Build Config XML file.</param>
		/// <param name="options">Options used during the Build Config creation.</param>
		/// <returns>A new <see cref="AnvilBuildConfig"/> instance.</returns>
		public static AnvilBuildConfig CreateFromFile( string path, Dictionary<string, string> options = null )
		{
			var buildConfig = new AnvilBuildConfig();
			// Loading happens on the new instance, so every property reads from this file; a null
			// options is passed through as is.
			buildConfig.LoadFromFile( path, options );
			return buildConfig;
		}
	}
}
