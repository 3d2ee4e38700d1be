/*
 * Helpers for paging arrays and lists, joining items into text, upserting into hashtables,
 * deep-copying objects through binary serialization, reading typed values from dictionaries,
 * session state and cookies, and flattening a tree of ElementItem into one list. Every Split
 * overload turns its input into an array and pages it through the same routine, which uses
 * startRowIndex to find the first row. Every GetValue overload picks the stored value or the
 * default and hands it to ConvertChangeType.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Web;

namespace NorteNor.FormBuilder
{
    public static class ListExtensions
    {

        /// <summary>
        /// Copies one page of rows into a new list. Example: 10 items, PageSize 3, PageIndex 5
        /// gives start 9 (see startRowIndex), end 11 cut to 9, so one item is returned. An empty
        /// array gives start 0 and end -1, so the result is empty.
        /// </summary>
        public static List<T> Split<T>(this T[] list, int PageIndex = 1, int PageSize = Int32.MaxValue)
        {
            int RecordCount = list.Length;
            int startIndex = startRowIndex(PageIndex, PageSize, RecordCount);
            //Get end Index
            int endIndex = startIndex + PageSize - 1;
            // With the default PageSize of Int32.MaxValue and start 0, the sum is Int32.MaxValue -
            // 1, so it does not overflow before this clamp.
            endIndex = endIndex < RecordCount ? endIndex : list.Length - 1;
            //list
            List<T> newList = new List<T>();
            for (int i = startIndex; i <= endIndex; i++)
            {
                newList.Add(list[i]);
            }
            return newList;
        }

        /// <summary>
        /// Casts each item to T before paging, so an item of another type throws
        /// InvalidCastException.
        /// </summary>
        public static List<T> Split<T>(this ArrayList list, int PageIndex = 1, int PageSize = Int32.MaxValue)
        {
            List<T> arr = new List<T>();
            foreach (object item in list)
            {
                arr.Add((T)item);
            }
            return Split<T>(arr.ToArray(), PageIndex, PageSize);
        }

        public static List<T> Split<T>(this List<T> list, int PageIndex = 1, int PageSize = Int32.MaxValue)
        {
            return Split<T>(list.ToArray(), PageIndex, PageSize);
        }

        /// <summary>
        /// A PageIndex past the last page is lowered to the last page, so a caller never gets an
        /// empty page just by asking for too high a page. Example: 10 records of size 3 make 4
        /// pages, and index 5 becomes 4, giving row 9.
        /// </summary>
        public static int startRowIndex(int PageIndex, int PageSize, int RecordCount)
        {
            if (PageIndex == 1 || RecordCount <= PageSize)
            {
                return 0;
            }
            int pagecount = RecordCount / PageSize + (RecordCount % PageSize > 0 ? 1 : 0);
            if (PageIndex > pagecount)
                PageIndex = pagecount;
            return (PageIndex - 1) * PageSize;
        }

        /// <summary>
        /// For Example: List { "a","b","c" },Return a,b,c
        /// </summary>
        public static string ListToString<T>(this List<T> list, string Spacer = ",", IFormatProvider provider = null)
        {
            return ListToString<T>(list.ToArray(), Spacer, provider);
        }

        /// <summary>
        /// For Example: List { "a","b","c" },Return a,b,c
        /// </summary>
        public static string ListToString<T>(this T[] list, string Spacer = ",", IFormatProvider provider = null)
        {
            var sb = new StringBuilder();
            if (list != null && list.Length > 0)
            {
                foreach (var item in list)
                {
                    if (item != null && !string.IsNullOrEmpty(Convert.ToString(item)))
                    {
                        if (String.IsNullOrEmpty(sb.ToString()))
                        {
                            sb.Append(item);
                        }
                        else
                        {
                            sb.AppendFormat(provider, "{0}{1}", Spacer, item);
                        }
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        ///  For Example: List { "a","b","c" },Return a{End Line}b{End Line}c
        /// </summary>
        public static string ListToLineString<T>(this List<T> list)
        {
            var sb = new StringBuilder();
            if (list != null && list.Count > 0)
            {
                foreach (var item in list)
                {
                    if (String.IsNullOrEmpty(sb.ToString()))
                    {
                        sb.Append(item);
                    }
                    else
                    {
                        sb.AppendLine().Append(item);
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Overwrites the value if the key exists, otherwise adds it, so a repeated key never
        /// throws.
        /// </summary>
        public static void Set(this Hashtable hash, object key, object value)
        {
            if (hash.ContainsKey(key))
            {
                hash[key] = value;
                return;
            }
            hash.Add(key, value);
        }


        public static void Set(this IDictionary hash, object key, object value)
        {
            if (hash.Contains(key))
            {
                hash[key] = value;
                return;
            }
            hash.Add(key, value);
        }

        /// <summary>
        /// Deep-copies the list by writing it to a memory stream and reading it back, so each
        /// element and everything it references must be serializable. The as cast returns null if
        /// the result is not a List&lt;T&gt;.
        /// </summary>
        public static List<T> Clone<T>(this List<T> List)
        {
            //List元素必须标识为[Serializable] 
            using (Stream objectStream = new MemoryStream())
            {
                IFormatter formatter = new BinaryFormatter();
                formatter.Serialize(objectStream, List);
                //重置文件指针位置 
                objectStream.Seek(0, SeekOrigin.Begin);
                return formatter.Deserialize(objectStream) as List<T>;
            }
        }
        public static T Clone<T>(this T o)
        {
            using (Stream objectStream = new MemoryStream())
            {
                IFormatter formatter = new BinaryFormatter();
                formatter.Serialize(objectStream, o);
                //重置文件指针位置 
                objectStream.Seek(0, SeekOrigin.Begin);
                return (T)formatter.Deserialize(objectStream);
            }
        }

        #region ConvertChangeType
        /// <summary>
        /// A missing or null entry falls back to defaultValue before conversion.
        /// </summary>
        public static T GetValue<T>(this Hashtable hash, string key, T defaultValue)
        {
            return ConvertChangeType<T>(hash[key] != null ? hash[key] : defaultValue, defaultValue);
        }

        public static T GetValue<T>(this IDictionary hash, string key, T defaultValue)
        {
            // A null dictionary, a missing key or a null value all fall back to defaultValue.
            var value = (hash != null && hash.Contains(key) && hash[key] != null ? hash[key] : defaultValue);
            return ConvertChangeType<T>(value, defaultValue);
        }

        public static T GetValue<T>(this HttpSessionStateBase Session, string key, T defaultValue)
        {
            var value = (Session != null && Session[key] != null ? Session[key] : defaultValue);
            return ConvertChangeType<T>(value, defaultValue);
        }

        public static T GetValue<T>(this HttpCookieCollection Cookies, string key, T defaultValue)
        {
            // Only the cookie's Value string is passed on, so the conversion starts from text.
            var value = (Cookies != null && Cookies[key] != null ? Cookies[key].Value : (object)defaultValue);
            return ConvertChangeType<T>(value, defaultValue);
        }

        /// <summary>
        /// For bool, int, float and double, a value whose string form is blank, as judged by
        /// IsNullOrWhiteSpace, is replaced by defaultValue before Convert.ChangeType. Example: a
        /// cookie value "" with T int and default 5 returns 5. For string, "" is passed through as
        /// is. Text that cannot be parsed still makes ChangeType throw.
        /// </summary>
        public static T ConvertChangeType<T>(object value, object defaultValue)
        {
            //类型 处理 string类型 为空的时候 处理成 default 值
            if (System.Convert.ToString(value).IsNullOrWhiteSpace() && new[] { typeof(bool), typeof(int), typeof(float), typeof(double) }.Contains(typeof(T)))
                value = defaultValue;
            return (T)System.Convert.ChangeType(value, typeof(T));
        }
        #endregion

        

        /// <summary>
        /// Flattens the tree depth-first, putting each node before its descendants. Each copy takes
        /// Title, Args, Name and Type but not Elements.
        /// </summary>
        public static List<ElementItem> ToList(this List<ElementItem> InfiniteElements)
        {
            List<ElementItem> list = new List<ElementItem>();
            foreach (var element in InfiniteElements)
            {
                list.Add(new ElementItem
                {
                    Title = element.Title,
                    Args = element.Args,
                    Name = element.Name,
                    Type = element.Type
                });
                list.AddRange(ToList(element.Elements));
            }
            return list;
        }
    }
}
