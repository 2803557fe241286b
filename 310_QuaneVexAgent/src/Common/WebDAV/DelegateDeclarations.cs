/*
 * Callbacks for finished WebDAV operations, each given a status code; listing also passes the file
 * names, and upload passes back a state object.
 */
using System.Collections.Generic;

namespace QuaneVex.Agent.Common.WebDAV
{
    public delegate void CreateDirCompleteDel(int statusCode);

    public delegate void DeleteCompleteDel(int statusCode);

    public delegate void DownloadCompleteDel(int statusCode);

    public delegate void ListCompleteDel(List<string> files, int statusCode);

    public delegate void UploadCompleteDel(int statusCode, object state);
}
