/*
 * Handles OAuth2 sign-in for the Huawei cloud device. Init loads two token files: the host file
 * stores the access token and refresh token, and the client file is seeded with the client
 * credentials. A login then takes one of two paths. Interactive login exchanges a browser
 * authorization code for a grant, while quiet login uses the stored refresh token. Both store the
 * grant through AccessGrantInfo, which also writes the host file, and rebind the API. A timer
 * refreshes the grant before it expires. Init must run before any token-dependent member, because
 * those members dereference the token files.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.Serialization;
using BeldeVio.Social.Huawei.Api;
using BeldeVio.Social.Huawei.Connect;
using Spring.Social.OAuth2;
using Syble.DeviceUtility;
using Spring.Social.Huawei.Api;
using ZwSybleConfiger;
using System.Threading.Tasks;

namespace SybleDeviceConfiger
{
    /// <summary>
    /// Serialization writes only the two provider names. The deserializing constructor restores no
    /// tokens, so a deserialized instance has to be authorized again.
    /// </summary>
    [Serializable]
    public class DeviceConfigContract : IDeviceConfigContract, ISerializable,IRefreshTokenHandler
    {
        /// <summary>
        /// Latest grant, written only through AccessGrantInfo so that the host token file stays in
        /// step with it.
        /// </summary>
        private AccessGrant accessGrant;
        /// <summary>
        /// Its value is the access token and its secret is the refresh token. That refresh token
        /// drives quiet login and every refresh.
        /// </summary>
        private AuthorizeTokenFile m_TokenHost;
        /// <summary>
        /// Filled with the client id and secret when it is empty. Here only whether it holds a
        /// token is checked.
        /// </summary>
        private AuthorizeTokenFile m_TokenClient;
        /// <summary>
        /// Periodic refresh created by quiet login. Each quiet login disposes the old timer and
        /// creates a new one, and logoff disposes it.
        /// </summary>
        private Timer m_tokenTimer;
        /// <summary>
        /// Serializes writes of the grant and the host token file, since timer callbacks,
        /// OnTokenExpired and logins can all set AccessGrantInfo.
        /// </summary>
        private readonly object m_grantLock = new object();
        public ErrorCode LastErrorCode = ErrorCode.NONE; //记录最近一次失败的操作的错误码
        public Int32 GetLastErrorCode()
        {
            ErrorCode lastErrorCode = LastErrorCode;
            //读取即丢弃错误码
            LastErrorCode = ErrorCode.NONE;
            return (Int32)lastErrorCode;
        }

        /// <summary>
        /// Placeholder grant written by ForceLogoff. Quiet login recognizes its refresh token and
        /// declines to refresh, so only an interactive login can restore access.
        /// </summary>
        private AccessGrant dummyGrant = new AccessGrant("dummyToken", "dummyscope", "dummyRefreshToken", 3600);
        /// <summary>
        /// Starts as true, so IsAuthorized stays false until a login succeeds.
        /// </summary>
        private bool bNeedReAuthorization = true;
        /// <summary>
        /// An empty string means no name is cached. Interactive login clears it so the next
        /// account's name gets fetched.
        /// </summary>
        private string mstrUserName = string.Empty;
        static string s_redirectUrl = "https://www.redirect.example";
        static string s_logoffUrl = "";
        static string s_clientId = "YOUR_CLIENT_ID";
        static string s_clientSecret = "YOUR_CLIENT_SECRET";
        /// <summary>
        /// Requested scope. The drive scope below must appear in the scope actually granted, or
        /// interactive login is rejected.
        /// </summary>
        static string s_scope = "openid profile https://www.huawei.com/auth/drive";
        static string s_driveScope = "https://www.huawei.com/auth/drive";
        static string s_AuthUrlBase = BeldeVio.HuaweiUtility.s_sOAuthHost + "/oauth2/v3/authorize";
        static string s_accessFormTitle = "Huawei Cloud";

        internal static string sDriverGUID = "{5A2973F4-2405-41C2-8145-2672C3557CB3}";



        /// <summary>
        /// Leaves the provider and token files unset. IsAuthorizationRequired or
        /// RequireAuthorization calls Init later with paths from the config service.
        /// </summary>
        public DeviceConfigContract()
        {
        }

        /// <summary>
        /// If either path is null or empty, Init returns at once and the object stays unset.
        /// </summary>
        public DeviceConfigContract(string appTokenFilePath, string userTokenFilePath)
        {
            Init(appTokenFilePath, userTokenFilePath);
        }

		/// <summary>
		/// Reads nothing from info, so no provider or tokens come back.
		/// </summary>
		protected DeviceConfigContract(SerializationInfo info, StreamingContext context)
		{
            Provider = null;
		}
        public string AssemblyGUID
        {
            get { return sDriverGUID; }
        }

        public string Description
        {
            get { return "Provide the ability to access Huawei cloud storage"; }
        }

        public string DeviceID
        {
            get { return "Huawei Cloud"; }
        }

        public char PathSeparator
        {
            get { return '/'; }
        }

        public string SerialNumber
        {
            get { return ""; }
        }

        public string DriverProvider
        {
            get { return "ExampleVendor"; }
        }

        public string DeviceProvider
        {
            get { return "Huawei Cloud"; }
        }
        public bool HaveTokenHost
        {
            get { return m_TokenHost != null && m_TokenHost.HasToken; }

        }
        public bool HaveTokenClient
        {
            get { return m_TokenClient != null && m_TokenClient.HasToken; }
        }
        /// <summary>
        /// Created once by Init, with this object passed in as the refresh-token handler.
        /// </summary>
        protected HuaweiServiceProvider Provider { get; set; }

        /// <summary>
        /// Dereferences Provider, so it is usable only after Init has run.
        /// </summary>
        public IHuawei Api
        {
            get { return Provider.Api; }
        }



        /// <summary>
        /// The display name is fetched once and then served from the cache. Any exception, or not
        /// being authorized, yields "Anonymous".
        /// </summary>
        public string UserName
        {
            get
            {
                try
                {
                    if (IsAuthorized)
                    {
                        if (!IsUserNameCached)
                        {
                            var user = Api.UserProfile.GetUserInfo().GetValue("user") as Spring.Json.JsonObject;
                            CachedUserName = user.GetValue<string>("displayName");
                        }
                        return CachedUserName;
                    }
                }
                catch (Exception e)
                {
                    //如果抛出异常那肯定没有登录
                }
                return "Anonymous";
            }
        }

        /// <summary>
        /// All four conditions must hold. A logoff sets the flag again, even while the provider's
        /// API still reports itself authorized.
        /// </summary>
        public bool IsAuthorized
        {
            get { return !bNeedReAuthorization && Provider != null && Provider.Api != null && Provider.Api.IsAuthorized; }
        }

        public string CachedUserName
        {
            get { return mstrUserName; }
            set { mstrUserName = value; }
        }

        public bool IsUserNameCached
        {
            get { return !string.IsNullOrEmpty(mstrUserName); }
        }

        /// <summary>
        /// The setter writes both tokens to the host file before it replaces the field, so it needs
        /// m_TokenHost to be set.
        /// </summary>
        public AccessGrant AccessGrantInfo
        {
            get { return accessGrant; }
            set
            {
                lock (m_grantLock)
                {
                    m_TokenHost.TokenValue = value.AccessToken;
                    m_TokenHost.TokenSecret = value.RefreshToken;
                    m_TokenHost.WriteTokenFile();
                    accessGrant = value;
                }
            }
        }

        /// <summary>
        /// Provider is created only on the first call. The token files are rebuilt on every call,
        /// which reloads them from disk.
        /// </summary>
        private void Init(string appTokenFilePath, string userTokenFilePath)
        {
            if (String.IsNullOrEmpty(appTokenFilePath) || String.IsNullOrEmpty(userTokenFilePath))
            {
                return;
            }


            if (Provider == null)
                Provider = new HuaweiServiceProvider(s_clientId, s_clientSecret, this);

            m_TokenHost = new AuthorizeTokenFile(appTokenFilePath);
            m_TokenClient = new AuthorizeTokenFile(userTokenFilePath);

            if(!m_TokenClient.HasToken)
            {
                m_TokenClient.TokenValue = s_clientId;
                m_TokenClient.TokenSecret = s_clientSecret;
                m_TokenClient.WriteTokenFile();
            }
            
        }

        /// <summary>
        /// The builder starts with the redirect URL, and the dialog leaves the final URL in it.
        /// Parsing that URL gives the authorization code. A false return from the dialog, as on
        /// cancel, gives null.
        /// </summary>
        private AuthResult GetAuth(string startUrl, string endUrl)
        {
            AuthResult result = null;
            StringBuilder sb = new StringBuilder(1024);
            sb.Append(endUrl); //先给secretBuilder填上起始位置
            if (SybleConfiger.AuthWebView.ShowAuthDialog(s_accessFormTitle, startUrl, 500, 200, 800, 600, sb))
            {
                result = new AuthResult(new Uri(sb.ToString()));
            }
            return result;
        }

        public bool SetConfigInfo(string name, string value)
        {
            return true;
        }

        public void ModifyConfigWithDeviceInfo(DeviceConfigService dcs)
        {
            dcs.CreateID("Huawei");
            dcs.CreateSerialNumber("");
        }

        /// <summary>
        /// It passes null for the config service, so it succeeds only when already authorized. If
        /// not authorized, a null service makes IsAuthorizationRequired return true. Any existing
        /// entries are cleared first.
        /// </summary>
        public bool GetAuthorizedUserInfo(Dictionary<string, string> info)
        {
            if (info == null)
            {
                return false;
            }
            if (IsAuthorizationRequired(null))
            {
                return false;
            }
            info.Clear();
            info.Add("UserName", UserName);
            return true;
        }

        /// <summary>
        /// Checks run in this order: authorized returns false; a missing service or token entry
        /// returns true; Init runs with the configured paths; a missing token in either file
        /// returns true; a failed quiet login returns true; otherwise it returns false.
        /// </summary>
        public bool IsAuthorizationRequired(DeviceConfigService dcs)
        {
            if (IsAuthorized)
            {
                return false;
            }
            if(dcs==null||dcs.GetAuthorizeTokenHost()==null||dcs.GetAuthorizeTokenClient()==null)
            {
                return true;
            }

            Init(dcs.GetAuthorizeTokenHost().Value, dcs.GetAuthorizeTokenClient().Value);

            if (!HaveTokenHost || !HaveTokenClient)
            {
                return true;
            }
            if(!LoginHuaweiQuietly())
            {//次要路径，如果token过期，有可能那么现在也没有有效token 
                return true; 
            }
            return false; 
        }

        /// <summary>
        /// An existing login is dropped first. Init then recreates the token files that Logoff
        /// released, and the interactive login follows.
        /// </summary>
        public bool RequireAuthorization(ApplicationAuthID appAut, DeviceConfigService dcs)
        {
            if(IsAuthorized)
            {
                Logoff(); //退出已有登录
            }
            Init(dcs.GetAuthorizeTokenHost().Value, dcs.GetAuthorizeTokenClient().Value);
            return RequestAccessToken();
        }



        /// <summary>
        /// With no stored refresh token it throws, and the catch below turns that into false. The
        /// dummy refresh token also gives false, without trying a refresh.
        /// </summary>
        public bool LoginHuaweiQuietly()
        {
            try
            {
                if (string.IsNullOrEmpty(m_TokenHost.TokenSecret))
                {
                    throw new ArgumentNullException(string.Format("{0} have no token info", m_TokenHost.fileName));
                }
                if (m_TokenHost.TokenSecret == dummyGrant.RefreshToken)
                {
                    return false;
                }
                bNeedReAuthorization = false;
                // Blocks on the refresh. A failure arrives as an exception and is caught below.
                AccessGrantInfo = Provider.OAuthOperations.RefreshAccessAsync(m_TokenHost.TokenSecret, s_scope, null).Result;
                Provider.GetApi(AccessGrantInfo.AccessToken);

                // A grant that expires 3600 seconds from now gives 3500 seconds here. The first
                // refresh then fires at 3500 seconds and repeats every 3500.
                TimeSpan deltaTime = AccessGrantInfo.ExpireTime.Value - DateTime.UtcNow;
                deltaTime -= TimeSpan.FromSeconds(100); //提前更新

                m_tokenTimer?.Dispose();
                m_tokenTimer = new Timer((o) =>
                {
                    // A failed refresh is swallowed, and the API is rebound with the grant that is
                    // already held.
                    try
                    {
                        AccessGrantInfo = Provider.OAuthOperations.RefreshAccessAsync(m_TokenHost.TokenSecret, s_scope, null).Result;
                    }
                    catch (Exception e)
                    {

                    }
                    Provider.GetApi(AccessGrantInfo.AccessToken);
                }, null, deltaTime, deltaTime);
            }
            catch (Exception e)
            {
                return false;
            }
            return Provider.Api != null;
        }

        /// <summary>
        /// Joins the pairs as key=value&amp; and trims the final character. For example,
        /// client_id=x and response_type=code give base?client_id=x&amp;response_type=code. An
        /// empty collection trims the "?" itself, which leaves only the base URL.
        /// </summary>
        private string BuildAuthUri(string baseUrl, NameValueCollection parameters)
        {
            StringBuilder sb = new StringBuilder();

            if (baseUrl != null)
            {
                sb.Append(baseUrl);
            }

            if (parameters != null)
            {
                sb.Append("?");
                foreach (string s in parameters)
                {
                    sb.Append(s);
                    sb.Append("=");
                    sb.Append(parameters[s]);
                    sb.Append("&");
                }
                sb.Remove(sb.Length - 1, 1);
            }

            return sb.ToString();
        }

        public bool RequestAccessToken()
        {
            try
            {
                // The cached name is cleared so that UserName fetches the name again for the
                // account that signs in.
                m_TokenHost.Delete();//如果是重新登录，那么可能有已经存在的token
                CachedUserName = string.Empty;

                NameValueCollection baseParams = new NameValueCollection();
                baseParams.Add("client_id", s_clientId);
                baseParams.Add("response_type", "code");
                baseParams.Add("scope", s_scope);
                baseParams.Add("access_type", "offline");
                baseParams.Add("redirect_uri", s_redirectUrl);
                string authUrl = BuildAuthUri(s_AuthUrlBase, baseParams);

                AuthResult auth = GetAuth(authUrl, s_redirectUrl);
                if (auth == null)
                {
                    return false;//取消登录时state会被清空
                }
                // The code is URL-decoded before it is exchanged.
                string authorizeCode = System.Net.WebUtility.UrlDecode(auth.AuthorizeCode);
                //我们用authorizecode通过oauth去换取accessGrant
                AccessGrant accessGrantInfo = Provider.OAuthOperations.ExchangeForAccessAsync(authorizeCode, s_redirectUrl, null).Result;
                if (accessGrantInfo == null)
                {
                    return false;  //网络错误等产生null
                }
                //看看下载权限在不在，如果不在，提示错误禁止登录。
                if (!accessGrantInfo.Scope.Contains(s_driveScope))
                {
                    //不是所需的drive权限
                    LastErrorCode = ErrorCode.FAILED_OAUTH2_AUTH; //提示错误码
                    return false;
                }
                // The setter saves the new tokens to the host file before the API is bound.
                AccessGrantInfo = accessGrantInfo;
                Provider.GetApi(AccessGrantInfo.AccessToken);
            }
            catch (Exception e)
            {
                return false;
            }
            // Only a fully successful exchange clears the reauthorization flag.
            bNeedReAuthorization = false;
            return true;
        }

        /// <summary>
        /// Does nothing unless the object is authorized and both files hold tokens. It drops the
        /// token file references without deleting the files. Afterwards, AccessGrantInfo and quiet
        /// login need Init again.
        /// </summary>
        public void Logoff()
        {
            if (!IsAuthorized || !m_TokenHost.HasToken || !m_TokenClient.HasToken)
                return;
            m_TokenHost = null;
            m_TokenClient = null;
            m_tokenTimer?.Dispose();
            bNeedReAuthorization = true;
        }

        /// <summary>
        /// The dummy grant overwrites the stored tokens, so the next quiet login returns false.
        /// </summary>
        public void ForceLogoff()
        {
            //华为云是无退出的认证方式，但是至少我们需要重新获取外部认证才能重新建立连接
            AccessGrantInfo = dummyGrant;
            m_tokenTimer?.Dispose();
            bNeedReAuthorization = true;
        }

        /// <summary>
        /// Refreshes on a background task, and any failure surfaces through that task.
        /// </summary>
        public Task OnTokenExpired()
        {
            return Task.Factory.StartNew(() =>
            {
                AccessGrantInfo = Provider.OAuthOperations.RefreshAccessAsync(m_TokenHost.TokenSecret, s_scope, null).Result;
                Provider.GetApi(AccessGrantInfo.AccessToken);
            });
        }

        /// <summary>
        /// Only the provider names are written; no token or grant is serialized.
        /// </summary>
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.SerializationFormatter)]
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("DriverProvider", DriverProvider);
            info.AddValue("DeviceProvider", DeviceProvider);
        }

        public Task<Dictionary<string, string>> GetAuthorizedUserInfoSync()
        {
            return null;
        }
    }
}
