/*
 * Builds a Huawei storage device from a config section, passing every parsed field through, and
 * returns null instead when the section yields no config data.
 */
using ZwSybleCore;
using Syble.DeviceUtility;
using ZwSybleCore.Device;

namespace SybleDevice
{
	public class Factory : IStorageDeviceFactory
	{
		public IStorageDevice CreateDevice(IConfigSectionProtocol config)
		{
			ConfigData data = DeviceHelper.GetConfig(config);
			if (data == null)
			{
				return null;
			}
			return new BeldeVio.HuaweiDevice(data.id, data.name,data.path,data.desc,data.exts,data.bIgnore,data.bTopDirOnly,
				data.bCanWrite,data.bSyncDelete,data.appTokenFilePath,data.userTokenFilePath);
		}
	}
}
