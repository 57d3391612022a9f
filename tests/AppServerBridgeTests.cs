/*
 * Drives AppServerBridge end to end: xUnit builds a new instance for each test, so every test gets
 * its own Listener on a free port and a bridge pointed at it, and both are disposed afterwards.
 * Most tests log in first, because the listener's service refuses other calls from a session with
 * no user. Tests that need data store two rows under a provider name no other test uses. Failures
 * reach the tests as COMException, and the assertions separate a server fault's bare message from
 * a client-side error whose message starts with the exception's type name. DelayReplies and the
 * server restart check which calls the bridge sends again after a timeout or a dropped session.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using AppServerStub;
using KactusBridge;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test runs AppServerBridge over the real channel against the stand-in server, started on a
    /// free port of 127.0.0.1. The stand-in's tables live with the process, so each test has its own
    /// provider names.
    /// </summary>
    public class AppServerBridgeTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system choose a free port, read back through Port; the field
        /// is not readonly because the last test replaces the server on the same port.
        /// </summary>
        private Listener server = new Listener(0);
        private readonly AppServerBridge bridge = new AppServerBridge();
        /// <summary>
        /// Passed by ref to every table call and never inspected; it starts as null.
        /// </summary>
        private object ownerData;

        public AppServerBridgeTests()
        {
            // Set_Appserver takes the port as a string.
            bridge.Set_Appserver("127.0.0.1", server.Port.ToString());
        }

        public void Dispose()
        {
            // DisposeClosesChannel has already disposed the bridge once, so this second Dispose
            // must not throw for that test to pass.
            bridge.Dispose();
            server.Dispose();
        }

        private void Login()
        {
            // Status 0 means the login was accepted; the user data and error text are discarded.
            Assert.Equal(0, bridge.ProgramLogin(new object[] { "ana", "clave" }, out _, out _));
        }

        private void Store(string provider)
        {
            object[] rows = { new object[] { "E1", "Ana", 1200 }, new object[] { "E2", "Luis", 950 } };
            // The service returns null here, and the test expects the bridge to hand back
            // DBNull.Value in its place.
            Assert.Equal(DBNull.Value, bridge.AS_ApplyUpdates(provider, rows, -1, out int errorCount, ref ownerData));
            Assert.Equal(0, errorCount);
        }

        /// <summary>
        /// Makes the stand-in run each call but answer after the bridge's channel has stopped waiting.
        /// </summary>
        private void DelayReplies()
        {
            // The reply waits 1000 ms against a 200 ms operation timeout, so the server has
            // already run the call when the client gives up about 800 ms earlier.
            server.ReplyDelay = 1000;
            // Reads the bridge's private field named com by reflection, so renaming that field
            // breaks every test that calls this helper.
            IContextChannel channel = (IContextChannel)typeof(AppServerBridge).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bridge);
            channel.OperationTimeout = TimeSpan.FromMilliseconds(200);
        }

        [Fact]
        public void ProgramLoginAcceptsUserAndRefusesEmptyOne()
        {
            Assert.Equal(0, bridge.ProgramLogin(new object[] { "ana", "clave" }, out object dataOut, out string error));
            Assert.Equal(new object[] { "ana" }, dataOut);
            // An empty user name gives status 1 and error text instead of an exception.
            Assert.Equal(1, bridge.ProgramLogin(new object[] { "", "clave" }, out dataOut, out error));
            Assert.Equal("user required", error);
        }

        [Fact]
        public void ProgramLoginReturnsCommunicationErrorWhereNothingListens()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
            // The probe only finds a free port and then stops, so nothing listens there when the
            // bridge connects.
            probe.Stop();
            using (AppServerBridge unreachable = new AppServerBridge())
            {
                unreachable.Set_Appserver("127.0.0.1", port);
                // The test expects an unreachable server to give status 0, a dataOut of 0 and
                // error text naming host and port, rather than an exception.
                Assert.Equal(0, unreachable.ProgramLogin(new object[] { "ana", "clave" }, out object dataOut, out string error));
                Assert.Equal(0, dataOut);
                Assert.Contains("127.0.0.1:" + port, error);
            }
        }

        [Fact]
        public void AppliedUpdatesComeBackFromGetRecords()
        {
            Login();
            Store("EMPLEADOS");
            object parameters = DBNull.Value;
            object[] rows = (object[])bridge.AS_GetRecords("EMPLEADOS", -1, out int recsOut, 0, null, ref parameters, ref ownerData);
            Assert.Equal(2, recsOut);
            // Rows come back in the order they were stored, so index 1 is the E2 row.
            Assert.Equal(new object[] { "E2", "Luis", 950 }, rows[1]);

            // Updates that the server applied but answered too late are not sent a second time.
            DelayReplies();
            object[] late = { new object[] { "E3", "Eva", 800 } };
            // The timeout reaches the caller as COMException whose message starts with the client
            // exception's type name.
            Assert.StartsWith("System.TimeoutException", Assert.Throws<COMException>(() => bridge.AS_ApplyUpdates("EMPLEADOS", late, -1, out _, ref ownerData)).Message);
            // The delay is reset so this check gets its answer within the 200 ms timeout, which
            // stays in force.
            server.ReplyDelay = 0;
            bridge.AS_GetRecords("EMPLEADOS", -1, out recsOut, 0, null, ref parameters, ref ownerData);
            // Two stored rows plus the late one make 3; if the bridge had sent the late update
            // again after the timeout, the count would be 4.
            Assert.Equal(3, recsOut);
        }

        [Fact]
        public void GetRecordsSendsParamsAsArrayAndClearsThem()
        {
            Login();
            Store("NOMINA");
            // A single value and a one-element array both reach the server as an array whose first
            // item, E2, selects the Luis row.
            foreach (object sent in new object[] { "E2", new object[] { "E2" } })
            {
                object parameters = sent;
                object[] rows = (object[])bridge.AS_GetRecords("NOMINA", -1, out int recsOut, 0, "", ref parameters, ref ownerData);
                Assert.Equal(1, recsOut);
                Assert.Equal("Luis", ((object[])rows[0])[1]);
                // After the call the test expects the bridge to have set the ref parameter to an
                // empty string.
                Assert.Equal("", parameters);
            }
        }

        [Fact]
        public void ServerFaultKeepsItsMessageAlone()
        {
            Login();
            object parameters = DBNull.Value;
            COMException ex = Assert.Throws<COMException>(() => bridge.AS_GetRecords("NO_EXISTE", -1, out _, 0, "", ref parameters, ref ownerData));
            // A server fault keeps its reason text with no type-name prefix, unlike the
            // client-side errors in the other tests.
            Assert.Equal("unknown provider NO_EXISTE", ex.Message);
        }

        [Fact]
        public void DataRequestSendsDataOrEmptyString()
        {
            Login();
            Store("CARGOS");
            Assert.Equal(new object[] { "a", 1 }, bridge.AS_DataRequest("CARGOS", new object[] { "a", 1 }));
            // DBNull data is expected to arrive as a one-element array holding an empty string,
            // which the service echoes back.
            Assert.Equal(new object[] { "" }, bridge.AS_DataRequest("CARGOS", DBNull.Value));
        }

        [Fact]
        public void GetProviderNamesListsStoredTables()
        {
            Login();
            Store("SEDES");
            // The names arrive joined into one comma-separated string, and providers stored by
            // other tests in the same process may appear in it too, so the check looks for a
            // substring.
            Assert.Contains("SEDES", (string)bridge.AS_GetProviderNames());
        }

        [Fact]
        public void ExecuteParamsComeBackFromGetParams()
        {
            Login();
            Store("AUSENCIAS");
            object parameters = new object[] { "E1", 3 };
            bridge.AS_Execute("AUSENCIAS", "borrar", ref parameters, ref ownerData);
            // AS_Execute keeps the command text and params on the provider, and AS_GetParams
            // returns both as a two-item array, with the params still nested as an array.
            Assert.Equal(new object[] { "borrar", new object[] { "E1", 3 } }, bridge.AS_GetParams("AUSENCIAS", ref ownerData));
        }

        [Fact]
        public void RowRequestFindsRowByKey()
        {
            Login();
            Store("CONTRATOS");
            // The row is found by comparing its first column with the value sent as Row.
            Assert.Equal(new object[] { "E2", "Luis", 950 }, bridge.AS_RowRequest("CONTRATOS", "E2", 0, ref ownerData));
        }

        [Fact]
        public void GenericReturnsServerAnswer()
        {
            Login();
            // The service returns the input's length, so two items give 2 and the data is echoed
            // back.
            Assert.Equal(2, bridge.Generic(new object[] { "x", 5 }, out object dataOut));
            Assert.Equal(new object[] { "x", 5 }, dataOut);
            // DBNull is sent as a one-element array, so the count is 1.
            Assert.Equal(1, bridge.Generic(DBNull.Value, out dataOut));
        }

        [Fact]
        public void BuscarFechaServidorReturnsServerClock()
        {
            Login();
            // A one-minute window on either side of the local clock, since the server runs on the
            // same machine.
            Assert.InRange(bridge.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidasNeedsProgramCode()
        {
            Login();
            bridge.ActualizarSalidas("NOM001");
            // An empty program code faults, and only the fault's reason reaches the caller.
            Assert.Equal("program code required", Assert.Throws<COMException>(() => bridge.ActualizarSalidas("")).Message);
        }

        [Fact]
        public void BuscarPathProgramaArregloReturnsOnePathPerProgram()
        {
            Login();
            bridge.BuscarPathProgramaArreglo(new object[] { "NOM001", "NOM002" }, "", "A", "ana", out object dataOut);
            // The service builds each path as user code, a slash, then the program name.
            Assert.Equal(new object[] { "ana/NOM001", "ana/NOM002" }, dataOut);
        }

        [Fact]
        public void GenerarRMTReturnsServerCount()
        {
            Login();
            Assert.Equal(3, bridge.GenerarRMT(new object[] { "a", "b", "c" }));
        }

        [Fact]
        public void AsignaEmpresaNeedsLogin()
        {
            // Before the login the call faults with "login required"; after it, the same call
            // returns without error.
            Assert.Equal("login required", Assert.Throws<COMException>(() => bridge.AsignaEmpresa(new object[] { "01" })).Message);
            Login();
            bridge.AsignaEmpresa(new object[] { "01" });
        }

        [Fact]
        public void EjecutarSQLReturnsResultOrErrorText()
        {
            Login();
            Assert.Equal(0, bridge.EjecutarSQL(new object[] { "select 1" }, out object dataOut, out string error));
            Assert.Equal(new object[] { "select 1" }, dataOut);
            Assert.Equal(1, bridge.EjecutarSQL(new object[] { "" }, out dataOut, out error));
            Assert.Equal("SQL text required", error);
            // A plain string where an array is expected is reported as COMException whose message
            // starts with System.InvalidCastException.
            COMException ex = Assert.Throws<COMException>(() => bridge.EjecutarSQL("select 1", out _, out _));
            Assert.StartsWith("System.InvalidCastException", ex.Message);

            // A statement that the server ran but answered too late is not run a second time.
            DelayReplies();
            ex = Assert.Throws<COMException>(() => bridge.EjecutarSQL(new object[] { "update x" }, out _, out _));
            Assert.StartsWith("System.TimeoutException", ex.Message);
        }

        [Fact]
        public void DisposeClosesChannel()
        {
            Login();
            bridge.Dispose();
            // Once the bridge is disposed, any call is expected to raise COMException whose
            // message starts with System.ObjectDisposedException.
            Assert.StartsWith("System.ObjectDisposedException", Assert.Throws<COMException>(() => bridge.GenerarRMT(new object[0])).Message);
        }

        [Fact]
        public void DroppedSessionIsReplayedOnlyByRetryingCalls()
        {
            Login();
            Store("VACACIONES");
            int port = server.Port;
            // Providers are static on the service, so VACACIONES keeps its rows across the
            // restart; each connection gets a new service with no user, and the bridge's old
            // connection is dropped.
            server.Dispose();
            // Reusing the port keeps the bridge's address valid.
            server = new Listener(port);

            object parameters = new object[] { "E1" };
            Assert.Throws<COMException>(() => bridge.AS_Execute("VACACIONES", "x", ref parameters, ref ownerData));
            // Params still selects E1, giving one row, Ana. The call needs a login on the new
            // session, so the test expects the bridge to replay the login before retrying.
            object rows = bridge.AS_GetRecords("VACACIONES", -1, out int recsOut, 0, "", ref parameters, ref ownerData);
            Assert.Equal(1, recsOut);
            Assert.Equal("Ana", ((object[])((object[])rows)[0])[1]);
        }
    }
}
