/*
 * Base for a single background job: StartAsync sets InProgress, hands the subclass's Execute to a
 * thread-pool task and returns at once. When Execute ends, any exception is logged and InProgress
 * is cleared. StopAsync only clears the flag and does not stop Execute.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace IxlaVo.AspNetCore.Services
{
  public abstract class BackgroundProcess
  {
    private readonly ILogger _logger;

    protected BackgroundProcess(ILogger logger)
    {
      _logger = logger;
    }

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
        catch (Exception e)
        {
          _logger.LogError(e, "Run failed");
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
