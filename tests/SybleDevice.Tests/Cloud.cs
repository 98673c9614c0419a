using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using BeldeVio;
using HuaweiCloud;
using SybleDeviceConfiger;
using Xunit;
using ZwSybleConfiger;
using ZwSybleCore;
using ZwSybleCore.Device;
using ZwSybleCore.File;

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

        /// <summary>A signed-in device section for a new folder of the drive.</summary>
        public static ConfigSection DeviceSection(string exts, bool syncDelete)
        {
            ConfigSection section = NewSection();
            section.SetValue("id", "dev");
            section.SetValue("path", "t" + Guid.NewGuid().ToString("N"));
            section.SetValue("exts", exts);
            section.SetValue("bSyncDelete", syncDelete.ToString());
            SignIn(section);
            return section;
        }

        /// <summary>A device from the factory, connected, handing its events to events.</summary>
        public static HuaweiDevice Connect(ConfigSection section, List<string> events)
        {
            HuaweiDevice device = (HuaweiDevice)new Factory().CreateDevice(section);
            device.FileEventHandler = (d, e) => events.Add(e.Kind + " " + e.Path);
            Assert.True(device.Connect());
            return device;
        }

        /// <summary>Uploads as the host does: the folder into the tree, then the file.</summary>
        public static IFile Put(IStorageDevice device, string path, byte[] bytes)
        {
            if (path.Contains('/'))
            {
                device.CreateDirectory(path.Substring(0, path.LastIndexOf('/')));
            }
            IFile file = device.CreateFile(path);
            file.OpenForWrite().Write(bytes, 0, bytes.Length);
            file.Close();
            return file;
        }

        public static byte[] Get(IStorageDevice device, string path)
        {
            IFile file = device.TreeFindFile(path);
            MemoryStream copy = new MemoryStream();
            file.OpenForRead().CopyTo(copy);
            file.Close();
            return copy.ToArray();
        }

        public static string Id(IStorageDevice device, string path)
        {
            return ((HuaweiFile)device.TreeFindFile(path)).Data.GetValue<string>("id");
        }

        /// <summary>A drive call of another client, with the section's access token.</summary>
        public static HttpStatusCode Drive(ConfigSection section, string method, string path, string json)
        {
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), Server.Address + path);
            request.Headers.Add("Authorization", "Bearer " + Tokens(section, "appTokenFilePath")[0]);
            if (json != null)
            {
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }
            return new HttpClient().SendAsync(request).Result.StatusCode;
        }

        public static byte[] Bytes(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }
    }
}
