/*
 * Abstract base for push channels. Subclasses implement connecting, acknowledging, result
 * reporting and heartbeats, while this class owns the four events and raises them. Each Fire
 * method invokes subscribers on the caller's thread. Each Async variant checks for subscribers and
 * then queues the matching Fire call on the thread pool. That call checks again before invoking,
 * so a handler removed in the meantime is not called, and the caller never waits for handlers.
 */
using log4net;
using QuaneVex.Interfaces.Communicator;
using System;

namespace QuaneVex.Client.Communicator.Push
{
    public abstract class IPush
    {
        public event PushEventHandler<System.Exception> onError;

        public event PushEventHandler<System.Exception> onAuthError;

        public event PushEventHandler<Message> onMessage;

        public event PushEventHandler<bool> onAuth;   

        public abstract void connect(PushConnectionInfo pcn, IRequestDispatcher dispatcher);
        
        public abstract bool IsConnected();
            
        public abstract void disconnect();

        public abstract void remoteResult(String messageId, String senderId, bool success, String msg, String data);

        public abstract void ack(String messageId, String senderId);

		public abstract void heartbeat(String containerId);
        
        public void FireErrorEvent(Object sender, System.Exception e)
        {
            // Invoking an event with no handlers attached would throw NullReferenceException, so
            // raising is skipped then.
            if (onError != null)
            {
                onError(sender, e);
            }
        }

        public void FireAuthErrorEvent(Object sender, System.Exception e)
        {
            if (onAuthError != null)
            {
                onAuthError(sender, e);
            }
        }

        public void FireMessageEvent(Object sender, Message msg)
        {
            if (onMessage != null)
            {
                onMessage(sender, msg);
            }
        }

        public void FireAuthEvent(Object sender, bool e)
        {
            if (onAuth != null)
            {
                onAuth(sender, e);
            }
        }

        public void FireErrorEventAsync(Object sender, Exception e)
        {
            if (onError != null)
            {
                // Handlers run on a pool thread, so two queued events are not guaranteed to arrive
                // in the order they were fired.
                System.Threading.ThreadPool.QueueUserWorkItem(stateInfo =>
                {
                    FireErrorEvent(sender, e);
                });
            }
        }

        public void FireAuthErrorEventAsync(Object sender, Exception e)
        {
            if (onAuthError != null)
            {
                System.Threading.ThreadPool.QueueUserWorkItem(stateInfo =>
                {
                    FireAuthErrorEvent(sender, e);
                });
            }
        }

        public void FireMessageEventAsync(Object sender, Message msg)
        {
            if (onMessage != null)
            {
                System.Threading.ThreadPool.QueueUserWorkItem(stateInfo =>
                {
                    FireMessageEvent(sender, msg);
                });
            }
        }

        public void FireAuthEventAsync(Object sender, bool e)
        {
            if (onAuth != null)
            {
                System.Threading.ThreadPool.QueueUserWorkItem(stateInfo =>
                {
                    FireAuthEvent(sender, e);
                });
            }
        }
    }
}
