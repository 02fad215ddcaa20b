/*
 * Wraps one server-side named pipe in a UTF-8 writer that flushes after every write, tagged with
 * its own Guid, so SendAsync sends each string as one line right away.
 */
using System;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace Belnenex
{
    public sealed class PipeConnection
    {
        public NamedPipeServerStream Pipe { get; }
        public System.IO.StreamWriter Writer { get; }
        public Guid Id { get; } = Guid.NewGuid();

        public PipeConnection(NamedPipeServerStream pipe)
        {
            Pipe = pipe;
            Writer = new System.IO.StreamWriter(pipe, Encoding.UTF8) { AutoFlush = true };
        }

        public Task SendAsync(string line) => Writer.WriteLineAsync(line);
    }
}
