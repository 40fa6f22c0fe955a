/*
 * Reads string, int and byte-array values from resources embedded in registered assemblies. A read
 * first finds the assembly registered under assemblyName, then opens the manifest resource named
 * assemblyName + "." + resourceName. Derived classes must call AddAssembly before reading; until
 * then every read returns the caller's default. A missing assembly or resource also yields the
 * default, with a warning logged for a missing resource. Nothing is cached, and every typed Set
 * throws, so the store can only be read.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;

namespace DradeTia
{
    public class Embeddedstore : Store
    {
        /// <summary>
        /// Builds the manifest resource name from the two keys, e.g. ("App", "Title.txt") gives
        /// "App.Title.txt", so the registered name must match the prefix the resources carry inside
        /// that assembly.
        /// </summary>
        const string FQNPattern = "{0}.{1}";
        /// <summary>
        /// Created lazily by AddAssembly and null until the first registration, which is why each
        /// Get checks it before looking up.
        /// </summary>
        Dictionary<string, Assembly> Assemblies;

        public Embeddedstore() : base()
        {}

        protected void AddAssembly(string name, Assembly a)
        {
            if (Assemblies == null) Assemblies = new Dictionary<string, Assembly>();

            // Registering a name a second time replaces the earlier assembly, so the last
            // registration wins instead of throwing on the duplicate key.
            if (Assemblies.ContainsKey(name))
                Assemblies[name] = a;
            else
                Assemblies.Add(name, a);
        }

        /// <summary>
        /// Left empty because values are read straight from the assembly each time and there is
        /// nothing held to discard.
        /// </summary>
        protected override void ResetCache(object sender, EventArgs e)
        {
            // no caching
            // no need to reset
        }

        /// <summary>
        /// Reports that no cache is kept, matching the empty ResetCache.
        /// </summary>
        protected override bool DoesCache()
        {
            return false;
        }

        protected override string Get(string assemblyName, string resourceName, string defaultValue)
        {
            Assembly asm = null;
            // TryGetValue leaves asm null for an unregistered name, which falls through to the
            // default on the next line.
            if (Assemblies != null) Assemblies.TryGetValue(assemblyName, out asm);
            if (asm == null) return defaultValue;

            string returnValue = null;
            using (Stream s = asm.GetManifestResourceStream(string.Format(FQNPattern, assemblyName, resourceName)))
            {
                // GetManifestResourceStream returns null when no resource has that name, so this
                // branch covers a wrong resourceName or a wrong assembly prefix.
                if(s == null)
                {
                    Logger.Warning("String resource {0} was not found in assemply {1}, returning default value {2}.", resourceName, assemblyName, defaultValue);
                    return defaultValue;
                }

                // The whole resource is read as text, and StreamReader picks the encoding from a
                // byte-order mark or else uses UTF-8.
                using (StreamReader r = new StreamReader(s))
                {
                    returnValue = r.ReadToEnd();
                }
            }
            return returnValue;
        }

        protected override int? Get(string assemblyName, string resourceName, int? defaultValue)
        {
            Assembly asm = null;
            if (Assemblies != null) Assemblies.TryGetValue(assemblyName, out asm);
            if (asm == null) return defaultValue;

            string returnValue = null;
            using (Stream s = asm.GetManifestResourceStream(string.Format(FQNPattern, assemblyName, resourceName)))
            {
                if (s == null)
                {
                    Logger.Warning("Int resource {0} was not found in assemply {1}, returning default value {2}.", resourceName, assemblyName, defaultValue);
                    return defaultValue;
                }

                using (StreamReader r = new StreamReader(s))
                {
                    returnValue = r.ReadToEnd();
                }
            }
            // Unlike the string overload, the raw text is not returned as is; Deserialize converts
            // it to int?, given the default.
            return Deserialize(returnValue, defaultValue);
        }

        protected override byte[] Get(string assemblyName, string resourceName, byte[] defaultValue)
        {
            Assembly asm = null;
            if (Assemblies != null) Assemblies.TryGetValue(assemblyName, out asm);
            if (asm == null) return defaultValue;

            using (Stream s = asm.GetManifestResourceStream(string.Format(FQNPattern, assemblyName, resourceName)))
            {
                if (s == null)
                {
                    Logger.Warning("byte resource {0} was not found in assemply {1}, returning default value null.", resourceName, assemblyName);
                    return defaultValue;
                }

                // The buffer is sized from the stream length, so a resource longer than
                // int.MaxValue bytes cannot fit the cast.
                byte[] returnValue = new byte[s.Length];
                s.Read(returnValue, 0, (int)s.Length);
                return returnValue;
            }
        }

        protected override double? Get(string assemblyName, string resourceName, double? defaultValue)
        {
            throw new NotImplementedException();
        }

        protected override DateTime? Get(string assemblyName, string resourceName, DateTime? defaultValue)
        {
            throw new NotImplementedException();
        }

        protected override Version Get(string assemblyName, string resourceName, Version defaultValue)
        {
            throw new NotImplementedException();
        }

        protected override long? Get(string assemblyName, string resourceName, long? defaultValue)
        {
            throw new NotImplementedException();
        }

        protected override bool? Get(string assemblyName, string resourceName, bool? defaultValue)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Every typed setter throws, so callers cannot write through this store.
        /// </summary>
        protected override void Set(string assemblyName, string resourceName, DateTime? value)
        {
            throw new NotImplementedException("This is a read only store.");
        }

        protected override void Set(string assemblyName, string resourceName, Version value)
        {
            throw new NotImplementedException("This is a read only store.");
        }

        protected override void Set(string assemblyName, string resourceName, double? value)
        {
            throw new NotImplementedException("This is a read only store.");
        }

        protected override void Set(string assemblyName, string resourceName, long? value)
        {
            throw new NotImplementedException("This is a read only store.");
        }

        protected override void Set(string assemblyName, string resourceName, bool? value)
        {
            throw new NotImplementedException("This is a read only store.");
        }

        protected override void Set(string assemblyName, string resourceName, string value)
        {
            throw new NotImplementedException("This is a read only store.");
        }

        protected override void Set(string assemblyName, string resourceName, int? value)
        {
            throw new NotImplementedException("This is a read only store.");
        }

        protected override void Set(string assemblyName, string resourceName, byte[] value)
        {
            throw new NotImplementedException("This is a read only store.");
        }

        protected override T Get<T>(string keyPath, string keyName, T defaultValue)
        {
            throw new NotImplementedException();
        }

        protected override void Set<T>(string keyPath, string keyName, T value)
        {
            throw new NotImplementedException();
        }
    }
}
