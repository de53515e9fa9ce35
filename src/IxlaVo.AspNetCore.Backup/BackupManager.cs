/*
 * Mirrors one folder under the web root against a remote file store, in either direction. Backup
 * and Restore only record the folder, the flags and the mode in fields, then start the background
 * process, and Execute reads those fields to pick DoBackup or DoRestore. Both compare top-level
 * file names only: files missing on one side are copied across, and with the delete flag the other
 * side's extra files are removed. Each run connects to the remote before working and disconnects
 * in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxlaVo.AspNetCore.Interfaces;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace IxlaVo.AspNetCore.Services.Backup
{
  public class BackupManager : BackgroundProcess, IBackup
  {
    private readonly IWebHostEnvironment _env;
    private readonly ILogger<BackupManager> _logger;
    private readonly IRemoteFileManager _remote;
    private string _directory;
    private bool _recursive;
    private bool _delete;
    private OpMode _mode;
    public bool InProgress
    {
      get { return base.InProgress; }
    }

    private DirectoryInfo _sourcedir;
    public BackupManager(IWebHostEnvironment env, ILogger<BackupManager> logger, IRemoteFileManager remote)
      : base(logger)
    {
      _env = env;
      _logger = logger;
      _remote = remote;
    }

    /// <summary>
    /// Refuses with false while a run is active, because the running Execute reads the fields set
    /// below; true means the start was requested, not that copying has finished.
    /// </summary>
    public bool Backup(string path, bool recursive, bool delete)
    {
      if (InProgress) return false;
      _directory = path;
      _recursive = recursive;
      _delete = delete;
      _mode = OpMode.Backup;
      StartAsync(new CancellationToken());
      return true;
    }

    public bool Restore(string path, bool recursive, bool delete)
    {
      if (InProgress) return false;
      _directory = path;
      _recursive = recursive;
      _delete = delete;
      _mode = OpMode.Restore;
      StartAsync(new CancellationToken());
      return true;
    }

    public new void Cancel()
    {
      StopAsync(new CancellationToken());
    }

    public override void Execute()
    {
      // The folder is taken relative to the web root, so "uploads" becomes WebRootPath/uploads,
      // but a rooted path replaces the web root, as Path.Combine does.
      _sourcedir = new DirectoryInfo(Path.Combine(_env.WebRootPath, _directory));
      // a restore brings back a folder that was lost locally
      if (_mode == OpMode.Restore) _sourcedir.Create();
      if (!_sourcedir.Exists)
      {
        _logger.LogWarning($"Path {_sourcedir.FullName} not found");
        return;
      }

      switch (_mode)
      {
        case OpMode.Backup:
          DoBackup().Wait();
          break;
        case OpMode.Restore:
          DoRestore().Wait();
          break;
      }

      // Requests the stop once the work returns, which also happens after a failed connection
      // because the Do methods then return normally.
      StopAsync(new CancellationToken());
    }

    private async Task DoBackup()
    {
      // connect source and target
      var connected = await _remote.TryConnect();
      // Returns before the try block, so Disconnect is not called for a connection that failed.
      if (!connected) return;
      try
      {
        // get list of folders
        IEnumerable<string> tfolders = await _remote.GetFoldersAsync(_directory);
        // get list of files
        IEnumerable<string> tfiles = await _remote.GetFilesAsync(_directory);

        // get list of files to upload
        var filesToUpload = from l in _sourcedir.EnumerateFiles()
                            join r in tfiles on l.Name equals r into grp
                            from g in grp.DefaultIfEmpty()
                            select new { file = l, exists = g != null } into x
                            where !x.exists
                            select x;
        // The group join with DefaultIfEmpty keeps local files whose name has no remote match:
        // local a, b and remote b, c upload only a. Only names are compared, so a changed file
        // under an existing name is not sent again.
        foreach (var flElement in filesToUpload)
        {
          _logger.LogDebug("Uploading file " + flElement.file.Name + "...");
          var success = await _remote.UploadFileAsync(_directory, flElement.file.Name);
          if (!success)
            _logger.LogError("Can't upload file " + flElement.file.Name);
          else 
            _logger.LogDebug("Success upload of file " + flElement.file.Name);
        }
      
        // The remote list is read again after uploading, so new uploads count as present; in the
        // example only c is deleted.
        if (_delete)
        {
          // get list of files to delete
          var filesToDelete = from r in await _remote.GetFilesAsync(_directory)
                              join l in _sourcedir.EnumerateFiles() on r equals l.Name into grp
                              from g in grp.DefaultIfEmpty()
                              select new { file = r, delete = g == null } into x
                              where x.delete
                              select x;
          foreach (var flElement in filesToDelete)
          {
            _logger.LogWarning("Deleting remote file " + flElement.file + "...");
            var success = await _remote.DeleteFileAsync(_directory, flElement.file);
            if (!success) _logger.LogError("Can't delete remote file " + flElement.file);
            else _logger.LogWarning("Success deleted remote file " + flElement.file);
          }
        }
      }
      finally
      {
        // Runs even when a listing or upload throws, so the remote connection is released and the
        // next run's TryConnect can succeed.
        await _remote.Disconnect();
      }
    }

    private async Task DoRestore()
    {
      // connect source and target
      var connected = await _remote.TryConnect();
      if (!connected) return;

      try
      {
        // get list of files to download
        var filesToDownload = from r in await _remote.GetFilesAsync(_directory)
                              join l in _sourcedir.EnumerateFiles() on r equals l.Name into grp
                              from g in grp.DefaultIfEmpty()
                              select new { file = r, exists = g != null } into x
                              where !x.exists
                              select x;
        // Remote names with no local file of that name are downloaded: remote a, b and local b, c
        // fetch only a.
        foreach (var flElement in filesToDownload)
        {
          _logger.LogDebug("Downloading file " + flElement.file + "...");
          var success = await _remote.DownloadFileAsync(_directory, flElement.file);
          if (!success)
            _logger.LogError("Can't download file " + flElement.file);
          else
            _logger.LogDebug("Success download of file " + flElement.file);
          
        }
      
        if (_delete)
        {
          // get list of local files to delete
          IEnumerable<string> tfiles = await _remote.GetFilesAsync(_directory);
          // Uses the remote list read after the downloads; local files whose name is missing from
          // it are deleted, so c goes in the example.
          var filesToDelete = from l in _sourcedir.EnumerateFiles()
                              join r in tfiles on l.Name equals r into grp
                              from g in grp.DefaultIfEmpty()
                              select new { file = l, delete = g == null } into x
                              where x.delete
                              select x;
          foreach (var flElement in filesToDelete)
          {
            _logger.LogWarning("Deleting local file " + flElement.file.Name + "...");
            // Each deletion has its own try, so one locked or read-only file is logged and the
            // remaining files are still handled.
            try
            {
              flElement.file.Delete();
              _logger.LogWarning("Success deleted local file " + flElement.file.Name);
            }
            catch (Exception e)
            {
              _logger.LogError("Can't delete local file " + flElement.file.Name + ": " + e.Message);
            }
          }
        }
      }
      finally
      {
        await _remote.Disconnect();
      }
    }

    private enum OpMode
    {
      Backup,
      Restore
    }
  }
}
