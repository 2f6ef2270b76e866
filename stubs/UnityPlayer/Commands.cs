// Stand-in for the host player: the command lines, read on a worker thread from standard input or a script
// file so the frames keep running while nothing is typed.
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace UnityPlayer
{
    internal sealed class Commands
    {
        readonly BlockingCollection<string> m_Lines = new BlockingCollection<string>();

        internal Commands(TextReader input)
        {
            var reader = new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null) m_Lines.Add(line);
                m_Lines.CompleteAdding();
            })
            { IsBackground = true, Name = "Player commands" };
            reader.Start();
        }

        // The next line if one has come in; never waits.
        internal bool TryNext(out string line) { return m_Lines.TryTake(out line); }

        // The input has ended and every line has been taken.
        internal bool Finished { get { return m_Lines.IsCompleted; } }
    }
}
