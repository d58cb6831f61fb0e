using System.IO;
using Newtonsoft.Json;
using PortalPluginsManager.Models;

namespace PortalPluginsManager.Messages
{
    public static class ValidationMessages
    {
        /// <summary>
        /// Answers whether the plugin named by enrollType is installed, that is whether its folder
        /// exists under PortalClientPath.
        /// </summary>
        public static string Validation(string enrollType, string message)
        {
            validateResponse response = new validateResponse();
            response.enrollType = enrollType;
            response.validatePlugin = IsPluginInstalled(enrollType) ? "valid" : "notvalid";
            return JsonConvert.SerializeObject(response);
        }

        public static bool IsPluginInstalled(string enrollType)
        {
            return Directory.Exists(PluginHelpers.GetPortalPath(enrollType));
        }
    }
}
