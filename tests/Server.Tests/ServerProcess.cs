/*
 * Test helpers that run the server as a real child process and talk to it over loopback TCP.
 * ServerProcess picks a free port, starts the server with dotnet, writes the port to its standard
 * input, and gathers console lines on a background thread for WaitOutput to poll. ChatClient
 * connects to that port, sends its nickname, and waits for the server's console to confirm the
 * user is online. Send and Read use UTF-16LE. Read decodes everything received so far on every
 * pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Server.Tests
{
    // Runs the built server as its users do: a child process that is given the port on its console.
    sealed class ServerProcess : IDisposable
    {
        readonly StringBuilder output = new StringBuilder();
        public readonly Process Process;
        public readonly int Port;

        public ServerProcess(string portLine = null)
        {
            // Binding to port 0 makes the OS pick a free port; the listener is stopped at once so
            // the server can bind to that same number.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            // The assembly that defines ClientInfo is the program that gets started.
            info.ArgumentList.Add(typeof(ClientInfo).Assembly.Location);
            Process = Process.Start(info);
            // Lines arrive on a thread-pool thread, so every access to the builder takes the same
            // lock.
            Process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            Process.BeginOutputReadLine();
            Process.StandardInput.WriteLine(portLine ?? Port.ToString());
            // The startup line is awaited only when the default port is used; with a custom line
            // the server may refuse it and never start.
            if (portLine == null) WaitOutput("запущен");
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public void WaitOutput(string text) =>
            Assert.True(SpinWait.SpinUntil(() => Output.Contains(text), 10000), "no '" + text + "' in:\n" + Output);

        public void Dispose()
        {
            if (!Process.HasExited) Process.Kill();
            Process.Dispose();
        }
    }

    // A chat client over loopback: sends its nickname first, then UTF-16LE text with no framing.
    sealed class ChatClient : IDisposable
    {
        readonly TcpClient tcp;
        public readonly NetworkStream Stream;

        public ChatClient(ServerProcess server, string nickname)
        {
            tcp = new TcpClient("127.0.0.1", server.Port);
            Stream = tcp.GetStream();
            // A ten-second timeout makes a missing reply fail with an IOException instead of
            // hanging the test.
            Stream.ReadTimeout = 10000;
            Send(nickname);
            // The server logs the join only after it has read the nickname, so callers can send
            // commands right away.
            server.WaitOutput("(" + nickname + ") - [Online]");
        }

        public void Send(string text)
        {
            byte[] data = Encoding.Unicode.GetBytes(text);
            Stream.Write(data, 0, data.Length);
        }

        // Reads until the expected text has come, and returns all that came.
        public string Read(string expected)
        {
            var received = new List<byte>();
            byte[] buffer = new byte[4096];
            string text = "";
            // Each pass decodes the entire byte list again, so a character split across two reads
            // appears whole once its second byte arrives.
            while (!text.Contains(expected))
            {
                int bytes = Stream.Read(buffer, 0, buffer.Length);
                // Zero bytes means the server closed the connection; the loop stops and the
                // assertion below reports what did arrive.
                if (bytes == 0) break;
                received.AddRange(new ArraySegment<byte>(buffer, 0, bytes));
                text = Encoding.Unicode.GetString(received.ToArray());
            }
            Assert.Contains(expected, text);
            return text;
        }

        public void AssertNothingReceived()
        {
            // The pause gives a stray message time to arrive before the check.
            Thread.Sleep(300);
            Assert.False(Stream.DataAvailable);
        }

        public void Dispose() => tcp.Dispose();
    }
}
