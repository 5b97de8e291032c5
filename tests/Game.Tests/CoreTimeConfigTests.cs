using System;
using System.IO;
using System.Reflection;
using EVVONEX.Anvil;
using EVVONEX.Config;
using EVVONEX.Core.Math;
using EVVONEX.Core.Time;
using EVVONEX.Session;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The build config the game starts from, and the time conversions of the sim's timers.</summary>
    public class CoreTimeConfigTests
    {
        [Fact]
        public void AnvilLoadsTheConfigResourceAndServesItsValues()
        {
            Engine.Reset();
            string previousPath = Engine.ResourcesPath;
            AnvilBuildConfig previousConfig = Anvil.CurrentConfig;
            string dir = Path.Combine(Path.GetTempPath(), "tcore-config-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllText(Path.Combine(dir, "config.json"),
                    "{\"name\": \"test\", \"appUrl\": {\"value\": \"http://127.0.0.1:1\"}, \"bundleVersion\": 2," +
                    " \"enableAssetBundles\": true, \"protoDataAppVersion\": \"p-7\"}");
                Engine.ResourcesPath = dir;

                // Anvil.Awake's own step: Resources.Load<TextAsset>("config") into AnvilBuildConfig.
                typeof(Anvil).GetMethod("LoadBuildConfig", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

                AnvilBuildConfig config = Anvil.CurrentConfig;
                Assert.Same(config, RTSSession.CurrentConfig);
                Assert.Equal("test", config.name);
                Assert.Equal("http://127.0.0.1:1", config.appUrl);      // {"value": x} form
                Assert.Equal("2", config.bundleVersion);                // a number read as text
                Assert.True(Anvil.EnableAssetBundles);
                Assert.Equal("p-7", RTSSession.LocalProtoDataVersion);
                Assert.Null(config.assetPlatform);                      // missing: default
                Assert.Null(config.GetValue<string>("chatUrl", null));
                Assert.Equal(5, config.GetValue<int>("name", 5));        // not convertible: default

                Assert.Throws<FormatException>(() => new AnvilBuildConfig().LoadFromJson("[1, 2]"));
            }
            finally
            {
                Engine.ResourcesPath = previousPath;
                typeof(Anvil).GetProperty("CurrentConfig").SetValue(null, previousConfig);
                RTSSession.CurrentConfig = previousConfig;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void SimSecondsAndTimeSpansConvertBothWaysWithoutDrift()
        {
            // Fixed-point seconds to a TimeSpan, also negative (a task started back in time).
            Assert.Equal(TimeSpan.FromSeconds(1.5), ((FixedPointNumber)1.5).ToTimeSpan());
            Assert.Equal(TimeSpan.FromSeconds(-1.5), TimeUtils.ToTimeSpan(FixedPointNumber.Create(-1.5)));

            // A proto duration (TimeSpan) gives the same sim number as the UI's (FixedPointNumber)TotalSeconds,
            // and a sim number survives the trip through a timer's TimeSpan.
            foreach (double seconds in new[] { 0.1, 2.3, -0.7, 86400.05 })
            {
                TimeSpan duration = TimeSpan.FromTicks((long)Math.Round(seconds * TimeSpan.TicksPerSecond));
                Assert.Equal((FixedPointNumber)duration.TotalSeconds, duration.ToFixedPointNumber());
                FixedPointNumber simSeconds = (FixedPointNumber)seconds;
                Assert.Equal(simSeconds, TimeUtils.ToFixedPointNumber(simSeconds.ToTimeSpan()));
            }

            // Unix epoch milliseconds: whole milliseconds, a local time taken as its UTC instant.
            var utc = new DateTime(2020, 1, 1, 0, 0, 0, 250, DateTimeKind.Utc);
            Assert.Equal(1577836800250L, utc.ToMillisecondsSinceUnixEpoch());
            Assert.Equal(utc.ToMillisecondsSinceUnixEpoch(), TimeUtils.ToMillisecondsSinceUnixEpoch(utc.ToLocalTime()));
            Assert.Equal(utc, TimeUtils.FromMillisecondsSinceUnixEpoch(utc.AddTicks(9999).ToMillisecondsSinceUnixEpoch()));
        }
    }
}
