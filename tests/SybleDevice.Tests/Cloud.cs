using System;
using System.IO;
using System.Runtime.CompilerServices;
using HuaweiCloud;
using SybleDeviceConfiger;
using Xunit;
using ZwSybleConfiger;
using ZwSybleCore;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SybleDevice.Tests
{
    /// <summary>
    /// The one stand-in server all tests share: the plug-in reads its two host settings once, so
    /// they are set before any test runs.
    /// </summary>
    internal static class Cloud
    {
        public static HuaweiCloudServer Server;

        [ModuleInitializer]
        internal static void Start()
        {
            Server = new HuaweiCloudServer(0);
            Environment.SetEnvironmentVariable("HUAWEI_OAUTH_HOST", Server.Address);
            Environment.SetEnvironmentVariable("HUAWEI_DRIVE_HOST", Server.Address);
        }

        /// <summary>A device section with two token files in a new folder.</summary>
        public static ConfigSection NewSection()
        {
            string dir = Path.Combine(Path.GetTempPath(), "sybletest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            ConfigSection section = new ConfigSection();
            section.SetValue("appTokenFilePath", Path.Combine(dir, "app.token"));
            section.SetValue("userTokenFilePath", Path.Combine(dir, "user.token"));
            return section;
        }

        public static DeviceConfigContract SignIn(ConfigSection section)
        {
            DeviceConfigContract contract = new DeviceConfigContract();
            Assert.True(contract.RequireAuthorization(new ApplicationAuthID(), new DeviceConfigService(section)));
            return contract;
        }

        /// <summary>The token file's lines: the token, then the secret.</summary>
        public static string[] Tokens(ConfigSection section, string file)
        {
            return File.ReadAllLines(section.GetValue(file));
        }
    }
}
