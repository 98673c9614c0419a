/*
 * Declares the drive file operations behind the Huawei binding. Results come back synchronously,
 * mostly as JSON objects, and every call except the quota query takes a cancellation token. Change
 * tracking works by cursor: GetDeltaCursor supplies the server's current cursor, which DeltaAsync
 * can then take as its starting point.
 */
using Spring.Json;
using Spring.Social.Huawei.Api;
using System.IO;
using System.Threading;


namespace BeldeVio.Social.Huawei.Api
{
    public interface IFiles
    {
        //完成文件上传。参数中的overwrite表示将目录中的同名文件覆盖。设为false会将文件改名会两个文件（</fileName/>和<fileName(<number>)>）。

        JsonObject UploadAsync(Stream stream, string filename, string parentId, OverwriteOption overwrite,CancellationToken cancelToken);
        //将指定文件Id的文件下载。
        byte[] DownloadAsync(string fileId, CancellationToken cancelToken);

        //创建目录
        JsonObject CreateDirectoryAsync(JsonObject RequestBody, CancellationToken cancelToken);
        //获取服务器上容量信息。
        JsonObject GetQuotaInfo();

        //获取服务器上指定id对应的Drive状态。

        JsonObject GetFileInfo(string fileId,CancellationToken cancelToken);
        //分页获取数据。通过传入startcursor,如果为null获取从最开始记录的cursor，如果不为null则获取从StartCursor开始之后的cursor，并通过JSonObject进行返回。具体参照开发者文档。
        JsonObject DeltaAsync(string StartCursor, CancellationToken cancelToken);

        //获取远端服务器的当前自动游标。
        JsonObject GetDeltaCursor(CancellationToken cancelToken);
        //根据目录id，列出其中的全部id。结果通过JSonObject返回。
        JsonObject ListAsync(string parentId, string pageCursor, CancellationToken cancelToken);

        /// <summary>
        /// Reports its outcome only as a bool, unlike the calls above that return JSON.
        /// </summary>
        bool DeleteAsync(string fileId, CancellationToken cancelToken);

    }
}
