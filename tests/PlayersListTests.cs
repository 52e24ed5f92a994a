/*
 * Runs the built PlayersList tool under mono with an output file and a loopback address, while the
 * test itself plays the game server on an ephemeral UDP port. Receive stores the tool's endpoint
 * in tool, and Send replies to that endpoint, so every Send must follow a Receive. Output waits
 * for the tool to exit and returns its console text. Entry builds one player record in the layout
 * the tool parses.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// Each test runs the built PlayersList.exe under mono, as a user does, and plays the game server itself
// on a loopback UDP port.
public class PlayersListTests
{
    static readonly byte[] Header = { 0xFF, 0xFF, 0xFF, 0xFF };
    UdpClient server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
    IPEndPoint tool;
    /// <summary>
    /// Each test instance gets its own temp file name, and the test deletes the file at its end.
    /// </summary>
    string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");

    /// <summary>
    /// With a 10000 ms receive timeout, a tool that never sends makes Receive throw instead of
    /// hanging the test.
    /// </summary>
    public PlayersListTests() => server.Client.ReceiveTimeout = 10000;

    string Address => "127.0.0.1:" + ((IPEndPoint)server.Client.LocalEndPoint).Port;

    Process Start(params string[] args)
    {
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
        // Single throws unless exactly one PlayersListExe metadata entry exists on the test
        // assembly.
        start.ArgumentList.Add(typeof(PlayersListTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "PlayersListExe").Value);
        foreach (string arg in args) start.ArgumentList.Add(arg);
        return Process.Start(start);
    }

    byte[] Receive() => server.Receive(ref tool);

    /// <summary>
    /// The count data.Length + 4 equals the length of the header plus the data.
    /// </summary>
    void Send(params byte[] data) => server.Send(Header.Concat(data).ToArray(), data.Length + 4, tool);

    static string Output(Process process)
    {
        bool ended = process.WaitForExit(10000);
        if (!ended) process.Kill();
        Assert.True(ended, "the tool did not end by itself");
        return process.StandardOutput.ReadToEnd();
    }

    /// <summary>
    /// BitConverter uses machine byte order, so this layout matches the little-endian wire format
    /// only on little-endian hosts.
    /// </summary>
    static byte[] Entry(byte index, string name, int kills, float seconds) =>
        new[] { index }.Concat(Encoding.UTF8.GetBytes(name)).Concat(new byte[] { 0 })
            .Concat(BitConverter.GetBytes(kills)).Concat(BitConverter.GetBytes(seconds)).ToArray();

    [Fact]
    public void WritesThePlayersListAsXml()
    {
        Process process = Start(file, Address);
        // The tool first sends 0x57 and then echoes the four challenge bytes from the 0x41 reply
        // in its 0x55 query.
        Assert.Equal(Header.Concat(new byte[] { 0x57 }), Receive());
        Send(0x41, 0x12, 0x34, 0x56, 0x78);
        Assert.Equal(Header.Concat(new byte[] { 0x55, 0x12, 0x34, 0x56, 0x78 }), Receive());
        // The header counts four players but the datagram holds three: the list stops at its end.
        Send(new byte[] { 0x44, 4 }
            .Concat(Entry(0, "<a&'b>", 7, 30)).Concat(Entry(1, "Zoë😀", -2, 150)).Concat(Entry(2, "Zed", 3, 90000)).ToArray());

        Assert.Equal("", Output(process));
        // Every character of a name is written as a decimal reference, so the emoji becomes one
        // code point, 128512; 150 s gives 02m 30s and 90000 s gives 25h 00m 00s.
        Assert.Equal("<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n<players>\n" +
            "<player index='0' kills='7' duration='30s'>&#60;&#97;&#38;&#39;&#98;&#62;</player>\n" +
            "<player index='1' kills='-2' duration='02m 30s'>&#90;&#111;&#235;&#128512;</player>\n" +
            "<player index='2' kills='3' duration='25h 00m 00s'>&#90;&#101;&#100;</player>\n" +
            "</players>\n", File.ReadAllText(file));
        // Loading the file back proves that these references decode to the original names.
        Assert.Equal(new[] { "<a&'b>", "Zoë😀", "Zed" }, XDocument.Load(file).Root.Elements().Select(e => e.Value));
        File.Delete(file);
    }

    [Fact]
    public void NoAnswerInTimeLeavesTheFileAsItWas()
    {
        File.WriteAllText(file, "old");
        Process process = Start(file, Address, "-timeout:300");
        Receive();
        // Later than -timeout:300, sooner than the default of 1000 ms.
        Thread.Sleep(700);
        Send(0x41, 1, 2, 3, 4);

        Assert.Equal("", Output(process));
        Assert.Equal("old", File.ReadAllText(file));

        // A players reply that never comes is waited for as long, then the tool ends with a message.
        process = Start(file, Address, "-timeout:300");
        Receive();
        Send(0x41, 1, 2, 3, 4);
        Receive();
        Assert.NotEqual("", Output(process));
        Assert.Equal("old", File.ReadAllText(file));
        File.Delete(file);
    }

    [Fact]
    public void ErrorPathsWriteNoFile()
    {
        // Run without an address, the tool prints nothing; an unparsable address makes it print
        // something.
        Assert.Equal("", Output(Start(file)));
        Assert.NotEqual("", Output(Start(file, "not-an-address")));

        Process process = Start(file, Address);
        Receive();
        // Answering the challenge request with a players reply is rejected.
        Send(0x44, 0);
        Assert.Equal("Invalid Challenge response\n", Output(process));

        process = Start(file, Address);
        Receive();
        Send(0x41, 1, 2, 3, 4);
        Receive();
        // Answering the players query with another challenge is rejected.
        Send(0x41, 1, 2, 3, 4);
        Assert.Equal("Invalid Players response\n", Output(process));

        Assert.False(File.Exists(file));
    }
}
