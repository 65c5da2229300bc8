// Stand-in for the SCADA connection library and for an OPC server. The servers run in process,
// found by host name and server name, and hold tags in memory.
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Syrofen.SCADA.Domain
{
    /// <summary>
    /// A data source's connection to its server.
    /// </summary>
    public abstract class DataSourceConnection
    {
        public abstract bool IsOpen { get; }

        public abstract void Close();
    }
}

namespace Syrofen.SCADA.Domain.OPC
{
    /// <summary>
    /// Makes OPC data sources.
    /// </summary>
    public static class OPCScadaFactory
    {
        public static OPCDataSource NewOPCDataSourceWithAsyncWriting(string hostName, string serverName, int dataSourceID)
        {
            return new OPCDataSource(dataSourceID, new OPCAsyncDataConnection(hostName, serverName));
        }
    }

    /// <summary>
    /// A SCADA data source record with its connection to an OPC server.
    /// </summary>
    public class OPCDataSource
    {
        public OPCDataSource(int id, OPCDataSourceConnection connection)
        {
            m_id = id;
            m_connection = connection;
        }

        /// <summary>
        /// False where any tag is not on the server under that variant type; the indices of those
        /// tags come back in ascending order.
        /// </summary>
        public bool CheckSignals(string[] signalNames, VarEnum[] signalVarTypes, out int[] invalidSignals)
        {
            var invalid = new List<int>();
            for (int i = 0; i < signalNames.Length; i++)
            {
                if (ServerTag(signalNames[i], signalVarTypes[i]) == null)
                {
                    invalid.Add(i);
                }
            }
            invalidSignals = invalid.ToArray();
            return invalidSignals.Length == 0;
        }

        /// <summary>
        /// Stores each value in its tag; true when every tag took its value.
        /// </summary>
        public bool WriteSignalsAsync(string[] signalNames, VarEnum[] signalVarTypes, object[] signalValues)
        {
            int written = 0;
            for (int i = 0; i < signalNames.Length; i++)
            {
                OPCTag tag = ServerTag(signalNames[i], signalVarTypes[i]);
                if (tag != null)
                {
                    tag.Value = signalValues[i];
                    written++;
                }
            }
            return written == signalNames.Length;
        }

        public int ID { get { return m_id; } }

        public DataSourceConnection Connection { get { return m_connection; } }

        /// <summary>
        /// The tag of that name and variant type on the connected server, or null.
        /// </summary>
        private OPCTag ServerTag(string name, VarEnum varType)
        {
            OPCTag tag = m_connection.Server == null ? null : m_connection.Server.Tag(name);
            return tag != null && tag.VarType == varType ? tag : null;
        }

        private int m_id;
        private OPCDataSourceConnection m_connection;
    }

    /// <summary>
    /// A connection to the OPC server of that name on that host.
    /// </summary>
    public class OPCDataSourceConnection : DataSourceConnection
    {
        public OPCDataSourceConnection(string hostName, string serverName)
        {
            m_hostName = hostName;
            m_serverName = serverName;
        }

        /// <summary>
        /// Connects to the server where one runs under that host and name; otherwise the
        /// connection stays closed.
        /// </summary>
        public void Open()
        {
            m_server = OPCServer.Find(HostName, OPCServerName);
        }

        public override void Close()
        {
            m_server = null;
        }

        public override bool IsOpen { get { return m_server != null; } }

        public string OPCServerName { get { return m_serverName; } }

        public string HostName { get { return m_hostName; } }

        internal OPCServer Server { get { return m_server; } }

        private string m_hostName;
        private string m_serverName;
        private OPCServer m_server;
    }

    /// <summary>
    /// An OPC connection that writes asynchronously. Its asynchronous set-up is done by Open, so
    /// it has failed while the connection is not open.
    /// </summary>
    public class OPCAsyncDataConnection : OPCDataSourceConnection
    {
        public OPCAsyncDataConnection(string hostName, string serverName)
            : base(hostName, serverName)
        {
        }

        public bool AsyncInitializeFailed { get { return !IsOpen; } }
    }

    /// <summary>
    /// An OPC server running in this process, holding its tags.
    /// </summary>
    public class OPCServer
    {
        /// <summary>
        /// Starts a server under that host and name, in place of any that ran there before.
        /// </summary>
        public static OPCServer Start(string hostName, string serverName)
        {
            var server = new OPCServer();
            m_running[(hostName, serverName)] = server;
            return server;
        }

        /// <summary>
        /// The server running under that host and name, or null.
        /// </summary>
        public static OPCServer Find(string hostName, string serverName)
        {
            OPCServer server;
            m_running.TryGetValue((hostName, serverName), out server);
            return server;
        }

        public void AddTag(string name, VarEnum varType)
        {
            m_tags.Add(new OPCTag(name, varType));
        }

        /// <summary>
        /// The tag of that name, or null.
        /// </summary>
        public OPCTag Tag(string name)
        {
            return m_tags.Find(tag => tag.Name == name);
        }

        public IList<OPCTag> Tags { get { return m_tags; } }

        private static Dictionary<(string, string), OPCServer> m_running = new Dictionary<(string, string), OPCServer>();

        private List<OPCTag> m_tags = new List<OPCTag>();
    }

    /// <summary>
    /// A server tag: its name, variant type and last value.
    /// </summary>
    public class OPCTag
    {
        public OPCTag(string name, VarEnum varType)
        {
            m_name = name;
            m_varType = varType;
        }

        public string Name { get { return m_name; } }

        public VarEnum VarType { get { return m_varType; } }

        public object Value
        {
            get { return m_value; }
            set { m_value = value; }
        }

        private string m_name;
        private VarEnum m_varType;
        private object m_value;
    }
}
