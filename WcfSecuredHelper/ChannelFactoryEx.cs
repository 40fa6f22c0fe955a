using System;
using System.ServiceModel;

namespace WcfSecuredHelper
{
    /// <summary>
    /// Wraps a duplex channel factory; once secured, its channels only reach a service on this
    /// machine.
    /// </summary>
    public class ChannelFactoryEx<T>
    {
        private readonly DuplexChannelFactory<T> _factory;
        private bool _localOnly;

        public ChannelFactoryEx(DuplexChannelFactory<T> factory)
        {
            _factory = factory;
        }

        public void AddSecureWcfBehaviour()
        {
            _localOnly = true;
        }

        /// <summary>
        /// Refuses an address that is not a loopback address before any connection is made.
        /// </summary>
        public ChannelEx<T> CreateChannelEx()
        {
            if (_localOnly && !_factory.Endpoint.Address.Uri.IsLoopback)
            {
                throw new InvalidOperationException("Not a local endpoint: " + _factory.Endpoint.Address.Uri);
            }
            return new ChannelEx<T>(_factory.CreateChannel());
        }
    }

    public class ChannelEx<T>
    {
        public ChannelEx(T channel)
        {
            Channel = channel;
        }

        public T Channel { get; private set; }
    }
}
