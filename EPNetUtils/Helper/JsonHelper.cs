using System;
using Newtonsoft.Json;

namespace EPNetUtils.Helper
{
    public static class JsonHelper
    {
        public static bool TrySerialize(object obj, out string json, bool indent)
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
    }
}
