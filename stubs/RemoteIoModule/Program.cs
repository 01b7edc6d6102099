// Stand-in for the remote I/O module with relay outputs that 005's IoLogicRelayOutput switches
// over Modbus/TCP. It keeps a bank of coils, answers function 5 (write single coil) by echoing the
// request, answers every other function with an "illegal function" exception, and prints each
// write on standard output ("coil <n> on|off"). Runs until killed.
//
// Usage: RemoteIoModule.exe [address] [port]     (defaults 127.0.0.1 502)
namespace RemoteIoModule
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    public static class Program
    {
        private const byte WriteSingleCoil = 0x05;
        private const byte IllegalFunction = 0x01;
        private const byte IllegalDataValue = 0x03;

        // One coil per Modbus address 0..65535.
        private static readonly bool[] Coils = new bool[65536];
        private static readonly object Lock = new object();

        public static int Main(string[] args)
        {
            IPAddress address = IPAddress.Loopback;
            int port = 502;
            if (args.Length > 0 && !IPAddress.TryParse(args[0], out address))
            {
                Console.Error.WriteLine("bad address: {0}", args[0]);
                return 2;
            }
            if (args.Length > 1 && (!int.TryParse(args[1], out port) || port < 0 || port > 65535))
            {
                Console.Error.WriteLine("bad port: {0}", args[1]);
                return 2;
            }

            var listener = new TcpListener(address, port);
            listener.Start();
            Console.Error.WriteLine("remote I/O module listening on {0}", listener.LocalEndpoint);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                var thread = new Thread(() => Serve(client)) { IsBackground = true };
                thread.Start();
            }
        }

        // Answers requests on one connection until the client closes it.
        private static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    var header = new byte[7];
                    while (ReadExactly(stream, header, 7))
                    {
                        // MBAP header: transaction id, protocol id (0), length (unit id + PDU), unit id.
                        int protocol = (header[2] << 8) | header[3];
                        int length = (header[4] << 8) | header[5];
                        if (protocol != 0 || length < 2 || length > 254)
                        {
                            return;
                        }
                        var pdu = new byte[length - 1];
                        if (!ReadExactly(stream, pdu, pdu.Length))
                        {
                            return;
                        }
                        byte[] reply = Answer(header, pdu);
                        stream.Write(reply, 0, reply.Length);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (SocketException)
            {
            }
        }

        private static byte[] Answer(byte[] header, byte[] pdu)
        {
            byte function = pdu[0];
            if (function != WriteSingleCoil)
            {
                return Exception(header, function, IllegalFunction);
            }
            if (pdu.Length != 5)
            {
                return Exception(header, function, IllegalDataValue);
            }
            int coil = (pdu[1] << 8) | pdu[2];
            int value = (pdu[3] << 8) | pdu[4];
            if (value != 0xFF00 && value != 0x0000)
            {
                return Exception(header, function, IllegalDataValue);
            }
            bool on = value == 0xFF00;
            lock (Lock)
            {
                Coils[coil] = on;
                Console.Out.WriteLine("coil {0} {1}", coil, on ? "on" : "off");
                Console.Out.Flush();
            }
            // The reply to a write single coil is the request itself.
            var reply = new byte[header.Length + pdu.Length];
            Buffer.BlockCopy(header, 0, reply, 0, header.Length);
            Buffer.BlockCopy(pdu, 0, reply, header.Length, pdu.Length);
            return reply;
        }

        // Exception reply: the function code with its high bit set, then the exception code.
        private static byte[] Exception(byte[] header, byte function, byte code)
        {
            return new byte[]
            {
                header[0], header[1], 0, 0, 0, 3, header[6],
                (byte)(function | 0x80), code,
            };
        }

        private static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            int done = 0;
            while (done < count)
            {
                int n = stream.Read(buffer, done, count - done);
                if (n == 0)
                {
                    return false;
                }
                done += n;
            }
            return true;
        }
    }
}
