/*
 * Stands in for the parent application in pipe tests. The constructor starts a background task
 * that opens a single-instance named pipe server and serves up to the expected number of
 * connections, one message each. Serve records each parsed message in Messages under a lock and
 * writes the test's reply. Tests call Wait before reading Messages.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace GeodeWPF.Tests
{
    /// <summary>
    /// Plays the parent application on the pipe "geode-id": takes each message as name=value
    /// lines in UTF-16 and answers it with the reply the test chose.
    /// </summary>
    internal class FakeParent : IDisposable
    {
        /// <summary>
        /// Starts from the low 16 bits of the tick count (0..65535), and each instance
        /// pre-increments it, so instances in one run get distinct pipe names.
        /// </summary>
        private static int nextId = Environment.TickCount & 0xffff;
        private readonly Task task;
        private readonly Func<Dictionary<string, string>, string> reply;
        private bool stopping;

        public FakeParent(int expectedMessages, Func<Dictionary<string, string>, string> reply)
        {
            Id = ++nextId;
            this.reply = reply;
            task = Task.Run(() =>
            {
                using (var server = new NamedPipeServerStream("geode-" + Id, PipeDirection.InOut, 1))
                {
                    // stopping is only checked before each wait for a connection, so Dispose does
                    // not interrupt a Serve already blocked in WaitForConnection.
                    for (int i = 0; i < expectedMessages && !stopping; i++)
                        Serve(server);
                }
            });
        }

        public long Id { get; }

        public List<Dictionary<string, string>> Messages { get; } = new List<Dictionary<string, string>>();

        private void Serve(NamedPipeServerStream server)
        {
            server.WaitForConnection();
            var text = new StringBuilder();
            var buffer = new byte[4096];
            // Reads until the text so far ends with a newline or the client closes its end (Read
            // returns 0), so a message needs a trailing newline to count as complete.
            while (!text.ToString().EndsWith("\n"))
            {
                int n = server.Read(buffer, 0, buffer.Length);
                if (n == 0)
                    break;
                text.Append(Encoding.Unicode.GetString(buffer, 0, n));
            }
            // Empty lines are dropped and each line is split at its first '=' only, so a value may
            // hold '=': "url=a=b" gives url -> "a=b".
            var message = text.ToString().Split('\n').Where(l => l.Length > 0)
                .Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
            lock (Messages)
                Messages.Add(message);
            // The reply is written as raw UTF-16 bytes with no terminator or length prefix.
            byte[] answer = Encoding.Unicode.GetBytes(reply(message));
            server.Write(answer, 0, answer.Length);
            server.Flush();
            // wait for the client to close its end, so the reply is not cut off
            server.Read(buffer, 0, 1);
            server.Disconnect();
        }

        public void Wait()
        {
            // Waits at most ten seconds and ignores the result, so a test that sees too few
            // messages fails on its assertions instead of hanging.
            task.Wait(TimeSpan.FromSeconds(10));
        }

        public void Dispose()
        {
            stopping = true;
        }
    }
}
