/*
 * Drives the chat server end to end: each test starts a fresh server process, connects real TCP
 * clients, and checks what the clients receive and what the server prints on its console. Clients
 * always send their nickname first, and each constructor waits until the server has logged that
 * user as online, so later steps find everyone registered. Read blocks until a given fragment
 * arrives. AssertNothingReceived waits briefly and then checks the socket is idle, so it is used
 * only after the messages that should arrive have been read.
 */
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Server.Tests
{
    public class ChatServerTests
    {
        [Fact]
        public void StartsOnTheTypedPort()
        {
            using var server = new ServerProcess();
            server.WaitOutput("Для остановки сервера, нажмите '#'");
            // Connecting a client proves the server is really listening on the port it was given,
            // not only that it printed its prompt.
            using var alice = new ChatClient(server, "alice");
        }

        [Fact]
        public void WrongPortIsReported()
        {
            // A non-numeric port is passed, so the constructor does not wait for the startup line;
            // the process is expected to exit within ten seconds on its own.
            using var server = new ServerProcess("abc");
            Assert.True(server.Process.WaitForExit(10000));
            server.WaitOutput("not in a correct format");
        }

        [Fact]
        public void JoinIsAnnouncedToOthers()
        {
            using var server = new ServerProcess();
            using var alice = new ChatClient(server, "alice");
            using var bob = new ChatClient(server, "bob");
            // The trailing bracket makes the read go past the name, so the whole announcement line
            // is checked, not just a prefix.
            alice.Read("(bob) - [Online] [");
        }

        [Fact]
        public void PublicMessageReachesOthersOnly()
        {
            using var server = new ServerProcess();
            using var alice = new ChatClient(server, "alice");
            using var bob = new ChatClient(server, "bob");
            alice.Read("(bob) - [Online]");
            alice.Send("hello all");
            bob.Read("[alice] : hello all");
            alice.AssertNothingReceived();

            // a message that comes in two packets, split inside a character
            byte[] data = Encoding.Unicode.GetBytes("привет");
            alice.Stream.Write(data, 0, 3);
            Thread.Sleep(300);
            alice.Stream.Write(data, 3, data.Length - 3);
            Assert.DoesNotContain('\uFFFD', bob.Read("ривет"));

            // others that come and go meanwhile cut no sender off
            for (int i = 0; i < 20; i++)
            {
                // Each short-lived client joins and leaves between alice's sends, so the server's
                // client list changes while it relays her messages.
                new ChatClient(server, "dan").Dispose();
                alice.Send("a");
                alice.Send("b");
            }
            alice.Send("still here");
            bob.Read("still here");
        }

        [Fact]
        public void ListGoesToTheSenderOnly()
        {
            using var server = new ServerProcess();
            using var alice = new ChatClient(server, "alice");
            using var bob = new ChatClient(server, "bob");
            alice.Read("(bob) - [Online]");
            alice.Send("/list");
            // Reading up to bob's entry takes in the whole list, and alice, who joined first, must
            // appear as entry 1 in that same text.
            Assert.Contains("1) Никнейм: alice", alice.Read("2) Никнейм: bob"));
            bob.AssertNothingReceived();
        }

        [Fact]
        public void PrivateMessageReachesTheNamedUserOnly()
        {
            using var server = new ServerProcess();
            using var alice = new ChatClient(server, "alice");
            using var bob = new ChatClient(server, "bob");
            using var carol = new ChatClient(server, "carol");
            // Both existing clients wait for carol's announcement, so all three are online before
            // the private message is sent.
            bob.Read("(carol) - [Online]");
            alice.Read("(carol) - [Online]");
            alice.Send("/ls bob text");
            bob.Read("[alice] [ЛС]: text");
            carol.AssertNothingReceived();
            // Three malformed uses follow: no arguments gets a hint, a name without text gets an
            // empty-message warning, and an unknown name gets a not-found reply.
            alice.Send("/ls");
            alice.Read("[Подсказка]: Используйте /ls");
            alice.Send("/ls bob");
            alice.Read("[Предупреждение]: Сообщение пусто");
            alice.Send("/ls nobody hi");
            alice.Read("Пользователь: [nobody] не найден!");
        }

        [Fact]
        public void HelpListsTheCommands()
        {
            using var server = new ServerProcess();
            using var alice = new ChatClient(server, "alice");
            alice.Send("/help");
            // The reply is read until the /ls usage line, and /list must also be in that text.
            Assert.Contains("/list", alice.Read("/ls {Никнейм} {Сообщение}"));
            alice.Send("/nope");
            alice.Read("Команда не найдена");
        }

        [Fact]
        public void LeavingIsAnnouncedAndDropsFromTheList()
        {
            using var server = new ServerProcess();
            using var alice = new ChatClient(server, "alice");
            // Bob is disposed by hand partway through, so he is not in a using declaration.
            var bob = new ChatClient(server, "bob");
            alice.Read("(bob) - [Online]");
            // This client never sends a nickname, so it must neither be announced nor appear in
            // the list.
            var early = new TcpClient("127.0.0.1", server.Port); // leaves before its nickname
            Thread.Sleep(300);
            early.Client.Close(0); // resets the connection
            bob.Dispose();
            alice.Read("(bob) [Offline] [");
            Thread.Sleep(300); // the server drops bob from its list just after announcing him
            alice.Send("/list");
            // Only alice should remain, so no second numbered entry may be present.
            Assert.DoesNotContain("2)", alice.Read("1) Никнейм: alice"));
        }

        [Fact]
        public void HashOnTheConsoleStopsTheServer()
        {
            using var server = new ServerProcess();
            using var alice = new ChatClient(server, "alice");
            server.Process.StandardInput.WriteLine("#");
            server.WaitOutput("остановлен");
            // A zero-byte read means the server closed alice's connection while shutting down.
            Assert.Equal(0, alice.Stream.Read(new byte[64], 0, 64));
            Assert.True(server.Process.WaitForExit(10000));
            Assert.Equal(0, server.Process.ExitCode);
        }
    }
}
