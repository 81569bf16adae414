/*
 * Tests the message server against file queues and a SQLite Session table, each in a fresh
 * temporary folder. The class stands in for the application server. Its IMessageProxy.SendMessage
 * writes to a Forwarded queue, or throws once _appServerDown is set. Sessions are inserted
 * directly, and the copies are then read back from the queue named by InternalTcpQueueName.
 */
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Message.Delegate;
using PELDEBEX.ServerCluster.Message.Queue;
using Xunit;

namespace PELDEBEX.ServerCluster.Message.Tests
{
    // Each test has its own folder, unseen by earlier tests' receive loops.
    public class MessageServiceTests : IMessageProxy
    {
        private static readonly string AppServerQueue = ConfigurationManager.AppSettings["InternalTcpQueueName"];
        private readonly IMessageQueueFactory _factory;
        /// <summary>
        /// volatile makes the test's write visible to a proxy call made on another thread.
        /// </summary>
        private volatile bool _appServerDown;

        public MessageServiceTests()
        {
            Program.ReadConstants();
            // xUnit builds one instance per test, so each test gets its own queue root at the
            // relative path "queues".
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            _factory = new FileMessageQueueFactory(Path.GetFullPath("queues"));
            string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Session.sql"));
            // Runs the schema script from Session.sql, which sits beside the test binaries, on
            // every construction.
            using (Access dbAccess = Access.NewAccess("Message")) new SqliteCommand(schema, dbAccess.Connection).ExecuteNonQuery();
        }

        void IMessageProxy.SendMessage(MessageEventArgs message)
        {
            if (_appServerDown) throw new InvalidOperationException();
            _factory.SafeCreate("Forwarded").Send(message);
        }

        private static Guid AddSession(Guid userId)
        {
            Guid sessionId = Guid.NewGuid();
            using (Access dbAccess = Access.NewAccess("Message"))
            {
                SqliteCommand command = new SqliteCommand("INSERT INTO Session VALUES (@SessionId, @UserId)", dbAccess.Connection);
                command.Parameters.AddWithValue("@SessionId", sessionId.ToString());
                command.Parameters.AddWithValue("@UserId", userId.ToString());
                command.ExecuteNonQuery();
            }
            return sessionId;
        }

        private MessageEventArgs Receive(string queueName)
        {
            IMessageQueue queue = _factory.SafeCreate(queueName);
            ((IXmlMessageFormatter)queue.Formatter).TargetTypes = new[] { typeof(MessageEventArgs) };
            IAsyncResult result = queue.BeginReceive();
            // Fails the test with the queue name after ten seconds; without the wait it would hang
            // in EndReceive.
            Assert.True(result.AsyncWaitHandle.WaitOne(10000), queueName);
            return (MessageEventArgs)queue.EndReceive(result).Body;
        }

        [Fact]
        public void AppMessage_SendsOneCopyToEachTargetSession()
        {
            Guid userA = Guid.NewGuid(), userB = Guid.NewGuid();
            // userA has two sessions and is listed twice, yet exactly three copies are expected,
            // one for each session and none for the duplicate id.
            Guid[] sessions = { AddSession(userA), AddSession(userA), AddSession(userB) };
            AppMessage appMessage = new AppMessage(_factory);
            MessageEventArgs message = new MessageEventArgs { ToUserIds = new List<Guid> { userA, userA, userB } };

            appMessage.SendMessage(message);
            MessageEventArgs[] copies = { Receive(AppServerQueue), Receive(AppServerQueue), Receive(AppServerQueue) };
            Assert.Equal(sessions.OrderBy(id => id), copies.Select(copy => copy.SessionId).OrderBy(id => id));
            // Each copy must carry an empty ToUserIds, while the caller's list keeps its three
            // entries, so the copies must not share that list.
            Assert.All(copies, copy => Assert.Empty(copy.ToUserIds));
            Assert.Equal(3, message.ToUserIds.Count);

            // With SessionId set, only that one session gets a copy and ToUserIds is not fanned
            // out. An unknown session yields no copy at all, which the empty folder checked at the
            // end confirms.
            message.SessionId = sessions[2];
            appMessage.SendMessage(message);
            message.SessionId = Guid.NewGuid();
            appMessage.SendMessage(message);
            Assert.Equal(sessions[2], Receive(AppServerQueue).SessionId);
            Assert.Empty(Directory.GetFiles(_factory.SafeCreate(AppServerQueue).Path));
        }

        [Fact]
        public void MessageServerInternal_SendMessage_IsRoutedThroughTheNormalQueue()
        {
            // The counter is read before and compared after, so routing through the normal queue
            // must leave it unchanged.
            long waiting = MessageManage.NormalMessageNum;
            MessageEventArgs message = new MessageEventArgs { SessionId = AddSession(Guid.NewGuid()) };
            MessageServerInternal server = new MessageServerInternal(_factory, Constants.NormalMsmqName);
            bool raised = false;
            // == compares references here, so the event must be raised with the very object passed
            // in.
            server.MessageEvent += (sender, e) => { if (e == message) raised = true; };

            server.SendMessage(message);
            Assert.True(raised);
            Assert.Equal(message.SessionId, Receive(AppServerQueue).SessionId);
            Assert.Equal(waiting, MessageManage.NormalMessageNum);
        }

        [Fact]
        public void ProcessMessage_ForwardsToTheAppServer_OrOntoTheFailedToAppQueue()
        {
            // The server is never started; the test relies on construction alone to begin
            // listening on the to-app queues with this class as its proxy.
            new PELDEBEXMessageServer(_factory, this);
            _factory.SafeCreate(Constants.ToAppTcpMsmqName).Send(new MessageEventArgs { MessageType = "Tcp" });
            Assert.Equal("Tcp", Receive("Forwarded").MessageType);

            // From here the proxy throws, so the Http message is expected on the failed-to-app
            // queue instead of Forwarded.
            _appServerDown = true;
            _factory.SafeCreate(Constants.ToAppHttpMsmqName).Send(new MessageEventArgs { MessageType = "Http" });
            Assert.Equal("Http", Receive(Constants.FailedToAppMsmqName).MessageType);
        }

        [Fact]
        public void SendFailedClientMessage_IsRetriedToTheSession()
        {
            MessageEventArgs message = new MessageEventArgs { SessionId = AddSession(Guid.NewGuid()) };
            MessageServerInternal server = new MessageServerInternal(_factory, Constants.NormalMsmqName);
            new PELDEBEXMessageServer(_factory, this);

            // A failed client message is expected to be delivered again to its session's queue.
            server.SendFailedClientMessage(message);
            Assert.Equal(message.SessionId, Receive(AppServerQueue).SessionId);
        }
    }
}
