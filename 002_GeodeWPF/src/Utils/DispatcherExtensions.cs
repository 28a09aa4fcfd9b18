/*
 * Runs pending dispatcher work synchronously on the calling thread by pushing a nested frame.
 */
using System.Windows.Threading;

namespace GeodeWPF.Utils
{
  public static class DispatcherExtensions
  {
    public static void DoEvents(this Dispatcher d)
    {
      var frame = new DispatcherFrame();
      // The frame ends when this Background-priority callback runs, after queued work of higher
      // priority.
      d.BeginInvoke(DispatcherPriority.Background,
        new DispatcherOperationCallback(ExitFrame), frame);
      Dispatcher.PushFrame(frame);
    }

    private static object ExitFrame(object f)
    {
      ((DispatcherFrame)f).Continue = false;
      return null;
    }
  }
}
