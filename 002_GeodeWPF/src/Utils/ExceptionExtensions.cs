/*
 * Builds one multi-line text from an exception and its inner exceptions, indenting each nested
 * level by four spaces and merging repeated messages inside aggregate exceptions.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GeodeWPF.Utils
{
  public static class ExceptionExtensions
  {
    private static IDictionary<string, int> GetInnerExceptionMessages(AggregateException ae)
    {
      var result = new Dictionary<string, int>();

      // Counts identical messages, so three inner exceptions with the same text become a single
      // entry with count 3.
      foreach (Exception e in ae.InnerExceptions)
        if (result.ContainsKey(e.Message))
          result[e.Message]++;
        else
          result[e.Message] = 1;

      return result;
    }

    private static string GetAggregateExceptionMessage(AggregateException ae, int indent=0)
    {
      // Flattening lifts the inner exceptions of nested aggregates to one level before messages
      // are counted.
      ae = ae.Flatten();

      string padding = string.Empty.PadRight(indent * 4);
      StringBuilder sb = new StringBuilder();

      if (ae.InnerExceptions.Count > 0)
      {
        IDictionary<string, int> messages = GetInnerExceptionMessages(ae);
        // With one distinct message, the aggregate's own message is left out and that message
        // appears at the current indent, e.g. "Timeout (Occurred 3 times)".
        if (messages.Count > 1)
        {
          sb.Append(padding).Append(ae.Message).Append("\n");
          padding = string.Empty.PadRight((indent + 1) * 4);
        }

        foreach (var msg in messages)
        {
          sb.Append(padding).Append(msg.Key);
          if (msg.Value > 1)
            sb.Append(string.Format(" (Occurred {0} times)", msg.Value));
          sb.Append("\n");
        }
      }
      else
        sb.Append(ae.Message);

      return sb.ToString();
    }

    // Indentation is useful when serializing exceptions into text files etc.
    // The same reason for ordering Aggregate exceptions - multiple similar messages are not very informative
    public static string GetChainedMessage(this Exception e, int indent=0)
    {
      if (e is AggregateException)
        return GetAggregateExceptionMessage(e as AggregateException, indent);

      var sb = new StringBuilder(string.Empty.PadRight(indent * 4));
      sb.Append(e.Message);

      if (e.InnerException != null)
      {
        sb.Append("\n");
        // Each inner exception goes one level deeper, so its line gets four more spaces; aggregate
        // inners bring their own formatting.
        sb.Append(e.InnerException.GetChainedMessage(indent + 1));
      }

      return sb.ToString();
    }
  }
}
