/*
 * Carries a titled message and its severity to event handlers; the level defaults to INFO when the
 * caller omits it.
 */
using System;

namespace GeodeWPF
{
    public class MessageEventArgs:EventArgs
    {
        public MessageEventArgs(string title, string msg, MessageLevel level = MessageLevel.INFO)
        {
            Title= title;
            Message = msg;
            MessageLevel = level;
        }
        public string Title { get; protected set; }
        public MessageLevel MessageLevel { get; protected set; }
        public string Message { get; protected set; }
    }
}
