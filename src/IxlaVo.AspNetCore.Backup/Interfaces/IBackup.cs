/*
 * Starts backup or restore runs of a folder, reports whether one runs, and cancels.
 */
namespace IxlaVo.AspNetCore.Interfaces
{
  public interface IBackup
  {
    public bool InProgress { get; }
    public bool Backup(string path, bool recursive, bool delete);
    public bool Restore(string path, bool recursive, bool delete);
    public void Cancel();
  }
}
