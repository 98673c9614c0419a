// Stand-in for the sync host's SDK (storage devices and their file events): the host program and its
// SDK can't be had here, so this is a small working replacement written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ZwSybleCore.File;

namespace ZwSybleCore.Device
{
    public interface IStorageDevice
    {
        string Path { get; }
        object CancellerObject { get; }
        bool IsConnected { get; }
        Action<IStorageDevice, FileSystemEventArg> FileEventHandler { get; set; }
        bool Connect();
        void Disconnect();
        void Pulse();
        void DeleteFile(string path);
        void DeleteDirectory(string path);
        IFile CreateFile(string path);
        void CreateDirectory(string path);
        IFile TreeFindFile(string path);
    }

    public interface IStorageDeviceFactory
    {
        IStorageDevice CreateDevice(IConfigSectionProtocol config);
    }

    public enum FileEventKind
    {
        FileCreate,
        FileDelete,
        FileModify,
        DirCreate,
        DirDelete,
        DirModify,
    }

    public class FileSystemEventArg
    {
        public FileSystemEventArg(FileEventKind kind, string path, string oldPath, IFile file)
        {
            Kind = kind;
            Path = path;
            OldPath = oldPath;
            File = file;
        }

        public FileEventKind Kind { get; private set; }
        /// <summary>The file's or folder's path; for DirModify, the new path.</summary>
        public string Path { get; private set; }
        /// <summary>For DirModify, the path before the change.</summary>
        public string OldPath { get; private set; }
        public IFile File { get; private set; }
    }

    /// <summary>The events a device has seen and not yet handed on, oldest first.</summary>
    public class EventQueue
    {
        private readonly List<FileSystemEventArg> m_events = new List<FileSystemEventArg>();

        public IEnumerable<FileSystemEventArg> Events
        {
            get { lock (m_events) { return m_events.ToArray(); } }
        }

        public void RecordEventFileCreate(IFile file)
        {
            Record(FileEventKind.FileCreate, file.RelativePathWithName, null, file);
        }

        public void RecordEventFileDelete(IFile file)
        {
            Record(FileEventKind.FileDelete, file.RelativePathWithName, null, file);
        }

        public void RecordEventFileModify(IFile file)
        {
            Record(FileEventKind.FileModify, file.RelativePathWithName, null, file);
        }

        public void RecordEventDirCreate(string path)
        {
            Record(FileEventKind.DirCreate, path, null, null);
        }

        public void RecordEventDirDelete(string path)
        {
            Record(FileEventKind.DirDelete, path, null, null);
        }

        public void RecordEventDirModify(string oldPath, string newPath)
        {
            Record(FileEventKind.DirModify, newPath, oldPath, null);
        }

        /// <summary>Drops the first count events.</summary>
        public void Clear(int count)
        {
            lock (m_events)
            {
                m_events.RemoveRange(0, Math.Min(count, m_events.Count));
            }
        }

        private void Record(FileEventKind kind, string path, string oldPath, IFile file)
        {
            lock (m_events)
            {
                m_events.Add(new FileSystemEventArg(kind, path, oldPath, file));
            }
        }
    }

    /// <summary>
    /// What every device shares: its folder, its settings, the tree of what it holds and the events
    /// it has seen. Paths given to a device are relative to its folder.
    /// </summary>
    public abstract class CommonDevice : IStorageDevice
    {
        protected string _appTokenPath;
        protected string _userTokenPath;
        private readonly string[] m_exts;
        private readonly bool m_bIgnore;

        protected CommonDevice(string id, string name, string path, string desc, string[] exts, bool bIgnore, bool bTopDirOnly,
            bool bCanWrite, bool bSyncDelete, string appTokenPath, string userTokenPath)
        {
            Path = path;
            m_exts = exts;
            m_bIgnore = bIgnore;
            SyncDelete = bSyncDelete;
            _appTokenPath = appTokenPath;
            _userTokenPath = userTokenPath;
            CancellerObject = new CancellationTokenSource();
            EventQueue = new EventQueue();
            Tree = TreeCreate(path);
        }

        public string Path { get; private set; }
        public bool SyncDelete { get; private set; }
        public object CancellerObject { get; private set; }
        public Action<IStorageDevice, FileSystemEventArg> FileEventHandler { get; set; }
        public EventQueue EventQueue { get; private set; }
        /// <summary>The device's folder and what it holds; the root node is named with Path.</summary>
        public FileTree Tree { get; private set; }

        public abstract bool IsConnected { get; }
        public abstract char PathSeparator { get; }
        public abstract bool Connect();
        public abstract void Disconnect();
        public abstract void Pulse();
        public abstract void DeleteFile(string path);
        public abstract void DeleteDirectory(string path);
        protected abstract string GetFileName(string path);
        protected abstract string GetDirectoryName(string path);
        protected abstract IFile CreateFileObject(string filename, string filePath);

        /// <summary>A file object for path, not yet in the tree; writing and closing it stores it.</summary>
        public IFile CreateFile(string path)
        {
            return CreateFileObject(GetFileName(path), GetDirectoryName(path));
        }

        public void CreateDirectory(string path)
        {
            Tree.CreateDirectory(path);
        }

        public IFile TreeFindFile(string path)
        {
            path = path.Trim(PathSeparator);
            DirectoryNode dir = Tree.FindDirectory(GetDirectoryName(path));
            FileNode node = dir == null ? null : dir.GetSubNode(GetFileName(path)) as FileNode;
            return node == null ? null : node.FileObject;
        }

        protected FileTree TreeCreate(string path)
        {
            FileTree tree = new FileTree(path);
            tree.PathSeparator = PathSeparator;
            return tree;
        }

        /// <summary>Takes the file's node out of the tree and gives the file back.</summary>
        protected IFile TreeRemoveFile(IFile file)
        {
            if (file == null)
            {
                return null;
            }
            DirectoryNode dir = Tree.FindDirectory(file.Path);
            FileNode node = dir == null ? null : dir.GetSubNode(file.NameWithExtension) as FileNode;
            if (node != null && node.FileObject == file)
            {
                dir.RemoveSubNode(node);
            }
            return file;
        }

        /// <summary>Gives the node at oldPath the name newName; it keeps what it holds.</summary>
        protected void TreeRenamePath(string oldPath, string newName)
        {
            oldPath = oldPath.Trim(PathSeparator);
            DirectoryNode parent = Tree.FindDirectory(GetDirectoryName(oldPath));
            FileSystemNode node = parent == null ? null : parent.GetSubNode(GetFileName(oldPath));
            if (node == null)
            {
                return;
            }
            parent.RemoveSubNode(node);
            node.Name = newName;
            parent.AddSubNode(node);
        }

        /// <summary>
        /// With no extension list every file counts; otherwise a listed extension counts, or, when
        /// the list is one of extensions to ignore, an unlisted one.
        /// </summary>
        protected bool IsThisTheFileTypeICare(string fileName)
        {
            if (m_exts == null || m_exts.Length == 0)
            {
                return true;
            }
            string ext = System.IO.Path.GetExtension(fileName).TrimStart('.');
            bool listed = m_exts.Any(e => string.Equals(e.Trim().TrimStart('*', '.'), ext, StringComparison.OrdinalIgnoreCase));
            return listed != m_bIgnore;
        }

        /// <summary>The host retries the tasks that failed; this stand-in keeps none.</summary>
        protected virtual void RetryFailedTasks()
        {
        }
    }
}
