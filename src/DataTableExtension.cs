/*
 * Turns a DataTable into a list of ExpandoObject rows, one per DataRow, with one member per column
 * name holding that cell's value.
 */
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Web;

namespace CQL
{
    public static class DataTableExtension
    {
        /// <summary>
        /// Rows keep the order of dt.Rows, and an empty table gives an empty list. Null cells stay
        /// DBNull.Value rather than becoming null.
        /// </summary>
        public static List<dynamic> ToDynamic(this DataTable dt)
        {
            var dynamicDt = new List<dynamic>();
            foreach (DataRow row in dt.Rows)
            {
                dynamic dyn = new ExpandoObject();
                dynamicDt.Add(dyn);
                foreach (DataColumn column in dt.Columns)
                {
                    // ExpandoObject implements IDictionary<string, object>, which lets members be
                    // added under column names known only at runtime.
                    var dic = (IDictionary<string, object>)dyn;
                    dic[column.ColumnName] = row[column];
                }
            }
            return dynamicDt;
        }
    }
}
