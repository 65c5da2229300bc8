using System;
using System.IO;

using Syrofen.Water.OPCResultsPublishing.Example;
using Xunit;

// The tests share the publisher singleton, the OPC servers and the console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Syrofen.Water.OPCResultsPublishing.Tests
{
    /// <summary>
    /// Gives each test a new sample model and the event log that it writes to the console.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        protected HostTest()
        {
            Console.SetOut(m_log);
        }

        public void Dispose()
        {
            Console.SetOut(m_console);
        }

        protected SampleModel Model { get { return m_model; } }

        protected string Log { get { return m_log.ToString(); } }

        private SampleModel m_model = new SampleModel();
        private StringWriter m_log = new StringWriter();
        private TextWriter m_console = Console.Out;
    }
}
