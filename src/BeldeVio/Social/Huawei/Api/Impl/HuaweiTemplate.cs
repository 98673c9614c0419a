/*
 * Implements the drive client as an OAuth2 API binding. Each call builds a URL from one of four
 * base addresses (files, upload, about, changes) and adds a bearer header with the current access
 * token. It then sends the request through one shared RestTemplate and blocks until the
 * asynchronous exchange finishes or the token is cancelled. Uploads first open a resumable
 * session, reusing a same-named file when overwriting, then PUT the stream in ranged chunks. The
 * instance serves as its own FilesOperations and UserProfile, and m_operationType records which
 * base address the latest call chose.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Net;

using Spring.Json;
using Spring.Rest.Client;
using Spring.Http;
using Spring.Http.Converters;
using Spring.Social.OAuth2;
using Spring.Social.Huawei;
using Spring.Social.Huawei.Api;

using Syble.DeviceUtility;

namespace BeldeVio.Social.Huawei.Api.Impl
{
	public partial class HuaweiTemplate : Spring.Social.OAuth2.AbstractOAuth2ApiBinding, IHuawei, IUserProfile, IFiles
	{

		private IRefreshTokenHandler Handler { get; set; }

		public HuaweiTemplate(string accessToken, IRefreshTokenHandler handler)
			: base(accessToken) 
		{
			// The refresh handler goes into the error handler installed on the shared
			// RestTemplate, so every request here reaches that error handler.
			Handler = handler;
			m_accessToken = accessToken;
			RestTemplate.ErrorHandler = new HuaweiErrorHandler(Handler);
		}

		/// <summary>
		/// Field initializers run before the base constructor, so this instance exists before any
		/// base-class code can reach the RestTemplate property.
		/// </summary>
		private RestTemplate _restTemplate = new SyncRestTemplate();

		/// <summary>
		/// The continuation copies the result out. Wait(cancelToken) returns once the continuation
		/// has run, or throws OperationCanceledException if the token is cancelled first. A faulted
		/// exchange rethrows its AggregateException inside the continuation, so Wait surfaces it
		/// wrapped in another AggregateException.
		/// </summary>
		public HttpResponseMessage<T> HuaweiExchange<T>(Uri url, HttpMethod method, HttpEntity requestEntity, CancellationToken cancelToken) where T : class
		{
			HttpResponseMessage<T> response = null;
			RestTemplate.ExchangeAsync<T>(url, method, requestEntity, cancelToken).ContinueWith((task) => 
			{
				if (task.Exception != null)
				{
					throw task.Exception;
				}
				response = task.Result;
			}).Wait(cancelToken);
			return response;
		}

		/// <summary>
		/// Same blocking pattern, for calls whose reply body is not read, such as DELETE.
		/// </summary>
		public HttpResponseMessage HuaweiExchange(Uri url, HttpMethod method, HttpEntity requestEntity, CancellationToken cancelToken)
		{
			HttpResponseMessage response = null;
			RestTemplate.ExchangeAsync(url, method, requestEntity, cancelToken).ContinueWith((task) =>
			{
				if (task.Exception != null)
				{
					throw task.Exception;
				}
				response = task.Result;
			}).Wait(cancelToken);
			return response;
		}

		public IFiles FilesOperations
		{
			get 
			{
				return this;
			}
		}

		public IUserProfile UserProfile
		{
			get
			{
				return this;
			}
		}

		public string AccessToken
		{
			get
			{
				return m_accessToken;
			}

			set
			{
				m_accessToken = value;
			}
		}

		private Uri BuildUri(string path, NameValueCollection parameters, OperationType opType)
		{
			// Appends each parameter as key=value joined by '&', with values inserted as given,
			// then prefixes the base address for opType; e.g. path "/abc" with fields=* gives base
			// + "/abc?fields=*".
			StringBuilder uriBuilder = new StringBuilder();
			if (path != null)
			{
				uriBuilder.Append(path);
			}
			if (parameters != null)
			{
				uriBuilder.Append("?");
				foreach (string key in parameters)
				{
					uriBuilder.Append(key);
					uriBuilder.Append("=");
					uriBuilder.Append(parameters[key]);
					uriBuilder.Append("&");
				}
				// remove the last & character.
				uriBuilder.Remove(uriBuilder.Length - 1, 1);
			}
			return new Uri( GetBaseAddress(opType) + uriBuilder.ToString() );
		}

		private static string GetBaseAddress(OperationType opType)
		{
			switch (opType)
			{
				case OperationType.Normal:
					return c_strnormalUriBase;
				case OperationType.About:
					return c_straboutUriBase;
				case OperationType.Upload:
					return c_struploadUriBase;
				case OperationType.Changes:
					return c_strchangesUriBase;
				default:
					throw new Exception("No support!");
			}
		}

		public RestTemplate RestTemplate
		{
			get
			{
				return _restTemplate;
			}
		}

		protected override void ConfigureRestTemplate(RestTemplate restTemplate)
		{
			// Sets the base address for the current operation type on the template passed in.
			switch (m_operationType)
			{
				case OperationType.Normal:
					 restTemplate.BaseAddress = c_normalUriBase;
					 break;
				case OperationType.Upload:
					restTemplate.BaseAddress = c_uploadUriBase;
					break;
				case OperationType.About:
					restTemplate.BaseAddress = c_aboutUriBase;
					break;
				case OperationType.Changes:
					restTemplate.BaseAddress = c_changesUriBase;
					break;
				default:
					throw new Exception("No support!");
			}

			// When handed another template, the shared one gets the same base address, this
			// class's converters and the passed template's first request interceptor; the nested
			// call stops because the shared instance equals itself.
			if (!RestTemplate.Equals(restTemplate))
			{
				ConfigureRestTemplate(RestTemplate);
				RestTemplate.MessageConverters = GetMessageConverters();
				RestTemplate.RequestInterceptors.Add(restTemplate.RequestInterceptors[0]);
			}
		}

		protected override IList<IHttpMessageConverter> GetMessageConverters()
		{
			var mapper = new JsonMapper();
			mapper.RegisterDeserializer(typeof(JsonObject), new JsonObjectDeserializer());

			// Adds resource, string, byte-array and JSON converters to the base list; the JSON
			// mapper reads JsonObject bodies, and the byte-array converter serves DownloadAsync.
			IList<IHttpMessageConverter> converters = base.GetMessageConverters();
			converters.Add(new ResourceHttpMessageConverter());
			converters.Add(new StringHttpMessageConverter());
			converters.Add(new ByteArrayHttpMessageConverter());
			converters.Add(new HuaweiSpringJsonHttpMessageConverter(mapper));
			return converters;
		}

		public JsonObject GetUserInfo()
		{
			HttpEntity requestEntity = new HttpEntity(new HttpHeaders()
			{
				{ HuaweiUtility.s_sAuthorization, HuaweiUtility.s_sBearer + AccessToken}
			});
			NameValueCollection parameters = new NameValueCollection();
			parameters.Add(HuaweiUtility.s_sFields, "*");
			// Asks the about endpoint for all fields of the account record; GetQuotaInfo takes its
			// storage quota part.
			var url = BuildUri(null, parameters, OperationType.About);

			// ServicePointManager is process-wide, so forcing TLS 1.2 here affects every later
			// connection in the process.
			if (ServicePointManager.SecurityProtocol != SecurityProtocolType.Tls12)
			{
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			}
			// A default CancellationToken can never be cancelled, so this call always waits for
			// the reply.
			var responseEntity = HuaweiExchange<JsonObject>(url, HttpMethod.GET, requestEntity, new CancellationToken());
			return responseEntity.Body;
		}

		/// <summary>
		/// Looks for a file of this name in the parent folder, page by page, and, if found, opens a
		/// resumable overwrite session, returning its Location URL; otherwise returns an empty string.
		/// </summary>
		private string getOverwriteUrl(string filename, long length, string parentId, CancellationToken cancelToken)
		{
			// id starts as the separator and gets the matched file's id appended, so it serves
			// both as the not-found flag and as the URL path, e.g. "/abc123".
			string id = HuaweiUtility.s_sPathSeperator;
			string pageCursor = null;
			do
			{
				JsonObject response = ListAsync(parentId, pageCursor, cancelToken);
				List<JsonValue> fileList = response.GetValue<List<JsonValue>>(HuaweiUtility.s_sFiles);
				// An empty or missing page ends the search as not found, even if a cursor is
				// pending.
				if (fileList == null || fileList.Count == 0)
				{
					return string.Empty;
				}
				foreach (var file in fileList)
				{
					if (file.GetValue<string>(HuaweiUtility.s_sFileName) == filename)
					{
						id += file.GetValue<string>(HuaweiUtility.s_sId);
						// Only the first file with that name on the page is used.
						break;
					}
				}
				pageCursor = response.ContainsName(HuaweiUtility.s_sNextCursor) ? response.GetValue<string>(HuaweiUtility.s_sNextCursor) : null;
			}
			while (id == HuaweiUtility.s_sPathSeperator && !string.IsNullOrEmpty(pageCursor));
			if (id == HuaweiUtility.s_sPathSeperator)
			{
				return string.Empty;
			}
			JsonObject jsonBody = new JsonObject();
			jsonBody.AddValue(HuaweiUtility.s_sUploadFilename, new JsonValue(filename));
			// A PUT on the existing file's path opens a session that replaces its content; the
			// body carries only the file name.
			return openUploadSession(id, HttpMethod.PUT, jsonBody, length, null, cancelToken);
		}

		/// <summary>
		/// With Overwrite, replaces the file of this name in the parent folder where there is one;
		/// otherwise opens a resumable upload of a new file, returning its Location URL.
		/// </summary>
		private string getUploadUrl(string filename, long length, string parentId, Spring.Social.Huawei.Api.OverwriteOption overwrite, CancellationToken cancelToken)
		{
			if (overwrite == Spring.Social.Huawei.Api.OverwriteOption.Overwrite)
			{
				string overwriteUrl = getOverwriteUrl(filename, length, parentId, cancelToken);
				if (!string.IsNullOrEmpty(overwriteUrl))
				{
					return overwriteUrl;
				}
			}
			JsonObject jsonBody = new JsonObject();
			jsonBody.AddValue(HuaweiUtility.s_sFileName, new JsonValue(filename));
			// The parent is sent as a one-element array of ids.
			jsonBody.AddValue(HuaweiUtility.s_sParentFolder, new JsonArray(new JsonValue(parentId)));
			// Only Rename sends autoRename=true; any other option sends false. With Overwrite, the
			// code reaches this point only when no same-named file was found.
			string autoRename = overwrite == Spring.Social.Huawei.Api.OverwriteOption.Rename ? HuaweiUtility.s_sTrue : HuaweiUtility.s_sFalse;
			return openUploadSession(null, HttpMethod.POST, jsonBody, length, autoRename, cancelToken);
		}

		/// <summary>
		/// Asks the upload base, at path, for a resumable upload session and returns its Location
		/// URL; autoRename is sent only when it is given.
		/// </summary>
		private string openUploadSession(string path, HttpMethod method, JsonObject jsonBody, long length, string autoRename, CancellationToken cancelToken)
		{
			HttpHeaders requestHeader = new HttpHeaders();
			requestHeader.Add(HuaweiUtility.s_sAuthorization, HuaweiUtility.s_sBearer + AccessToken);
			// The whole file length goes into the session request, and the later chunk ranges are
			// stated against it.
			requestHeader.Add(HuaweiUtility.s_sPreUploadLen, length.ToString());
			HttpEntity requestEntity = new HttpEntity(jsonBody, requestHeader);
			// Set before BuildUri so that the session URL uses the upload base address.
			m_operationType = OperationType.Upload;

			NameValueCollection parameters = new NameValueCollection();
			parameters.Add(HuaweiUtility.s_sFields, "*");
			parameters.Add(HuaweiUtility.s_sUploadType, HuaweiUtility.s_sUploadTypeResume);
			if (autoRename != null)
			{
				parameters.Add(HuaweiUtility.s_sAutoRename, autoRename);
			}
			var url = BuildUri(path, parameters, m_operationType);
			var responseEntity = HuaweiExchange<JsonObject>(url, method, requestEntity,  cancelToken);
			// The session URL is taken from the Location response header; the reply body is not
			// used.
			var locationInfo = responseEntity.Headers.GetSingleValue(HuaweiUtility.s_sUploadLocation);
			return locationInfo;
		}


		public JsonObject UploadAsync(Stream stream, string filename, string parentId, Spring.Social.Huawei.Api.OverwriteOption overwrite, CancellationToken cancelToken)
		{
			if (stream == null || string.IsNullOrEmpty(filename) || string.IsNullOrEmpty(parentId))
			{
				throw new ArgumentNullException("The stream or the path is not available");
			}
			// Only a FileStream is accepted; HuaweiFile passes its temporary file stream.
			FileStream fileStream = stream as FileStream;
			if (fileStream == null)
			{
				throw new ArgumentNullException("The stream must a file stream");
			}

			// The session is sized from the whole stream length, while chunks start at the current
			// position.
			string uploadUrl = getUploadUrl(filename, fileStream.Length, parentId, overwrite, cancelToken);
			m_operationType = OperationType.Upload;

			while (stream.Position < stream.Length)
			{
				// Caps each chunk at the chunk size; 26,214,400 bytes give ranges 0-10485759,
				// 10485760-20971519 and 20971520-26214399, each over a total of 26214400.
				long length = Math.Min(HuaweiUtility.s_UploadChunkSize, stream.Length - stream.Position);

				HttpHeaders requestHeader = new HttpHeaders();
				requestHeader.Add(HuaweiUtility.s_sAuthorization, HuaweiUtility.s_sBearer + AccessToken);

				StringBuilder uploadRange = new StringBuilder();
				uploadRange.Append(stream.Position);
				uploadRange.Append("-");
				uploadRange.Append(stream.Position + length - 1);
				uploadRange.Append("/");
				uploadRange.Append(fileStream.Length);

				requestHeader.Add(HuaweiUtility.s_sUploadRange, HuaweiUtility.s_sUploadRangePrefix + uploadRange.ToString());
				requestHeader.Add(HuaweiUtility.s_sContentType, HuaweiUtility.s_sContentTypeJson);

				byte[] content = new byte[length];
				// Read advances the stream position, which sets the start of the next range.
				fileStream.Read(content, 0, content.Length);
				requestHeader.Add(HuaweiUtility.s_sUploadLen, content.Length.ToString());
				HttpEntity requestEntity = new HttpEntity(content, requestHeader);
				HttpResponseMessage<JsonObject> responseEntity = HuaweiExchange<JsonObject>(new Uri(uploadUrl), HttpMethod.PUT, requestEntity, cancelToken);

				// After a 308, the last number in the Range header is the last byte stored;
				// "bytes=0-10485759" seeks to 10485760, so any bytes not stored are sent again.
				if (HuaweiUtility.s_HTTPNotFinished == (int)responseEntity.StatusCode)
				{
					// upload continue
					string responseRange = responseEntity.Headers.GetSingleValue("Range");
					string[] part = responseRange.Split('-');
					long changed = long.Parse(part[part.Length - 1]) + 1;

					fileStream.Seek(changed, SeekOrigin.Begin);
				}
				else
				{
					// A final 200 carries the new file's metadata; any other final status returns
					// null.
					if (HttpStatusCode.OK == responseEntity.StatusCode)
					{
						return responseEntity.Body;
					}
					else
					{
						return null;
					}
				}
			}
			// Reached when no chunk got a final status, for example when the stream is already at
			// its end and no request is sent.
			return null;
		}

		public byte[] DownloadAsync(string fileId, CancellationToken cancelToken)
		{
			if (string.IsNullOrEmpty(fileId))
			{
				throw new ArgumentNullException();
			}

			m_operationType = OperationType.Normal;

			HttpEntity requestEntity = new HttpEntity(new HttpHeaders()
			{
				{ HuaweiUtility.s_sAuthorization, HuaweiUtility.s_sBearer + AccessToken}
			});

			// The query is written into the path because BuildUri is given no parameters and so
			// adds no '?'.
			string path = HuaweiUtility.s_sPathSeperator + fileId + "?form=content";
			var url = BuildUri(path, null, m_operationType);
			var responseEntity = HuaweiExchange<byte[]>(url, HttpMethod.GET, requestEntity, cancelToken);
			return responseEntity.Body;
		}

		public JsonObject CreateDirectoryAsync(JsonObject RequestBody, CancellationToken cancelToken)
		{
			if (RequestBody == null)
			{
				throw new ArgumentNullException();
			}
			m_operationType = OperationType.Normal;

			NameValueCollection parameters = new NameValueCollection();
			// Asks for all fields of the created entry; the caller's body is sent unchanged.
			parameters.Add(HuaweiUtility.s_sFields, "*");

			HttpHeaders httpHeaders = new HttpHeaders();
			httpHeaders.Add(HuaweiUtility.s_sAuthorization, HuaweiUtility.s_sBearer + AccessToken);

			HttpEntity requestEntity = new HttpEntity(RequestBody, httpHeaders);
			var url = BuildUri(null, parameters, m_operationType);
			var responseEntity = HuaweiExchange<JsonObject>(url, HttpMethod.POST, requestEntity, cancelToken);
			return responseEntity.Body;
		}

		public JsonObject GetQuotaInfo()
		{
			// The as cast yields null when the quota value is not a JSON object.
			return GetUserInfo().GetValue(HuaweiUtility.s_sQuota) as JsonObject;
		}

		public JsonObject GetFileInfo(string fileId, CancellationToken cancelToken)
		{
			if (string.IsNullOrEmpty(fileId))
			{
				throw new ArgumentNullException();
			}
			m_operationType = OperationType.Normal;

			NameValueCollection parameters = new NameValueCollection();
			parameters.Add(HuaweiUtility.s_sFields, "*");

			HttpEntity requestEntity = new HttpEntity(new HttpHeaders()
			{
				{ HuaweiUtility.s_sAuthorization, HuaweiUtility.s_sBearer + AccessToken}
			});

			var url = BuildUri(HuaweiUtility.s_sPathSeperator + fileId, parameters, m_operationType);
			var responseEntity = HuaweiExchange<JsonObject>(url, HttpMethod.GET, requestEntity, cancelToken);
			return responseEntity.Body;
		}

		public JsonObject GetDeltaCursor(CancellationToken cancelToken)
		{
			HttpEntity requestEntity = new HttpEntity();
			requestEntity.Headers.Add(HuaweiUtility.s_sAuthorization, HuaweiUtility.s_sBearer + AccessToken);
			// Asks the changes endpoint for a start cursor, the kind of value DeltaAsync takes as
			// StartCursor.
			m_operationType = OperationType.Changes;

			NameValueCollection parameters = new NameValueCollection();
			parameters.Add(HuaweiUtility.s_sFields, "*");
			var url = BuildUri(HuaweiUtility.s_sPathSeperator + HuaweiUtility.s_sOpGetCursor, parameters, m_operationType);
			var responseEntity = HuaweiExchange<JsonObject>(url, HttpMethod.GET, requestEntity, cancelToken);
			return responseEntity.Body;
		}

		public JsonObject DeltaAsync(string StartCursor, CancellationToken cancelToken)
		{
			HttpEntity requestEntity = new HttpEntity();
			requestEntity.Headers.Add(HuaweiUtility.s_sAuthorization, HuaweiUtility.s_sBearer + AccessToken);
			m_operationType = OperationType.Changes;

			NameValueCollection parameters = new NameValueCollection();
			parameters.Add(HuaweiUtility.s_sFields, "*");
			parameters.Add(HuaweiUtility.s_sCursor, StartCursor);
			var url = BuildUri(null, parameters, m_operationType);
			var responseEntity = HuaweiExchange<JsonObject>(url, HttpMethod.GET, requestEntity, cancelToken);
			return responseEntity.Body;
		}

		/// <summary>
		/// To get a list of JsonObject, each objetc contents file information include: id, name, size, mimeType, createdTime
		/// </summary>
		/// <param name="parentId">The resource identifier for parent folder</param>
		/// <param name="pageCursor">page cursor token that specifies which page is return by this request</param>
		/// <returns>a list of JsonObject</returns>
		public JsonObject ListAsync(string parentId, string pageCursor, CancellationToken cancelToken)
		{
			if (string.IsNullOrEmpty(parentId))
			{
				throw new ArgumentNullException();
			}
			m_operationType = OperationType.Normal;

			NameValueCollection parameters = new NameValueCollection();
			parameters.Add(HuaweiUtility.s_sFields, "*");
			// Selects the children of parentId; e.g. id "p1" gives 'p1'in parentFolder.
			parameters.Add(HuaweiUtility.s_sQuery, "'" + parentId + "'in " + HuaweiUtility.s_sParentFolder);
			// The cursor is added only for pages after the first.
			if (!string.IsNullOrEmpty(pageCursor))
			{
				parameters.Add(HuaweiUtility.s_sCursor, pageCursor);
			}

			HttpEntity requestEntity = new HttpEntity(new HttpHeaders()
			{
				{ HuaweiUtility.s_sAuthorization, HuaweiUtility.s_sBearer + AccessToken}
			});
			var url = BuildUri(null, parameters, m_operationType);
			var responseEntity = HuaweiExchange<JsonObject>(url, HttpMethod.GET, requestEntity, cancelToken);
			return responseEntity.Body;
		}

		public bool DeleteAsync(string fileId, CancellationToken cancelToken)
		{
			if (string.IsNullOrEmpty(fileId))
			{
				throw new ArgumentNullException();
			}
			m_operationType = OperationType.Normal;

			HttpEntity requestEntity = new HttpEntity(new HttpHeaders()
			{
				{ HuaweiUtility.s_sAuthorization, HuaweiUtility.s_sBearer + AccessToken}
			});
			var url = BuildUri(HuaweiUtility.s_sPathSeperator + fileId, null, m_operationType);
			bool deleted = false;
			var responseEntity = HuaweiExchange(url, HttpMethod.DELETE, requestEntity, cancelToken);
			// Only 204 No Content counts as deleted; any other status that returns normally gives
			// false.
			if (HttpStatusCode.NoContent == responseEntity.StatusCode)
			{
				deleted = true;
			}

			return deleted;
		}

		#region Members
		/// <summary>
		/// Selects the base address used by BuildUri and ConfigureRestTemplate.
		/// </summary>
		public enum OperationType
		{
			Normal,
			Upload,
			About,
			Changes
		}

		/// <summary>
		/// Set by each request method before it builds its URL; ConfigureRestTemplate reads
		/// whatever value the last call left, Normal by default.
		/// </summary>
		private OperationType m_operationType;

		/// <summary>
		/// Built once from the drive host when the class is first used.
		/// </summary>
		private static readonly string c_strnormalUriBase = HuaweiUtility.s_sDriveHost + "/drive/v1/files";
		private static readonly string c_struploadUriBase = HuaweiUtility.s_sDriveHost + "/upload/drive/v1/files";
		private static readonly string c_straboutUriBase = HuaweiUtility.s_sDriveHost + "/drive/v1/about";
		private static readonly string c_strchangesUriBase = HuaweiUtility.s_sDriveHost + "/drive/v1/changes";

		private static readonly Uri c_normalUriBase = new Uri(c_strnormalUriBase);
		private static readonly Uri c_uploadUriBase = new Uri(c_struploadUriBase);
		private static readonly Uri c_aboutUriBase = new Uri(c_straboutUriBase);
		private static readonly Uri c_changesUriBase = new Uri(c_strchangesUriBase);

		private string m_accessToken;

		#endregion
	}
}
