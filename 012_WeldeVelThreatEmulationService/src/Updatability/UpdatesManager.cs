/*
 * Watches for updater events through a WMI query and answers reload requests aimed at the "tesvc"
 * service. Start and Stop create and tear down one monitor. Callback runs on each event: it reads
 * an XML message from the registry and deserializes it into the Message, Service and File classes.
 * If the service's file list includes the policy file, it pushes the policy and writes back a
 * result keyed by the message ID. Errors are logged, never thrown.
 */
using System;
using System.Collections.Generic;
using System.Management;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;
using WeldeVel.ThreatEmulation.TEAntexConnector;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using System.Xml.Serialization;

namespace WeldeVel.ThreatEmulation.Service.Updatability
{
    public class UpdatesManager
    {
        /// <summary>
        /// Null whenever no monitor is running; Start and Stop use it as the running flag.
        /// </summary>
        RegistryMonitorWMIHelper _monitor = null;
        static readonly UpdatesManager _instance = new UpdatesManager();
        static Type _source = typeof(UpdatesManager);

        public static UpdatesManager Instance
        {
            get { return _instance; }
        }

         /// <summary>
         /// Repeat calls while a monitor exists do nothing; errors are logged rather than thrown,
         /// so callers get no failure signal.
         /// </summary>
         public void Start()
        {
            try
            {
                if (_monitor == null)
                {
                    _monitor = new RegistryMonitorWMIHelper();
                    _monitor.Init(Utilities.UpdatesWMIQuery, Callback);
                    _monitor.Start();
                }
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.ERROR, "Exception: {0}", ex.ToString());
            }
        }

        public void Stop()
        {
            try
            {
                if (_monitor != null)
                {
                    _monitor.Stop();
                    // Cleared so a later Start builds a fresh monitor.
                    _monitor = null;
                }
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.ERROR, "Exception: {0}", ex.ToString());
            }
        }

        private enum ReloadStatus
        {
            Succeed, Failed
        }

        /// <summary>
        /// Runs for each WMI event; every failure, including malformed XML, is logged and swallowed
        /// so later events are still handled.
        /// </summary>
        private void Callback(Object sender, EventArrivedEventArgs e)
        {
            try
            {
                var updaterMsg = Utilities.ReadSoftwareRegistryKeyValue(Utilities.UpdaterMsg, Utilities.Message) as String;
                // An empty or missing message means nothing to do, and no reply is written.
                if (string.IsNullOrEmpty(updaterMsg))
                    return;
                CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.DEBUG, "Updater callback message: {0}", updaterMsg);

               var msg = XMLHelper.XMLDeserializeObject<Message>(updaterMsg);
               
               // Names are compared case-insensitively by lowercasing; the first service named
               // "tesvc" is used and any others are ignored.
               Service reloadMsg = msg.ReloadServices.Find(rs => rs.Name.ToLower() == "tesvc");

                if (reloadMsg == null)
                    return;

                bool status = false;
                bool isNeedReload = false;

                // PushPolicy runs once per file entry named antexpolicy.xml, so a duplicated entry
                // pushes twice and status keeps only the last result.
                foreach (File file in reloadMsg.Files)
                {
                    if (file.Name.ToLower() == "antexpolicy.xml")
                    {
                        status = TEAntexConnector.TEAntexConnector.Instance.PushPolicy();
                        isNeedReload = true;
                    }
                }

                // Messages for this service that list no policy file get no reply.
                if(!isNeedReload)
                    return;

                // The reply is the request ID joined to the enum name, e.g. ID "42" with a
                // successful push gives "42_Succeed".
                string serviceMsg = status ? msg.ID + "_" + ReloadStatus.Succeed : msg.ID + "_" + ReloadStatus.Failed;
               Utilities.WriteSoftwareRegistryKeyValue(Utilities.ServiceMsg, Utilities.SrcName, serviceMsg);

               CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.DEBUG, "{0} to reload configuration files, request ID: {1}", serviceMsg, msg.ID);
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.ERROR, "Exception: {0}", ex.ToString());
            }
        }
    }

    /// <summary>
    /// These classes map XML shaped like Message(ID) &gt; ReloadServices &gt; Service(Name) &gt;
    /// File(Name); the XmlRoot names matter only when a class is the document root.
    /// </summary>
    [XmlRoot(ElementName = "File")]
    public class File
    {
        [XmlAttribute(AttributeName = "Name")]
        public string Name { get; set; }
    }

     [XmlRoot(ElementName = "Service")]
    public class Service
    {
        /// <summary>
        /// File elements sit directly inside Service, with no wrapping element.
        /// </summary>
        [XmlElement(ElementName = "File")]
        public List< File> Files { get; set; }
        [XmlAttribute(AttributeName = "Name")]
        public string Name { get; set; }
    }

     [XmlRoot(ElementName = "Message")]
    public class Message
    {
        [XmlArray(ElementName = "ReloadServices")]
        [XmlArrayItem(ElementName = "Service")]
        public List<Service> ReloadServices { get; set; }
        [XmlAttribute(AttributeName = "ID")]
        public string ID { get; set; }
    }
}
