// Stand-in for the SeafClient package and its Seafile server: the server is the local folder
// of the session's file URI, each library a subfolder of it, with real files and folders inside.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SeafClient.Types;

namespace SeafClient
{
  public class SeafSession
  {
    private readonly DirectoryInfo _root;

    private SeafSession(DirectoryInfo root)
    {
      _root = root;
    }

    /// <summary>
    /// Ignores username and password and only checks that the URI's local folder exists, unlike
    /// SeafClient, which signs in to the Seafile server with them.
    /// </summary>
    public static Task<SeafSession> Establish(Uri serverUri, string username, char[] password)
    {
      var root = new DirectoryInfo(serverUri.LocalPath);
      if (!root.Exists) throw new IOException("Seafile server " + serverUri + " can't be reached");
      return Task.FromResult(new SeafSession(root));
    }

    public Task<IList<SeafLibrary>> ListLibraries()
    {
      IList<SeafLibrary> libraries = _root.GetDirectories().Select(d => new SeafLibrary { Name = d.Name }).ToList();
      return Task.FromResult(libraries);
    }

    public Task<IList<SeafDirEntry>> ListDirectory(SeafLibrary library, string path)
    {
      var dir = new DirectoryInfo(Locate(library, path));
      IList<SeafDirEntry> entries = dir.Exists
        ? dir.GetFileSystemInfos().Select(x => new SeafDirEntry
          {
            Name = x.Name, FullName = x.FullName, Type = x is DirectoryInfo ? DirEntryType.Dir : DirEntryType.File
          }).ToList()
        : new List<SeafDirEntry>();
      return Task.FromResult(entries);
    }

    public Task<bool> DeleteFile(SeafDirEntry entry)
    {
      File.Delete(entry.FullName);
      return Task.FromResult(true);
    }

    public Task<bool> DeleteFile(SeafLibrary library, string path)
    {
      var file = new FileInfo(Locate(library, path));
      if (!file.Exists) return Task.FromResult(false);
      file.Delete();
      return Task.FromResult(true);
    }

    public Task<bool> DeleteDirectory(SeafLibrary library, string path)
    {
      // a library's root folder is not deleted, as on the server
      if (path.Trim('/').Length == 0) return Task.FromResult(false);
      Directory.Delete(Locate(library, path), true);
      return Task.FromResult(true);
    }

    public async Task<bool> UploadSingle(SeafLibrary library, string parentDir, string relativeDir, string fileName,
      Stream content)
    {
      var file = new FileInfo(Path.Combine(Locate(library, parentDir), relativeDir.Trim('/'), fileName));
      file.Directory.Create();
      using (var target = file.Create())
      {
        await content.CopyToAsync(target);
      }

      return true;
    }

    public Task<Stream> DownloadFile(SeafLibrary library, string path)
    {
      return Task.FromResult<Stream>(File.OpenRead(Locate(library, path)));
    }

    public void Close()
    {
    }

    private string Locate(SeafLibrary library, string path)
    {
      return Path.Combine(_root.FullName, library.Name, path.Trim('/'));
    }
  }
}
