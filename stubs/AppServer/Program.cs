// Stand-in for the application server: start with `dotnet run --project stubs/AppServer -- <port>`.
using System;
using System.Threading;

namespace AppServerStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Listener listener = new Listener(int.Parse(args[0]));
            Console.WriteLine("listening on 127.0.0.1:" + listener.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
