using Newtonsoft.Json;

namespace WELROVO.BIM.Core.Utility
{
    /// <summary>JSON helpers shared by the core library and the plug-ins.</summary>
    public static class JsonUtility
    {
        /// <summary>Reads <paramref name="json"/> as <typeparamref name="T"/> with Newtonsoft's default settings.</summary>
        public static T Deserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }
}
