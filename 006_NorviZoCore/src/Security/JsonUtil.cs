using System.Web.Script.Serialization;

namespace NorviZo.Core.Security
{
    /// <summary>JSON text for stored field bundles and records; null or blank text gives null.</summary>
    public static class JsonUtil
    {
        public static string ToJson(object value)
        {
            return new JavaScriptSerializer().Serialize(value);
        }

        public static T FromJson<T>(string json) where T : class
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            return new JavaScriptSerializer().Deserialize<T>(json);
        }
    }
}
