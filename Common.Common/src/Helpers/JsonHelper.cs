/*
 * Wraps Newtonsoft.Json, producing indented output and ignoring reference loops. Deserialisation
 * first converts its argument to a string, so it accepts a JSON string or any object whose string
 * form is JSON.
 */
using System;
using Common.Common.Generics;
using Newtonsoft.Json;

namespace Common.Common.Helpers
{
    public class JsonHelper : Singleton<JsonHelper>
    {
        public string SerializeObject(object obj)
        {
            return JsonConvert.SerializeObject(obj, Formatting.Indented, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
        }

        public T DeserizalizeObject<T>(object obj)
        {
            return JsonConvert.DeserializeObject<T>(Convert.ToString(obj), new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
        }
    }
}
