/*
 * Defines two enums: AntexActionType lists Unknown, Ignor, Suspend and Kill, and AntexResponseType
 * separates auditing from preventing.
 */
using System.Collections.Generic;
using System.ComponentModel;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using WeldeVel.ThreatEmulation.ExtensionsConnector.AppScanner.Parser;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.TEAntexConnector.VbscriptProtection;

namespace WeldeVel.ThreatEmulation.TEAntexConnector
{
    public enum AntexActionType
    {
        /// <summary>
        /// Unknown is first, so it is the enum's default value.
        /// </summary>
        Unknown,
        Ignor,
        Suspend,
        Kill,
    };

    public enum AntexResponseType
    {
        ANTEX_RESP_AUDIT,
        ANTEX_RESP_PREVENT
    };
}
