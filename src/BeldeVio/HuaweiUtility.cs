/*
 * Holds shared constants for calls to the drive service: service hosts, the app root folder, the
 * path separator, HTTP header and query names, and the JSON field names of file, change and quota
 * records. It also holds the upload chunk size and the status code that drive resumable uploads.
 * GetDateTime parses the service's timestamps without throwing.
 */
using System;

namespace BeldeVio
{
	public static class HuaweiUtility
	{
		/// <summary>
		/// Each resumable upload request carries at most 10 × 1024 × 1024 = 10,485,760 bytes; a
		/// 26,214,400-byte file goes up as chunks of 10, 10 and 5 MB.
		/// </summary>
		public static readonly long s_UploadChunkSize = 10 * 1024 * 1024;

		/// <summary>
		/// Hosts of the sign-in and drive services, read once from the environment variables
		/// HUAWEI_OAUTH_HOST and HUAWEI_DRIVE_HOST.
		/// </summary>
		public static readonly string s_sOAuthHost = Environment.GetEnvironmentVariable("HUAWEI_OAUTH_HOST") ?? "https://oauth-login.cloud.huawei.com";
		public static readonly string s_sDriveHost = Environment.GetEnvironmentVariable("HUAWEI_DRIVE_HOST") ?? "https://driveapis.cloud.huawei.com.cn";

		public static readonly string s_sAppRoot = "/apps/ZALDELIX";
		/// <summary>
		/// Char and string forms of the same separator; path building in this code uses the string
		/// form.
		/// </summary>
		public static readonly char s_cPathSeperator = '/';
		public static readonly string s_sPathSeperator = "/";

		public static readonly string s_sOpGetCursor = "getStartCursor";

		public static readonly string s_sAuthorization = "Authorization";
		/// <summary>
		/// The trailing space lets the access token be appended directly to form the header value.
		/// </summary>
		public static readonly string s_sBearer = "Bearer ";

		public static readonly string s_sPreUploadLen = "X-Upload-Content-Length";
		public static readonly string s_sUploadFilename = "filename";
		public static readonly string s_sUploadLocation = "Location";
		public static readonly string s_sUploadRange = "Content-Range";
		/// <summary>
		/// UploadAsync appends "start-end/total" to this prefix, e.g. "bytes 0-10485759/26214400".
		/// </summary>
		public static readonly string s_sUploadRangePrefix = "bytes ";

		public static readonly string s_sContentType = "Content-Type";
		public static readonly string s_sContentTypeJson = "application/json;charset=UTF-8";
		public static readonly string s_sUploadLen = "Content-Length";

		public static readonly string s_sFields = "fields";
		/// <summary>
		/// ListAsync sends a value of the form 'parentId'in parentFolder under this name.
		/// </summary>
		public static readonly string s_sQuery = "queryParam";
		public static readonly string s_sUploadType = "uploadType";
		public static readonly string s_sUploadTypeResume = "resume";
		public static readonly string s_sAutoRename = "autoRename";

		public static readonly string s_sTrue = "true";
		public static readonly string s_sFalse = "false";

		public static readonly string s_sMimeType = "mimeType";
		public static readonly string s_sMimeType_Folder = "application/vnd.huawei-apps.folder";

		public static readonly string s_sFileName = "fileName";

		public static readonly string s_sId = "id";
		/// <summary>
		/// Holds an array of parent ids; HuaweiFile reads its first element.
		/// </summary>
		public static readonly string s_sParentFolder = "parentFolder";	// id
		public static readonly string s_sEditedTime = "editedTime";

		// Fields of Changes
		public static readonly string s_sCursor = "cursor";
		public static readonly string s_sStartCursor = "startCursor";
		public static readonly string s_sNextCursor = "nextCursor";
		public static readonly string s_sNewStartCursor = "newStartCursor";
		public static readonly string s_sDeleted = "deleted";
		public static readonly string s_sRecycled = "recycled";
		public static readonly string s_sChanges = "changes";

		// Fields of User Info
		public static readonly string s_sQuota = "storageQuota";
		public static readonly string s_sFullQuota = "userCapacity";
		public static readonly string s_sUsedQuota = "usedSpace";

		public static readonly string s_sFiles = "files";
		public static readonly string s_sFile = "file";

		/// <summary>
		/// A 308 reply to a chunk means the upload is not complete; UploadAsync then seeks past the
		/// end of the returned Range and sends the next chunk.
		/// </summary>
		public static readonly int s_HTTPNotFinished = 308;

		public static DateTime GetDateTime(string time)
		{
			// Returns default(DateTime), which equals DateTime.MinValue, when time is null or
			// cannot be parsed, because TryParse leaves that value on failure; parsing follows the
			// current culture.
			DateTime result = new DateTime();
			DateTime.TryParse(time, out result);
			return result;
		}
	}
}
