/*
 * Wraps the ASP.NET session of one HttpContextBase. Objects are stored as JSON text by SetObject
 * and read back by GetObject, which returns default(T) for a missing or blank entry. Update
 * removes an existing entry before adding the new value as a string.
 */
using Newtonsoft.Json;
using System.Web;

namespace NorteNor.FormBuilder
{
    public class SessionUtil
    {
        private readonly HttpContextBase Context;
        public SessionUtil(HttpContextBase _Context)
        { Context = _Context; }

        /// <summary>
        /// 写入对象类型Session
        /// </summary>
        public void SetObject<T>(string key, T value)
        {
            // The object is serialized to JSON and stored through Update, so an existing entry of
            // that name is replaced.
            Update(key, JsonConvert.SerializeObject(value));
        }

        /// <summary>
        /// 读取对象类型Session
        /// </summary>
        public T GetObject<T>(string key)
        {
            var value = Get(key, "");
            if (!value.IsNullOrWhiteSpace())
            {
                // The stored JSON is deserialized into T.
                return JsonConvert.DeserializeObject<T>(value);
            }
            else
            {
                return default;
            }
        }

        /// <summary>
        /// 添加session项
        /// </summary>
        /// <param name="strSessionName">session成员项名称</param>
        /// <param name="strValue">Session成员项的值</param>
        public void Add(string strSessionName, string strValue)
        {
            Context.Session.Add(strSessionName, strValue);
        }

        /// <summary>
        /// 获取Session
        /// </summary>
        /// <param name="strSessionName"></param>
        /// <returns></returns>
        public T Get<T>(string strSessionName, T defaultValue)
        {
            return Context.Session.GetValue(strSessionName, defaultValue);
        }

        /// <summary>
        /// 更新Session
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="strSessionName"></param>
        /// <param name="objVal"></param>
        public void Update<T>(string strSessionName, T objVal)
        {
            // From SetObject, T is string and default(T) is null, so the remove only happens when
            // an entry already exists.
            if (Get(strSessionName, default(T)) != null)
                Del(strSessionName);
            // The value is stored via ToString, so a non-string value is kept as its text form,
            // and a null value throws here.
            Add(strSessionName, objVal.ToString());
        }

        /// <summary>
        /// 从集合中移除Session指定项
        /// </summary>
        /// <param name="strSessionName">Session项名称</param>
        public void Del(string strSessionName)
        {
            Context.Session.Remove(strSessionName);
        }
    }
}
