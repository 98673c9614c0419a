/*
 * Tests of HuaweiDevice against the shared server from Cloud. Each test builds a signed-in section
 * for a new drive folder, often connects one device as the writer or other client and another as
 * the observer, and checks the observer's tree, its events and the server's status codes. Tests
 * that change the shared server's PageSize or Capacity put the old value back in a finally block,
 * because later tests use the same server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using BeldeVio;
using Spring.Json;
using Xunit;
using ZwSybleCore;
using ZwSybleCore.File;
using ZwSybleCore.SybleException;

namespace SybleDevice.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this list starts empty every time;
        /// Cloud.Connect adds entries as "Kind Path".
        /// </summary>
        private readonly List<string> m_events = new List<string>();

        [Fact]
        public void ConnectFindsTheFolderAndMirrorsTheFilesTheExtensionsLetIn()
        {
            // A null exts becomes an empty extension list, so the writer uploads both files.
            ConfigSection section = Cloud.DeviceSection(null, true);
            HuaweiDevice writer = Cloud.Connect(section, new List<string>());
            Cloud.Put(writer, "sub/a.dwg", Cloud.Bytes("a"));
            Cloud.Put(writer, "b.txt", Cloud.Bytes("b"));

            // The same section now admits only .dwg; FailListings = 1 makes the next connect fail
            // and return false without throwing, and the connect after it must succeed.
            section.SetValue("exts", "dwg");
            Cloud.Server.FailListings = 1;
            Assert.False(new Factory().CreateDevice(section).Connect());
            HuaweiDevice device = Cloud.Connect(section, m_events);
            // The new device must adopt the writer's drive folder, checked by its id, rather than
            // make a second one.
            JsonObject folder = (JsonObject)device.Tree.FindDirectory(null).DirectoryObject;
            Assert.Equal(((JsonObject)writer.Tree.FindDirectory(null).DirectoryObject).GetValue<string>("id"), folder.GetValue<string>("id"));
            Assert.NotNull(device.TreeFindFile("sub/a.dwg"));
            Assert.Null(device.TreeFindFile("b.txt"));

            // The first Pulse reports the mirrored tree as creations; folder paths get a leading
            // slash ("/sub") and file paths don't; b.txt is absent because of the filter.
            device.Pulse();
            Assert.Equal(new[] { "DirCreate /sub", "FileCreate sub/a.dwg" }, m_events.OrderBy(e => e));
        }

        [Fact]
        public void ConnectWithoutTokensFails()
        {
            // The section has token file paths but nothing is signed in, so CreateDevice still
            // gives a device, yet Connect finds no tokens.
            ConfigSection section = Cloud.NewSection();
            section.SetValue("id", "dev");
            Assert.False(new Factory().CreateDevice(section).Connect());
        }

        [Fact]
        public void PulseTurnsAnotherClientsChangesIntoEvents()
        {
            ConfigSection section = Cloud.DeviceSection(null, true);
            HuaweiDevice other = Cloud.Connect(section, new List<string>());
            foreach (string path in new[] { "sub/keep.txt", "old.txt", "m.txt", "r.txt" })
            {
                Cloud.Put(other, path, Cloud.Bytes(path));
            }
            HuaweiDevice device = Cloud.Connect(section, m_events);
            // The first Pulse reports the files already there; clearing the list leaves only the
            // changes made below.
            device.Pulse();
            m_events.Clear();

            Cloud.Put(other, "new.txt", Cloud.Bytes("new"));
            // The folder id comes from the observer's tree, to move m.txt into sub.
            string subId = ((JsonObject)device.Tree.FindDirectory("sub").DirectoryObject).GetValue<string>("id");
            // As another client: rename old.txt, move m.txt into sub and recycle r.txt.
            Cloud.Drive(section, "PATCH", "/drive/v1/files/" + Cloud.Id(device, "old.txt"), "{\"fileName\":\"renamed.txt\"}");
            Cloud.Drive(section, "PATCH", "/drive/v1/files/" + Cloud.Id(device, "m.txt"), "{\"parentFolder\":[\"" + subId + "\"]}");
            Cloud.Drive(section, "PATCH", "/drive/v1/files/" + Cloud.Id(device, "r.txt"), "{\"recycled\":true}");
            device.Pulse();

            // A rename shows as a delete of the old name and a modify of the new one, a move as a
            // create at the new path and a delete at the old one, and a recycle as a delete. The
            // ordinal sort fixes the order: "FileCreate" < "FileDelete" < "FileModify".
            Assert.Equal(new[] { "FileCreate new.txt", "FileCreate sub/m.txt", "FileDelete m.txt", "FileDelete old.txt", "FileDelete r.txt", "FileModify renamed.txt" },
                m_events.OrderBy(e => e, StringComparer.Ordinal));
            Assert.NotNull(device.TreeFindFile("renamed.txt"));
            Assert.NotNull(device.TreeFindFile("sub/m.txt"));
            foreach (string gone in new[] { "old.txt", "m.txt", "r.txt" })
            {
                Assert.Null(device.TreeFindFile(gone));
            }
        }

        [Fact]
        public void ScanAndPulseReadEveryPage()
        {
            ConfigSection section = Cloud.DeviceSection(null, true);
            HuaweiDevice other = Cloud.Connect(section, new List<string>());
            // With 3 files and pages of 2, a listing needs two pages; finally restores 100 for
            // other tests.
            Cloud.Server.PageSize = 2;
            try
            {
                for (int n = 0; n < 3; n++)
                {
                    Cloud.Put(other, "a" + n + ".txt", Cloud.Bytes("a"));
                }
                HuaweiDevice device = Cloud.Connect(section, m_events);
                device.Pulse();
                // One create per file; files at the root raise no folder event.
                Assert.Equal(3, m_events.Count);
                m_events.Clear();
                for (int n = 0; n < 3; n++)
                {
                    Cloud.Put(other, "b" + n + ".txt", Cloud.Bytes("b"));
                }
                device.Pulse();
                Assert.Equal(new[] { "FileCreate b0.txt", "FileCreate b1.txt", "FileCreate b2.txt" }, m_events.OrderBy(e => e));
                m_events.Clear();
                Cloud.Drive(section, "PATCH", "/drive/v1/files/" + Cloud.Id(device, "b0.txt"), "{\"fileName\":\"c.txt\"}");
                device.Pulse();
                // The second Pulse must add nothing, so the rename is reported once.
                device.Pulse();
                Assert.Equal(new[] { "FileDelete b0.txt", "FileModify c.txt" }, m_events.OrderBy(e => e));
            }
            finally
            {
                Cloud.Server.PageSize = 100;
            }
        }

        [Fact]
        public void UploadMakesTheFolderAndWritingAgainReplacesTheContent()
        {
            ConfigSection section = Cloud.DeviceSection(null, true);
            HuaweiDevice device = Cloud.Connect(section, m_events);
            string[] paths = { "docs/a.txt", "docs/b.txt" };
            // Keeps each file's drive id after the first upload.
            string[] first = paths.Select(p => ((HuaweiFile)Cloud.Put(device, p, Cloud.Bytes("one"))).Data.GetValue<string>("id")).ToArray();
            // Pages of 1 make finding an existing file in a folder of two span pages.
            Cloud.Server.PageSize = 1;
            try
            {
                // Rewriting a path keeps its id, so content is replaced in the same drive file
                // rather than added as a new one.
                Assert.Equal(first, paths.Select(p => ((HuaweiFile)Cloud.Put(device, p, Cloud.Bytes("two!"))).Data.GetValue<string>("id")));
            }
            finally
            {
                Cloud.Server.PageSize = 100;
            }

            HuaweiDevice reader = Cloud.Connect(section, new List<string>());
            Assert.Equal("two!", System.Text.Encoding.UTF8.GetString(Cloud.Get(reader, "docs/a.txt")));
        }

        [Fact]
        public void LargeFilesGoUpInChunks()
        {
            ConfigSection section = Cloud.DeviceSection(null, true);
            // One full chunk plus 1000 bytes forces at least two chunks; seed 1 makes the content
            // repeatable.
            byte[] bytes = new byte[HuaweiUtility.s_UploadChunkSize + 1000];
            new Random(1).NextBytes(bytes);
            Cloud.Put(Cloud.Connect(section, m_events), "big.bin", bytes);

            HuaweiDevice reader = Cloud.Connect(section, new List<string>());
            Assert.Equal(bytes, Cloud.Get(reader, "big.bin"));
        }

        [Fact]
        public void UploadBeyondTheFreeQuotaThrowsAndSendsNothing()
        {
            ConfigSection section = Cloud.DeviceSection(null, true);
            HuaweiDevice device = Cloud.Connect(section, m_events);
            long capacity = Cloud.Server.Capacity;
            // With capacity 0 even one byte is over the quota.
            Cloud.Server.Capacity = 0;
            try
            {
                Assert.Throws<DriveOutOfSpaceException>(() => Cloud.Put(device, "full.txt", Cloud.Bytes("x")));
            }
            finally
            {
                Cloud.Server.Capacity = capacity;
            }
            // A fresh connect must not find full.txt, so nothing was created on the drive.
            Assert.Null(Cloud.Connect(section, new List<string>()).TreeFindFile("full.txt"));
        }

        [Fact]
        public void DownloadGivesTheBytesSizeAndTime()
        {
            ConfigSection section = Cloud.DeviceSection(null, true);
            Cloud.Put(Cloud.Connect(section, m_events), "d.txt", Cloud.Bytes("hello"));
            HuaweiDevice device = Cloud.Connect(section, m_events);
            IFile file = device.TreeFindFile("d.txt");
            // 5 is the UTF-8 length of "hello".
            Assert.Equal(5, file.Size);
            Assert.InRange(file.LastModify, DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(1));
            Assert.Equal("hello", System.Text.Encoding.UTF8.GetString(Cloud.Get(device, "d.txt")));
            ((HuaweiFile)file).Data.AddValue("size", JsonValue.Parse("3000000000"));
            Assert.Equal(3000000000L, file.Size);
        }

        [Fact]
        public void DeleteRemovesFromDriveAndTreeOnlyWhenSyncDeleteIsOn()
        {
            // With bSyncDelete false, DeleteFile keeps the file in the tree and on the drive (GET
            // still 200).
            ConfigSection section = Cloud.DeviceSection(null, false);
            Cloud.Put(Cloud.Connect(section, m_events), "sub/f.txt", Cloud.Bytes("f"));
            HuaweiDevice keeper = Cloud.Connect(section, m_events);
            string fileId = Cloud.Id(keeper, "sub/f.txt");
            keeper.DeleteFile("sub/f.txt");
            Assert.NotNull(keeper.TreeFindFile("sub/f.txt"));
            Assert.Equal(HttpStatusCode.OK, Cloud.Drive(section, "GET", "/drive/v1/files/" + fileId, null));

            // Turning it on needs a new device; then the file goes from both, and the drive
            // answers 404.
            section.SetValue("bSyncDelete", "true");
            HuaweiDevice device = Cloud.Connect(section, m_events);
            device.DeleteFile("sub/f.txt");
            Assert.Null(device.TreeFindFile("sub/f.txt"));
            Assert.Equal(HttpStatusCode.NotFound, Cloud.Drive(section, "GET", "/drive/v1/files/" + fileId, null));

            Cloud.Put(device, "sub/gone.txt", Cloud.Bytes("g"));
            device = Cloud.Connect(section, m_events);
            // Another client deletes the file first (204); DeleteFile must still drop it from the
            // tree without throwing.
            Assert.Equal(HttpStatusCode.NoContent, Cloud.Drive(section, "DELETE", "/drive/v1/files/" + Cloud.Id(device, "sub/gone.txt"), null));
            device.DeleteFile("sub/gone.txt");
            Assert.Null(device.TreeFindFile("sub/gone.txt"));

            string subId = ((JsonObject)device.Tree.FindDirectory("sub").DirectoryObject).GetValue<string>("id");
            // Deleting the folder removes it from the tree and from the drive.
            device.DeleteDirectory("sub");
            Assert.Null(device.Tree.FindDirectory("sub"));
            Assert.Equal(HttpStatusCode.NotFound, Cloud.Drive(section, "GET", "/drive/v1/files/" + subId, null));
        }

        [Fact]
        public void DisconnectLeavesTheDeviceUnconnected()
        {
            HuaweiDevice device = Cloud.Connect(Cloud.DeviceSection(null, true), m_events);
            Assert.True(device.IsConnected);
            // After Disconnect, IsConnected must read false again.
            device.Disconnect();
            Assert.False(device.IsConnected);
        }
    }
}
