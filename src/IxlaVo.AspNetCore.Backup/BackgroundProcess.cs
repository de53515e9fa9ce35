using System.Threading;
using System.Threading.Tasks;

namespace IxlaVo.AspNetCore.Services
{
  public abstract class BackgroundProcess
  {
    public bool InProgress { get; private set; }

    public Task StartAsync(CancellationToken cancellationToken)
    {
      InProgress = true;
      Task.Run(() =>
      {
        try
        {
          Execute();
        }
        finally
        {
          InProgress = false;
        }
      });
      return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
      InProgress = false;
      return Task.CompletedTask;
    }

    public abstract void Execute();
  }
}
