using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

namespace SBACipollaSrvHost
{
    /// <summary>
    /// For Mono only. Its WCF reads a service's duplex session in two places at once: the
    /// dispatcher loop, and a two-way callback (ICipollaRootCallback.GetPolicy) waiting for its
    /// reply. The loop takes the reply and rejects it ("DispatchOperation '*' ... requires
    /// Invoker"), and the callback times out. This element gives each accepted session one reader
    /// that hands replies (messages with RelatesTo) to the waiting callback, in the order the
    /// callbacks were sent, and every other message to the dispatcher.
    /// </summary>
    public class CallbackReplyBindingElement : BindingElement
    {
        public override BindingElement Clone()
        {
            return new CallbackReplyBindingElement();
        }

        public override T GetProperty<T>(BindingContext context)
        {
            return context.GetInnerProperty<T>();
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            IChannelListener<TChannel> inner = context.BuildInnerChannelListener<TChannel>();
            if (typeof(TChannel) != typeof(IDuplexSessionChannel))
            {
                return inner;
            }
            return (IChannelListener<TChannel>)new Listener((IChannelListener<IDuplexSessionChannel>)inner);
        }

        private class Listener : ChannelListenerBase<IDuplexSessionChannel>
        {
            private readonly IChannelListener<IDuplexSessionChannel> _inner;

            public Listener(IChannelListener<IDuplexSessionChannel> inner)
            {
                _inner = inner;
            }

            public override Uri Uri { get { return _inner.Uri; } }
            public override T GetProperty<T>() { return _inner.GetProperty<T>(); }

            private IDuplexSessionChannel Wrap(IDuplexSessionChannel channel)
            {
                return channel == null ? null : new Channel(this, channel);
            }

            protected override IDuplexSessionChannel OnAcceptChannel(TimeSpan timeout) { return Wrap(_inner.AcceptChannel(timeout)); }
            protected override IAsyncResult OnBeginAcceptChannel(TimeSpan timeout, AsyncCallback callback, object state) { return _inner.BeginAcceptChannel(timeout, callback, state); }
            protected override IDuplexSessionChannel OnEndAcceptChannel(IAsyncResult result) { return Wrap(_inner.EndAcceptChannel(result)); }
            protected override bool OnWaitForChannel(TimeSpan timeout) { return _inner.WaitForChannel(timeout); }
            protected override IAsyncResult OnBeginWaitForChannel(TimeSpan timeout, AsyncCallback callback, object state) { return _inner.BeginWaitForChannel(timeout, callback, state); }
            protected override bool OnEndWaitForChannel(IAsyncResult result) { return _inner.EndWaitForChannel(result); }
            protected override void OnOpen(TimeSpan timeout) { _inner.Open(timeout); }
            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { return _inner.BeginOpen(timeout, callback, state); }
            protected override void OnEndOpen(IAsyncResult result) { _inner.EndOpen(result); }
            protected override void OnClose(TimeSpan timeout) { _inner.Close(timeout); }
            protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) { return _inner.BeginClose(timeout, callback, state); }
            protected override void OnEndClose(IAsyncResult result) { _inner.EndClose(result); }
            protected override void OnAbort() { _inner.Abort(); }
        }

        private class Channel : ChannelBase, IDuplexSessionChannel
        {
            private delegate bool TryReceiveHandler(TimeSpan timeout, out Message message);

            private readonly IDuplexSessionChannel _inner;
            private readonly BlockingCollection<Message> _requests = new BlockingCollection<Message>();
            private readonly BlockingCollection<Message> _replies = new BlockingCollection<Message>();
            private readonly TryReceiveHandler _tryReceive;
            private readonly Action<TimeSpan> _open;

            public Channel(ChannelManagerBase manager, IDuplexSessionChannel inner) : base(manager)
            {
                _inner = inner;
                _tryReceive = TryReceive;
                _open = OnOpen;
            }

