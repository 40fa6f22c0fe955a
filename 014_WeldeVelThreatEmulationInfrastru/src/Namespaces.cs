// Namespaces that the files import and that hold no type of their own.
namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration.PolicyConverter { }
namespace WeldeVel.ThreatEmulation.Infrastructure.Telemetry { }
namespace WeldeVel.ThreatEmulation.Infrastructure.Windows { }
namespace WeldeVel.ThreatEmulation.Infrastructure.Utils { }
namespace WeldeVel.ThreatEmulation.Infrastructure.Models { }
namespace WeldeVel.ThreatEmulation.Infrastructure.Config { }
namespace WeldeVel.ThreatEmulation.Infrastructure.Cache { }
namespace WeldeVel.ThreatEmulation.Infrastructure.Globals.Results { }
namespace WeldeVel.ThreatEmulation.Infrastructure.File.Container { }
namespace WeldeVel.ThreatEmulation.Infrastructure.Cloud.Licensing { }
namespace WeldeVel.ThreatEmulation.Infrastructure.Cloud.JsonObjects { }
