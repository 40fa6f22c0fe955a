namespace WeldeVel.ThreatEmulation.ExtensionsConnector
{
    /// <summary>
    /// The browsers with an extension; the values index ExtensionDeploymentMonitoring.browser_names.
    /// </summary>
    public enum BrowserType
    {
        CHROME,
        IE,
        FF
    }
}
