/*
 * Sets up OAuth2 sign-in against the configured authorize and token endpoints and hands out API
 * clients. Each GetApi call builds a new template for the given access token, sharing the one
 * refresh handler, and keeps the latest one in Api.
 */
using Spring.Social.OAuth2;

using BeldeVio.Social.Huawei.Api;
using BeldeVio.Social.Huawei.Api.Impl;
using Syble.DeviceUtility;

namespace BeldeVio.Social.Huawei.Connect
{
	public class HuaweiServiceProvider : AbstractOAuth2ServiceProvider<IHuawei>
	{
		public HuaweiServiceProvider(string clientId, string clientSecret, IRefreshTokenHandler handler)
			: base(new OAuth2Template(clientId, clientSecret, HuaweiUtility.s_sOAuthHost + "/oauth2/v3/authorize",
													HuaweiUtility.s_sOAuthHost + "/oauth2/v3/token", true))
		{
			_handler = handler;
			Api = null;
		}

		public override IHuawei GetApi(string accessToken)
		{
			Api = new HuaweiTemplate(accessToken, _handler);
			return Api;
		}

		public HuaweiTemplate Api { get; private set; }
		IRefreshTokenHandler _handler;
	}


}
