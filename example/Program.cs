// Plays the COM client: `dotnet run --project example -- <host> <port>` against a running server.
using System;
using KactusBridge;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The using block disposes the bridge even when a call below throws.
            using (AppServerBridge bridge = new AppServerBridge())
            {
                // Host and port go in as strings taken straight from the command line, so fewer
                // than two arguments throws IndexOutOfRangeException before any connection is
                // made.
                bridge.Set_Appserver(args[0], args[1]);
                // A refused login comes back as a status code and error text rather than an
                // exception, and the login is made before the table calls.
                int login = bridge.ProgramLogin(new object[] { "ana", "secreto" }, out object user, out string error);
                Console.WriteLine("ProgramLogin: " + login + " " + error);

                object ownerData = null;
                // Each row of the delta is an object[] of column values.
                object[] rows = { new object[] { "E1", "Ana", 1200 }, new object[] { "E2", "Luis", 950 } };
                bridge.AS_ApplyUpdates("EMPLEADOS", rows, -1, out int errorCount, ref ownerData);
                Console.WriteLine("AS_ApplyUpdates: " + errorCount + " errors");

                object parameters = DBNull.Value;
                object records = bridge.AS_GetRecords("EMPLEADOS", -1, out int recsOut, 0, null, ref parameters, ref ownerData);
                Console.WriteLine("AS_GetRecords: " + recsOut + " rows");
                // The result is cast to object[] and each item to object[] by the loop, so any
                // other shape throws InvalidCastException.
                foreach (object[] row in (object[])records)
                {
                    Console.WriteLine("  " + string.Join(" | ", row));
                }

                Console.WriteLine("BuscarFechaServidor: " + bridge.BuscarFechaServidor());
            }
        }
    }
}
