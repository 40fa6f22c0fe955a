/*
 * Carries the file facts that BasicFileData copies from a FileInfo, marked for data-contract
 * serialization so each property becomes a field of the BasicData JSON. Every property is a plain
 * backing-field pair with no checks, so null strings reach the serializer as they are.
 */
using WeldeVel.ThreatEmulation.Infrastructure.File;
using System;
using System.Runtime.Serialization;

namespace WeldeVel.StaticAnalysis.Core.ContextExtraction.ExtractionTypes
{
    /// <summary>
    /// Under data-contract serialization only members marked DataMember are written, so a property
    /// added here also needs that attribute to appear in the JSON.
    /// </summary>
    [DataContract]
    class DataToExtract
    {

        private ProcessInformation _creatingProcess;
        [DataMember]
        public ProcessInformation CreatingProcess{
          get { return _creatingProcess; }
          set { _creatingProcess = value; }
        }

    
     


        private string _path;
        [DataMember]
        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

    


        private String _name;
        [DataMember]
        public string Name
        {
            get {return _name; }
            set { _name = value; }
        }
     
      

        private bool _isOnNetworkDrive;
        [DataMember]
        public bool IsOnNetworkDrive
        {
            get { return _isOnNetworkDrive; }
            set { _isOnNetworkDrive = value; }
        }


        private bool _isOnRemovableDrive;
        [DataMember]
        public bool IsOnRemovableDrive
        {
            get { return _isOnRemovableDrive; }
            set { _isOnRemovableDrive = value; }
        }

        
        /// <summary>
        /// Three separate extension values are kept; of these, PolicyHandler's eligibility check
        /// uses only StrongExt.
        /// </summary>
        private string _naiveExt;
        [DataMember]
        public string NaiveExt
        {
            get { return _naiveExt; }
            set { _naiveExt = value; }
        }

        private string _strongExt;
        [DataMember]
        public string StrongExt
        {
            get { return _strongExt; }
            set { _strongExt = value; }
        }

        private string _magicExt;
        [DataMember]
        public string MagicExt
        {
            get { return _magicExt; }
            set { _magicExt = value; }
        }
    }
}
