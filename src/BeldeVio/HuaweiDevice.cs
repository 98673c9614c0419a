/*
 * Mirrors one cloud-drive folder into a local node tree and turns remote changes into file-system
 * events. Connect logs in, builds AbsoluteTree for the configured path, finds or creates the
 * remote folders along that path through InitFileTree and OpenOrInsertDirectory, then ScanHuawei
 * walks the remote listing page by page and adds nodes through ScanCreate. Each later Pulse either
 * fetches a starting delta cursor or runs TriggerFileTreeSynchronization, which applies remote
 * creates, recycles, moves and renames through the Scan helpers. Those helpers record events in
 * EventQueue, which Pulse then hands to FileEventHandler and clears. Every node carries its remote
 * JSON entry, and lookups by remote id search these entries recursively.
 */
using Spring.Json;
using Syble.DeviceUtility;
using System;
using System.Collections.Generic;
using System.Net;
using ZwSybleCore.File;
using ZwSybleCore.Device;
using System.Threading;
using System.IO;
using System.Linq;
namespace BeldeVio
{
    public class HuaweiDevice : CommonDevice
    {
        /// <summary>
        /// Delta cursor that marks where the next sync starts reading changes. It is null or empty
        /// until the first Pulse calls SetCursor, and TriggerFileTreeSynchronization moves it
        /// forward.
        /// </summary>
        private string m_cursor = null;
        /// <summary>
        /// Set by Connect and cleared by Disconnect. IsConnected is true only while it is set and
        /// authorized.
        /// </summary>
        public SybleDeviceConfiger.DeviceConfigContract m_proxy = null;
        /// <summary>
        /// Requires CancellerObject to hold a CancellationTokenSource; with any other object the
        /// `as` cast yields null and reading Token throws.
        /// </summary>
        private CancellationToken Token { get { return (this.CancellerObject as CancellationTokenSource).Token; } }

