// Stand-in for the Unity engine: SystemInfo, facts about this machine (read from the OS where
// it tells them; there is no graphics device).
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
	/// <summary>The kind of device.</summary>
	public enum DeviceType
	{
		Unknown = 0,
		Handheld = 1,
		Console = 2,
		Desktop = 3,
	}

	/// <summary>The family of the operating system.</summary>
	public enum OperatingSystemFamily
	{
		Other = 0,
		MacOSX = 1,
		Windows = 2,
		Linux = 3,
	}

	/// <summary>Facts about the device the player runs on.</summary>
	public static class SystemInfo
	{
		public static string operatingSystem
		{
			get { return RuntimeInformation.OSDescription; }
		}

		public static OperatingSystemFamily operatingSystemFamily
		{
			get
			{
				if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
					return OperatingSystemFamily.Windows;
				if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
					return OperatingSystemFamily.MacOSX;
				if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
					return OperatingSystemFamily.Linux;
				return OperatingSystemFamily.Other;
			}
		}

		public static string deviceModel
		{
			get { return RuntimeInformation.OSArchitecture + " PC"; }
		}

		public static string deviceName
		{
			get { return Environment.MachineName; }
		}

		public static DeviceType deviceType
		{
			get { return DeviceType.Desktop; }
		}

		public static string processorType
		{
			get { return RuntimeInformation.ProcessArchitecture.ToString(); }
		}

		/// <summary>Not told by the OS through this API: 0.</summary>
		public static int processorFrequency
		{
			get { return 0; }
		}

		/// <summary>Memory in MB, from /proc/meminfo (0 where there is none).</summary>
		public static int systemMemorySize
		{
			get
			{
				try
				{
					if (File.Exists("/proc/meminfo"))
					{
						foreach (string line in File.ReadAllLines("/proc/meminfo"))
						{
							if (line.StartsWith("MemTotal:", StringComparison.Ordinal))
							{
								string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
								long kb;
								if (parts.Length >= 2 && long.TryParse(parts[1], out kb))
									return (int)(kb / 1024);
							}
						}
					}
				}
				catch (IOException)
				{
				}
				return 0;
			}
		}

		// There is no graphics device.
		public static string graphicsDeviceName { get { return "Null Device"; } }
		public static string graphicsDeviceVendor { get { return ""; } }
		public static int graphicsDeviceVendorID { get { return 0; } }
		public static int graphicsDeviceID { get { return 0; } }
		public static string graphicsDeviceVersion { get { return "NULL 1.0 [1.0]"; } }
		public static GraphicsDeviceType graphicsDeviceType { get { return GraphicsDeviceType.Null; } }
		public static int graphicsMemorySize { get { return 0; } }
		public static int graphicsShaderLevel { get { return 0; } }
		public static int maxTextureSize { get { return 0; } }
		public static bool supportsImageEffects { get { return false; } }
	}
}

namespace UnityEngine.Rendering
{
	/// <summary>The graphics API in use (SystemInfo.graphicsDeviceType).</summary>
	public enum GraphicsDeviceType
	{
		OpenGL2 = 0,
		Direct3D9 = 1,
		Direct3D11 = 2,
		PlayStation3 = 3,
		Null = 4,
		OpenGLES2 = 8,
		OpenGLES3 = 11,
		Metal = 16,
		OpenGLCore = 17,
		Direct3D12 = 18,
		Vulkan = 21,
	}
}
