using System.Diagnostics;
using System.Text;
using Xunit;

// The stand-ins keep their state for the process and Trace's listeners are global, so the tests run
// one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quavilor.SecondScreen.Network.Tests
{
    /// <summary>
    /// Collects what Log writes through Trace while it is registered.
    /// </summary>
    internal sealed class TraceCapture : TraceListener
    {
        private readonly StringBuilder text = new StringBuilder();

        public TraceCapture()
        {
            Trace.Listeners.Add(this);
        }

        public string Text
        {
            get { lock (text) return text.ToString(); }
        }

        public override void Write(string message)
        {
            lock (text) text.Append(message);
        }

        public override void WriteLine(string message)
        {
            lock (text) text.AppendLine(message);
        }

        protected override void Dispose(bool disposing)
        {
            Trace.Listeners.Remove(this);
            base.Dispose(disposing);
        }
    }
}
