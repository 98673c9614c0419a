// Stand-in for the sync host's SDK (files and the in-memory file tree): the host program and its SDK
// can't be had here, so this is a small working replacement written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZwSybleCore.Device;

namespace ZwSybleCore.File
{
    /// <summary>
    /// Models files and an in-memory folder tree. CommonFile passes IFile's open and close calls on
    /// to abstract Sub methods that a subclass supplies, and keeps the stream from OpenForWrite in
    /// m_curStream. DirectoryNode, FileNode and FileTree hold folders and files by name. Folder
    /// lookups lower-case each name, so names that differ only in case share one slot. FileTree
    /// splits paths at PathSeparator ('/' unless set) and drops empty parts, so "a//b/" and "a/b"
    /// find the same folder.
    /// </summary>
    public interface IFile
    {
        string NameWithExtension { get; }
        /// <summary>The folder of the file, relative to the device's folder.</summary>
        string Path { get; }
        string RelativePathWithName { get; }
        DateTime LastModify { get; }
        long Size { get; }
        Stream OpenForRead();
        Stream OpenForWrite();
        void Close();
    }

    public abstract class CommonFile : IFile
    {
        protected Stream m_curStream;

        protected CommonFile(IStorageDevice dev, string fileName, string filePath)
        {
            SybleDevice = dev;
            NameWithExtension = fileName;
            Path = filePath;
        }

        public IStorageDevice SybleDevice { get; private set; }
        public string NameWithExtension { get; private set; }
        public string Path { get; private set; }
        public abstract string RelativePathWithName { get; }
        public abstract bool Exists { get; }
        public abstract DateTime LastModify { get; set; }
        public abstract DateTime Creation { get; }
        public abstract long Size { get; }

        public Stream OpenForRead()
        {
            return SubOpenForRead();
        }

        public Stream OpenForWrite()
        {
            m_curStream = SubOpenForWrite();
            return m_curStream;
        }

        public void Close()
        {
            SubClose();
        }

        protected abstract Stream SubOpenForRead();
        protected abstract Stream SubOpenForWrite();
        protected abstract IFile SubCreate();
        protected abstract bool SubDelete();
        protected abstract void SubClose();
    }

    public abstract class FileSystemNode
    {
        protected FileSystemNode(DirectoryNode parent, string name)
        {
            Parent = parent;
            Name = name;
        }

        public string Name { get; internal set; }
        public DirectoryNode Parent { get; private set; }
        public abstract bool IsFile { get; }

        public bool IsRoot
        {
            get { return Parent == null; }
        }
    }

    /// <summary>A folder; its sub-nodes are keyed by their lower-cased names.</summary>
    public class DirectoryNode : FileSystemNode
    {
        public DirectoryNode(DirectoryNode parent, string name) : base(parent, name)
        {
            SubNodes = new Dictionary<string, FileSystemNode>();
        }

        /// <summary>What the device keeps for the folder, such as its remote entry.</summary>
        public object DirectoryObject { get; set; }
        public Dictionary<string, FileSystemNode> SubNodes { get; private set; }

        public override bool IsFile
        {
            get { return false; }
        }

        public FileSystemNode[] GetSubNodes()
        {
            return SubNodes.Values.ToArray();
        }

        public FileSystemNode GetSubNode(string name)
        {
            FileSystemNode node;
            SubNodes.TryGetValue(name.ToLower(), out node);
            return node;
        }

        public void AddSubNode(FileSystemNode node)
        {
            SubNodes[node.Name.ToLower()] = node;
        }

        public void RemoveSubNode(string name)
        {
            SubNodes.Remove(name.ToLower());
        }

        public void RemoveSubNode(FileSystemNode node)
        {
            RemoveSubNode(node.Name);
        }
    }

    public class FileNode : FileSystemNode
    {
        public FileNode(DirectoryNode parent, IFile file) : base(parent, file.NameWithExtension)
        {
            FileObject = file;
        }

        public IFile FileObject { get; private set; }

        public override bool IsFile
        {
            get { return true; }
        }
    }

    /// <summary>Folders and files under one root node, found by paths relative to the root.</summary>
    public class FileTree
    {
        private readonly DirectoryNode m_root;

        public FileTree(string rootName)
        {
            m_root = new DirectoryNode(null, rootName);
            PathSeparator = '/';
        }

        public char PathSeparator { get; set; }

        /// <summary>The folder at path, the root for null or empty, or null where none is.</summary>
        public DirectoryNode FindDirectory(string path)
        {
            DirectoryNode node = m_root;
            foreach (string name in Split(path))
            {
                node = node.GetSubNode(name) as DirectoryNode;
                if (node == null)
                {
                    return null;
                }
            }
            return node;
        }

        /// <summary>Makes each folder of path that is missing and gives the last one.</summary>
        public DirectoryNode CreateDirectory(string path)
        {
            DirectoryNode node = m_root;
            foreach (string name in Split(path))
            {
                DirectoryNode sub = node.GetSubNode(name) as DirectoryNode;
                if (sub == null)
                {
                    sub = new DirectoryNode(node, name);
                    node.AddSubNode(sub);
                }
                node = sub;
            }
            return node;
        }

        public void DeleteDirectory(DirectoryNode node)
        {
            if (node != null && node.Parent != null)
            {
                node.Parent.RemoveSubNode(node);
            }
        }

        public void DeleteDirectory(string path)
        {
            DeleteDirectory(FindDirectory(path));
        }

        private string[] Split(string path)
        {
            return (path ?? string.Empty).Split(new[] { PathSeparator }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
