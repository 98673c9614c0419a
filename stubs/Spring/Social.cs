// Stand-in for Spring.NET Social and its OAuth2 part (Spring.Social, Spring.Social.OAuth2), which
// NuGet does not serve here: API bindings that send a bearer token, and the token exchange.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Spring.Http.Client;
using Spring.Http.Converters;
using Spring.Json;
using Spring.Rest.Client;

namespace Spring.Social
{
    public interface IApiBinding
    {
        bool IsAuthorized { get; }
    }
}

namespace Spring.Social.OAuth2
{
    /// <summary>
    /// Builds its own template: the bearer interceptor first, then the converters, then
    /// ConfigureRestTemplate.
    /// </summary>
    public abstract class AbstractOAuth2ApiBinding : IApiBinding
    {
        private readonly string m_accessToken;

        protected AbstractOAuth2ApiBinding(string accessToken)
        {
            m_accessToken = accessToken;
            RestTemplate template = new RestTemplate();
            template.RequestInterceptors.Add(new BearerTokenInterceptor(accessToken));
            // This stub gives an empty converter list, while the base method in Spring.NET Social
            // supplies a set of standard converters, so a subclass here only gets the converters
            // it adds itself.
            template.MessageConverters = GetMessageConverters();
            // This stub keeps no reference to the template beyond this call and has no
            // RestTemplate property, unlike Spring.NET Social's binding, which holds the template
            // it builds and exposes it to subclasses.
            ConfigureRestTemplate(template);
        }

        public bool IsAuthorized
        {
            get { return m_accessToken != null; }
        }

        protected virtual void ConfigureRestTemplate(RestTemplate restTemplate)
        {
        }

        protected virtual IList<IHttpMessageConverter> GetMessageConverters()
        {
            return new List<IHttpMessageConverter>();
        }

        private class BearerTokenInterceptor : IClientHttpRequestInterceptor
        {
            private readonly string m_token;

            public BearerTokenInterceptor(string token)
            {
                m_token = token;
            }

            public void Intercept(HttpRequestMessage request)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", m_token);
            }
        }
    }

    public abstract class AbstractOAuth2ServiceProvider<T> where T : IApiBinding
    {
        protected AbstractOAuth2ServiceProvider(IOAuth2Operations oauth2Operations)
        {
            OAuthOperations = oauth2Operations;
        }

        public IOAuth2Operations OAuthOperations { get; private set; }

        public abstract T GetApi(string accessToken);
    }

    public interface IOAuth2Operations
    {
        Task<AccessGrant> ExchangeForAccessAsync(string authorizationCode, string redirectUri, NameValueCollection additionalParameters);
        Task<AccessGrant> RefreshAccessAsync(string refreshToken, string scope, NameValueCollection additionalParameters);
    }

    public class OAuth2Template : IOAuth2Operations
    {
        private readonly string m_clientId;
        private readonly string m_clientSecret;
        private readonly string m_accessTokenUrl;
        private readonly bool m_useParametersForClientAuthentication;

        /// <summary>
        /// The authorize URL is opened by the caller's web view; this template only posts to the
        /// token URL.
        /// </summary>
        public OAuth2Template(string clientId, string clientSecret, string authorizeUrl, string accessTokenUrl, bool useParametersForClientAuthentication)
        {
            m_clientId = clientId;
            m_clientSecret = clientSecret;
            m_accessTokenUrl = accessTokenUrl;
            m_useParametersForClientAuthentication = useParametersForClientAuthentication;
        }

        public Task<AccessGrant> ExchangeForAccessAsync(string authorizationCode, string redirectUri, NameValueCollection additionalParameters)
        {
            NameValueCollection form = new NameValueCollection();
            form.Add("code", authorizationCode);
            form.Add("redirect_uri", redirectUri);
            form.Add("grant_type", "authorization_code");
            return PostForAccessGrantAsync(form, additionalParameters);
        }

        public Task<AccessGrant> RefreshAccessAsync(string refreshToken, string scope, NameValueCollection additionalParameters)
        {
            NameValueCollection form = new NameValueCollection();
            form.Add("refresh_token", refreshToken);
            if (scope != null)
            {
                form.Add("scope", scope);
            }
            form.Add("grant_type", "refresh_token");
            return PostForAccessGrantAsync(form, additionalParameters);
        }

        /// <summary>Posts the form; an answer other than 2xx faults the task.</summary>
        private async Task<AccessGrant> PostForAccessGrantAsync(NameValueCollection form, NameValueCollection additionalParameters)
        {
            HttpRequestMessage request = new HttpRequestMessage(System.Net.Http.HttpMethod.Post, m_accessTokenUrl);
            // When this flag is false, this stub sends no client id or secret at all, whereas
            // Spring Social's template sends them by HTTP Basic authentication instead of in the
            // form.
            if (m_useParametersForClientAuthentication)
            {
                form.Add("client_id", m_clientId);
                form.Add("client_secret", m_clientSecret);
            }
            if (additionalParameters != null)
            {
                form.Add(additionalParameters);
            }
            List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
            foreach (string key in form)
            {
                pairs.Add(new KeyValuePair<string, string>(key, form[key]));
            }
            request.Content = new FormUrlEncodedContent(pairs);
            using (request)
            using (HttpResponseMessage response = await RestTemplate.Client.SendAsync(request))
            {
                string body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException(string.Format("Token request failed with {0}: {1}", (int)response.StatusCode, body));
                }
                JsonValue grant = JsonValue.Parse(body);
                return new AccessGrant(grant.GetValue<string>("access_token"), grant.GetValue<string>("scope"),
                    grant.GetValue<string>("refresh_token"), grant.ContainsName("expires_in") ? grant.GetValue<int>("expires_in") : (int?)null);
            }
        }
    }

    public class AccessGrant
    {
        public AccessGrant(string accessToken, string scope, string refreshToken, int? expiresIn)
        {
            AccessToken = accessToken;
            Scope = scope;
            RefreshToken = refreshToken;
            if (expiresIn.HasValue)
            {
                ExpireTime = DateTime.UtcNow.AddSeconds(expiresIn.Value);
            }
        }

        public string AccessToken { get; private set; }
        public string Scope { get; private set; }
        public string RefreshToken { get; private set; }
        /// <summary>When the access token expires, in UTC; null when the answer gave no lifetime.</summary>
        public DateTime? ExpireTime { get; private set; }
    }
}
