using System.Net;
using System.Net.Sockets;
using KactusBridge;
using Xunit;

namespace Tests
{
    public class AppServerBridgeTests
    {
        [Fact]
        public void ProgramLoginReturnsCommunicationErrorWhereNothingListens()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
            probe.Stop();
            using (AppServerBridge unreachable = new AppServerBridge())
            {
                unreachable.Set_Appserver("127.0.0.1", port);
                Assert.Equal(0, unreachable.ProgramLogin(new object[] { "ana", "clave" }, out object dataOut, out string error));
                Assert.Equal(0, dataOut);
                Assert.Contains("127.0.0.1:" + port, error);
            }
        }
    }
}
