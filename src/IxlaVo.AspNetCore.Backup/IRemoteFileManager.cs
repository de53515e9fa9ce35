/*
 * Contract for a remote file store: connect, list the file and folder names in a directory, copy
 * single files either way, delete them, and disconnect, with success reported as a bool.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxlaVo.AspNetCore.Services.Backup
{
  public interface IRemoteFileManager : IDisposable
  {
    public Task<bool> TryConnect();
    public Task<IEnumerable<string>> GetFilesAsync(string targetdir);
    public Task<IEnumerable<string>> GetFoldersAsync(string targetdir);
    public Task<bool> UploadFileAsync(string targetdir, string file);
    public Task<bool> DownloadFileAsync(string targetdir, string file);
    public Task<bool> DeleteFileAsync(string targetdir, string file);
    public Task<bool> Disconnect();
    }
}
