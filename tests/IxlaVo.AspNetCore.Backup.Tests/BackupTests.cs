/*
 * Integration tests that run the backup service against the MySQL database named by IXLAVO_MYSQL
 * and a folder-based Seafile session. Each test gets a fresh temp tree: www/docs is the local
 * folder under the web root, seafile is the server, lib its library and lib/docs the remote copy.
 * The constructor points the "seafile" keyvalue row at that server. Tests start runs through a new
 * host, wait in Run for InProgress to clear, then compare file names and contents on both sides,
 * and ErrorLog collects logged errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using IxlaVo.AspNetCore.Builder;
using IxlaVo.AspNetCore.Configurations;
using IxlaVo.AspNetCore.Interfaces;
using IxlaVo.AspNetCore.Services.KeyValue;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MySqlConnector;
using Xunit;

namespace IxlaVo.AspNetCore.Backup.Tests
{
  // The tests share the "seafile" row, so they stay in this one class, which xunit runs in sequence.
  public class BackupTests : IDisposable
  {
    private static readonly string ConnectionString = Environment.GetEnvironmentVariable("IXLAVO_MYSQL");
    private readonly DirectoryInfo _temp = Directory.CreateTempSubdirectory();
    private readonly DirectoryInfo _local;
    private readonly DirectoryInfo _remote;
    private readonly ErrorLog _errors = new ErrorLog();
    private WebApplication _app;

    public BackupTests()
    {
      _local = Directory.CreateDirectory(Path.Combine(_temp.FullName, "www", "docs"));
      _remote = Directory.CreateDirectory(Path.Combine(_temp.FullName, "seafile", "lib", "docs"));
      // AbsoluteUri gives a file URI, which the session's Establish turns back into a folder
      // through LocalPath.
      StoreSeafile(new Uri(Path.Combine(_temp.FullName, "seafile")).AbsoluteUri);
    }

    public void Dispose()
    {
      // _app stays null in tests that never call NewBackup, such as the KeyValueRepo test.
      _app?.DisposeAsync().AsTask().Wait();
      _temp.Delete(true);
    }

    private static void StoreSeafile(string url)
    {
      using (var connection = new MySqlConnection(ConnectionString))
      {
        connection.Open();
        // A null url deletes the row, so the service finds no settings; otherwise REPLACE inserts
        // the row or overwrites the one a previous test left.
        var sql = url == null
          ? "DELETE FROM keyvalue WHERE `key` = 'seafile'"
          : "REPLACE INTO keyvalue (`key`, `value`) VALUES ('seafile', @value)";
        using (var command = new MySqlCommand(sql, connection))
        {
          command.Parameters.AddWithValue("@value",
            JsonSerializer.Serialize(new Seafile { Url = url, Login = "user", Password = "secret", Library = "lib" }));
          command.ExecuteNonQuery();
        }
      }
    }

    // the host's part, as the example does it
    private IBackup NewBackup()
    {
      // With www as the web root, the folder name "docs" passed to each run refers to _local.
      var builder = WebApplication.CreateBuilder(new WebApplicationOptions { WebRootPath = _local.Parent.FullName });
      builder.Services.Configure<MySqlSettings>(o => o.ConnectionString = ConnectionString);
      builder.Services.AddMemoryCache();
      builder.Services.AddBackupService();
      // Errors the service logs, such as the "Run failed" entry from BackgroundProcess, end up in
      // _errors.Messages.
      builder.Logging.AddProvider(_errors);
      _app = builder.Build();
      return _app.Services.GetRequiredService<IBackup>();
    }

    private static void Run(Func<IBackup, bool> start, IBackup backup)
    {
      Assert.True(start(backup));
      // Waits at most 100 polls of 100 ms, about ten seconds, before the next assert fails a run
      // that is still going.
      for (var i = 0; i < 100 && backup.InProgress; i++) Thread.Sleep(100);
      Assert.False(backup.InProgress);
    }

    private static void Write(DirectoryInfo dir, string name, string content = null)
    {
      // The content defaults to the file name, so Read tells which side a copy came from: a local
      // a.txt holds "a.txt", while a remote b.txt written with "remote" holds "remote".
      File.WriteAllText(Path.Combine(dir.FullName, name), content ?? name);
    }

    private static string Read(DirectoryInfo dir, string name)
    {
      return File.ReadAllText(Path.Combine(dir.FullName, name));
    }

    private static string[] Names(DirectoryInfo dir)
    {
      // Only files, sorted by name, so the asserts can compare whole arrays in order.
      return dir.GetFiles().Select(f => f.Name).OrderBy(n => n).ToArray();
    }

    [Fact]
    public void Backup_UploadsMissingFiles_AndLeavesRemoteOnlyFiles()
    {
      Write(_local, "a.txt");
      Write(_local, "b.txt");
      // b.txt exists on both sides; the later check that it still reads "remote" shows backup does
      // not overwrite an existing remote file.
      Write(_remote, "b.txt", "remote");
      Write(_remote, "r.txt");
      Run(b => b.Backup("docs", false, false), NewBackup());
      Assert.Equal(new[] { "a.txt", "b.txt", "r.txt" }, Names(_remote));
      Assert.Equal("a.txt", Read(_remote, "a.txt"));
      Assert.Equal("remote", Read(_remote, "b.txt"));
    }

    [Fact]
    public void BackupWithDelete_RemovesRemoteFilesThatAreNotLocal()
    {
      Write(_local, "a.txt");
      Write(_remote, "r.txt");
      // With delete set, the remote-only r.txt must go while a.txt is uploaded.
      Run(b => b.Backup("docs", false, true), NewBackup());
      Assert.Equal(new[] { "a.txt" }, Names(_remote));
    }

    [Fact]
    public void Restore_DownloadsMissingFiles()
    {
      Write(_local, "l.txt");
      Write(_remote, "a.txt");
      Run(b => b.Restore("docs", false, false), NewBackup());
      // l.txt exists only locally and survives a restore without delete.
      Assert.Equal(new[] { "a.txt", "l.txt" }, Names(_local));
      Assert.Equal("a.txt", Read(_local, "a.txt"));
    }

    [Fact]
    public void RestoreWithDelete_RemovesLocalFilesThatTheLibraryLacks()
    {
      Write(_local, "l.txt");
      Write(_remote, "a.txt");
      Run(b => b.Restore("docs", false, true), NewBackup());
      Assert.Equal(new[] { "a.txt" }, Names(_local));
    }

    [Fact]
    public void Restore_BringsBackALostFolder()
    {
      Write(_remote, "a.txt");
      // The whole local folder is removed, so the restore has to create it again.
      _local.Delete(true);
      Run(b => b.Restore("docs", false, false), NewBackup());
      Assert.Equal(new[] { "a.txt" }, Names(_local));
    }

    [Fact]
    public void FailedUpload_IsLogged_AndTheNextRunConnectsAgain()
    {
      // The temp root holds only www and seafile, so this server has no library "lib".
      StoreSeafile(new Uri(_temp.FullName).AbsoluteUri); // a server without the library "lib"
      Write(_local, "a.txt");
      var backup = NewBackup();
      Run(b => b.Backup("docs", false, false), backup);
      Assert.NotEmpty(_errors.Messages);
      // The second Run reuses the same IBackup, so the upload landing in lib/docs shows an earlier
      // failure does not block later runs.
      Directory.CreateDirectory(Path.Combine(_temp.FullName, "lib"));
      Run(b => b.Backup("docs", false, false), backup);
      Assert.True(File.Exists(Path.Combine(_temp.FullName, "lib", "docs", "a.txt")));
    }

    [Fact]
    public void KeyValueRepo_ReturnsStoredJsonAsType_AndNothingForUnknownKey()
    {
      // Built directly with its own cache, without a host; it reads the row the constructor wrote.
      var repo = new KeyValueRepo(Options.Create(new MySqlSettings { ConnectionString = ConnectionString }),
        new MemoryCache(new MemoryCacheOptions()));
      var seafile = repo.GetValue<Seafile>("seafile");
      Assert.Equal("lib", seafile.Library);
      Assert.Equal("user", seafile.Login);
      Assert.Null(repo.GetValue<Seafile>("no such key"));
    }

    [Theory]
    [InlineData("nothere", "seafile")] // no such local folder
    [InlineData("docs", "no such server")] // the Url can't be reached
    [InlineData("docs", "")] // the server has no such library: the upload throws
    [InlineData("docs", null)] // no "seafile" row
    public void FailedRun_ChangesNothing(string folder, string server)
    {
      // "seafile" keeps the constructor's row; "" makes Path.Combine return the temp root, which
      // lacks "lib"; "no such server" names a folder that does not exist; null deletes the row.
      if (server != "seafile")
        StoreSeafile(server == null ? null : new Uri(Path.Combine(_temp.FullName, server)).AbsoluteUri);
      Write(_local, "a.txt");
      Write(_remote, "r.txt");
      // Run still asserts the start returned true, so every case fails inside the background run
      // rather than at start.
      Run(b => b.Backup(folder, false, true), NewBackup());
      Assert.Equal(new[] { "a.txt" }, Names(_local));
      Assert.Equal(new[] { "r.txt" }, Names(_remote));
    }

    // keeps the errors that the library logs
    private class ErrorLog : ILoggerProvider, ILogger
    {
      public readonly List<string> Messages = new List<string>();

      /// <summary>
      /// Every category gets this same instance, so all messages share one list.
      /// </summary>
      public ILogger CreateLogger(string categoryName)
      {
        return this;
      }

      public IDisposable BeginScope<TState>(TState state)
      {
        return null;
      }

      public bool IsEnabled(LogLevel logLevel)
      {
        // Only Error and Critical entries are kept.
        return logLevel >= LogLevel.Error;
      }

      public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
        Func<TState, Exception, string> formatter)
      {
        // Runs log from thread-pool threads, so adding to the list takes its lock.
        if (IsEnabled(logLevel)) lock (Messages) Messages.Add(formatter(state, exception));
      }

      public void Dispose()
      {
      }
    }
  }
}
