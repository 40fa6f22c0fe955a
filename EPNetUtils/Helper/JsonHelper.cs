using System;
using Newtonsoft.Json;

namespace EPNetUtils.Helper
{
    public static class JsonHelper
    {
        public static bool TrySerialize(object obj, out string json, bool indent = false)
        {
            try
            {
                json = JsonConvert.SerializeObject(obj, indent ? Formatting.Indented : Formatting.None);
                return true;
            }
            catch (Exception)
            {
                json = null;
                return false;
            }
        }

        /// <summary>
        /// The same with a ref argument, which keeps its value when serialization fails. (Generic
        /// because an overload may not differ from the one above by ref and out alone.)
        /// </summary>
        public static bool TrySerialize<T>(T obj, ref string json, bool indent)
        {
            string result;
            if (!TrySerialize(obj, out result, indent))
                return false;
            json = result;
            return true;
        }
    }
}
