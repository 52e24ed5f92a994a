/*
 * Queries a game server over UDP and saves its player list as an XML file. Main sends a challenge
 * request, lets a background thread wait for the reply for the timeout, and copies four bytes of
 * that reply into a players request. It then reads the players reply, parses each entry into a
 * Player and writes them in order to the file named by the first argument. The two threads share
 * only the static client, the endpoint and the challenge reply field, and any failure is printed
 * as its message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PlayersList
{
    /// <summary>
    /// One parsed entry of the players reply, kept as a value type in the result list.
    /// </summary>
    struct Player
    {
        public byte index;
        public string name;
        public long kills;
        public TimeSpan duration;

        /// <summary>
        /// The reply carries the play time as seconds in a float, which is turned into a TimeSpan
        /// here.
        /// </summary>
        public Player(byte index, string name, long kills, float seconds)
        {
            this.index = index;
            this.name = name;
            this.kills = kills;
            this.duration = TimeSpan.FromSeconds(seconds);
        }

        public string ToXml()
        {
            // The arguments are placed out of order: the escaped name {1} becomes the element
            // text, and the others become attributes.
            return string.Format("<player index='{0}' kills='{2}' duration='{3}'>{1}</player>", index, ToCharacterReferences(name), kills, GetDuration());
        }

        private string ToCharacterReferences(string name)
        {
            StringBuilder sb = new StringBuilder();
            // Writes every character as a numeric character reference, a surrogate pair as one, so
            // markup characters in a name cannot break the XML.
            for (int i = 0; i < name.Length; i += char.IsSurrogatePair(name, i) ? 2 : 1) sb.AppendFormat("&#{0};", char.ConvertToUtf32(name, i));
            return sb.ToString();
        }

        /// <summary>
        /// Builds the readable play time, omitting zero units; 3725 seconds gives "1h 02m 05s" and
        /// 42 seconds gives "42s".
        /// </summary>
        private object GetDuration()
        {
            StringBuilder sb = new StringBuilder();
            // Hours are shown in full, so 25 hours prints as "25h".
            if (duration.TotalHours >= 1) sb.AppendFormat("{0}h ", (int)duration.TotalHours);
            if (duration.TotalMinutes >= 1) sb.AppendFormat("{0:00}m ", duration.Minutes);
            sb.AppendFormat("{0:00}s", duration.Seconds);
            return sb.ToString();
        }
    }

    class Program
    {
        /// <summary>
        /// A single client is shared by Main and ReadAnswer, so both replies arrive on the same
        /// local port that the first send binds.
        /// </summary>
        static UdpClient client = new UdpClient();
        static byte[] ChallengeResponse = null;
        /// <summary>
        /// Milliseconds; the same value is used both as the wait for the challenge reply and as the
        /// receive timeout for the players reply.
        /// </summary>
        static int timeout = 1000;

        static IPEndPoint address;
        static void Main(string[] args)
        {
            try
            {
                if (args.Length < 2) return;
                
                string[] destination = args[1].Split(":".ToCharArray());
                address = new IPEndPoint(IPAddress.Parse(destination[0]), int.Parse(destination[1]));

                if (args.Length > 1)
                {
                    foreach (string arg in args)
                    {
                        if (arg.ToLower().StartsWith("-timeout:"))
                        {
                            // Text after the nine-character "-timeout:" prefix is parsed in
                            // milliseconds.
                            // Text that is not a number keeps the default.
                            if (int.TryParse(arg.Substring(9), out int value)) timeout = value;
                        }
                    }
                }

                byte[] challengeData = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x57 };
                byte[] playersData = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x55, 0, 0, 0, 0 };

                client.Send(challengeData, challengeData.Length, address);

                Thread answer = new Thread(ReadAnswer);
                answer.IsBackground = true;
                answer.Start();
                // Main always waits the full timeout, even when the reply arrives sooner.
                Thread.Sleep(timeout);

                answer.Abort();

                // With no challenge reply the tool ends without a message and without writing a
                // file.
                if (ChallengeResponse == null) return;
                if (ChallengeResponse.Length < 9 || ChallengeResponse[4] != 'A') throw new Exception("Invalid Challenge response");

                // The challenge reply's bytes 5 to 8 are echoed as the last four bytes of the
                // players request.
                playersData[5] = ChallengeResponse[5];
                playersData[6] = ChallengeResponse[6];
                playersData[7] = ChallengeResponse[7];
                playersData[8] = ChallengeResponse[8];


                client.Send(playersData, playersData.Length, address);
                // The players reply gets the same time limit as the challenge read; a reply that
                // never comes ends the tool with the timeout's message.
                client.Client.ReceiveTimeout = timeout;
                byte[] PlayerResponse = client.Receive(ref address);
                if (PlayerResponse.Length < 6 || PlayerResponse[4] != 'D') throw new Exception("Invalid Players response");

                // The count is a single byte, so at most 255 entries are read.
                byte playerCount = PlayerResponse[5];

                // Entries start after the four header bytes, the type byte and the count byte.
                int position = 6;
                int end = 6;

                List<Player> result = new List<Player>(playerCount);

                for (int i = 0; i < playerCount && position < PlayerResponse.Length; i++)
                {
                    byte index = PlayerResponse[position];
                    end = PlayerResponse.Length;
                    // Scans for the zero byte that ends the name. If none is found, end stays at
                    // the end of the datagram and the entry is cut short.
                    for (int j = position + 1; j < PlayerResponse.Length; j++)
                    {
                        if (PlayerResponse[j] == 0)
                        {
                            end = j;
                            break;
                        }
                    }

                    string name = System.Text.Encoding.UTF8.GetString(PlayerResponse, position + 1, end - position - 1).Trim();
                    position = end + 1;
                    // An entry cut short by the end of the datagram ends the list.
                    if (position + 8 > PlayerResponse.Length) break;
                    // BitConverter reads kills and duration in the machine's byte order.
                    int kills = System.BitConverter.ToInt32(PlayerResponse, position);
                    position += 4;
                    float duration = System.BitConverter.ToSingle(PlayerResponse, position);
                    position += 4;

                    result.Add(new Player(index, name, kills, duration));
                }

                string file = args[0];

                // Every AppendAllText call reopens the file, so an older file is removed first to
                // keep the output from growing.
                if (File.Exists(file)) File.Delete(file);

                File.AppendAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n");

                File.AppendAllText(file, "<players>\n");
                foreach (Player p in result) File.AppendAllText(file, p.ToXml() + "\n");
                File.AppendAllText(file, "</players>\n");
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        public static void ReadAnswer()
        {
            try
            {
                // Stores the reply in the shared field; any failure is swallowed, which leaves the
                // field null.
                ChallengeResponse = client.Receive(ref address);
            }
            catch { }
        }
    }
}
