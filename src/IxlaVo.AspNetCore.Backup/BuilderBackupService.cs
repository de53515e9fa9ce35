/*
 * Registers the Seafile-backed remote file manager and the backup manager as singletons, so every
 * backup run shares one client and its session.
 */
using IxlaVo.AspNetCore.Interfaces;
using IxlaVo.AspNetCore.Services.Backup;
using Microsoft.Extensions.DependencyInjection;

namespace IxlaVo.AspNetCore.Builder
{
  public static class BackupService
  {
    public static void AddBackupService(this IServiceCollection services)
    {

      // SERVICES
      services.AddSingleton<IRemoteFileManager, SeafileClient>();
      services.AddSingleton<IBackup, BackupManager>();
    }
  }
}
