/*
 * Reads the leading words (backup or restore, a folder, optionally "delete") and builds a host
 * whose configuration gets only the "--" options after them. It binds MySqlSettings from the
 * "MySql" section, starts one run and polls InProgress every 100 ms until the run ends. Bad usage
 * exits with 1, anything else with 0.
 */
using IxlaVo.AspNetCore.Builder;
using IxlaVo.AspNetCore.Configurations;
using IxlaVo.AspNetCore.Interfaces;

// BackupExample backup|restore FOLDER [delete] [--webroot DIR] [--MySql:ConnectionString "..."]
// The words come first; the options after them go to the host's configuration.
var words = args.TakeWhile(a => !a.StartsWith("--")).ToArray();
if (words.Length < 2 || words[0] is not ("backup" or "restore"))
{
  Console.WriteLine("usage: BackupExample backup|restore FOLDER [delete] [--webroot DIR]");
  return 1;
}

// For "backup docs delete --MySql:ConnectionString X", words has three entries, so only the last
// two arguments reach configuration.
var builder = WebApplication.CreateBuilder(args.Skip(words.Length).ToArray());
builder.Services.Configure<MySqlSettings>(builder.Configuration.GetSection("MySql"));
builder.Services.AddMemoryCache();
builder.Services.AddBackupService();
var app = builder.Build();

var backup = app.Services.GetRequiredService<IBackup>();
var delete = words.Contains("delete");
var started = words[0] == "restore" ? backup.Restore(words[1], false, delete) : backup.Backup(words[1], false, delete);
Console.WriteLine(started ? $"{words[0]} of {words[1]} started" : $"{words[0]} of {words[1]} not started");
while (backup.InProgress) Thread.Sleep(100);
return 0;
