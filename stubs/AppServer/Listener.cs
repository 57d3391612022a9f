// Stand-in for the application server: answers the net.tcp channel that
// KactusDiscovery.ServiceWrapper builds (.NET Message Framing, binary session encoding,
// SecurityMode.None) on 127.0.0.1, and dispatches each call to an AppServerService per connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;
using KactusBridge.ServiceReference;

namespace AppServerStub
{
    public class Listener : IDisposable
    {
        private const string Ns = "http://kactus";
        private readonly TcpListener tcp;
        private readonly List<TcpClient> sessions = new List<TcpClient>();

        public Listener(int port)
        {
            tcp = new TcpListener(IPAddress.Loopback, port);
            tcp.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)tcp.LocalEndpoint).Port;

        /// <summary>
        /// Milliseconds each reply waits after its call has run, so a test can make a call time out.
        /// </summary>
        public int ReplyDelay { get; set; }

        /// <summary>
        /// Stops listening and drops every open session.
        /// </summary>
        public void Dispose()
        {
            tcp.Stop();
            lock (sessions)
            {
                sessions.ForEach(c => c.Close());
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = tcp.AcceptTcpClient();
                    lock (sessions)
                    {
                        sessions.Add(client);
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // the listener was stopped
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                Stream stream = client.GetStream();
                int record;
                // Preamble: version (2 bytes), mode (1), via (sized), known encoding (1), end 0C.
                while ((record = stream.ReadByte()) != 0x0C)
                {
                    ReadBytes(stream, record == 0x00 ? 2 : record == 0x02 ? ReadSize(stream) : record > 0 ? 1 : throw new EndOfStreamException());
                }
                stream.WriteByte(0x0B);
                MessageEncoder encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
                BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
                AppServerService service = new AppServerService();
                while ((record = stream.ReadByte()) == 0x06)
                {
                    Message request = encoder.ReadMessage(new ArraySegment<byte>(ReadBytes(stream, ReadSize(stream))), buffers);
                    ArraySegment<byte> reply = encoder.WriteMessage(Dispatch(service, request, encoder.MessageVersion), int.MaxValue, buffers);
                    Thread.Sleep(ReplyDelay);
                    MemoryStream frame = new MemoryStream();
                    frame.WriteByte(0x06);
                    uint size = (uint)reply.Count;
                    for (; size >= 0x80; size >>= 7)
                    {
                        frame.WriteByte((byte)(size | 0x80));
                    }
                    frame.WriteByte((byte)size);
                    frame.Write(reply.Array, reply.Offset, reply.Count);
                    stream.Write(frame.ToArray());
                }
                if (record == 0x07)
                {
                    stream.WriteByte(0x07);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                // the connection was dropped
            }
            finally
            {
                client.Close();
                lock (sessions)
                {
                    sessions.Remove(client);
                }
            }
        }

        private static int ReadSize(Stream stream)
        {
            int size = 0;
            for (int shift = 0; ; shift += 7)
            {
                int b = ReadBytes(stream, 1)[0];
                size |= (b & 0x7F) << shift;
                if (b < 0x80)
                {
                    return size;
                }
            }
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            byte[] bytes = new byte[count];
            stream.ReadExactly(bytes);
            return bytes;
        }

        /// <summary>
        /// Calls the operation named by the Action header with the body's in and ref parameters, and
        /// answers with its result and out and ref parameters, or with a fault.
        /// </summary>
        private static Message Dispatch(AppServerService service, Message request, MessageVersion version)
        {
            string action = request.Headers.Action;
            string op = action.Substring(action.LastIndexOf('/') + 1);
            Message reply;
            try
            {
                MethodInfo method = typeof(IAppServerService).GetMethod(op);
                Type[] known = method.GetCustomAttributes<ServiceKnownTypeAttribute>().Select(a => a.Type).ToArray();
                ParameterInfo[] parameters = method.GetParameters();
                object[] args = new object[parameters.Length];
                XmlDictionaryReader body = request.GetReaderAtBodyContents();
                body.ReadStartElement(op, Ns);
                foreach (ParameterInfo p in parameters.Where(p => !p.IsOut))
                {
                    args[p.Position] = Serializer(p.ParameterType, p.Name, known).ReadObject(body);
                }
                Console.WriteLine(op + "(" + string.Join(", ", args.Where((a, i) => !parameters[i].IsOut).Select(Show)) + ")");
                object result = method.Invoke(service, args);
                List<(Type, string, object)> parts = parameters.Where(p => p.ParameterType.IsByRef)
                    .Select(p => (p.ParameterType, p.Name, args[p.Position])).ToList();
                if (method.ReturnType != typeof(void))
                {
                    parts.Insert(0, (method.ReturnType, op + "Result", result));
                }
                // Buffered here, so that a result the contract can't carry becomes a fault too.
                reply = Message.CreateMessage(version, action + "Response", new Body(op + "Response", parts, known)).CreateBufferedCopy(int.MaxValue).CreateMessage();
            }
            catch (Exception ex)
            {
                string reason = (ex as TargetInvocationException)?.InnerException.Message ?? ex.Message;
                Console.WriteLine(op + " fault: " + reason);
                reply = Message.CreateMessage(version, new FaultCode("Sender"), reason, "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        private static DataContractSerializer Serializer(Type type, string name, Type[] known)
        {
            return new DataContractSerializer(type.IsByRef ? type.GetElementType() : type, name, Ns, known);
        }

        private static string Show(object value)
        {
            return value is object[] items ? "{" + string.Join(", ", items.Select(Show)) + "}" : value?.ToString() ?? "null";
        }

        private class Body : BodyWriter
        {
            private readonly string name;
            private readonly List<(Type Type, string Name, object Value)> parts;
            private readonly Type[] known;

            public Body(string name, List<(Type, string, object)> parts, Type[] known) : base(false)
            {
                this.name = name;
                this.parts = parts;
                this.known = known;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement(name, Ns);
                foreach ((Type Type, string Name, object Value) part in parts)
                {
                    Serializer(part.Type, part.Name, known).WriteObject(writer, part.Value);
                }
                writer.WriteEndElement();
            }
        }
    }
}
