/*
 * Checks that a selection sent through BatchPipe reaches the listener registered for that mode,
 * once and with the files in the order sent, and that sending to a mode with no listener returns
 * false.
 */
using System.Collections.Generic;
using Xunit;

namespace BrisaRel.Tests
{
    public class BatchPipeTests
    {
        [Fact]
        public void ASecondSelectionReachesTheListenerInOrder()
        {
            var received = new List<string[]>();
            // The list is locked here and again when it is read, in case the listener is called on
            // another thread.
            BatchPipe.Listen(BatchMode.Combine, files => { lock (received) received.Add(files); return true; });

            Assert.True(BatchPipe.TrySend(BatchMode.Combine, new[] { "b.docx", "a.pdf", "c.xlsx" }));

            // This check runs right after TrySend returns, so the listener must already have run
            // by then. The expected order b, a, c is the order sent, not a sorted one.
            lock (received)
            {
                Assert.Single(received);
                Assert.Equal(new[] { "b.docx", "a.pdf", "c.xlsx" }, received[0]);
            }
        }

        [Fact]
        public void NobodyListeningMeansNotSent()
        {
            // Only the combine mode listens in these tests.
            Assert.False(BatchPipe.TrySend(BatchMode.Convert, new[] { "a.docx" }));
        }
    }
}
