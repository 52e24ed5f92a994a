// Stand-in for a game server, used to run PlayersList here: it answers the challenge query and the
// players query over UDP on 127.0.0.1 with the players given on its command line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GameServer
{
    class Program
    {
        static byte[] challenge = new byte[4];

        // GameServer <port> [name:kills:seconds]...
        static void Main(string[] args)
        {
            new Random().NextBytes(challenge);
            UdpClient server = new UdpClient(new IPEndPoint(IPAddress.Loopback, int.Parse(args[0])));

            // The players reply: header, count, then index, zero-terminated name, kills and seconds.
            List<byte> players = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, 0x44, (byte)(args.Length - 1) };
            for (int i = 1; i < args.Length; i++)
            {
                string[] fields = args[i].Split(':');
                players.Add((byte)(i - 1));
                players.AddRange(Encoding.UTF8.GetBytes(fields[0]));
                players.Add(0);
                players.AddRange(LittleEndian(BitConverter.GetBytes(int.Parse(fields[1]))));
                players.AddRange(LittleEndian(BitConverter.GetBytes(float.Parse(fields[2], CultureInfo.InvariantCulture))));
            }

            Console.WriteLine("Stand-in game server on 127.0.0.1:{0} with {1} players", args[0], args.Length - 1);
            while (true)
            {
                IPEndPoint sender = null;
                byte[] query = server.Receive(ref sender);
                if (query.Length < 5 || query[0] != 0xFF || query[1] != 0xFF || query[2] != 0xFF || query[3] != 0xFF) continue;

                byte[] reply = null;
                // A players query with our challenge gets the list; any other challenge gets the challenge again.
                if (query[4] == 0x55 && query.Length >= 9 && query[5] == challenge[0] && query[6] == challenge[1] && query[7] == challenge[2] && query[8] == challenge[3])
                    reply = players.ToArray();
                else if (query[4] == 0x55 || query[4] == 0x57)
                    reply = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x41, challenge[0], challenge[1], challenge[2], challenge[3] };

                if (reply != null) server.Send(reply, reply.Length, sender);
            }
        }

        static byte[] LittleEndian(byte[] bytes)
        {
            if (!BitConverter.IsLittleEndian) Array.Reverse(bytes);
            return bytes;
        }
    }
}
