// Stand-in for the sync host's SDK (device helpers, token files, configurator types and the sign-in
// web view): the host program and its SDK can't be had here, so this is a small working replacement
// written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Spring.Rest.Client;
using ZwSybleCore;

namespace Syble.DeviceUtility
{
    /// <summary>A device's settings, named as the keys of its config section.</summary>
    public class ConfigData
    {
        public string id;
        public string name;
        public string path;
        public string desc;
        public string[] exts;
        public bool bIgnore;
        public bool bTopDirOnly;
        public bool bCanWrite;
        public bool bSyncDelete;
        public string appTokenFilePath;
        public string userTokenFilePath;
    }

    public static class DeviceHelper
    {
        /// <summary>
        /// Reads the section; exts is a list split at ';' or ','. Null when the section lacks its id
        /// or a token file path.
        /// </summary>
        public static ConfigData GetConfig(IConfigSectionProtocol section)
        {
            ConfigData data = new ConfigData
            {
                id = section.GetValue("id"),
                name = section.GetValue("name"),
                path = section.GetValue("path") ?? string.Empty,
                desc = section.GetValue("desc"),
                exts = (section.GetValue("exts") ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                bIgnore = GetBool(section, "bIgnore"),
                bTopDirOnly = GetBool(section, "bTopDirOnly"),
                bCanWrite = GetBool(section, "bCanWrite"),
                bSyncDelete = GetBool(section, "bSyncDelete"),
                appTokenFilePath = section.GetValue("appTokenFilePath"),
                userTokenFilePath = section.GetValue("userTokenFilePath"),
            };
            if (string.IsNullOrEmpty(data.id) || string.IsNullOrEmpty(data.appTokenFilePath) || string.IsNullOrEmpty(data.userTokenFilePath))
            {
                return null;
            }
            return data;
        }

        /// <summary>A read/write stream on a new temporary file; whoever closes it deletes the file.</summary>
        public static FileStream GetTempStream()
        {
            return new FileStream(Path.GetTempFileName(), FileMode.Open, FileAccess.ReadWrite);
        }

        private static bool GetBool(IConfigSectionProtocol section, string name)
        {
            bool value;
            return bool.TryParse(section.GetValue(name), out value) && value;
        }
    }

    /// <summary>A token file: the token on its first line, the secret on its second.</summary>
    public class AuthorizeTokenFile
    {
        public AuthorizeTokenFile(string path)
        {
            fileName = path;
            if (File.Exists(path))
            {
                string[] lines = File.ReadAllLines(path);
                TokenValue = lines.Length > 0 ? lines[0] : null;
                TokenSecret = lines.Length > 1 ? lines[1] : null;
            }
        }

        public string fileName { get; private set; }
        public string TokenValue { get; set; }
        public string TokenSecret { get; set; }

        public bool HasToken
        {
            get { return !string.IsNullOrEmpty(TokenValue) && !string.IsNullOrEmpty(TokenSecret); }
        }

        public void WriteTokenFile()
        {
            File.WriteAllLines(fileName, new[] { TokenValue ?? string.Empty, TokenSecret ?? string.Empty });
        }

        public void Delete()
        {
            File.Delete(fileName);
            TokenValue = null;
            TokenSecret = null;
        }
    }

    public enum ErrorCode
    {
        NONE = 0,
        FAILED_OAUTH2_AUTH = 1,
    }

    public interface IRefreshTokenHandler
    {
        Task OnTokenExpired();
    }

    /// <summary>The REST template the host's devices use.</summary>
    public class SyncRestTemplate : RestTemplate
    {
    }
}

namespace ZwSybleConfiger
{
    /// <summary>What the host's device-setup screen calls on a device's configurator.</summary>
    public interface IDeviceConfigContract
    {
        bool IsAuthorizationRequired(DeviceConfigService dcs);
        bool RequireAuthorization(ApplicationAuthID appAut, DeviceConfigService dcs);
        void ModifyConfigWithDeviceInfo(DeviceConfigService dcs);
        bool GetAuthorizedUserInfo(Dictionary<string, string> info);
        int GetLastErrorCode();
        void ForceLogoff();
    }

    /// <summary>The host application's own sign-in id; the plug-in only passes it on.</summary>
    public class ApplicationAuthID
    {
    }

    public class ConfigItem
    {
        public ConfigItem(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }

    /// <summary>The device-setup screen's view of a device's config section.</summary>
    public class DeviceConfigService
    {
        private readonly IConfigSectionProtocol m_section;

        public DeviceConfigService(IConfigSectionProtocol section)
        {
            m_section = section;
        }

        public void CreateID(string id)
        {
            m_section.SetValue("id", id);
        }

        public void CreateSerialNumber(string serialNumber)
        {
            m_section.SetValue("serialNumber", serialNumber);
        }

        /// <summary>The app token file's path, or null when the section has none.</summary>
        public ConfigItem GetAuthorizeTokenHost()
        {
            return GetItem("appTokenFilePath");
        }

        /// <summary>The user token file's path, or null when the section has none.</summary>
        public ConfigItem GetAuthorizeTokenClient()
        {
            return GetItem("userTokenFilePath");
        }

        private ConfigItem GetItem(string name)
        {
            string value = m_section.GetValue(name);
            return value == null ? null : new ConfigItem(value);
        }
    }
}

namespace SybleConfiger
{
    /// <summary>
    /// The host's sign-in web view. This stand-in has no window: it opens the URL without following
    /// redirects, as a user who signs in at once would see it.
    /// </summary>
    public static class AuthWebView
    {
        private static readonly HttpClient s_client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false });

        /// <summary>
        /// True, with the address in result, when the page redirects to an address that starts
        /// with result's text; false otherwise, as when the user closes the dialog.
        /// </summary>
        public static bool ShowAuthDialog(string title, string url, int x, int y, int width, int height, StringBuilder result)
        {
            using (HttpResponseMessage response = s_client.GetAsync(url).Result)
            {
                string location = response.Headers.Location == null ? null : response.Headers.Location.OriginalString;
                if (location == null || !location.StartsWith(result.ToString(), StringComparison.Ordinal))
                {
                    return false;
                }
                result.Clear().Append(location);
                return true;
            }
        }
    }
}
