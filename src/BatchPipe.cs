using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace BrisaRel
{
    /// <summary>
    /// Hands a batch of files to the copy that is already waiting for one, so a second window doesn't
    /// open for each one. Named per user and per session, so the batch reaches the right user's
    /// running copy.
    /// </summary>
    internal static class BatchPipe
    {
        private static string NameFor(BatchMode mode)
        {
            // The mode, session id and user name all go into the name, so a copy in another mode,
            // session or user account doesn't reach this listener.
            return "BrisaRel." + mode + "."
                   + System.Diagnostics.Process.GetCurrentProcess().SessionId
                   + "." + Environment.UserName;
        }

        /// <summary>Whether a waiting copy accepted the batch. False means open a new window.</summary>
        public static bool TrySend(BatchMode mode, string[] files)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", NameFor(mode), PipeDirection.InOut))
                {
                    // Throws TimeoutException after two seconds when no copy is listening.
                    pipe.Connect(2000);     // Nothing waiting answers within a moment rather than not at all.
                    var writer = new BinaryWriter(pipe, Encoding.UTF8);
                    // Wire format: an Int32 count, then each path as a length-prefixed UTF-8
                    // string. ListenLoop reads them in the same order.
                    writer.Write(files.Length);
                    foreach (string file in files) writer.Write(file);
                    writer.Flush();

                    // ReadByte gives -1 if the listener closed without answering, which counts as
                    // refused.
                    return pipe.ReadByte() == 1;    // One answering copy per pipe, so this settles it.
                }
            }
            catch (Exception ex) when (ex is IOException || ex is TimeoutException || ex is UnauthorizedAccessException)
            {
                return false;   // Nothing to hand over to.
            }
        }

        /// <summary>
        /// Several listeners rather than one: the co-worker waits for a while by design, so a second
        /// announcement during that window would otherwise find nobody listening at all.
        /// </summary>
        private const int ListenerCount = 4;

        /// <summary>The copy that owns this mode waits here until handed a batch, and then converts it.</summary>
        public static void Listen(BatchMode mode, Func<string[], bool> accept)
        {
            string name = NameFor(mode);
            for (int i = 0; i < ListenerCount; i++)
            {
                // Background threads, so they don't keep the process alive after its windows
                // close.
                var listener = new Thread(() => ListenLoop(name, accept)) { IsBackground = true, Name = "BatchPipe" };
                listener.Start();
            }
        }

        private static void ListenLoop(string name, Func<string[], bool> accept)
        {
            while (true)
            {
                try
                {
                    // A fresh instance per connection. Once it is disposed, the loop opens the
                    // next one under the same name.
                    using (var pipe = new NamedPipeServerStream(
                               name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                               PipeTransmissionMode.Byte))
                    {
                        pipe.WaitForConnection();
                        var reader = new BinaryReader(pipe, Encoding.UTF8);
                        var files = new string[reader.ReadInt32()];
                        for (int i = 0; i < files.Length; i++) files[i] = reader.ReadString();

                        // accept runs on this listener thread, not the UI thread, and up to four
                        // calls may run at once.
                        pipe.WriteByte((byte)(accept(files) ? 1 : 0));
                        pipe.WaitForPipeDrain();   // The answer has to reach the sender before the pipe goes.
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    // A sender that gave up or went away mid-transfer; listen again rather than dying.
                }
            }
        }
    }
}
