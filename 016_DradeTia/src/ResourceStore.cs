/*
 * Base class that reads localized strings and icons from a ResourceManager. When ForcedCulture is
 * set, it overrides the current UI culture for string lookups. A missing string is logged and
 * returned as null.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Resources;

namespace DradeTia
{
    public abstract class Resourcestore
    {
        protected CultureInfo ForcedCulture;
        private ResourceManager _rez;
        protected Resourcestore(ResourceManager rez, CultureInfo force)
        {
            _rez = rez;
            ForcedCulture = force;
        }

        protected String LoadString(String ID)
        {
            String result = null;
            if (ForcedCulture != null)
            {
                // Looks up the resource in the forced culture's resources.
                result = _rez.GetString(ID, ForcedCulture);
            }
            else
            {
                result = _rez.GetString(ID);
            }
            if (result == null)
            {
                Logger.Info("Localized string resource not found: {0}", ID);
            }
            return result;
        }

        protected Icon LoadIcon(String ID)
        {
            // Throws InvalidCastException if the resource is not an Icon. A missing resource
            // returns null.
            return (Icon)_rez.GetObject(ID);
        }
    }
}
