/*
 * Relays messages between queues, in two directions: toward clients and toward the app server.
 * MessageServerInternal receives messages from the normal queue and passes each to AppMessage.
 * AppMessage resolves a session ID or a list of user IDs to concrete sessions and sends one copy
 * per session through MessageGateway to the app server's internal queue. ProcessMessage listeners
 * on the TCP and HTTP to-app queues push each message through an IMessageProxy and park failures
 * on the failed-to-app queue. A background MessageManage loop moves failed-to-client messages back
 * to the normal queue, but only while a shared static counter reads zero; the counter is raised on
 * each enqueue and lowered on each AppMessage.SendMessage call.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Threading;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Message.Delegate;
using PELDEBEX.ServerCluster.Message.Queue;
using PELDEBEX.ServerCluster.Server;
using PELDEBEX.ServerCluster.Session;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Message
{
    /// <summary>
    /// 模块: Message
    /// </summary>
    public class AppMessage
    {
        private static readonly ILogger _log = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        /// <summary>
        /// Built once per AppMessage, so every send from this instance goes to the same gateway
        /// address.
        /// </summary>
        private readonly MessageGateway _messageGateway;

        public AppMessage(IMessageQueueFactory messageQueueFactory)
        {
            _messageGateway = new MessageGateway(messageQueueFactory);
        }

        /// <summary>
        /// 发送消息至客户端
        /// </summary>
        public void SendMessage(MessageEventArgs message)
        {
            _log.LogDebug("SendMessage Process Start, MessageType={MessageType}.", message.MessageType);

            // The Access is disposed when the block ends, whether the send succeeds or the catch
            // below swallows an error.
            using (Access dbAccess = Access.NewAccess("Message"))
            {
                try
                {
                    // Balances the increment made when the message was queued, so MessageManage
                    // can see the normal queue drain. It runs before target lookup, so a message
                    // with no reachable session still lowers the count.
                    MessageManage.DecrementNormalMessageNum();

                    // SessionId进行一次转换，转换为具体的一个或者多个目标Session.
                    ISet<Guid> realSessionIdSet = new HashSet<Guid>();
                    // A non-empty SessionId takes priority and ToUserIds is then ignored. If both
                    // are empty, the set stays empty and nothing is sent.
                    if (message.SessionId != Guid.Empty)
                    {
                        Session.Session session = SessionOps.ReadFromSessionId(dbAccess, message.SessionId);
                        // A session ID that no longer resolves is dropped silently.
                        if (session != null) realSessionIdSet.Add(session.SessionId);
                    }
                    else if (message.ToUserIds != null && message.ToUserIds.Count > 0)
                    {
                        // Example: ToUserIds [A, A, B], where A has two sessions and B one.
                        // Distinct yields A and B, and the set ends with 3 session IDs, so 3
                        // copies are sent.
                        foreach (Guid userId in message.ToUserIds.Distinct())
                        {
                            foreach (Session.Session session in SessionOps.ReadFromUserId(dbAccess, userId)) realSessionIdSet.Add(session.SessionId);
                        }
                    }

                    // 为每个目标Session发送消息.
                    foreach (Guid sessionId in realSessionIdSet)
                    {
                        _log.LogInformation("SendMessage: MessageType={MessageType}, TargetSessionId={TargetSessionId}", message.MessageType, sessionId);

                        // Each target gets its own clone, so changing SessionId and ToUserIds
                        // never alters the caller's message or the other copies.
                        MessageEventArgs realMessage = message.Clone();
                        realMessage.SessionId = sessionId;
                        // Clearing the user list leaves each copy addressed by SessionId alone.
                        realMessage.ToUserIds?.Clear();

                        _messageGateway.SendMessageToClientViaAppServer(realMessage);
                    }

                    _log.LogDebug("SendMessage Process Complete, MessageType={MessageType}.", message.MessageType);
                }
                catch (Exception ex)
                {
                    // Errors are logged and not rethrown, so the queue receive loop that calls
                    // this keeps running.
                    _log.LogError(ex, "SendMessage Process Error! MessageType={MessageType}.", message.MessageType);
                }
            }
        }
    }

    /// <summary>
    /// Process-wide settings read at construction time by MessageGateway, MessageManage and
    /// ProcessMessage, so they must be assigned before those objects are built.
    /// </summary>
    public class Constants
    {
        public static string AppServerHost;
        public static int InternalTcpPort;
        //TCP消息队列
        public static string ToAppTcpMsmqName = "";
        //HTTP消息队列
        public static string ToAppHttpMsmqName = "";
        //Internal Failed To App
        public static string FailedToAppMsmqName = "";
        //InternalFailedToClient
        public static string FailedToClientMsmqName = "";
        public static string NormalMsmqName = "";
    }

    /// <summary>
    /// Runs the failed-to-client transfer loop on its own background thread, so it does not block
    /// the caller or keep the process alive.
    /// </summary>
    public class FailedToClientMessage
    {
        private MessageManage _messageManage;
        private IMessageQueueFactory _messageQueueFactory;

        public FailedToClientMessage(IMessageQueueFactory messageQueueFactory)
        {
            _messageQueueFactory = messageQueueFactory;

            Thread thread = new Thread(DoWork)
            {
                Name = "FailedToClientMessageThread",
                IsBackground = true
            };

            thread.Start();
        }

        private void DoWork()
        {
            // The MessageManage constructor loops forever, so this assignment is never reached and
            // the thread spends its whole life inside that constructor.
            _messageManage = new MessageManage(_messageQueueFactory, Constants.NormalMsmqName, Constants.FailedToClientMsmqName);
        }
    }

    public class MessageGateway
    {
        private static readonly ILogger _log = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        private readonly IMessageQueueFactory _messageQueueFactory;
        /// <summary>
        /// Static, so each new gateway overwrites the address used by all existing instances.
        /// </summary>
        private static string _address;

        public MessageGateway(IMessageQueueFactory messageQueueFactory)
        {
            _messageQueueFactory = messageQueueFactory;

            string queueName = ConfigurationManager.AppSettings["InternalTcpQueueName"];
            // Combines the current Constants.AppServerHost with the queue name from the app
            // settings; the host must already be set at this point.
            _address = $"queue://{Constants.AppServerHost}/private$/{queueName}";

            _log.LogInformation("Peldebex.MessageService.MessageGateway, Address={Address}", _address);
        }

        /// <summary>
        /// 发送消息至服务端(App)
        /// </summary>
        public void SendMessageToClientViaAppServer(object message)
        {
            _log.LogInformation("SendMessageToClientViaAppServer To: {Address}", _address);

            // A queue handle is fetched per send and closed in the finally block, even when Send
            // throws.
            IMessageQueue messageQueue = _messageQueueFactory.Get(_address);
            try
            {
                messageQueue.Send(message);
            }
            finally
            {
                messageQueue.Close();
            }
        }
    }

    /// <summary>
    /// Remotable listener on the normal queue that forwards each received message to clients
    /// through AppMessage and raises MessageEvent for it.
    /// </summary>
    public class MessageServerInternal : MarshalByRefObject, IMessageServerInternal
    {
        private static readonly ILogger _log = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        /// <summary>
        /// Raised both for messages this class enqueues and for messages it takes from the queue,
        /// so subscribers may see a message twice.
        /// </summary>
        public event EventHandler<MessageEventArgs> MessageEvent;

        private readonly AppMessage _appMessage;
        private IMessageQueue _queue;

        public MessageServerInternal(IMessageQueueFactory messageQueueFactory, string normalQueuePath)
        {
            try
            {
                _appMessage = new AppMessage(messageQueueFactory);
                // Any failure here is only logged, which can leave _queue unassigned and make
                // later SendMessage calls fail.
                _queue = messageQueueFactory.SafeCreate(normalQueuePath);
                // Marks outgoing messages as recoverable so the queue keeps them on disk.
                _queue.DefaultPropertiesToSend.Recoverable = true;
                _queue.ReceiveCompleted += ReceiveCompletedHandler;
                _queue.BeginReceive();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "MessageServerInternal initialize error.");
            }
        }

        public void SendMessage(MessageEventArgs message)
        {
            _queue.Send(message, "SendMessage");
            // The counter goes up only after Send returns, so a failed send does not hold back
            // MessageManage.
            MessageManage.IncrementNormalMessageNum();

            MessageEvent?.Invoke(this, message);
        }

        public void SendFailedClientMessage(MessageEventArgs message)
        {
            // Uses ProcessMessage's static factory, which is set only when a ProcessMessage is
            // constructed, so one must exist before this is called.
            ProcessMessage.SendMessage(Constants.FailedToClientMsmqName, "SendFailedClientMessage", message);
        }

        /// <summary>
        /// Returning null gives the remoted object an unlimited lease, so remoting never collects
        /// it while the process runs.
        /// </summary>
        public override object InitializeLifetimeService() { return null; }

        private void ReceiveCompletedHandler(object o, IReceiveCompletedEventArgs e)
        {
            try
            {
                // Takes the queue from the event sender; the TargetTypes setting that follows lets
                // the formatter read MessageEventArgs bodies.
                _queue = (IMessageQueue)o;
                ((IXmlMessageFormatter)_queue.Formatter).TargetTypes = new[] { typeof(MessageEventArgs) };
                IMessage message = _queue.EndReceive(e.AsyncResult);
                // A null message is only warned about; the finally block still re-arms the
                // receive.
                if (message == null)
                {
                    _log.LogWarning("InternalMessageService MessageQueue  " + _queue.Path + " is Null!");
                    return;
                }

                MessageEventArgs queueMessage = (MessageEventArgs)message.Body;
                // AppMessage.SendMessage lowers the normal-message counter, pairing with the
                // increments in SendMessage and MessageManage.
                _appMessage.SendMessage(queueMessage);

                MessageEvent?.Invoke(this, queueMessage);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "InternalMessageService ReceiveCompletedHandler Error.");
            }
            finally
            {
                // Re-arming in finally keeps the listener alive after errors and early returns;
                // without it, the queue would stop being read after one message.
                _queue.BeginReceive();
            }
        }
    }

    /// <summary>
    /// Host object whose constructor starts every listener and the failed-to-client thread; Start
    /// and Stop do nothing.
    /// </summary>
    public class PELDEBEXMessageServer : MarshalByRefObject, IServerControl
    {
        private ProcessMessage _processMessageToApp;
        private ProcessMessage _processHttpMessageToApp;
        private FailedToClientMessage _failedToClientMessage;

        public PELDEBEXMessageServer(IMessageQueueFactory messageQueueFactory, IMessageProxy appServerMessage)
        {
            _processMessageToApp = new ProcessMessage(messageQueueFactory, Constants.ToAppTcpMsmqName, ServerLogName.TcpToApp, ServerType.Internal, null, null, appServerMessage);
            // The HTTP listener logs under the same TcpToApp name as the TCP listener.
            _processHttpMessageToApp = new ProcessMessage(messageQueueFactory, Constants.ToAppHttpMsmqName, ServerLogName.TcpToApp, ServerType.Internal, null, null, appServerMessage);
            _failedToClientMessage = new FailedToClientMessage(messageQueueFactory);
        }

        public override object InitializeLifetimeService() { return null; }

        public void Start() { }

        public void Stop() { }
    }

    /// <summary>
    /// Moves failed-to-client messages into the normal queue when it has none waiting.
    /// </summary>
    public class MessageManage
    {
        private static readonly ILogger _log = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        /// <summary>
        /// Counts messages put on the normal queue that AppMessage has not yet processed, shared by
        /// all threads through Interlocked.
        /// </summary>
        private static long _normalMessageNum;

        public static long NormalMessageNum { get { return Interlocked.Read(ref _normalMessageNum); } }

        public static void IncrementNormalMessageNum() { Interlocked.Increment(ref _normalMessageNum); }

        public static void DecrementNormalMessageNum() { Interlocked.Decrement(ref _normalMessageNum); }

        // Never returns.
        public MessageManage(IMessageQueueFactory messageQueueFactory, string normalQueueName, string failedQueueName)
        {
            IMessageQueue normalQueue = messageQueueFactory.SafeCreate(normalQueueName);
            IMessageQueue failedQueue = messageQueueFactory.SafeCreate(failedQueueName);
            ((IXmlMessageFormatter)failedQueue.Formatter).TargetTypes = new[] { typeof(MessageEventArgs) };
            // Runs for the life of the thread; errors are logged and the loop continues with the
            // next message.
            while (true)
            {
                try
                {
                    // Calling EndReceive straight after BeginReceive blocks until a failed message
                    // arrives.
                    IMessage message = failedQueue.EndReceive(failedQueue.BeginReceive());
                    while (NormalMessageNum > 0) Thread.Sleep(100);
                    normalQueue.Send(message.Body, "FailedToClientMessage");
                    // Counts the requeued message so the next failed message waits for this one
                    // too.
                    IncrementNormalMessageNum();
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "MessageManage error.");
                }
            }
        }
    }

    public class ProcessMessage
    {
        private static readonly ILogger _log = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        /// <summary>
        /// Static and overwritten by each constructor, so the static SendMessage uses whichever
        /// factory was supplied last.
        /// </summary>
        private static IMessageQueueFactory _messageQueueFactory;

        private readonly ServerLogName _logName;
        private readonly IMessageProxy _appServerMessage;
        private readonly IMessageQueue _queue;

        public ProcessMessage(IMessageQueueFactory messageQueueFactory, string queueName, ServerLogName logName, ServerType serverType, IMessageProxy firstMessageProxy, IMessageProxy secondMessageProxy, IMessageProxy appServerMessage)
        {
            _messageQueueFactory = messageQueueFactory;
            _logName = logName;
            _appServerMessage = appServerMessage;
            _queue = messageQueueFactory.SafeCreate(queueName);
            ((IXmlMessageFormatter)_queue.Formatter).TargetTypes = new[] { typeof(MessageEventArgs) };
            _queue.ReceiveCompleted += ReceiveCompletedHandler;
            _queue.BeginReceive();
        }

        /// <summary>
        /// Opens the named queue, sends with the given label and closes it in finally, so no handle
        /// outlives the call.
        /// </summary>
        public static void SendMessage(string queueName, string label, object message)
        {
            IMessageQueue messageQueue = _messageQueueFactory.SafeCreate(queueName);
            try
            {
                messageQueue.Send(message, label);
            }
            finally
            {
                messageQueue.Close();
            }
        }

        private void ReceiveCompletedHandler(object o, IReceiveCompletedEventArgs e)
        {
            // Stays null if EndReceive or the cast fails; only a decoded message is parked on the
            // failed-to-app queue.
            MessageEventArgs message = null;
            try
            {
                message = (MessageEventArgs)_queue.EndReceive(e.AsyncResult).Body;
                _appServerMessage.SendMessage(message);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "{LogName}: SendMessage to App Error.", _logName);
                // A throw from this re-send leaves the catch block, but the finally below still
                // runs.
                if (message != null) SendMessage(Constants.FailedToAppMsmqName, "FailedToApp", message);
            }
            finally
            {
                // Re-arms the receive whether forwarding succeeded or failed, so one bad message
                // does not stop the listener.
                _queue.BeginReceive();
            }
        }
    }
}
