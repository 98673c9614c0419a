// Does the sync host's part for the plug-in, and no more: it fills a device's config section,
// signs in through DeviceConfigContract, and runs one device job through SybleDevice.Factory.
using System;
using System.Collections.Generic;
using System.IO;
using SybleDeviceConfiger;
using ZwSybleConfiger;
using ZwSybleCore;
using ZwSybleCore.Device;
using ZwSybleCore.File;

namespace SyncHost
{
    public static class Program
    {
        private const string Usage = "usage: SyncHost [--dir DIR] [--path FOLDER] [--exts LIST] "
            + "login | logoff | watch [N] | put LOCAL PATH | get PATH LOCAL | rm PATH | rmdir PATH";

        public static int Main(string[] args)
        {
            // Relative default, resolved against the working directory; it holds the token files
            // and is created if missing.
            string dir = "synchost-data";
            ConfigSection section = new ConfigSection();
            section.SetValue("id", "synchost");
            section.SetValue("name", "SyncHost");
            section.SetValue("bSyncDelete", "true");
            int i = 0;
            // Options are taken in name-value pairs and stop at the first word without "--" or
            // when fewer than two arguments remain; e.g. "--dir d --path p watch 3" sets dir and
            // path, leaves i at 4, and the command is "watch 3".
            for (; i + 1 < args.Length && args[i].StartsWith("--"); i += 2)
            {
                if (args[i] == "--dir")
                {
                    dir = args[i + 1];
                }
                else if (args[i] == "--path" || args[i] == "--exts")
                {
                    // Stores the value under the option name less its two dashes, so "--exts"
                    // fills the "exts" key.
                    section.SetValue(args[i].Substring(2), args[i + 1]);
                }
                else
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
            }
            Directory.CreateDirectory(dir);
            section.SetValue("appTokenFilePath", Path.GetFullPath(Path.Combine(dir, "app.token")));
            section.SetValue("userTokenFilePath", Path.GetFullPath(Path.Combine(dir, "user.token")));
            // Everything after the options; it is empty when only options were given, which prints
            // usage and exits 2.
            string[] rest = args[i..];
            if (rest.Length == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            switch (rest[0])
            {
                // Sign-in and sign-out need only the config service, and they return before any
                // device is created or connected.
                case "login":
                    return Login(new DeviceConfigService(section));
                case "logoff":
                    DeviceConfigContract contract = new DeviceConfigContract();
                    // Its result is not used; ForceLogoff runs whether or not a sign-in was
                    // needed.
                    contract.IsAuthorizationRequired(new DeviceConfigService(section));
                    contract.ForceLogoff();
                    Console.WriteLine("Signed out");
                    return 0;
            }
            // Any other command word, known or not, reaches here; Run rejects unknown ones only
            // after the connection is made.
            IStorageDevice device = new SybleDevice.Factory().CreateDevice(section);
            device.FileEventHandler = (d, e) => Console.WriteLine("{0} {1}", e.Kind, e.Path);
            // A failed Connect returns 1 before the try, so Disconnect is called only for a device
            // that connected.
            if (!device.Connect())
            {
                Console.Error.WriteLine("Cannot connect: sign in with 'login' first");
                return 1;
            }
            // Disconnect runs even when Run throws, such as on a missing local file or a
            // non-numeric watch count.
            try
            {
                return Run(device, rest);
            }
            finally
            {
                device.Disconnect();
            }
        }

        private static int Login(DeviceConfigService dcs)
        {
            DeviceConfigContract contract = new DeviceConfigContract();
            // RequireAuthorization runs only when IsAuthorizationRequired says so; when no sign-in
            // is needed, the config is still updated with device info and the user is printed.
            if (contract.IsAuthorizationRequired(dcs) && !contract.RequireAuthorization(new ApplicationAuthID(), dcs))
            {
                Console.Error.WriteLine("Sign-in failed, error code {0}", contract.GetLastErrorCode());
                return 1;
            }
            contract.ModifyConfigWithDeviceInfo(dcs);
            Dictionary<string, string> info = new Dictionary<string, string>();
            contract.GetAuthorizedUserInfo(info);
            Console.WriteLine("Signed in as {0}", info["UserName"]);
            return 0;
        }

        private static int Run(IStorageDevice device, string[] command)
        {
            // Name and argument count form the key, so ["put", "a.txt", "docs/a.txt"] gives
            // "put/3"; any other count falls through to usage and exit 2.
            switch (command[0] + "/" + command.Length)
            {
                case "watch/1":
                case "watch/2":
                    // Defaults to 5 pulses, 2 s apart with no wait before the first, so "watch 3"
                    // takes about 4 s and "watch 0" pulses not at all.
                    int pulses = command.Length > 1 ? int.Parse(command[1]) : 5;
                    for (int n = 0; n < pulses; n++)
                    {
                        if (n > 0)
                        {
                            System.Threading.Thread.Sleep(2000);
                        }
                        device.Pulse();
                    }
                    return 0;
                case "put/3":
                    // Creates the remote parent first: "docs/sub/a.txt" gives slash 8 and folder
                    // "docs/sub"; a path with no slash, or only a leading one, creates none.
                    int slash = command[2].LastIndexOf('/');
                    if (slash > 0)
                    {
                        device.CreateDirectory(command[2].Substring(0, slash));
                    }
                    IFile upload = device.CreateFile(command[2]);
                    using (FileStream local = File.OpenRead(command[1]))
                    {
                        // The stream from OpenForWrite is not disposed here; the upload ends with
                        // Close on the IFile.
                        local.CopyTo(upload.OpenForWrite());
                    }
                    upload.Close();
                    Console.WriteLine("Uploaded {0}", command[2]);
                    return 0;
                case "get/3":
                    IFile download = device.TreeFindFile(command[1]);
                    if (download == null)
                    {
                        Console.Error.WriteLine("No file {0}", command[1]);
                        return 1;
                    }
                    using (FileStream local = File.Create(command[2]))
                    {
                        download.OpenForRead().CopyTo(local);
                    }
                    download.Close();
                    Console.WriteLine("Downloaded {0}", command[1]);
                    return 0;
                case "rm/2":
                    device.DeleteFile(command[1]);
                    Console.WriteLine("Deleted {0}", command[1]);
                    return 0;
                case "rmdir/2":
                    device.DeleteDirectory(command[1]);
                    Console.WriteLine("Deleted folder {0}", command[1]);
                    return 0;
            }
            Console.Error.WriteLine(Usage);
            return 2;
        }
    }
}
