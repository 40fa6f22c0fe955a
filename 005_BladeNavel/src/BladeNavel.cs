/*
 * Bridges a COM client and a WCF duplex service: the client calls in through IBladeNavel, and the
 * service's callbacks are passed on to the IBladeNavelCallback given to SetCallback. RegisterBlade
 * builds a channel, registers the blade ID and keeps that ID, so a failed registration or a
 * faulted channel leads to a fresh connection. UnregisterBlade clears the ID to stop those
 * reconnects. The proxy and the stored ID are shared between the caller's thread, the retry
 * threads and WCF's callback threads. Each call to the service or to the callback logs and
 * swallows its exceptions.
 */
using System;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using CipollaServiceLibrary;
using EPNetUtils.Helper.Log;
using log4net;
using WcfSecuredHelper;
using System.Threading;
using System.Xml;




namespace BladeNavel
{
    [Guid("76d32b7c-79fa-4bde-a35f-a6baf37d119e")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBladeNavel
    {
        void SetCallback(IBladeNavelCallback clbk);
        void RegisterBlade(int BladeID);
        void UnregisterBlade();
        int GetPolicy(int BladeID, ref string policyData, ref string policyMetaData);
        void SendStatus(string StatusXML);
        string GetMessageType(string message_xml);
    }



    [Guid("2640680e-622f-42b6-8557-4bccda857abe")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBladeNavelCallback
    {
        void SetPolicy(int PolicyID, string policyData, string policyMetaData);
        void OnAskingForInitialStatus();
        void OnCommandReceived(string CommandXML);
        void OnIncidentReported(string IncidentXML);
    };




    /// <summary>
    /// Reentrant lets the service call back into this object while an outgoing call on the same
    /// channel is still in progress. With UseSynchronizationContext off, callbacks run on WCF
    /// threads rather than a captured context such as a UI thread.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode=ConcurrencyMode.Reentrant, UseSynchronizationContext=false)]
    [Guid("8DD79A6C-6594-45A4-BBB3-E03F4D6A437F")]
    [ClassInterface(ClassInterfaceType.None)]
    public class BladeNavel : IBladeNavel,ICipollaCallback
    {
        private ICipolla _proxy = null;
        /// <summary>
        /// Null until SetCallback is called; until then every callback from the service is logged
        /// and dropped.
        /// </summary>
        private IBladeNavelCallback _callback = null;
        private static readonly ILog LOG;

        /// <summary>
        /// Runs once per process before the first instance is created. Logging is configured from
        /// BladeNavel.log.xml beside this assembly only if no Loghelper instance exists yet, so an
        /// instance created earlier in the process is reused as it is.
        /// </summary>
        static BladeNavel()
        {
            string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string logFilename    = Path.Combine(assemblyFolder, @"BladeNavel.log.xml");
            if (!Loghelper.HasInstance())
                Loghelper.CreateInstance(logFilename);
            LOG                   = Loghelper.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }


        /// <summary>
        /// Holds the ID for as long as the blade should stay registered; null means unregistered.
        /// The retry thread and channel_Faulted both check it before reconnecting.
        /// </summary>
        private int? _registerBladeID = null;

        public BladeNavel()
        {
            LOG.InfoFormat("########## BladeNavel Created ########## in Process {0} PID={1} ##########", Process.GetCurrentProcess().ProcessName, Process.GetCurrentProcess().Id);
        }



        /// <summary>
        /// If any step throws, the error is only logged and _proxy keeps whatever value it held
        /// before.
        /// </summary>
        private void SetUpWCFConnection()
        {
            try {
                EndpointAddress        endpointAddress        = new EndpointAddress(CipollaDefs.Address("Cipolla"));
                Binding                binding                = CipollaDefs.CreateBinding();
                // Wrapping this object makes it the receiver of the service's callbacks
                // (SetPolicy, OnCommandReceived and the rest).
                InstanceContext        instanceContext        = new InstanceContext(this);
                DuplexChannelFactory<ICipolla> duplexChannelFactory = new DuplexChannelFactory<ICipolla>(instanceContext, binding, endpointAddress);
                ChannelFactoryEx<ICipolla> channelFactoryEx        = new ChannelFactoryEx<ICipolla>(duplexChannelFactory);
                channelFactoryEx.AddSecureWcfBehaviour();
                _proxy = channelFactoryEx.CreateChannelEx().Channel;
            } catch (System.Exception ex) {
                LOG.Error(ex);
            }
        }

        public void SetCallback(IBladeNavelCallback clbk)
        {
            _callback    = clbk;
        }

        public void RegisterBlade(int BladeID)
        {
            LOG.DebugFormat("Enter, BladeID={0}", BladeID);
            _registerBladeID = BladeID;    // register for reconnecting.
            SetUpWCFConnection();

            try {
                if (_proxy!=null) {
                    _proxy.RegisterBlade(BladeID);
                }
                // A WCF channel proxy also implements IChannel, which is how the Faulted event is
                // reached.
                var channel = (_proxy as IChannel);
                // Handling for fault occurred in WCF Service.
                if (channel!=null) {
                    channel.Faulted += new EventHandler(channel_Faulted);
                }
            } catch (System.Exception exc) {
                LOG.Error(exc.Message);
                // After any failure, retries every 10 seconds on a new thread until a registration
                // succeeds or the blade is unregistered. Each attempt builds a new connection.
                new Thread((_) => {
                    Thread.Sleep(TimeSpan.FromSeconds(10)); // 次の接続をするまで10sスリープする.
                    // Nullable comparison: if UnregisterBlade has set the ID to null, or a newer
                    // RegisterBlade stored a different ID, the thread ends without retrying. For
                    // example, RegisterBlade(3) fails, then RegisterBlade(5) is called within 10
                    // seconds; the thread for 3 sees 5 and stops.
                    if (_registerBladeID == BladeID)
                        RegisterBlade(BladeID);                 // 再接続はThreadを作りその中で行う. この関数の終了を遅らせないため.
                }).Start();
            }
            LOG.DebugFormat("Exit, BladeID={0}", BladeID);
        }

        public void UnregisterBlade()
        {
            LOG.Debug("Enter");
            // Cleared first so that a pending retry thread or a later Faulted event sees null and
            // does not reconnect.
            _registerBladeID   = null;
            var channel        = (_proxy as IChannel);
            // Removing with a new delegate works because delegates that share a target and method
            // compare equal.
            if (channel!=null) {
                // Remove from this event handlers
                channel.Faulted -= new EventHandler(channel_Faulted);
            }

            try {
                if (_proxy!=null) {
                    _proxy.UnregisterBlade();
                }
                // Abort tears the channel down at once without waiting for outstanding work, as
                // Close would.
                if (channel!=null) {
                    // Close
                    channel.Abort();
                }
                _proxy = null; 
            } catch (System.Exception ex) {
                LOG.Error(ex);
            }
            LOG.Debug( "Exit");
        }

        /// <summary>
        /// Re-registering builds a new channel and attaches this handler to it, so reconnection
        /// keeps working after each fault.
        /// </summary>
        void channel_Faulted(object sender, EventArgs e)
        {
            LOG.WarnFormat("channel_Faulted");

            if (_registerBladeID != null)
            {
                LOG.WarnFormat("Reconnecting.... {0}", e);
                RegisterBlade((int)_registerBladeID);
            }
        }

        /// <summary>
        /// Forwards the ref strings to the service, which may overwrite them. When there is no
        /// proxy, both strings are left as passed in and 0 is returned. 0 is also returned if the
        /// call throws.
        /// </summary>
        public int GetPolicy(int PolicyID, ref string policyData, ref string policyMetaData) {
            LOG.DebugFormat("Enter, PolicyID={0}", PolicyID);
            try {
                if (_proxy!=null) {
                    var result = _proxy.GetPolicy(PolicyID, ref policyData, ref policyMetaData);
                    LOG.InfoFormat("Exit, PolicyID={0} retval={1}", PolicyID, result);
                    return result;
                }
            } catch (System.Exception ex) {
                LOG.Error(ex);
            }
            LOG.DebugFormat("Exit, PolicyID={0} retval={1}", PolicyID, 0);
            return 0;
        }

        public void SendStatus(string StatusXML) {
            LOG.DebugFormat("Enter {0}", StatusXML);
            try {
                if (_proxy!=null) {
                    _proxy.SendStatus(StatusXML);
                }
            } catch (System.Exception ex) {
                LOG.Error(ex);
            }
            LOG.DebugFormat("Exit");
        }
        
        public void ReportIncident(string IncidentXML) {
            LOG.DebugFormat("Enter {0}", IncidentXML);
            try {
                if (_proxy!=null) {
                    _proxy.ReportIncident(IncidentXML);
                }
            } catch (System.Exception ex) {
                LOG.Error(ex);
            }
            LOG.DebugFormat("Exit");
        }

        /// <summary>
        /// Called by the service through the duplex channel. Exceptions from the COM client are
        /// logged here rather than passed back into WCF's dispatch.
        /// </summary>
        public void SetPolicy(int PolicyID, string policyData, string policyMetaData) {
            LOG.DebugFormat("Enter, PolicyID={0}", PolicyID);
            try {
                if (_callback!=null) {
                    _callback.SetPolicy(PolicyID, policyData, policyMetaData);
                }
            } catch (System.Exception ex) {
                LOG.Error(ex);
            }
            LOG.DebugFormat("Exit, PolicyID={0}", PolicyID);    
        }

        public void OnAskingForInitialStatus() {
            LOG.Debug("Enter");
            try {
                if (_callback!=null) {
                    _callback.OnAskingForInitialStatus();
                }
            } catch (System.Exception ex) {
                LOG.Error(ex);
            }
            LOG.Debug("Exit");    
        }

        public void OnCommandReceived(string CommandXML) {
            LOG.DebugFormat("Enter {0}", CommandXML);
            try {
                if (_callback!=null) {
                    _callback.OnCommandReceived(CommandXML);
                }
            } catch (System.Exception ex) {
                LOG.Error(ex);
            }
            LOG.Debug( "Exit");
        }
        
        public void OnIncidentReported(string IncidentXML) {
            LOG.DebugFormat( "Enter {0}", IncidentXML);
            try {
                if (_callback!=null) {
                    _callback.OnIncidentReported(IncidentXML);
                }
            } catch (System.Exception ex) {
                LOG.Error(ex);
            }
            LOG.Debug("Exit");
        }
        
        
        /// <summary>
        /// Returns the name of the first element, skipping any XML declaration, comments or
        /// whitespace before it. For example, "&lt;Command&gt;&lt;Id/&gt;&lt;/Command&gt;" gives
        /// "Command", and a prefixed root gives "ns:Command".
        /// </summary>
        public string GetMessageType(string message_xml)
        {
            // XmlReader throws XmlException on malformed input, and StringReader throws on null.
            // Neither is caught here.
            using (XmlReader reader = XmlReader.Create(new StringReader(message_xml))) {
                while (reader.Read()) {
                    if (reader.NodeType == XmlNodeType.Element) {
                        return reader.Name;
                    }
                }
            }
            // Reached only when the input contains no element at all.
            return null;
        }
        
    }
}
