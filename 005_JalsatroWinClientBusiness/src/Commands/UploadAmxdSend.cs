/*
 * Copies the upload path, file hash and file size from UploadAmxdData into the IAmxdSend shape
 * that UploadAmxdCommand posts to the API.
 */
using Jalsatro.Api.Models;
using Jalsatro.Interfaces;

namespace Jalsatro.WinClient.Business.Commands
{
    public class UploadAmxdSend : IAmxdSend
    {
        public UploadAmxdSend(UploadAmxdData data)
        {
            // LocalPath here is taken from FileToUploadPath, not from the data's own LocalPath.
            LocalPath = data.FileToUploadPath;
            FileHash = data.DataFile.File_Hash;
            FileSize = data.DataFile.File_Size;
        }

        public string LocalPath { get; private set; }
        public string FileHash { get; private set; }
        public long FileSize { get; private set; }
    }
}
