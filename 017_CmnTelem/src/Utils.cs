/*
 * Converts a key name string to Key, returning NULL_KEY and logging an error when parsing fails.
 */
using System;
using DradeTia;

namespace CmnTelem
{
    public class Utils
	{
		/** Key Names */
        public static Key ParseKeyName(string key)
        {
            Key rKey = Key.NULL_KEY;
            try
            {
                // Enum.Parse is case-sensitive and also accepts numeric text, so "3" yields
                // Key.Action; null and unknown names throw ArgumentException, caught below.
                rKey = (Key)Enum.Parse(typeof(Key), key);
            }
            catch (ArgumentException exc)
            {
                Logger.Error("Unable to parse " + key + " to CmnTelem.Key", exc);
            }
            return rKey;
        }
	};
} // namespace CmnTelem
