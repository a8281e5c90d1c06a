/*
 * A multi-threaded TCP chat server. Main reads a port from the console and starts a listener
 * thread, which registers each accepted connection as a ClientInfo in a shared list and runs it on
 * its own thread. A client's first message becomes its user name. Each later message is either
 * relayed to every other client or, if it starts with '/', handled as a command for private
 * messages, the user list or help. The list is guarded by ClientsLock, and senders work on array
 * snapshots, so stream writes happen outside the lock. Typing '#' on the server console closes
 * everything and exits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace Server
{
    /// <summary>
    /// One connected peer: it owns the TcpClient and its stream, and its StartStopClient runs the
    /// receive loop on a dedicated thread.
    /// </summary>
    public class ClientInfo
    {
        TcpClient client;
        /// <summary>
        /// The decoder is kept per client across reads, so a UTF-16 character whose two bytes land
        /// in different 64-byte reads is carried over instead of being lost.
        /// </summary>
        Decoder decoder = Encoding.Unicode.GetDecoder();

        /// <summary>
        /// Id is the remote endpoint string assigned by StartServer; recipient lookups and sender
        /// exclusion compare on it.
        /// </summary>
        internal string Id { get; private set; }
        internal NetworkStream Stream { get; private set; }
        /// <summary>
        /// This is set from the first received message and is null until then, so name lookups with
        /// a non-null login cannot match a client that has not named itself yet.
        /// </summary>
        internal string userName { get; private set; }
        public ClientInfo(TcpClient tcpClient, string id)
        {
            client = tcpClient;
            Id = id;
        }
        /// <summary>
        /// The order is: get the stream, read the name, send an Online notice to everyone else,
        /// then loop passing each message to ParseCommand. Whichever path ends the loop, the
        /// finally block removes this client from the shared list and closes it.
        /// </summary>
        public void StartStopClient()
        {
            try
            {
                string TData = DateTime.Now.ToString("dd MMMM yyyy | HH:mm:ss");
                Stream = client.GetStream();
                userName = GetMessage();
                string message = String.Format("({0}) - [Online] [{1}]", userName, TData);
                Program.BroadcastMessage(message, this.Id);
                Console.WriteLine(message);
                while (true)
                {
                    // Any exception from reading or handling a message is treated as the client
                    // leaving: an Offline notice goes out and the loop ends.
                    try
                    {
                        string msg = GetMessage();
                        ParseCommand(msg);
                    }
                    catch
                    {
                        string Time = DateTime.Now.ToString("dd MMMM yyyy | HH:mm:ss");
                        message = String.Format("({0}) [Offline] [{1}]", userName, Time);
                        Console.WriteLine(message);
                        Program.BroadcastMessage(message, Id);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                Program.RemoveConnection(Id);
                Close();
            }
        }

        /// <summary>
        /// For commands, a space is appended so IndexOf always finds one. For example, "/list"
        /// becomes "/list " with command "/list" and an empty remainder, while "/ls bob hi" gives
        /// command "/ls" and remainder "bob hi ".
        /// </summary>
        private void ParseCommand(string message)
        {
            Console.WriteLine(String.Format("[{0}] : {1}", userName, message));
            if (message[0] == '/') //если первый символ "/"
            {
                try
                {
                    message += " ";
                    int ind = message.IndexOf(' ');
                    string command = message.Substring(0, ind);
                    message = message.Substring(ind + 1);
                    byte[] data;
                    switch (command)
                    {
                        case "/ls":
                            ind = message.IndexOf(' ');
                            // A bare "/ls" leaves an empty remainder, so IndexOf returns -1 and
                            // the user gets the usage hint.
                            if (ind != -1)
                            {
                                string login = message.Substring(0, ind);
                                try
                                {
                                    if (Program.CheckLogin(login))
                                    {
                                        // Because of the appended space, "/ls bob" yields login
                                        // "bob" and empty text, which triggers the empty-message
                                        // warning instead of a send.
                                        message = message.Substring(ind + 1);
                                        if (message != "")
                                        {
                                            Program.BroadcastMessageToLogin(String.Format("[{0}] [ЛС]: {1}", userName, message), Id, login);
                                            break;
                                        }
                                        else Program.BroadcastMessage("[Предупреждение]: Сообщение пусто, используйте: /ls [Никнейм] [Сообщение]", Id, Id);
                                    }
                                    else Program.BroadcastMessage(String.Format("Пользователь: [{0}] не найден!", login), Id, Id);
                                } catch
                                {
                                    Program.BroadcastMessage("[Ошибка]: используйте: /ls [Никнейм] [Сообщение]", Id, Id);
                                }
                            } else Program.BroadcastMessage("[Подсказка]: Используйте /ls [Никнейм] [Сообщение]", Id, Id);
                            break;
                        case "/list":
                            // The list is written straight to this client's own stream, bypassing
                            // BroadcastMessage.
                            data = Encoding.Unicode.GetBytes(Program.ListConnected());
                            Stream.Write(data, 0, data.Length);
                            break;
                        case "/help":
                            string Commands = "\n" +
                                              "*********Используйте '/help' для вызова подсказки*********\n" +
                                              "Команды чата:\n" +
                                              "/list                     - Получить список всех пользователей\n" +
                                              "/ls {Никнейм} {Сообщение} - Отправить личное сообщение пользователю\n" +
                                              "{Сообщение}                 - Отправить сообщение всем пользователям\n";
                            // Passing its own Id as recipientId sends the help text to this client
                            // only.
                            Program.BroadcastMessage(Commands, Id, Id);
                            break;
                        default:
                            Program.BroadcastMessage("Команда не найдена, используйте '/help' для вызова подсказки\n ", Id, Id);
                            break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            else
            {
                Program.BroadcastMessage(String.Format("[{0}] : {1}", userName, message), Id);
            }
        }

        /// <summary>
        /// The loop reads 64-byte chunks until DataAvailable is false, so one returned string is
        /// whatever had arrived at that moment. Message boundaries follow TCP arrival, not any
        /// framing.
        /// </summary>
        private string GetMessage()
        {
            byte[] data = new byte[64];
            char[] chars = new char[data.Length];
            StringBuilder builder = new StringBuilder();
            int bytes = 0;

            do //Читаем данные клиента пока есть доступные данные
            {
                // Read blocks until data arrives. When the peer closes, it returns 0, the result
                // is an empty string, and ParseCommand's message[0] throws; the receive loop
                // catches that as the client going offline.
                bytes = Stream.Read(data, 0, data.Length);
                builder.Append(chars, 0, decoder.GetChars(data, 0, bytes, chars, 0));
            }
            while (Stream.DataAvailable);

            return builder.ToString();

        }
        /// <summary>
        /// The null checks let Close run before StartStopClient has fetched the stream, for example
        /// when Disconnect is called.
        /// </summary>
        protected internal void Close()
        {
            if (Stream != null)
                Stream.Close();
            if (client != null)
                client.Close();
        }
    }
    class Program
    {
        /// <summary>
        /// This list is shared by the listener thread, every client thread and the console thread,
        /// and every access takes ClientsLock.
        /// </summary>
        static List<ClientInfo> Clients = new List<ClientInfo>();
        private static readonly object ClientsLock = new object();

        static Thread listenThread;
        static TcpListener tcpListener;

        /// <summary>
        /// The value is captured once at type initialization, so it reflects when Program was first
        /// used.
        /// </summary>
        private static string TData = DateTime.Now.ToString("dd MMMM yyyy | HH:mm:ss");

        static int Port;

        /// <summary>
        /// Removes by Id; an Id that is not in the list is ignored.
        /// </summary>
        internal static void RemoveConnection(string id)
        {
            lock (ClientsLock)
            {
                var client = Clients.FirstOrDefault(c => c.Id == id);
                if (client != null) Clients.Remove(client);
            }
        }

        /// <summary>
        /// Returns a copy, so callers can iterate and write to sockets without holding the lock
        /// while other threads add or remove clients.
        /// </summary>
        private static ClientInfo[] GetClientsSnapshot()
        {
            lock (ClientsLock)
            {
                return Clients.ToArray();
            }
        }

        /// <summary>
        /// Runs on listenThread. Each client is added to the list before its thread starts, so it
        /// can receive broadcasts before it has sent a name. Any exception, including the one
        /// AcceptTcpClient throws when the listener is stopped, prints the message and calls
        /// Disconnect.
        /// </summary>
        internal static void StartServer()
        {
            try
            {
                tcpListener = new TcpListener(IPAddress.Any, Port);
                tcpListener.Start();
                Console.Clear();
                Console.WriteLine("Сервер [by Ivan Sidorov: chatdev.example] запущен....... [" + TData + "]");
                Console.WriteLine("Для остановки сервера, нажмите '#'");
                while (true)
                {
                    TcpClient tcpClient = tcpListener.AcceptTcpClient();
                    ClientInfo client = new ClientInfo(tcpClient, tcpClient.Client.RemoteEndPoint.ToString());
                    lock (ClientsLock)
                    {
                        Clients.Add(client);
                    }
                    Thread clientThread = new Thread(client.StartStopClient);
                    clientThread.Start();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Disconnect();
            }
        }

        /// <summary>
        /// With recipientId set, only the client with that Id receives the message. Otherwise every
        /// client except the one whose Id equals id receives it.
        /// </summary>
        internal static void BroadcastMessage(string message, string id, string recipientId = null)
        {
            byte[] data = Encoding.Unicode.GetBytes(message);
            ClientInfo[] clients = GetClientsSnapshot();

            if (recipientId != null)
            {
                var c = clients.FirstOrDefault(x => x.Id == recipientId);
                c.Stream.Write(data, 0, data.Length);
            }
            else  
            {
                for (int i = 0; i < clients.Length; i++)
                {
                    if (clients[i].Id != id)
                        try { clients[i].Stream.Write(data, 0, data.Length); } catch { } // получатель ушёл или ещё не готов: пропускаем его
                }
            }
        }

        /// <summary>
        /// Works like BroadcastMessage, but the single recipient is matched by user name; if
        /// several clients share a name, the first in list order receives it.
        /// </summary>
        internal static void BroadcastMessageToLogin(string message, string id, string login = null)
        { 
            byte[] data = Encoding.Unicode.GetBytes(message);
            ClientInfo[] clients = GetClientsSnapshot();

            if(login != null)
            {
                var c = clients.FirstOrDefault(x => x.userName == login);
                c.Stream.Write(data, 0, data.Length);
            } else
            { 
                for (int i = 0; i < clients.Length; i++)
                {
                    if (clients[i].Id != id)
                        try { clients[i].Stream.Write(data, 0, data.Length); } catch { } // получатель ушёл или ещё не готов: пропускаем его
                }
            }
        }

        /// <summary>
        /// Entries are numbered from 1 in snapshot order, with names left-aligned and padded to 10
        /// characters. Clients that have not sent a name yet appear with a blank name.
        /// </summary>
        internal static string ListConnected()
        {
            string list = "\n";
            ClientInfo[] clients = GetClientsSnapshot();
            for (int i=0; i < clients.Length; i++)
                if (clients[i] != null)
                {
                    list += String.Format("{0}) Никнейм: {1,-10}\n", (i+1), clients[i].userName);
                }
            return list;
        }

        internal static bool CheckLogin(string login)
        {
            // An exact, case-sensitive comparison against the names registered at the moment of
            // the snapshot.
            return GetClientsSnapshot().FirstOrDefault(x => x.userName == login) != null;
        }

        /// <summary>
        /// Stops the listener so no new clients arrive, closes every registered client's stream and
        /// socket, then ends the process with exit code 0.
        /// </summary>
        internal static void Disconnect()
        {
            if (tcpListener != null)
                tcpListener.Stop();

            ClientInfo[] clients = GetClientsSnapshot();
            for (int i = 0; i < clients.Length; i++)
            {
                clients[i].Close();
            }
            Environment.Exit(0);
        }

        static void Main(string[] args)
        {
            try
            {
                Console.WriteLine("Для какого порта открыть соединение? Введите его:");
                // Convert.ToInt32 throws on non-numeric input, which falls to the catch below and
                // shuts down.
                Port = Convert.ToInt32(Console.ReadLine());
                listenThread = new Thread(StartServer);
                listenThread.Start();

                while (true)
                {
                    String line = Console.ReadLine();
                    String TimeDate = DateTime.Now.ToString("dd MMMM yyyy | HH:mm:ss");
                    if (line == "#")
                    {
                        Console.Clear();
                        Console.WriteLine("Сервер [by Ivan Sidorov: chatdev.example] остановлен....... [" +TimeDate+ "]");
                        // The three-second pause keeps the stop message visible before Disconnect
                        // exits the process.
                        Thread.Sleep(3000);
                        Disconnect();
                    }
                };
            }
            catch(Exception e)
            {
                Console.WriteLine(e.Message);
                Disconnect();
            }
        }
    }
}
