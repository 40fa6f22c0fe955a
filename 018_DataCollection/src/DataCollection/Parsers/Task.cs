/*
 * XML shape of one policy task: a type and an info attribute plus the destination servers. The
 * constructor sets TaskType.None, an empty info string and an empty server list, and each of these
 * stays in place whenever the XML leaves it out.
 */
using DataCollection.Const;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using EPNetUtils.Helper;

namespace DataCollection.Parsers
{
    [XmlRoot(ElementName = "Task", Namespace = "http://schema.vendor.example/policy/v1/")]
    public class Task
    {
        #region Objects

        [XmlArray(ElementName = "DestServers")]
        [XmlArrayItem(ElementName = "DestServer")]
        public List<DestServer> DestServers { get; set; }

        [XmlAttribute(AttributeName = "type")]
        public TaskType Type { get; set; }

        [XmlAttribute(AttributeName = "info")]
        public string Info { get; set; }

        #endregion

        #region Ctor
        public Task()
        {
            DestServers = new List<DestServer>();
            Type = TaskType.None;
            Info = string.Empty;
        }

        #endregion
    }
}
