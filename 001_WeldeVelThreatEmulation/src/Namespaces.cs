// Namespaces that the files import and that hold no type of their own.
namespace WeldeVel.ThreatEmulation.EventLogManagerExceptions { }
namespace WeldeVel.ThreatEmulation.Infrastructure.Misc.EventManager { }
namespace WeldeVel.ThreatEmulation.Infrastructure.Misc.Settings { }
namespace WeldeVel.ThreatEmulation.Infrastructure.Misc.Logger { }
