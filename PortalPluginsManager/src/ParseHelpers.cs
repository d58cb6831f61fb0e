using System;
using Newtonsoft.Json;

namespace PortalPluginsManager
{
    public static class ParseHelpers
    {
        public static T ParseSingleJSON<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Takes a member's name or its number; a missing value gives the enum's zero value.
        /// </summary>
        public static T ParseEnum<T>(string value)
        {
            return value == null ? default(T) : (T)Enum.Parse(typeof(T), value, true);
        }
    }
}
