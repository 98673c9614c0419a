/*
 * A REST response error handler that lets 404 responses through without an error and sends every
 * other status to Spring's default handling.
 */
using Spring.Http;
using Spring.Http.Client;
using System;
using System.Net;
using Spring.Rest.Client.Support;
using Syble.DeviceUtility;

namespace Spring.Social.Huawei.Api {
    class HuaweiErrorHandler : DefaultResponseErrorHandler
    {

        public HuaweiErrorHandler(IRefreshTokenHandler handler) {
            // The token refresh handler is only stored, in TokenExpiredHandle.
            this.TokenExpiredHandle = handler;
        }
        public IRefreshTokenHandler TokenExpiredHandle { get; set; }
        public override void HandleError(Uri requestUri, HttpMethod requestMethod, IClientHttpResponse response) {
            switch (response.StatusCode) {
                // No exception is raised here for a 404.
                case HttpStatusCode.NotFound:
                    // 所要调用的接口或文件夹不存在
                    return;
                default:
                    break;
            }
            base.HandleError(requestUri, requestMethod, response);
        }
    }
}