        #region Construction
        /// <summary>
        /// The base path is the app root, a separator, then path with separators trimmed from both
        /// ends, with trailing separators removed at the end. For example, with root R and
        /// separator '/', the path "/docs/" becomes "R/docs", and an empty path becomes "R".
        /// </summary>
        public HuaweiDevice(string id, string name, string path, string desc, string[] ext, bool bIgnore, bool bTopDirOnly, bool bCanWrite, bool bSyncDelete, string appTokenFilePath, string userTokenFilePath)
            :base(id,name,(HuaweiUtility.s_sAppRoot+ HuaweiUtility.s_sPathSeperator+path.Trim(HuaweiUtility.s_cPathSeperator)).TrimEnd(HuaweiUtility.s_cPathSeperator),
                 desc,ext,bIgnore,bTopDirOnly,bCanWrite,bSyncDelete, appTokenFilePath,userTokenFilePath) {
            // This setting is process-wide on ServicePointManager, so it affects every HTTP
            // connection the process opens afterwards.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }
        #endregion Construction
        public override bool IsConnected {
            get { return m_proxy != null && m_proxy.IsAuthorized; }
        }
        public override char PathSeparator {
            get {
                return HuaweiUtility.s_cPathSeperator;
            }
        }

        /// <summary>
        /// Returns the text after the last separator, so "a/b/c.txt" gives "c.txt". With no
        /// separator, LastIndexOf returns -1 and the whole path is returned.
        /// </summary>
        protected override string GetFileName(string path)
        {
            try
            {
                int nSeparatorIndex = path.LastIndexOf(HuaweiUtility.s_sPathSeperator);
                return path.Substring(nSeparatorIndex+1);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the part before the last separator, so "a/b/c.txt" gives "a/b". A path with no
        /// separator gives an empty string.
        /// </summary>
        protected override string GetDirectoryName(string path)
        {
            try
            {
                int nSeparatorIndex = path.LastIndexOf(HuaweiUtility.s_sPathSeperator);
                if (nSeparatorIndex == -1)
                {
                    return string.Empty;
                }
                return path.Substring(0, nSeparatorIndex);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        protected override IFile CreateFileObject(string filename, string filePath)
        {
            try
            {
                return new HuaweiFile(this,filename, filePath);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Keeps the start-cursor value of a fresh delta cursor, so later syncs report only changes
        /// made after this point.
        /// </summary>
        protected void SetCursor() {
            m_cursor = m_proxy.Api.FilesOperations.GetDeltaCursor(Token).GetValue<string>(HuaweiUtility.s_sStartCursor);
        }

        /// <summary>
        /// Walks the tree depth-first. A subdirectory is scanned fully before the rest of its
        /// parent's page is handled. The node's DirectoryObject must be a JsonObject with an id.
        /// Paging stops on an empty page or when a response has no next cursor.
        /// </summary>
        public void ScanHuawei(DirectoryNode node)
        {
            JsonObject response = null;
            string strPageToken = string.Empty;
            
            // access diretory cursor by cursor
            do
            {
                try
                {

                    JsonObject handleObj = node.DirectoryObject as JsonObject;
                    string strDirId = handleObj.GetValue<string>(HuaweiUtility.s_sId);
                    response = m_proxy.Api.FilesOperations.ListAsync(strDirId, strPageToken, Token);
                    List<JsonValue> fileList = response.GetValue<List<JsonValue>>(HuaweiUtility.s_sFiles);
                    if (fileList == null || fileList.Count == 0)
                    {
                        break;
                    }
                    foreach (JsonObject item in fileList)
                    {
                        string mimeType = item.GetValue<string>(HuaweiUtility.s_sMimeType);
                        string fileName = item.GetValue<string>(HuaweiUtility.s_sFileName);
                        bool isFolder = mimeType.Equals(HuaweiUtility.s_sMimeType_Folder);

                        // Children are keyed by lower-cased name, so remote names that differ only
                        // in case map to one node, and the first one listed wins.
                        if (!node.SubNodes.ContainsKey(fileName.ToLower())) {
                            ScanCreate(node, fileName, item, isFolder);
                        }
                        // Recurses into every directory child, both new ones and ones already in
                        // the tree. Files that ScanCreate filtered out have no node and are
                        // skipped.
                        if (node.SubNodes.ContainsKey(fileName.ToLower()) && !node.SubNodes[fileName.ToLower()].IsFile)
                        {
                            ScanHuawei(node.SubNodes[fileName.ToLower()] as DirectoryNode);
                        }
                    }

                    if (response.ContainsName(HuaweiUtility.s_sNextCursor))
                    {
                        strPageToken = response.GetValue<string>(HuaweiUtility.s_sNextCursor);
                    }
                    else
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    throw;
                }
            } while (!string.IsNullOrEmpty(strPageToken));
        }

        /// <summary>
        /// Works in two phases. First it follows next cursors from m_cursor and collects every
        /// change page. Then it applies each non-deleted change to Tree by looking up the file and
        /// its parent by remote id.
        /// </summary>
        public void TriggerFileTreeSynchronization() {
            JsonObject changes = null;
            List<JsonValue> changeList = null;
            List<JsonValue> entireChanges = new List<JsonValue>();
            // curcursor steps through the pages, while m_cursor only takes the new start cursor
            // for the next call.
            string curcursor = m_cursor;
            do
            {
                try
                {

                changes = m_proxy.Api.FilesOperations.DeltaAsync(curcursor, Token);

                // The new start cursor comes with the last page, so the next sync begins after
                // every change read here.
                if (changes.ContainsName(HuaweiUtility.s_sNewStartCursor))
                {
                        m_cursor = changes.GetValue<string>(HuaweiUtility.s_sNewStartCursor);
                }
                changeList = changes.GetValue<List<JsonValue>>(HuaweiUtility.s_sChanges);
                entireChanges.AddRange(changeList);
                
                    if (changes.ContainsName(HuaweiUtility.s_sNextCursor))
                    {
                        curcursor = changes.GetValue<string>(HuaweiUtility.s_sNextCursor);
                    }
                    else
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    // A failed page ends collection but keeps the changes gathered so far. Because
                    // changes is null, the loop condition short-circuits before it reads
                    // changeList, which may still be null.
                    changes = null;
                }
            }
            while ((changes != null) && changeList.Count != 0);
            foreach (JsonObject entry in entireChanges)
            {
                if (entry.GetValue<bool>(HuaweiUtility.s_sDeleted))
                {
                }
                else
                {
                    var item = (JsonObject)entry.GetValue(HuaweiUtility.s_sFile);
                    string mimeType = item.GetValue<string>(HuaweiUtility.s_sMimeType);
                    string fileName = item.GetValue<string>(HuaweiUtility.s_sFileName);
                    string fileId = item.GetValue<string>(HuaweiUtility.s_sId);
                    
                    bool isFolder = mimeType.Equals(HuaweiUtility.s_sMimeType_Folder);

                    // Entries with no parent list are treated as children of "root".
                    string parentId = GetParentFromEntry(item);
                    if (parentId == null)
                    {
                        parentId = "root";
                    }

                    // Each change does a full recursive search of Tree by id, for both the item
                    // and its parent.
                    FileSystemNode node = GetNodeById(this.Tree, null, fileId);
                    var nodeEntry = GetJsonObject(node);
                    DirectoryNode par = GetNodeById(this.Tree, null, parentId) as DirectoryNode;

                    // An unknown id is added under its parent unless it is marked recycled. If the
                    // parent is not in Tree, par is null, and ScanCreate catches the resulting
                    // null access, so the entry is skipped.
                    if (node == null)
                    {
                        if (!item.ContainsName(HuaweiUtility.s_sRecycled) || !item.GetValue<bool>(HuaweiUtility.s_sRecycled))
                        {
                            ScanCreate(par, fileName, item, isFolder);
                        }
                        continue;
                    }
                    if (item.ContainsName(HuaweiUtility.s_sRecycled) && item.GetValue<bool>(HuaweiUtility.s_sRecycled))
                    {
                        // A recycled id that matches a folder in AbsoluteTree belongs to the
                        // configured folder chain itself. In that case everything under the
                        // mirrored root is removed and a delete event is recorded for each removed
                        // entry.
                        DirectoryNode dirSubNode = GetNodeById(AbsoluteTree, null, fileId) as DirectoryNode;
                        if (dirSubNode != null)
                        {
                            DirectoryNode rootNode = this.Tree.FindDirectory(null);
                            FileSystemNode[] sub = rootNode.GetSubNodes();
                            foreach (FileSystemNode sitem in sub)
                            {
                                rootNode.RemoveSubNode(sitem.Name);
                                if (sitem.IsFile)
                                {
                                    this.EventQueue.RecordEventFileDelete((sitem as FileNode).FileObject);
                                }
                                else
                                {
                                    this.EventQueue.RecordEventDirDelete(sitem.Name);
                                }
                            }
                            // Clearing the root entry means a later GetNodeEntry looks the folder
                            // up again instead of reusing the recycled entry.
                            rootNode.DirectoryObject = null;
                        }
                        else
                        {
                            // Any other recycled item removes only that node, or that subtree, and
                            // records delete events for it.
                            ScanDeleteSub(node);
                        }
                    }
                    else
                    {
                        // The mirrored root is never moved or renamed from a delta entry.
                        if (node.IsRoot)
                        {
                            continue;
                        }
                        if (node != null && par != null)
                        {
                            DirectoryNode parent = node.Parent;
                            JsonObject parEntry = GetJsonObject(parent);
                            // If the current parent has no stored entry, there is nothing to
                            // compare against, so both the move check and the rename check are
                            // skipped.
                            if (parEntry == null)
                            {
                                continue;
                            }
                            // It counts as a move when the delta's first parent id differs from
                            // the id stored on the node's current parent.
                            if (!parentId.Equals(parEntry.GetValue<string>(HuaweiUtility.s_sId)))
                            {
                                ScanMove(node, par);
                            }
                        }
                        if (node != null && nodeEntry != null)
                        {
                            // A rename is detected by a case-sensitive name comparison, so a
                            // change in case alone still reaches ScanReName.
                            if (fileId.Equals(nodeEntry.GetValue<string>(HuaweiUtility.s_sId)) && (!fileName.Equals(node.Name)))
                            {
                                ScanReName(node, item, isFolder);
                            }
                        }
                    }
                    
                }
            }


        }

        /// <summary>
        /// Drops any existing session, rebuilds AbsoluteTree, logs in with the two token files,
        /// resolves the root entry, and runs a full scan. It returns false when login fails or when
        /// any step throws.
        /// </summary>
        public override bool Connect()
        {
            try
            {
                if (IsConnected)
                {
                    Disconnect();
                }

                InitAbsoluteTree();
                
                m_proxy = new SybleDeviceConfiger.DeviceConfigContract(_appTokenPath, _userTokenPath);
                if (!m_proxy.LoginHuaweiQuietly())
                {
                    return false;
                }

                var root = this.Tree.FindDirectory(null);
                root.DirectoryObject = InitFileTree(null, null);

                if (root.DirectoryObject == null)
                {
                    // This is caught below, so a root that could not be resolved makes Connect
                    // return false.
                    throw new NullReferenceException("root entry should not be null");
                }

                ScanHuawei(root);

                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Disconnects from the api and clears the absolute tree.
        /// </summary>
        public override void Disconnect()
        {
            if (m_proxy != null)
            {
                m_proxy.Logoff();
            }
            m_proxy = null;
            _absoluteTree = null;
        }

        #region Pulse
        /// <summary>
        /// With no handler attached, nothing is synced or dispatched. The first call after a
        /// connect only sets the delta cursor, and later calls apply changes.
        /// </summary>
        public override void Pulse()
        {
            if (this.FileEventHandler == null)
                return;

            if (string.IsNullOrEmpty(m_cursor))
            {
                SetCursor();
            }
            else {
                TriggerFileTreeSynchronization();
            }

            foreach (FileSystemEventArg e in this.EventQueue.Events)
            {
                if (e == null)
                {
                    continue;
                }

                try
                {
                    // An exception from one handler call is swallowed, so the remaining events are
                    // still delivered.
                    FileEventHandler(this, e);
                }
                catch (Exception ex)
                {
                }
            }
            // Removes as many events as were just enumerated, null entries included.
            this.EventQueue.Clear(this.EventQueue.Events.Count());
            this.RetryFailedTasks();
        }
        #endregion Pulse


        #region Delete

        /// <summary>
        /// Does nothing if the directory is not in the tree or has no resolved remote entry.
        /// Otherwise it deletes the remote folder by id and then removes it from the local tree.
        /// </summary>
        public override void DeleteDirectory(string path)
        {
            try
            {
                DirectoryNode entryNode = this.Tree.FindDirectory(path);

                if (entryNode == null || entryNode.DirectoryObject == null)
                    return;

                JsonValue parFolder = entryNode.DirectoryObject as JsonObject;

                string id = parFolder.GetValue<string>(HuaweiUtility.s_sId);

                var parentId = parFolder.GetValue<List<JsonValue>>(HuaweiUtility.s_sParentFolder)[0].GetValue<string>();
                
                m_proxy.Api.FilesOperations.DeleteAsync(id, Token);

                this.Tree.DeleteDirectory(path);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public override void DeleteFile(string path)
        {
            // File deletions are passed to the remote drive only when SyncDelete is enabled.
            if (!SyncDelete)
                return;
            try
            {
                HuaweiFile file = (HuaweiFile)this.TreeFindFile(path);

                // The remote delete runs only when the file has an id, but the local node is
                // removed in either case.
                if(file != null && file.Data.ContainsName(HuaweiUtility.s_sId))
                    m_proxy.Api.FilesOperations.DeleteAsync(file.Data.GetValue<string>(HuaweiUtility.s_sId), Token);

                this.TreeRemoveFile(file);
            }
            catch (Exception e)
            {
                throw;
            }
        }
        #endregion Delete

        /// <summary>
        /// Holds only the directory chain of the configured path, with remote entries that
        /// InitFileTree attaches. It is null after Disconnect.
        /// </summary>
        private FileTree _absoluteTree;
        public FileTree AbsoluteTree { get { return _absoluteTree; } }
        private void InitAbsoluteTree() {
            // Creates the chain of directories for this.Path, so InitFileTree can walk it level by
            // level.
            _absoluteTree = this.TreeCreate(this.Path);
            _absoluteTree.PathSeparator = this.PathSeparator;
            _absoluteTree.CreateDirectory(this.Path);
        }

        public FileTree DriveTree { get { return this.Tree; } }

        /// <summary>
        /// Builds the request body for a new folder: its name, a one-element parent id array, and
        /// the folder MIME type.
        /// </summary>
        private JsonObject GetCreateDirBody(string parentId, string name)
        {
            JsonObject body = new JsonObject();
            body.AddValue(HuaweiUtility.s_sFileName, new JsonValue(name));
            body.AddValue(HuaweiUtility.s_sParentFolder, new JsonArray(new JsonValue(parentId)));
            body.AddValue(HuaweiUtility.s_sMimeType, new JsonValue(HuaweiUtility.s_sMimeType_Folder));
            return body;
        }

        /// <summary>
        /// Returns the first child folder with an exact name match, scanning every page; if none is
        /// found it creates the folder. A listing error is thrown to the caller.
        /// </summary>
        public JsonObject OpenOrInsertDirectory(string parentId, string name)
        {
            // cursor acess or page token acess
            JsonObject response = null;
            string strPageToken = string.Empty;
            do
            {
                try
                {
                    response = m_proxy.Api.FilesOperations.ListAsync(parentId, strPageToken, Token);
                    List<JsonValue> fileList = response.GetValue<List<JsonValue>>(HuaweiUtility.s_sFiles);
                    if (fileList == null)
                    {
                        break;
                    }
                    foreach (JsonObject item in fileList)
                    {
                        string fileName = item.GetValue<string>(HuaweiUtility.s_sFileName);
                        string mimeType = item.GetValue<string>(HuaweiUtility.s_sMimeType);
                        // The match is case-sensitive and must be a folder, so a file with the
                        // same name does not match, and a new folder is created next to it.
                        if (fileName.Equals(name) && mimeType.Equals(HuaweiUtility.s_sMimeType_Folder))
                        {
                            return item;
                        }
                    }
                    if (response.ContainsName(HuaweiUtility.s_sNextCursor))
                    {
                        strPageToken = response.GetValue<string>(HuaweiUtility.s_sNextCursor);
                    }
                    else
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    throw;
                }
            } while (!string.IsNullOrEmpty(strPageToken));

            // Reached only when no page held a matching folder.
            return m_proxy.Api.FilesOperations.CreateDirectoryAsync(GetCreateDirBody(parentId, name), Token);
        }

        /// <summary>
        /// Walks AbsoluteTree from its root down through the first subdirectory at each level,
        /// starting from remote "root", and finds or creates each folder. It returns the entry of
        /// the deepest folder, which becomes the mirrored root. For a chain X then Y, it calls
        /// OpenOrInsertDirectory("root","X") and then (idX,"Y"), and at Y, which has no children,
        /// it returns Y's entry. A level that already has an entry is returned without descending.
        /// </summary>
        public JsonObject InitFileTree(DirectoryNode parNode, string parentId)
        {
            try
            {
                if (parNode == null)
                {
                    parNode = AbsoluteTree.FindDirectory(null);
                }
                if (parentId == null)
                {
                    parentId = "root";
                }
                FileSystemNode[] subNodes = parNode.GetSubNodes();
                for (int i = 0; i < subNodes.Length; i++)
                {
                    DirectoryNode dirSubNode = subNodes[i] as DirectoryNode;
                    if (dirSubNode.DirectoryObject != null)
                    {
                        return dirSubNode.DirectoryObject as JsonObject;
                    }
                    dirSubNode.DirectoryObject = OpenOrInsertDirectory(parentId, dirSubNode.Name);
                    return InitFileTree(dirSubNode, (dirSubNode.DirectoryObject as JsonObject).GetValue<string>(HuaweiUtility.s_sId));
                }
                if (parNode.DirectoryObject == null)
                {
                    // Only a level with no subdirectories reaches this point. If it has no entry
                    // yet, its info is fetched by parentId.
                    parNode.DirectoryObject = m_proxy.Api.FilesOperations.GetFileInfo(parentId, Token);
                }
                return parNode.DirectoryObject as JsonObject;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Files keep their entry in HuaweiFile.Data and directories keep it in DirectoryObject.
        /// The result is null for a null node or if any cast or access fails.
        /// </summary>
        private JsonObject GetJsonObject(FileSystemNode node)
        {
            try
            {
                if (node == null)
                {
                    return null;
                }
                if (node.IsFile)
                {
                    return ((node as FileNode).FileObject as HuaweiFile).Data;
                }
                return (node as DirectoryNode).DirectoryObject as JsonObject;
            }
            catch (Exception e)
            {
                return null;
            }
        }

        /// <summary>
        /// Each ancestor adds a separator, and the root adds nothing, so a node two levels down
        /// gives "/a/b". Callers trim the separator when they need a relative path.
        /// </summary>
        private string GetNodePath(FileSystemNode node)
        {
            if (node.Parent == null)
            {
                return string.Empty;
            }
            return GetNodePath(node.Parent) + this.PathSeparator.ToString() + node.Name;
        }

        /// <summary>
        /// Returns the first parent id, or null when the entry, its parent list, or the list's
        /// elements are missing.
        /// </summary>
        private string GetParentFromEntry(JsonObject entry)
        {
            if (entry != null)
            {
                if (entry.ContainsName(HuaweiUtility.s_sParentFolder))
                {
                    List<JsonValue> parents = entry.GetValue<List<JsonValue>>(HuaweiUtility.s_sParentFolder);
                    if (parents != null && (parents.Count > 0))
                    {
                        return parents[0].GetValue<string>();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Depth-first search that checks the node itself, then files directly and subdirectories
        /// recursively, and returns the first match. It returns null when nothing matches.
        /// </summary>
        private FileSystemNode GetNodeById(FileTree tree, DirectoryNode node, string id)
        {
            if (node == null)
            {
                node = tree.FindDirectory(null);
            }
            JsonObject tempEntry = GetJsonObject(node);
            if (tempEntry != null && tempEntry.ContainsName(HuaweiUtility.s_sId) && tempEntry.GetValue<string>(HuaweiUtility.s_sId).Equals(id))
            {
                return node;
            }
            if (node.IsFile)
            {
                return null;
            }
            FileSystemNode[] subnodes = node.GetSubNodes();
            foreach (FileSystemNode item in subnodes)
            {
                if (!item.IsFile)
                {
                    FileSystemNode subNodeFile = GetNodeById(tree, item as DirectoryNode, id);
                    if (subNodeFile != null)
                        return subNodeFile;
                }
                else
                {
                    tempEntry = GetJsonObject(item);
                    if (tempEntry != null && tempEntry.ContainsName(HuaweiUtility.s_sId) && tempEntry.GetValue<string>(HuaweiUtility.s_sId).Equals(id))
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves a directory's remote entry on demand, while holding a lock on Tree. The root
        /// splits its Name into segments and opens or creates each one from "root", skipping empty
        /// segments. Any other node first resolves its parent recursively, which the reentrant lock
        /// allows, and then opens or creates itself by name.
        /// </summary>
        public JsonObject GetNodeEntry(DirectoryNode node)
        {
            lock (this.Tree)
            {
                if (node == null)
                {
                    node = this.Tree.FindDirectory(null);
                }
                if (node.DirectoryObject != null)
                {
                    return node.DirectoryObject as JsonObject;
                }
                string start;
                if (node.Parent == null)
                {
                    string[] folderNames = node.Name.Split(this.PathSeparator);
                    start = "root";
                    JsonObject tempEntry = null;
                    foreach (string nodeName in folderNames)
                    {
                        if (string.IsNullOrEmpty(nodeName))
                        {
                            continue;
                        }
                        tempEntry = OpenOrInsertDirectory(start, nodeName);
                        start = tempEntry.GetValue<string>(HuaweiUtility.s_sId);
                    }
                    // If the root name has no non-empty segments, tempEntry stays null, and null
                    // is both stored and returned.
                    node.DirectoryObject = tempEntry;
                    return tempEntry;
                }
                if (node.Parent.DirectoryObject == null)
                {
                    GetNodeEntry(node.Parent);
                }
                start = (node.Parent.DirectoryObject as JsonObject).GetValue<string>(HuaweiUtility.s_sId);
                node.DirectoryObject = OpenOrInsertDirectory(start, node.Name);
                return node.DirectoryObject as JsonObject;
            }
        }

        private void ScanCreate(DirectoryNode parentNode, string fileName, JsonObject item, bool isFolder)
        {
            try
            {
                // This check sits inside the try, so cancellation, like any other failure, is
                // swallowed and only this item is skipped.
                Token.ThrowIfCancellationRequested();
                
                if (parentNode.SubNodes.ContainsKey(fileName.ToLower()))
                {
                    JsonObject existingEntry = GetJsonObject(parentNode.SubNodes[fileName.ToLower()]);
                    // An existing node with the same name is kept only if both id and edited time
                    // match. Otherwise it is removed without a delete event and re-added below
                    // with a create event.
                    if (existingEntry.ContainsName(HuaweiUtility.s_sId) && existingEntry.ContainsName(HuaweiUtility.s_sEditedTime) &&
                        item.ContainsName(HuaweiUtility.s_sId) && item.ContainsName(HuaweiUtility.s_sEditedTime)&&
                        (existingEntry.GetValue<string>(HuaweiUtility.s_sId).Equals(item.GetValue<string>(HuaweiUtility.s_sId)))&&
                        existingEntry.GetValue<string>(HuaweiUtility.s_sEditedTime).Equals(item.GetValue<string>(HuaweiUtility.s_sEditedTime)))
                    {
                        return;
                    }

                    parentNode.RemoveSubNode(fileName.ToLower());
                }
                FileSystemNode node = null;
                if (isFolder)
                {
                    node = new DirectoryNode(parentNode, fileName);
                    (node as DirectoryNode).DirectoryObject = item;
                    parentNode.AddSubNode(node);
                    this.EventQueue.RecordEventDirCreate(this.GetNodePath(node));
                }
                else if (this.IsThisTheFileTypeICare(fileName))
                {
                    // The file's relative directory is the parent's node path with its leading
                    // separator trimmed.
                    HuaweiFile hwfile = new HuaweiFile(this, fileName, GetNodePath(parentNode).Trim(this.PathSeparator));
                    hwfile.Data = item;
                    node = new FileNode(parentNode, hwfile);
                    parentNode.AddSubNode(node);
                    this.EventQueue.RecordEventFileCreate(hwfile);
                }
            }
            catch (Exception e)
            {
            }
        }

        private void ScanDeleteSub(FileSystemNode subNode)
        {
            if (subNode == null)
            {
                return;
            }
            // The path is taken before the node is removed from the tree.
            string eventStr = this.GetNodePath(subNode).Trim(this.PathSeparator);
            if (subNode.IsFile)
            {
                this.EventQueue.RecordEventFileDelete(TreeRemoveFile((subNode as FileNode).FileObject));
            }
            else
            {
                this.Tree.DeleteDirectory(subNode as DirectoryNode);
                this.EventQueue.RecordEventDirDelete(eventStr);
            }
        }

        /// <summary>
        /// Models a move as re-creation under the new parent followed by deletion of the old node.
        /// Files are rebuilt from fresh info fetched by id. Directories keep their entry and move
        /// their children recursively, so create events come before delete events.
        /// </summary>
        private void ScanMove(FileSystemNode currentNode, DirectoryNode newParNode)
        {
            JsonObject obj = GetJsonObject(currentNode);
            if (currentNode.IsFile)
            {
                ScanCreate(newParNode, currentNode.Name, m_proxy.Api.FilesOperations.GetFileInfo(obj.GetValue<string>(HuaweiUtility.s_sId), Token), !currentNode.IsFile);
            }
            else
            {
                DirectoryNode node = new DirectoryNode(newParNode, currentNode.Name);
                node.DirectoryObject = obj;
                newParNode.AddSubNode(node);
                this.EventQueue.RecordEventDirCreate(this.GetNodePath(node));
                foreach (FileSystemNode item in (currentNode as DirectoryNode).GetSubNodes())
                {
                    ScanMove(item, node);
                }
            }
            ScanDeleteSub(currentNode);
        }

        private void ScanReName(FileSystemNode node, JsonObject item, bool isFolder)
        {
            // This check sits outside the try, so cancellation reaches the caller.
            Token.ThrowIfCancellationRequested();
            try
            {
                // Does nothing if the node kind disagrees with isFolder.
                if (node == null || item == null || (node.IsFile == isFolder))
                {
                    return;
                }
                string newName = item.GetValue<string>(HuaweiUtility.s_sFileName);
                DirectoryNode oldParent = node.Parent;
                if (node.IsFile)
                {
                    IFile oldFile = (node as FileNode).FileObject;
                    HuaweiFile newFile = new HuaweiFile(this, newName, this.GetNodePath(oldParent).Trim(this.PathSeparator));
                    // A rename that leaves the relative path the same, ignoring case, produces no
                    // change and no event.
                    if (oldFile.RelativePathWithName.Equals(newFile.RelativePathWithName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return;
                    }
                    newFile.Data = item;
                    oldParent.RemoveSubNode(node);
                    oldParent.AddSubNode(new FileNode(oldParent, newFile));
                    this.EventQueue.RecordEventFileDelete(oldFile);
                    // A file rename is reported as a delete of the old file plus a modify of the
                    // new one.
                    this.EventQueue.RecordEventFileModify(newFile);
                }
                else
                {
                    string oldPath = this.GetNodePath(node);
                    this.TreeRenamePath(oldPath, newName);
                    this.EventQueue.RecordEventDirDelete(oldPath);
                    foreach (FileSystemNode item2 in (node as DirectoryNode).GetSubNodes())
                    {
                        // Each child is rebuilt with its own entry, so its stored relative path
                        // follows the renamed directory's new path.
                        ScanReName(item2, GetJsonObject(item2), !item2.IsFile);
                    }
                    // The renamed directory is found again by its new name under the same parent.
                    string newPath = this.GetNodePath(oldParent.GetSubNode(newName));
                    this.EventQueue.RecordEventDirModify(oldPath, newPath);
                }
            }
            catch (Exception e)
            {
                throw;
            }
        }
    }
}
