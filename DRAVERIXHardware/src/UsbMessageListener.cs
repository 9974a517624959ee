using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DRAVERIX.Hardware
{
    /// <summary>
    /// Provides a listener mechanism that can wait on a specific USB message to arrive.
    /// </summary>        
    public sealed class UsbMessageListener
    {
        /// <summary>
        /// Gets or sets the synchronization root.
        /// </summary>
        private object syncRoot;

        /// <summary>
        /// List of all filters.
        /// </summary>
        private List<UsbMessageListenerFilter> filters;

        /// <summary>
        /// Used to implement waiting and associated unblocking.
        /// </summary>
        private ManualResetEvent resetEvent;

        /// <summary>
        /// Collects all messages that match.
        /// </summary>
        private List<UsbMessage> messages;

        /// <summary>
        /// What type of wait.
        /// </summary>
        private ListenerWaitType waitType;

        /// <summary>
        /// Gets a value indicating whether this <see cref="UsbMessageListener"/> is signaled.
        /// </summary>
        /// <value><c>true</c> if signaled; otherwise, <c>false</c>.</value>
        public bool Signaled
        {
            get
            {
                // A zero timeout checks the state without blocking.
                return this.resetEvent.WaitOne(0);
            }
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="UsbMessageListener"/> class.
        /// </summary>
        /// <param name="waitType">Type of the wait.</param>
        public UsbMessageListener(ListenerWaitType waitType)
        {
            this.syncRoot = new object();
            this.resetEvent = new ManualResetEvent(false);
            this.filters = new List<UsbMessageListenerFilter>();
            this.messages = new List<UsbMessage>();
            this.waitType = waitType;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UsbMessageListener"/> class.
        /// </summary>
        /// <param name="waitType">Type of the wait.</param>
        /// <param name="command">Int command.</param>
        public UsbMessageListener(ListenerWaitType waitType, int command)
            : this(waitType)
        {
            this.AddFilter(command);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UsbMessageListener"/> class.
        /// </summary>
        /// <param name="waitType">Type of the wait.</param>
        /// <param name="routing">Routing.</param>
        public UsbMessageListener(ListenerWaitType waitType, short routing)
            : this(waitType)
        {
            this.AddFilter(routing);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UsbMessageListener"/> class.
        /// </summary>
        /// <param name="waitType">Type of the wait.</param>
        /// <param name="routing">Routing</param>
        /// <param name="command">Int Command</param>
        public UsbMessageListener(ListenerWaitType waitType, short routing, int command)
            : this(waitType)
        {
            this.AddFilter(routing, command);
        }

        /// <summary>
        /// Adds an UsbMessageListenerFilter to the list based on routing
        /// </summary>
        /// <param name="routing">filter routing</param> 
        public void AddFilter(short routing)
        {
            lock (this.syncRoot)
            {
                this.filters.Add(new UsbMessageListenerFilter(routing));
            }
        }

        /// <summary>
        /// Adds an UsbMessageListenerFilter to the list based on the command
        /// </summary>
        /// <param name="command">filter command</param> 
        public void AddFilter(int command)
            {
            lock (this.syncRoot)
            {
                this.filters.Add(new UsbMessageListenerFilter(command));
            }
        }

        /// <summary>
        /// Adds an UsbMessageListenerFilter to the list based on routing and command
        /// </summary>
        /// <param name="routing">filter routing</param> 
        /// <param name="command">filter command</param> 
        public void AddFilter(short routing, int command)
        {
            lock (this.syncRoot)
            {
                this.filters.Add(new UsbMessageListenerFilter(routing, command));
            }
        }

        /// <summary>
        /// Processes the specified messages.
        /// </summary>
        /// <param name="messages">The messages.</param>
        public void Process(UsbMessage[] messages)
        {
            var hit = false;

            lock (this.syncRoot)
            {
                // Every message is offered to every filter; a message hit by two filters is stored
                // twice.
                foreach (var filter in this.filters)
                {
                    foreach (var msg in messages)
                    {
                        if (filter.Process(msg))
                        {
                            filter.ProcessHit = true;
                            // Matches pile up across Process calls until Reset clears them.
                            this.messages.Add(msg);
                        }
                    }
                }

                // Eval wait type.
                switch (this.waitType)
                {
                    // One signals when any filter has matched since the last Reset.
                    case ListenerWaitType.One:
                        hit = this.filters.Any(f => f.ProcessHit);
                        break;
                    // All waits until every filter has matched; with no filters All is true and
                    // the listener signals on any Process call.
                    case ListenerWaitType.All:
                        hit = this.filters.All(f => f.ProcessHit);
                        break;
                }
            }

            if (hit)
            {
                // Signal is raised outside the lock so woken waiters can take the lock without
                // contending with this thread.
                this.Signal();
            }
        }

        /// <summary>
        /// Signals the specified message.
        /// </summary>
        private void Signal()
        {
            this.resetEvent.Set();
        }

        /// <summary>
        /// Resets this listener.
        /// </summary>
        public void Reset()
        {
            lock (this.syncRoot)
            {
                // The event, the filter flags and the matches are reset together under the lock, so
                // Process cannot see a half-reset listener.
                this.resetEvent.Reset();
                this.messages.Clear();
                foreach (var filter in this.filters)
                {
                    filter.ProcessHit = false;
                }
            }
        }

        /// <summary>
        /// Waits for the message.
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        /// <returns>The message or null object, if no message has arrived in time.</returns>
        public UsbMessage WaitOne(int timeout)
        {
            if (this.resetEvent.WaitOne(timeout))
            {
                lock (this.syncRoot)
                {
                    // Returns the oldest match since the last Reset.
                    return this.messages.FirstOrDefault();
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Waits for all messages.
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        /// <returns>Messages or null object, if no messages has arrived in time.</returns>
        public UsbMessage[] WaitAll(int timeout)
        {
            if (this.resetEvent.WaitOne(timeout))
            {
                lock (this.syncRoot)
                {
                    // A copy is returned so later Process calls do not change what the caller
                    // holds.
                    return this.messages.ToArray();
                }
            }
            else
            {
                return null;
            }
        }
    }
}