            /// <summary>
            /// The one reader of the session. When the session ends, the dispatcher gets no more
            /// messages (and closes the channel) and a waiting callback gets a CommunicationException.
            /// The longest wait that the transport accepts stands for the binding's endless one.
            /// </summary>
            private void Pump()
            {
                try
                {
                    Message message;
                    while (_inner.TryReceive(TimeSpan.FromMilliseconds(int.MaxValue), out message) && message != null)
                    {
                        (message.Headers.RelatesTo != null ? _replies : _requests).Add(message);
                    }
                }
                catch (Exception)
                {
                }
                _requests.CompleteAdding();
                _replies.CompleteAdding();
            }

            private static int Milliseconds(TimeSpan timeout)
            {
                return timeout.TotalMilliseconds >= int.MaxValue ? Timeout.Infinite : (int)timeout.TotalMilliseconds;
            }

            public bool TryReceive(TimeSpan timeout, out Message message)
            {
                return _requests.TryTake(out message, Milliseconds(timeout));
            }

            public IAsyncResult BeginTryReceive(TimeSpan timeout, AsyncCallback callback, object state)
            {
                Message message;
                return _tryReceive.BeginInvoke(timeout, out message, callback, state);
            }

            public bool EndTryReceive(IAsyncResult result, out Message message)
            {
                return _tryReceive.EndInvoke(out message, result);
            }

            /// <summary>
            /// Called only by a callback proxy, right after it sent its request.
            /// </summary>
            public Message Receive(TimeSpan timeout)
            {
                Message message;
                if (_replies.TryTake(out message, Milliseconds(timeout)))
                {
                    return message;
                }
                if (_replies.IsCompleted)
                {
                    throw new CommunicationException("The session ended before the reply arrived.");
                }
                throw new TimeoutException();
            }

            /// <summary>
            /// Once the peer has gone, sending fails at once, as on a closed session channel of .NET.
            /// </summary>
            public void Send(Message message, TimeSpan timeout)
            {
                if (_requests.IsAddingCompleted)
                {
                    throw new CommunicationObjectAbortedException("The session has ended.");
                }
                _inner.Send(message, timeout);
            }

            public Message Receive() { return Receive(DefaultReceiveTimeout); }
            public IDuplexSession Session { get { return _inner.Session; } }
            public EndpointAddress LocalAddress { get { return _inner.LocalAddress; } }
            public EndpointAddress RemoteAddress { get { return _inner.RemoteAddress; } }
            public Uri Via { get { return _inner.Via; } }
            public void Send(Message message) { Send(message, DefaultSendTimeout); }
            public IAsyncResult BeginSend(Message message, AsyncCallback callback, object state) { return _inner.BeginSend(message, callback, state); }
            public IAsyncResult BeginSend(Message message, TimeSpan timeout, AsyncCallback callback, object state) { return _inner.BeginSend(message, timeout, callback, state); }
            public void EndSend(IAsyncResult result) { _inner.EndSend(result); }
            public override T GetProperty<T>() { return _inner.GetProperty<T>(); }

            public IAsyncResult BeginReceive(AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public IAsyncResult BeginReceive(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public Message EndReceive(IAsyncResult result) { throw new NotSupportedException(); }
            public bool WaitForMessage(TimeSpan timeout) { throw new NotSupportedException(); }
            public IAsyncResult BeginWaitForMessage(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public bool EndWaitForMessage(IAsyncResult result) { throw new NotSupportedException(); }

            protected override void OnOpen(TimeSpan timeout)
            {
                if (_inner.State == CommunicationState.Created)
                {
                    _inner.Open(timeout);
                }
                new Thread(Pump) { IsBackground = true }.Start();
            }

            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { return _open.BeginInvoke(timeout, callback, state); }
            protected override void OnEndOpen(IAsyncResult result) { _open.EndInvoke(result); }
            protected override void OnClose(TimeSpan timeout) { _inner.Close(timeout); }
            protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) { return _inner.BeginClose(timeout, callback, state); }
            protected override void OnEndClose(IAsyncResult result) { _inner.EndClose(result); }
            protected override void OnAbort() { _inner.Abort(); }
        }
    }
}
