/*
 * Keeps one process-wide pool of inspection sites, either global cloud endpoints or appliances,
 * picks the current one and moves away from sites that fail. Callers add sites, then call
 * OrganizeInspectionSitePool, which shuffles each kind, puts appliances before clouds and makes
 * the first site current. ReportCloudInteractionResult moves a failed site to an exclusion list
 * for one hour and makes the next pooled site current. Excluded sites come back when a later
 * report finds their time has passed, or all at once when the machine's network addresses change.
 * Both lists are accessed under one lock, and InspectionSiteChanged fires whenever a different
 * site object becomes current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using WeldeVel.ThreatEmulation.Infrastructure.Cloud;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;
using EPNetUtils.Core;
using EPNetUtils.Helper.Log;

namespace WeldeVel.ThreatEmulation.Infrastructure.Cloud
{
    public class LoadManager
    {
        /// <summary>
        /// The only instance is created by the static field initializer, so this network-change
        /// subscription is made once and lasts as long as the process.
        /// </summary>
        private LoadManager()
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        }

        public static LoadManager Instance
        {
            get { return _instance; }
        }

        [DataContract]
        public enum CloudInteractionEnum
        {
            Succesful,
            TrustFailure,
            ConnectionFailure,
            ProtocolFailure,
            OtherFailure
        }

        [DataContract]
        public enum LoadManagerMode
        {
            GlobalCloud,
            AppliancePool,
            AppliancePoolWithFallback
        }

        [DataContract]
        public enum InspectionSiteTypeEnum
        {
            GlobalCloud = 0,
            Appliance = 1,
            // The service's (012) names: the public cloud reached directly, or a site behind the
            // management server (an appliance).
            Public = GlobalCloud,
            CloudDirect = GlobalCloud,
            CloudFromHorizon = Appliance
        }

        [DataContract]
        public class InspectionSite
        {
            [DataMember]
            public InspectionSiteTypeEnum InspectionSiteType { get; set; }

            [DataMember]
            public string Secret { get; set; }

            [DataMember]
            public string ServerAddress { get; set; }

            [DataMember]
            public string ServerUrlBase { get; set; }

            /// <summary>
            /// ServerUrlBase is computed only here; changing InspectionSiteType or ServerAddress
            /// later through the public setters leaves it as it was.
            /// </summary>
            public InspectionSite(InspectionSiteTypeEnum ist, string secret, string serverAddress)
            {
                InspectionSiteType = ist;
                Secret = secret;
                ServerAddress = serverAddress;
                FillUrlBase();
            }

            public override string ToString()
            {
                return string.Format("Type: '{0}', Url base: '{1}'", InspectionSiteType, ServerUrlBase);
            }

            private void FillUrlBase()
            {
                ServerUrlBase = InspectionSiteType == InspectionSiteTypeEnum.GlobalCloud
                    ? ServerAddress
                    : string.Format("https://{0}:18194/tecloud/api/v1/file/", ServerAddress);
            }
        }

        /// <summary>
        /// Records a failed site, why it failed and when it may return. Both times are UTC, and
        /// IncludeExcludedSites compares InclusionTime against the current time.
        /// </summary>
        private class ExcludedInspectionSite
        {
            [DataMember]
            public InspectionSite Site { get; set; }

            [DataMember]
            public CloudInteractionEnum Reason { get; set; }

            [DataMember]
            public DateTime ExclusionTime { get; set; }

            [DataMember]
            public DateTime InclusionTime { get; set; }

            public override string ToString()
            {
                return string.Format("Excluded site: '{0}', Reason '{1}', Exclusion time: '{2}'", Site.ServerAddress,
                    Reason, ExclusionTime.ToString(Utilities.TimeFormatString));
            }
        }

        private static readonly LoadManager _instance = new LoadManager();

        private Type _source = typeof(LoadManager);

        private readonly object _syncLock = new object();

        /// <summary>
        /// After organizing, appliances come first and clouds after them, and the current site is
        /// always taken from the front.
        /// </summary>
        private List<InspectionSite> _availableInspectionSites = new List<InspectionSite>();

        /// <summary>
        /// Holds the same InspectionSite objects that were removed from the pool, so restoring an
        /// entry puts that exact object back.
        /// </summary>
        private List<ExcludedInspectionSite> _excludedInspectionSites = new List<ExcludedInspectionSite>();

        private EventHandler _inspectionSiteChanged;

        /// <summary>
        /// Lock-free add and remove: each pass reads the delegate, builds the combined or reduced
        /// delegate and swaps it in only if no other thread changed the field in between, otherwise
        /// it retries.
        /// </summary>
        public event EventHandler InspectionSiteChanged
        {
            add
            {
                var snapshot = _inspectionSiteChanged;
                EventHandler newHandler;
                do
                {
                    newHandler = snapshot;
                    var handler2 = (EventHandler) Delegate.Combine(newHandler, value);
                    snapshot = System.Threading.Interlocked.CompareExchange(ref _inspectionSiteChanged, handler2, newHandler);
                } while (snapshot != newHandler);
            }

            remove
            {
                var snapshot = _inspectionSiteChanged;
                EventHandler newHandler;
                do
                {
                    newHandler = snapshot;
                    var handler2 = (EventHandler) Delegate.Remove(newHandler, value);
                    snapshot = System.Threading.Interlocked.CompareExchange(ref _inspectionSiteChanged, handler2, newHandler);
                } while (snapshot != newHandler);
            }
        }

        public InspectionSite CurrentInspectionSite
        {
            get { return _currentInspectionSite; }
            private set
            {
                // InspectionSite doesn't override Equals, so this is a reference comparison:
                // reassigning the same object raises no event.
                var siteChanged = !Equals(_currentInspectionSite, value);
                _currentInspectionSite = value;
                if (siteChanged)
                    OnInspectionSiteChanged();
            }
        }

        private InspectionSite _currentInspectionSite;
        private LoadManagerMode _loadManagerMode;

        public void ReportCloudInteractionResult(FileInfo fi, CloudInteractionEnum ci)
        {
            InspectionSite failedSite;
            ExcludedInspectionSite exclusion;
            // Expired exclusions are restored on every report, successes included, so an exclusion
            // ends at the next report after its hour without needing a timer.
            IncludeExcludedSites();
            // Example: with pool [A, B] and a file inspected on A, A is excluded for one hour, the
            // pool becomes [B] and B becomes current. A later failure reported for A is ignored
            // while A is still excluded. When only one site remains, nothing is excluded.
            if (ci != CloudInteractionEnum.Succesful)
                lock (_syncLock)
                {
                    //do not exclude last site available
                    if (_availableInspectionSites.Count == 1)
                        return;
                    //find the site in exlusion list
                    if (_excludedInspectionSites.Where(x => x.Site == fi.InspectedOn).Any())
                        return;
                    // The site excluded is the one the file was inspected on, which can differ
                    // from the current one if the current site changed after the file was sent.
                    failedSite = fi.InspectedOn;
                    //put the site in exclusion list
                    exclusion = new ExcludedInspectionSite
                    {
                        Site = failedSite,
                        Reason = ci,
                        ExclusionTime = DateTime.UtcNow,
                        InclusionTime = DateTime.UtcNow.AddHours(1)
                    };
                    _excludedInspectionSites.Add(exclusion);

                    //remove the site from available list
                    _availableInspectionSites.Remove(exclusion.Site);

                    //set current inspection site to the new best site
                    CurrentInspectionSite = _availableInspectionSites.First();
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info,
                        "Inspection site excluded {0}. Current inspection site {1}", exclusion, CurrentInspectionSite);
                }
        }

        /// <summary>
        /// Ordering by fresh GUIDs gives each kind its own random order, then appliances are placed
        /// before clouds and the first site becomes current. For example, clouds C1, C2 and
        /// appliance A1 give A1 followed by the two clouds in either order. The pool must hold at
        /// least one site, because First throws on an empty list. The mode is recorded, and the
        /// ordering is the same for every mode.
        /// </summary>
        public void OrganizeInspectionSitePool(LoadManagerMode mode)
        {
            lock (_syncLock)
            {
                _loadManagerMode = mode;
                var clouds = _availableInspectionSites.Where(x => x.InspectionSiteType ==
                                                                  InspectionSiteTypeEnum.GlobalCloud);
                var appliances = _availableInspectionSites.Where(x => x.InspectionSiteType ==
                                                                      InspectionSiteTypeEnum.Appliance);

                clouds = clouds.OrderBy(x => Guid.NewGuid());
                appliances = appliances.OrderBy(x => Guid.NewGuid());

                var organizedSites = new List<InspectionSite>();
                organizedSites.AddRange(appliances);
                organizedSites.AddRange(clouds);
                _availableInspectionSites = organizedSites;

                CurrentInspectionSite = _availableInspectionSites.First();

                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Debug,
                    "Inspection site pool organized. Clouds: {0}, Appliances: {1}", clouds.Count(), appliances.Count());
                for (var i = 0; i < _availableInspectionSites.Count; i++)
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Debug,
                        "Inspection site '{0}' of '{1}' instance {2}", i, _availableInspectionSites.Count,
                        _availableInspectionSites[i]);
            }
        }

        /// <summary>
        /// Looks for the site in the pool and then in the exclusion list, and changes its Secret in
        /// place. Because that object is shared, the current site and any later re-inclusion see
        /// the new secret. Returns false when no site has this type and address.
        /// </summary>
        public bool UpdateInspectionSiteSecret(InspectionSiteTypeEnum type, string serverAddress, string secret)
        {
            var inspectionSite = GetInspectionSite(type, serverAddress);
            if (inspectionSite == null)
                return false;
            inspectionSite.Secret = secret;
            return true;
        }

        /// <summary>
        /// Appends to the end of the pool without reordering it or changing the current site;
        /// OrganizeInspectionSitePool sets both.
        /// </summary>
        public void AddInspectionSite(InspectionSiteTypeEnum type, string serverAddress, string secret)
        {
            var site = new InspectionSite(type, secret, serverAddress);
            lock (_syncLock)
                _availableInspectionSites.Add(site);
        }

        /// <summary>
        /// Empties only the available pool; excluded sites and the current site are kept.
        /// </summary>
        public void ClearInspectionSites()
        {
            {
                lock (_syncLock)
                    _availableInspectionSites.Clear();
            }
        }

        /// <summary>
        /// Matches the type and the exact address string, searching the pool before the exclusion
        /// list; if there are duplicates, the first match wins.
        /// </summary>
        private InspectionSite GetInspectionSite(InspectionSiteTypeEnum type, string serverAddress)
        {
            IEnumerable<InspectionSite> inspectionSites;
            IEnumerable<ExcludedInspectionSite> excludedInspectionSites;

            lock (_syncLock)
            {
                inspectionSites =
                    _availableInspectionSites.Where(
                        x => x.InspectionSiteType == type && x.ServerAddress == serverAddress);

                if (inspectionSites.Any())
                    return inspectionSites.First();

                excludedInspectionSites =
                    _excludedInspectionSites.Where(x =>
                        x.Site.InspectionSiteType == type && x.Site.ServerAddress == serverAddress);
                if (excludedInspectionSites.Any())
                    return excludedInspectionSites.First().Site;

                return null;
            }
        }

        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            // Passing true brings back every excluded site, whatever its inclusion time.
            IncludeExcludedSites(true);
        }

        /// <summary>
        /// Restored appliances go to the front of the pool and clouds to the end, which keeps
        /// appliances ahead of clouds. The current site is not changed here. ToList copies the
        /// matches first, because entries are removed from the list being filtered.
        /// </summary>
        private void IncludeExcludedSites(bool forceInclude = false)
        {
            lock (_syncLock)
            {
                var includeResidualSites =
                    _excludedInspectionSites.Where(x => forceInclude || x.InclusionTime <= DateTime.UtcNow).ToList();
                foreach (var rs in includeResidualSites)
                {
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info,
                        "Inspection site included after grace period {0}", rs);
                    if (rs.Site.InspectionSiteType == InspectionSiteTypeEnum.GlobalCloud)
                        _availableInspectionSites.Add(rs.Site);
                    else
                        _availableInspectionSites.Insert(0, rs.Site);
                    _excludedInspectionSites.Remove(rs);
                }
            }
        }

        /// <summary>
        /// The delegate is read into a local once, so an unsubscribe on another thread between the
        /// null check and the call can't make the call fail.
        /// </summary>
        protected virtual void OnInspectionSiteChanged()
        {
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Debug, "Notify Inspection Site Changed");
            var handler = _inspectionSiteChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
