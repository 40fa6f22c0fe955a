namespace DradeTia
{
    public class MarketingUtils
    {
        /// <summary>
        /// Registry value names and the default used when no marketing codes are set.
        /// </summary>
        public static readonly string REG_ENTRY_MID  = "MID";
        public static readonly string DEFAULT_MID    = "000000";
        public static readonly string REG_ENTRY_CGID = "CGID";
        public static readonly string DEFAULT_CGID   = "000000";

        /// <summary>
        /// These static members below are statically initialized with the default values. If the installer is custom tailored
        /// The values DEFAULT_MID,DEFAULT_CGID would be replaced at the time of installer customization.
        /// </summary>
        private static string _sm_MID  = DEFAULT_MID;
        private static string _sm_CGID = DEFAULT_CGID;

        /// <summary>
        ///  MarketingIDutility to initialize MID and CGID as static members during programstartup(e.g in main)
        /// </summary>
        public static void SetMarketingCodes(string MID, string CGID)
        {
            // Null is stored as given; nothing here checks the values.
            _sm_MID  = MID;
            _sm_CGID = CGID;
        }

        /// <summary>
        /// Getter for static member MID. (The class design patterns uses static members for MID,CGID. 
        /// There is no chance of threading issue, assuming the value is only set when a custom install is made)
        /// </summary>
        public static string sm_MID
        {
            get 
            {                    
                return _sm_MID;
            }
        }

        /// <summary>
        /// Getter for static member CGID
        /// </summary>
        public static string sm_CGID
        {
            get
            {
                return _sm_CGID;
            }
        }
    }
}
