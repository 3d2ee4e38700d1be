/*
 * Converts between ADO.NET DataTables and lists of plain objects by reflection, matching column
 * names to property names. ToList and the public ToEntity fill objects row by row through the
 * private ToEntity overload, which copies each non-null cell into the writable property of the
 * same name. ToTable goes the other way: it builds the columns from the public instance properties
 * while handling the first non-null item, then adds one row per item.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace NorteNor.FormBuilder
{
    public static class DataTableExtensions
    {
        public static List<T> ToList<T>(this DataTable dt)
        {
            var list = new List<T>();
            if (dt.Rows.Count == 0)
            {
                return list;
            }

            // Only properties with a setter are filled; read-only properties are left out before
            // any row is read.
            var properties = typeof(T).GetProperties().Where(u => u.CanWrite);
            return ToEntity<T>(dt, properties);
        }

        public static T ToEntity<T>(this DataTable dt)
        {
            // Clones the schema only, copies the first row's values into it and reuses ToList. The
            // table must have at least one row, because Rows[0] is read directly.
            DataTable table = dt.Clone();
            table.Rows.Add(dt.Rows[0].ItemArray);
            return ToList<T>(table)[0];
        }
        static List<T> ToEntity<T>(this DataTable dt, IEnumerable<PropertyInfo> properties)
        {
            var list = new List<T>();
            foreach (DataRow dr in dt.Rows)  //循序获取
            {
                T model = Activator.CreateInstance<T>();
                foreach (var p in properties)  //循序赋值
                {
                    var propertyName = p.Name;
                    // A property with no matching column, or whose cell is DBNull, keeps whatever
                    // value the parameterless constructor gave it.
                    if (dt.Columns.Contains(propertyName))
                    {
                        object obj = dr[propertyName];
                        if (obj != DBNull.Value)
                        {
                            p.SetValue(model, obj, null);  //赋值
                        }
                    }
                }
                list.Add(model);
            }
            return list;
        }


        public static DataTable ToTable<T>(this List<T> list)
        {
            // A null or empty list gives null, not an empty table.
            if (list == null || list.Count <= 0)
            {
                return null;
            }
            DataTable dt = new DataTable(typeof(T).Name);
            DataColumn column;
            DataRow row;

            PropertyInfo[] myPropertyInfo = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);


            int itemLength = myPropertyInfo.Length;
            // Columns are added only while the first non-null item is handled, so each later row
            // writes into that same column set.
            bool createColumn = true;

            foreach (T item in list)
            {
                // Null items add no row; a list holding only nulls returns a table with no columns
                // and no rows.
                if (item == null)
                    continue;

                row = dt.NewRow();

                for (int i = 0; i < itemLength; i++)
                {
                    //使用此反射得到的属性类型 和列的类型相比较时提示无法比较即类型不一致，转化为具体的列数据
                    PropertyInfo pi = myPropertyInfo[i];
                    string name = pi.Name;
                    // Properties typed as object get neither a column nor a value.
                    if (pi.PropertyType != typeof(object))
                    {
                        if (createColumn)
                        {
                            //需要创建列
                            // A nullable property gets a column of its underlying type; a null is stored as DBNull.
                            column = new DataColumn(name, Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType);
                            dt.Columns.Add(column);
                        }
                        row[name] = pi.GetValue(item, null) ?? DBNull.Value;
                    }
                }
                if (createColumn)
                {
                    createColumn = false;
                }
                dt.Rows.Add(row);
            }
            return dt;
        }

    }
}
