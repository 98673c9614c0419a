/*
 * Represents one remote drive file as a local file object whose metadata lives in the JSON object
 * Data. An id in that metadata marks the file as existing, and its edit time and size feed
 * LastModify, Creation and Size. Reading downloads the whole content by id into a temporary stream
 * and rewinds it. Writing goes to a temporary stream, and SubClose uploads it only when Data has
 * no id yet, after a free-quota check, then replaces Data with the reply. Create and Delete throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using ZwSybleCore;
using ZwSybleCore.File;
using ZwSybleCore.SybleException;

using Spring.Http;
using Spring.Json;

using Syble.DeviceUtility;
using SybleDeviceConfiger;
using Spring.Http.Converters;

namespace BeldeVio
{
	public class HuaweiFile : CommonFile
	{
		public HuaweiFile(ZwSybleCore.Device.IStorageDevice dev, string fileName, string filePath) : base(dev, fileName, filePath)
		{
			// Starts as an empty object, so Exists is false until metadata carrying an id is
			// assigned or returned by an upload.
			Data = new JsonObject();
		}

		#region Properties		

		public JsonObject Data 
		{
			get;
			set;
		}

		private CancellationToken Token
		{
			get
			{
				// Downloads and uploads here pass this token, taken from the device's canceller
				// cast to a CancellationTokenSource.
				return (SybleDevice.CancellerObject as CancellationTokenSource).Token;
			}
		}

		private HuaweiDevice Device
		{
			get
			{
				return SybleDevice as HuaweiDevice;
			}
		}

		private DeviceConfigContract Proxy
		{
			get
			{
				return Device.m_proxy;
			}
		}

		#endregion

		public JsonValue DataItems
		{
			get
			{
				// Returns the same object as Data, typed as its base JsonValue.
				return Data;
			}
		}

		public override bool Exists 
		{
			get
			{
				// SubClose uses the same id check to decide not to upload, so Exists and that
				// choice always agree.
				return Data.ContainsName(HuaweiUtility.s_sId);
			}
		}

		public string AbsolutePathWithName
		{
			get
			{
				// Joins device path, separator and relative path; e.g. device path "D", Path "a/b"
				// and name "x.txt" give "D/a/b/x.txt".
				return SybleDevice.Path + HuaweiUtility.s_sPathSeperator + this.RelativePathWithName;
			}
		}

		public override string RelativePathWithName
		{
			get
			{
				// A file at the root has an empty Path and yields just "x.txt" rather than
				// "/x.txt".
				if (string.IsNullOrEmpty(Path))
				{
					return NameWithExtension;
				}
				return Path + HuaweiUtility.s_sPathSeperator + NameWithExtension;
			}
		}

		public override DateTime LastModify
		{
			get
			{
				// A missing field gives DateTime.MinValue, and so does an unparsable one, because
				// GetDateTime returns default(DateTime) on failure.
				if (DataItems != null && DataItems.ContainsName(HuaweiUtility.s_sEditedTime))
				{
					return HuaweiUtility.GetDateTime(DataItems.GetValue<string>(HuaweiUtility.s_sEditedTime));
				}
				return DateTime.MinValue;
			}

			set
			{
				throw new NotSupportedException("Huawei Pan don't support set modify time");
			}
		}

		public override DateTime Creation
		{
			get
			{
				// Reads the same editedTime field as LastModify, so both properties report the
				// same instant.
				if (!DataItems.ContainsName(HuaweiUtility.s_sEditedTime))
				{
					return DateTime.MinValue;
				}
				return HuaweiUtility.GetDateTime(DataItems.GetValue<string>(HuaweiUtility.s_sEditedTime));
			}
		}

		protected override Stream SubOpenForRead()
		{
			// The temporary stream is kept in m_curStream so that SubClose later finds it and
			// deletes its file.
			m_curStream = SubOpenForWrite();

			if (Data == null)
			{
				return null;
			}

			try
			{
				// The whole content arrives as one byte array in memory, is copied into the
				// temporary stream and rewound so the caller reads from the start.
				var content = Proxy.Api.FilesOperations.DownloadAsync(Data.GetValue<string>(HuaweiUtility.s_sId), Token);
				m_curStream.Write(content, 0, content.Length);
				m_curStream.Seek(0, SeekOrigin.Begin);
			}
			catch (Exception e)
			{
				throw;
			}
			
			return m_curStream;
		}

		protected override Stream SubOpenForWrite()
		{
			return DeviceHelper.GetTempStream();
		}

		protected override IFile SubCreate()
		{
			throw new NotSupportedException("Unavailable Function!");
		}

		protected override bool SubDelete()
		{
			throw new NotSupportedException("Unavailable Function!");
		}

		/// <summary>
		/// Prefers the parent id from the metadata and falls back to looking up the directory in
		/// the drive tree; a failure is thrown to the caller.
		/// </summary>
		private string GetParentId()
		{
			try
			{
				if (!Data.ContainsName(HuaweiUtility.s_sParentFolder))
				{
					// Without a parent field, the directory named by Path is found in the device's
					// drive tree and its node's id is used.
					return Device.GetNodeEntry(Device.DriveTree.FindDirectory(Path)).GetValue<string>(HuaweiUtility.s_sId);
				}
				// Only the first entry of the parent id array is used.
				return Data.GetValue<List<JsonValue>>(HuaweiUtility.s_sParentFolder)[0].GetValue<string>();
			}
			catch (Exception)
			{
				throw;
			}
		}

		protected override void SubClose()
		{
			try
			{
				// Empty writes are not uploaded.
				if (m_curStream == null || m_curStream.Length <= 0 || !m_curStream.CanRead)
				{
					return;
				}
				// After a read, m_curStream holds downloaded content while Data has an id, so this
				// check keeps that content from being uploaded back.
				if (Data.ContainsName(HuaweiUtility.s_sId))
				{
					return;
				}
				if (m_curStream.CanSeek)
				{
					m_curStream.Seek(0, SeekOrigin.Begin);
				}
				var quotaInfo = Proxy.Api.FilesOperations.GetQuotaInfo();
				// Free space is capacity minus used space; e.g. 100 MB capacity with 95 MB used
				// rejects a 6 MB stream before any upload request is made.
				if (quotaInfo.GetValue<long>(HuaweiUtility.s_sFullQuota) - quotaInfo.GetValue<long>(HuaweiUtility.s_sUsedQuota) < m_curStream.Length)
				{
					throw new DriveOutOfSpaceException();
				}
				// The reply replaces Data, giving the file its id; UploadAsync returns null when
				// the upload does not end in status 200.
				Data = Proxy.Api.FilesOperations.UploadAsync(m_curStream, NameWithExtension, GetParentId(), Spring.Social.Huawei.Api.OverwriteOption.Overwrite, Token);
			}
			catch (OperationCanceledException e)
			{
				throw;
			}
			catch (Exception e)
			{
				throw;
			}
			finally
			{
				// Runs on every way out, including early returns and exceptions, closing and
				// deleting the temporary file whenever the stream is a FileStream.
				FileStream stream = m_curStream as FileStream;
				if (stream != null)
				{
					stream.Close();
					if (File.Exists(stream.Name))
					{
						File.Delete(stream.Name);
					}
				}
			}
		}

		/// <summary>To get the path size of Huawei Pan</summary>
		/// <returns>The path size, in bytes</returns>
		public override long Size
		{
			get
			{
				long size = 0;
				// Null metadata or a missing "size" field reports 0.
				if (DataItems == null)
				{
					size =  0;
				}
				else if (DataItems.ContainsName("size"))
				{
					size = DataItems.GetValue<long>("size");
				}
				return size;
			}
		}
	}

}
