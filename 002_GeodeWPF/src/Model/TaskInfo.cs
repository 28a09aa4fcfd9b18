/*
 * Pairs a task with the source used to cancel it.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GeodeWPF.Model
{
  public class TaskInfo
  {
    public CancellationTokenSource CancelSource;
    public Task Task;
  }
}
