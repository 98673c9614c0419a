/*
 * Reads an OAuth redirect's query string into the authorization code or the error code and
 * description. Unknown keys are ignored, only the description is unescaped, and a repeated key
 * keeps its last value.
 */
using System;

namespace SybleDeviceConfiger
{
	public class AuthResult
	{
		public AuthResult(Uri resultUri)
		{
			foreach (string keyPair in resultUri.Query.TrimStart(new char[]{'?'}).Split(new[]{'&'}))
			{
				string[] items = keyPair.Split(new[]{'='});
				switch(items[0])
				{
					case "code":
						AuthorizeCode = items[1];
						break;
					case "error":
						ErrorCode = items[1];
						break;
					case "error_description":
						ErrorDescription = Uri.UnescapeDataString(items[1]);
						break;
				}
			}
		}

		public string AuthorizeCode { get; private set; }
		public string ErrorCode{ get; private set; }
		public string ErrorDescription { get; private set; }
	}
}
