// Namespaces that the files import and that hold no type (in this part or in 014).
namespace WeldeVel.StaticAnalysis.Core.Reputation { }
namespace WeldeVel.ThreatEmulation.Infrastructure.Log { }
