/*
 * Bridges a COM client to a WCF duplex service: the client's calls are forwarded to the service
 * proxy, and the service's callbacks are passed on to the client's callback object. A client first
 * hands over its callback with SetCallback, then calls RegisterSBAStub, which builds the channel
 * with this object as the callback receiver and registers under the given name. SetPolicy,
 * AskForInitialStatus and SendCommand go to the proxy only while one exists and are otherwise
 * dropped. The stored component name acts as the stay-connected flag: while it is set, a failed
 * registration or a faulted channel leads to another registration, and UnregisterSBAStub clears
 * it. Exceptions in these paths are logged and never reach the COM caller.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.IO;
using log4net;
using EPNetUtils.Helper.Log;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using CipollaServiceLibrary;
using WcfSecuredHelper;
using System.Xml;


namespace SBAStub
{
    /// <summary>
    /// An IUnknown-only interface has no IDispatch, so clients bind through the vtable; the order
    /// of these methods is the slot order, and reordering them breaks compiled clients.
    /// </summary>
    [Guid("2fcb81bc-9ab2-11e6-915b-7446a0aeac11")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISBAStub
    {
        void SetCallback(ISBAStubCallback clbk);
        string GetMessageType(string message_xml);
        void RegisterSBAStub(string ComponentUniqName);
        void UnregisterSBAStub();
        void SetPolicy(int PolicyID, string PolicyData, string PolicyMetaData);
        void AskForInitialStatus();
        void SendCommand(string CommandXML);
    }

    /// <summary>
    /// Implemented by the COM client and handed in through SetCallback; as with ISBAStub, the
    /// method order fixes the vtable layout.
    /// </summary>
    [Guid("312c1e5e-9ab2-11e6-a7bf-7446a0aeac11")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISBAStubCallback
    {
        
        void OnBladeConnected(int BladeID);
        /// <summary>
        /// Both strings are ref, so whatever the client writes into them passes back through
        /// SBAStub.GetPolicy to the service.
        /// </summary>
        int GetPolicy(int PolicyID, ref string policyData,ref string policyMetaData);
        void OnStatusReceived(string StatusXML);
        
    }



    /// <summary>
    /// With ClassInterfaceType.None, COM sees only the declared interfaces. Reentrant lets the
    /// service call back while an outbound call is still pending, and with
    /// UseSynchronizationContext false those callbacks run on WCF threads rather than a captured
    /// context.
    /// </summary>
    [ComVisible(true)]
    [Guid("8ca5c169-51f2-4055-87d7-1754deec527c")]
    [ClassInterface(ClassInterfaceType.None)]
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant, UseSynchronizationContext = false)]
    public class SBAStub : ISBAStub, ICipollaRootCallback
    {
        /// <summary>
        /// Null until SetCallback is called; service notifications that arrive before then are
        /// logged and dropped.
        /// </summary>
        private ISBAStubCallback _callback;
        /// <summary>
        /// Null until SetUpWCFConnection succeeds and again after UnregisterSBAStub; every
        /// forwarding method checks it.
        /// </summary>
        private ICipollaRoot _proxy;

        private static readonly ILog LOG;
        /// <summary>
        /// Kept non-null only while the stub should stay registered; the retry thread and
        /// channel_Faulted check it before reconnecting.
        /// </summary>
        private string _componentUniqName;

        // configure the logger instance
        static SBAStub()
        {
            // The config file is found next to the assembly, not in the working directory, which
            // belongs to whatever process hosts the COM object.
            string currentDir =  Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string logConfigName = Path.Combine(currentDir, "SBAStub.log.xml");
            Loghelper.CreateInstance(logConfigName);

            // The static constructor runs before any instance exists, so LOG is ready for the
            // constructor's first message.
            LOG = Loghelper.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        }

        public SBAStub()
        {
            LOG.InfoFormat("########## SBAStub Created ########## in Process {0} PID={1} ##########",Process.GetCurrentProcess().ProcessName,Process.GetCurrentProcess().Id);       
        }

        /// <summary>
        /// Each call builds a new channel. If any step throws, the error is logged and _proxy keeps
        /// its previous value, which on a first registration is null.
        /// </summary>
        private void SetUpWCFConnection()
        {
            try
            {
                EndpointAddress adrs = new EndpointAddress(CipollaDefs.Address("CipollaRoot"));
                Binding binding = CipollaDefs.CreateBinding();


                // Wrapping this object makes it the receiver for the service's
                // ICipollaRootCallback calls.
                var callbackInstance = new InstanceContext(this);

                DuplexChannelFactory<ICipollaRoot> factory = new DuplexChannelFactory<ICipollaRoot>(callbackInstance, binding, adrs);
                var channelFactoryEx = new ChannelFactoryEx<ICipollaRoot>(factory);
                channelFactoryEx.AddSecureWcfBehaviour();
                _proxy = channelFactoryEx.CreateChannelEx().Channel;

            }
            catch (System.Exception x)
            {
                LOG.Error(x);
            }
        }

        public void SetCallback(ISBAStubCallback clbk)
        {
            _callback = clbk;
        }

        /// <summary>
        /// Returns the qualified name of the first element, usually the root. For example, an xml
        /// declaration followed by &lt;Status a='1'&gt;&lt;x/&gt;&lt;/Status&gt; gives "Status",
        /// and a prefixed root gives "ns:Status". The result is null if no element occurs.
        /// Malformed XML before the first element throws XmlException to the caller, since nothing
        /// here catches it.
        /// </summary>
        public string GetMessageType(string message_xml)
        {
            using (XmlReader reader = XmlReader.Create(new StringReader(message_xml)))
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        return reader.Name;
                    }
                }
            }
            return null;

        }

        /// <summary>
        /// The name is stored before connecting so that the retry thread and the fault handler can
        /// register again with it.
        /// </summary>
        public void RegisterSBAStub(string ComponentUniqName)
        {
            LOG.DebugFormat("Enter, ComponentUniqName={0}", ComponentUniqName);
            _componentUniqName = ComponentUniqName;

            SetUpWCFConnection();


            try
            {
                if (_proxy != null)
                {
                    _proxy.RegisterSBAStub(ComponentUniqName);

                }
                // Not reached when the registration call above throws, so Faulted is hooked only
                // after a successful registration. If _proxy is null the cast yields null and no
                // handler is attached.
                IChannel channel = _proxy as IChannel;
                if (channel!=null)
                {
                    // After this, a fault on the channel triggers a fresh registration through
                    // channel_Faulted.
                    channel.Faulted+=channel_Faulted;
                }

            }
            catch (System.Exception x)
            {
                LOG.Error(x.Message);
                // Retries on a new thread after ten seconds so the COM caller is not blocked. A
                // retry pending after UnregisterSBAStub, which clears _componentUniqName, does
                // nothing. There is no retry limit: each failure starts another thread.
                var thread = new Thread((object input) =>
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(10));
                        if (_componentUniqName != null)
                            RegisterSBAStub(_componentUniqName);
                    }
                );
                thread.Start();
            }
            LOG.DebugFormat("Exit, ComponentUniqName={0}", ComponentUniqName);
        }

        public void UnregisterSBAStub()
        {
            LOG.Debug("Enter");
            
            // Clearing the name first means a fault caused by the teardown below, or a retry that
            // is still pending, will not reconnect.
            _componentUniqName = null;
            IChannel channel = _proxy as IChannel;
            if (channel != null)
            {
                channel.Faulted -= channel_Faulted;
            }

            try
            {
                if (_proxy != null)
                {
                    _proxy.UnregisterSBAStub();
               }
                if (channel != null)
                {
                    // Abort drops the channel at once, without the graceful handshake that Close
                    // would attempt.
                    channel.Abort();
                }
               _proxy = null;
            }
            catch (System.Exception x)
            {
                LOG.Error(x);
            }
            LOG.Debug("Exit");
            
        }

        /// <summary>
        /// Runs on the thread that raises the fault. RegisterSBAStub then builds a completely new
        /// channel, since a faulted WCF channel cannot be reused.
        /// </summary>
        void channel_Faulted(object sender, EventArgs e)
        {
            LOG.WarnFormat("channel_Faulted");
            if (!(_componentUniqName == null))
            {
                LOG.WarnFormat("Reconnecting.... {0}", e);
                RegisterSBAStub(_componentUniqName);
            }
        }


        /// <summary>
        /// Forwarded only while registered; if not, the policy is silently skipped.
        /// </summary>
        public void SetPolicy(int PolicyID, string PolicyData, string PolicyMetaData)
        {
            LOG.DebugFormat("Enter, PolicyID={0}", PolicyID);
            try
            {
                if (_proxy != null)
                {
                    _proxy.SetPolicy(PolicyID,PolicyData,PolicyMetaData);

                }
            }
            catch (System.Exception x)
            {
                LOG.Error(x);
            }
            LOG.DebugFormat("Exit, PolicyID={0}", PolicyID);
        }
        public void AskForInitialStatus()
        {
            LOG.Debug("Enter");
            try
            {
                if (_proxy != null)
                {
                    _proxy.AskForInitialStatus();
                }
            }
            catch (System.Exception x)
            {
                LOG.Error(x);
            }
            LOG.Debug("Exit");
        }

        /// <summary>
        /// The whole CommandXML is written to the debug log on entry.
        /// </summary>
        public void SendCommand(string CommandXML)
        {
            LOG.DebugFormat("Enter {0}", CommandXML);
            try
            {
                if (_proxy != null)
                {
                    _proxy.SendCommand(CommandXML);
                }
            }
            catch (System.Exception x)
            {
                LOG.Error(x);
            }
            LOG.Debug("Exit");
        }




        /// <summary>
        /// Called by the service through the duplex channel and relayed to the COM client; a client
        /// exception is logged and not returned to the service.
        /// </summary>
        public void OnBladeConnected(int BladeID)
        {
            LOG.DebugFormat("Enter, BladeID={0}",BladeID);
            try
            {
                if (_callback != null)
                {
                    _callback.OnBladeConnected(BladeID);

                }
            }
            catch (System.Exception x)
            {
                LOG.Error(x);
            }
            LOG.DebugFormat("Exit , BladeID={0}",BladeID);
        }

        /// <summary>
        /// Returns the client's value unchanged. It returns 0 when no callback is set or the client
        /// throws, so the service cannot tell those cases apart from a client that returns 0.
        /// </summary>
        public int GetPolicy(int PolicyID, ref string policyData, ref string policyMetaData)
        {
            LOG.DebugFormat("Enter, PolicyID={0}", PolicyID);

            try
            {
                if (_callback != null)
                {
                    int retval = _callback.GetPolicy(PolicyID, ref policyData,ref policyMetaData);
                    LOG.InfoFormat("Exit, PolicyID={0} retval={1}", PolicyID, retval);
                    return retval;
                }
            }
            catch (System.Exception x)
            {
                LOG.Error(x);
            }
            LOG.DebugFormat("Exit, PolicyID={0} retval={1}", PolicyID,0);
            return 0;

        }

        /// <summary>
        /// Relays the service's status XML to the client unchanged and logs the full text on entry.
        /// </summary>
        public void OnStatusReceived(string StatusXML)
        {
            LOG.DebugFormat("Enter {0}", StatusXML);
            try
            {
                if (_callback != null)
                {
                    _callback.OnStatusReceived(StatusXML);
                }
            }
            catch (System.Exception x)
            {
                LOG.Error(x);
            }
            LOG.Debug("Exit");
        }


    }
}
