/*
 * Implements the remote file manager on a Seafile server through the SeafClient library. The
 * constructor reads the server address, credentials and library name from a key-value store built
 * on MySQL settings and a memory cache. TryConnect opens one session and keeps it in a field. The
 * file and listing calls find the configured library by name and work on paths built as "/" +
 * folder + "/" + file, which map to the same relative path under the web root locally. Disconnect
 * and Dispose close the session and clear the field, so a later TryConnect can open a new one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using IxlaVo.AspNetCore.Configurations;
using IxlaVo.AspNetCore.Interfaces;
using IxlaVo.AspNetCore.Services.KeyValue;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SeafClient;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using SeafClient.Types;
using Microsoft.Extensions.Caching.Memory;

namespace IxlaVo.AspNetCore.Services.Backup
{
  public class SeafileClient: IRemoteFileManager
  {
    private readonly Seafile _seafile;
    private readonly IKeyValueRepo _keys;
    private readonly IWebHostEnvironment _env;
    private readonly ILogger Logger;
    private SeafSession _seafSession;
    private readonly IOptions<MySqlSettings> _mysql;
    private readonly IMemoryCache _cache;

    public SeafileClient(IServiceProvider sp, IConfiguration configuration, IOptions<MySqlSettings> mysql,
      IWebHostEnvironment env, IMemoryCache cache)
    {
      _env = env;
      _mysql = mysql;
      _cache = cache;
      Logger = sp.GetService<ILogger<SeafileClient>>();
      // get key-value repo initialised
      _keys = new KeyValueRepo(_mysql, _cache);
      // The settings object is read once, under the key "seafile"; later changes in the store are
      // not seen by this instance.
      _seafile = _keys.GetValue<Seafile>("seafile");
    }

    /// <summary>
    /// Returns the parent folder of a slash-separated path with a leading slash and skips empty
    /// segments: "/img/thumbs/a.jpg" gives "/img/thumbs", and "/a.jpg" gives an empty string.
    /// </summary>
    private string TargetSeafileDir(string path)
    {
      var dir = new StringBuilder();
      var segments = path.Split('/').Where(x => !string.IsNullOrEmpty(x)).ToArray();
      for (var f = 0; f < segments.Length - 1; f++)
        dir.AppendFormat("/{0}", segments[f]);
      return dir.ToString();
    }

    /// <summary>
    /// Replaces a remote file. Any file of the same name in the parent folder is deleted first, and
    /// errors from that lookup or deletion are ignored. The local copy from the web root is then
    /// uploaded into that folder. An exception while opening or uploading reaches the caller;
    /// otherwise the result is true.
    /// </summary>
    private async Task<bool?> Upload(SeafSession session, SeafLibrary lib, string path, bool replace = false)
    {
      var filename = path.Split('/').Last();
      var targetdir = TargetSeafileDir(path);

      // one way - each file is deleted first
      try
      {
        var exists = (await session.ListDirectory(lib, targetdir)).FirstOrDefault(x => x.Name == filename);
        if (exists != null)
          await session.DeleteFile(exists);
      }
      catch
      {
      }
      
      using (var stream = File.OpenRead(_env.WebRootPath + path))
      {
        await session.UploadSingle(lib, "/", targetdir, filename, stream);
      }

      return true;
    }

    /// <summary>
    /// Deletes the remote file and, only when that succeeds, removes its parent folder if the
    /// listing shows it empty, so emptied folders are not left behind.
    /// </summary>
    private async Task<bool?> Delete(SeafSession session, SeafLibrary lib, string path)
    {
      if (await session.DeleteFile(lib, path.Replace(Path.DirectorySeparatorChar, '/')))
      {
        var seafiledir = TargetSeafileDir(path);
        if ((await session.ListDirectory(lib, seafiledir)).Count == 0)
          await session.DeleteDirectory(lib, seafiledir);
      }

      return true;
    }

    /// <summary>
    /// Deletes any local copy first, then streams the remote file into the same relative path under
    /// the web root, creating missing folders.
    /// </summary>
    private async Task<bool?> Download(SeafSession session, SeafLibrary lib, string path)
    {
      if (File.Exists(_env.WebRootPath + path)) File.Delete(_env.WebRootPath + path);
      Logger.LogDebug("Start downloading file {0} from library {1}", path, lib.Name);
      
      using (Stream stream = await session.DownloadFile(lib,
               path.Replace(Path.DirectorySeparatorChar, '/')))
      {
        var fi = new FileInfo(_env.WebRootPath + path);
        if (!fi.Directory.Exists)
        {
          Logger.LogDebug("Creating target directory: {0}", fi.Directory.FullName);
          fi.Directory.Create();
        }

        // FileMode.Create creates or truncates the file; the last argument asks for asynchronous
        // I/O with an 8192-byte buffer for the awaited copy.
        using (FileStream fs = new FileStream(_env.WebRootPath + path, FileMode.Create, FileAccess.Write,
                 FileShare.None, 8192, true))
        {
          await stream.CopyToAsync(fs);
          await stream.FlushAsync();
          await fs.FlushAsync();
          fs.Close();
        }

        stream.Close();
        Logger.LogDebug("File donwloaded: {0}", _env.WebRootPath + path);
      }
      return true;
    }

    /// <summary>
    /// Any failure, such as a malformed URL or a rejected login, is logged and turned into null,
    /// which TryConnect reports as false.
    /// </summary>
    private async Task<SeafSession> NewSession()
    {
      try
      {
        var uri = new Uri(_seafile.Url, UriKind.Absolute);
        var passwd = _seafile.Password.ToCharArray();
        return await SeafSession.Establish(uri, _seafile.Login, passwd);
      }
      catch (Exception e)
      {
        Logger.LogError(e.Message);
        return null;
      }
    }

    /// <summary>
    /// Picks the library whose name exactly equals the configured one; returns null when none
    /// matches.
    /// </summary>
    private async Task<SeafLibrary> DefaultLibrary(SeafSession session)
    {
      return (await session.ListLibraries()).FirstOrDefault(x => x.Name == _seafile.Library);
    }
    /// <summary>
    /// Keeps only file entries and returns their names; if no library matches, the result is an
    /// empty list instead of an error.
    /// </summary>
    public async Task<IEnumerable<string>> GetFilesAsync(string targetdir)
    {
      var library = await DefaultLibrary(_seafSession);
      return library == null
        ? new List<string>()
        : (await _seafSession.ListDirectory(library, targetdir)).Where(x => x.Type == DirEntryType.File)
        .Select(s => s.Name).ToList();
    }

    public async Task<IEnumerable<string>> GetFoldersAsync(string targetdir)
    {
      var library = await DefaultLibrary(_seafSession);
      return library == null
        ? new List<string>()
        : (await _seafSession.ListDirectory(library, targetdir)).Where(x => x.Type == DirEntryType.Dir)
          .Select(s => s.Name)
          .ToList();
    }

    /// <summary>
    /// Returns false without a session; otherwise it returns the result of Upload, and a null
    /// result also counts as false.
    /// </summary>
    public async Task<bool> UploadFileAsync(string targetdir, string file)
    {
      var result = false;
      if (_seafSession != null)
      {
        var library = await DefaultLibrary(_seafSession);
        result = (await Upload(_seafSession, library, "/" + targetdir + "/" + file)).GetValueOrDefault(false);
      }

      return result;
    }

    public async Task<bool> DownloadFileAsync(string targetdir, string file)
    {
      var result = false;
      if (_seafSession != null)
      {
        var library = await DefaultLibrary(_seafSession);
        result = (await Download(_seafSession, library, "/" + targetdir + "/" + file)).GetValueOrDefault(false);
      }

      return result;
    }

    public async Task<bool> DeleteFileAsync(string targetdir, string file)
    {
      var result = false;
      if (_seafSession != null)
      {
        var library = await DefaultLibrary(_seafSession);
        result = (await Delete(_seafSession, library, "/" + targetdir + "/" + file)).GetValueOrDefault(false);
      }

      return result;
    }

    public void Dispose()
    {
      if (_seafSession != null)
      {
        _seafSession.Close();
        _seafSession = null;
      }
    }

    /// <summary>
    /// Returns false when a session is already open, so a caller sees the same result as for a
    /// failed connection.
    /// </summary>
    public async Task<bool> TryConnect()
    {
      if (_seafSession != null) return false;
      _seafSession = await NewSession();
      return _seafSession != null;
    }


    /// <summary>
    /// Completes synchronously and always reports true.
    /// </summary>
    public Task<bool> Disconnect()
    {
      Dispose();
      return Task.FromResult(true);
    }
  }
}
