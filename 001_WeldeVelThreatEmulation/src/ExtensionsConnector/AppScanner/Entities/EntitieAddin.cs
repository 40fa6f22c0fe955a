/*
 * Holds one detected Office add-in: its display name, the executable name of its host application
 * and whether it is active. ToString renders the flag as "Active" or "Not Active" for log lines.
 */
namespace WeldeVel.ThreatEmulation.ExtensionsConnector.AppScanner.Entities
{
    public class EntitieAddin
    {
        public string Name { get; set; }
        public string AppName { get; set; }
        public bool IsActive { get; set; }

        public EntitieAddin()
        {
            Name = string.Empty;
            AppName = string.Empty;
            IsActive = false;
        }
        public override string ToString()
        {
            return string.Format( "Name: {0}, AppName: {1} IsActive: {2}", Name, AppName, IsActive == true ? "Active" : "Not Active");
        }
    }
}
