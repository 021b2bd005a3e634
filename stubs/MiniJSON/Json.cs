// Small replacement for the MiniJSON parser: hands the parsing to the framework's JavaScriptSerializer.
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace MiniJSON
{
    public static class Json
    {
        /// <summary>Objects come back as Dictionary&lt;string, object&gt;, arrays as List&lt;object&gt;; null for text that is not JSON.</summary>
        public static object Deserialize(string json)
        {
            if (json == null) return null;
            try
            {
                return Convert(new JavaScriptSerializer().DeserializeObject(json));
            }
            catch (System.ArgumentException)
            {
                return null;
            }
        }

        private static object Convert(object value)
        {
            switch (value)
            {
                case Dictionary<string, object> dict:
                    return dict.ToDictionary(kv => kv.Key, kv => Convert(kv.Value));
                case object[] array:
                    return array.Select(Convert).ToList();
                default:
                    return value;
            }
        }
    }
}
