/*
 * Exposes GET actions that list SQL Server catalog data: user databases, object types, tables,
 * views, stored procedures, objects of one type, and one routine's parameters. One more action
 * runs a query text passed in by the caller. Each action base64-decodes `sample` into a connection
 * string through EncryptDecrypt.Decrypt, opens a connection, fills a DataSet with SqlDataAdapter
 * and returns the first result table. When there is no table or no row, the action instead returns
 * a one-row table whose "status" column holds "fail", so callers must check for that shape.
 * Database names are spliced into the SQL through QuoteName, while other values are bound as
 * parameters.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Http;
using System.Web.UI;

namespace CQL.Controllers
{
    public class ListsController : ApiController
    {
        /// <summary>
        /// Decrypt only base64-decodes its argument as UTF-8, so `sample` must be the base64 form
        /// of a full connection string.
        /// </summary>
        private EncryptDecrypt ed = new EncryptDecrypt();

        /// <summary>
        /// Wraps a name in square brackets and doubles every closing bracket, so SQL Server reads
        /// it as one delimited identifier. For example, "my]db" becomes "[my]]db]", and null
        /// becomes "[]".
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Lists databases other than master, tempdb, model and msdb that HAS_DBACCESS reports as
        /// reachable for the login in the decoded connection string, with columns dbname and dbid.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetDBList(string sample)
        {
            string dbconnstr = string.Empty;
            dbconnstr = ed.Decrypt(sample);
            using SqlConnection sqlcon = new SqlConnection(dbconnstr);
            // The connection was just created, so it is always Closed here. Open throws on a bad
            // connection string or an unreachable server, and nothing in this action catches that.
            if (sqlcon.State == ConnectionState.Closed)
            {
                sqlcon.Open();
            }
            SqlCommand sqlcmd = new SqlCommand("SELECT name as [dbname],dbid FROM master.dbo.sysdatabases WHERE name NOT IN ('master', 'tempdb', 'model', 'msdb') AND HAS_DBACCESS([name]) = 1 ", sqlcon);
            sqlcmd.CommandType = CommandType.Text;
            SqlDataAdapter da = new SqlDataAdapter(sqlcmd);
            DataSet ds = new DataSet();
            // dss is reassigned on every branch below, so this empty table is never returned.
            DataTable dss = new DataTable();
            da.Fill(ds);

            // The fallback table is built before the result is checked: one string column "status"
            // with a single "fail" row. Callers tell failure from data by this column name.
            DataTable statusMessage = new DataTable();
            statusMessage.Columns.Add("status", System.Type.GetType("System.String"));
            DataRow rw = statusMessage.NewRow();
            rw[0] = "fail";
            statusMessage.Rows.Add(rw);

            // Both cases lead to the fallback: no result set at all, or a result set with zero
            // rows.
            if (ds.Tables.Count > 0)
            {
                if (ds.Tables[0].Rows.Count > 0)
                {
                    dss = ds.Tables[0];
                }
                else
                {
                    dss = statusMessage;
                }
            }
            else
            {
                dss = statusMessage;
            }


            // Ok serializes whichever table was chosen, so the response carries either the query's
            // columns or the single "status" column.
            return Ok(dss);


        }

        /// <summary>
        /// Lists the distinct object type codes and descriptions present in DBname, limited to 'P',
        /// 'U', 'FN', 'TT', 'V' and 'TF'. These codes are the values GetEntityCommon and
        /// GetSPorFNWithParameter expect in TypeI.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetTypeList(string DBname,string sample)
        {
            string dbconnstr = string.Empty;

            dbconnstr = ed.Decrypt(sample);
            using SqlConnection sqlcon = new SqlConnection(dbconnstr);
            if (sqlcon.State == ConnectionState.Closed)
            {
                sqlcon.Open();
            }
            // USE switches the batch to DBname, so the unqualified sys.objects and sys.schemas
            // refer to that database. The name goes through QuoteName because an identifier cannot
            // be passed as a parameter. A database that does not exist makes Fill throw.
            SqlCommand sqlcmd = new SqlCommand("USE " + QuoteName(DBname) + " select Distinct o.type,o.type_desc from sys.objects o join  sys.schemas s on o.schema_id = s.schema_id where type in ('P', 'U', 'FN', 'TT', 'V', 'TF') order by o.type", sqlcon);
            sqlcmd.CommandType = CommandType.Text;
            SqlDataAdapter da = new SqlDataAdapter(sqlcmd);
            DataSet ds = new DataSet();
            DataTable dss = new DataTable();
            da.Fill(ds);


            DataTable statusMessage = new DataTable();
            statusMessage.Columns.Add("status", System.Type.GetType("System.String"));
            DataRow rw = statusMessage.NewRow();
            rw[0] = "fail";
            statusMessage.Rows.Add(rw);

            if (ds.Tables.Count > 0)
            {
                if (ds.Tables[0].Rows.Count > 0)
                {
                    dss = ds.Tables[0];
                }
                else
                {
                    dss = statusMessage;
                }
            }
            else
            {
                dss = statusMessage;
            }

            return Ok(dss);


        }

        /// <summary>
        /// Lists the base tables in DBname as aSchema and aEntityName, sorted by schema and then by
        /// name.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetTableListbyDB(string DBname,string sample)
        {
            string dbconnstr = string.Empty;

            dbconnstr = ed.Decrypt(sample);

            using SqlConnection sqlcon = new SqlConnection(dbconnstr);
            if (sqlcon.State == ConnectionState.Closed)
            {
                sqlcon.Open();
            }
            // The three-part name DBname.INFORMATION_SCHEMA.TABLES reads the other database
            // without a USE statement. The column aliases match those returned by GetViewListbyDB
            // and GetSPListbyDB.
            SqlCommand sqlcmd = new SqlCommand("select TABLE_SCHEMA as [aSchema],TABLE_NAME as aEntityName from " + QuoteName(DBname) + ".INFORMATION_SCHEMA.TABLES where TABLE_TYPE = 'BASE TABLE' order by TABLE_SCHEMA,TABLE_NAME", sqlcon);
            sqlcmd.CommandType = CommandType.Text;
            SqlDataAdapter da = new SqlDataAdapter(sqlcmd);
            DataSet ds = new DataSet();
            DataTable dss = new DataTable();
            da.Fill(ds);


            DataTable statusMessage = new DataTable();
            statusMessage.Columns.Add("status", System.Type.GetType("System.String"));
            DataRow rw = statusMessage.NewRow();
            rw[0] = "fail";
            statusMessage.Rows.Add(rw);


            if (ds.Tables.Count > 0)
            {
                if (ds.Tables[0].Rows.Count > 0)
                {
                    dss = ds.Tables[0];
                }
                else
                {
                    dss = statusMessage;
                }
            }
            else
            {
                dss = statusMessage;
            }

            return Ok(dss);

        }

        /// <summary>
        /// Same query as GetTableListbyDB, except that it keeps rows whose TABLE_TYPE is 'VIEW'.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetViewListbyDB(string DBname, string sample)
        {
            string dbconnstr = string.Empty;

            dbconnstr = ed.Decrypt(sample);

            using SqlConnection sqlcon = new SqlConnection(dbconnstr);
            if (sqlcon.State == ConnectionState.Closed)
            {
                sqlcon.Open();
            }
            SqlCommand sqlcmd = new SqlCommand("select TABLE_SCHEMA as [aSchema],TABLE_NAME as aEntityName from " + QuoteName(DBname) + ".INFORMATION_SCHEMA.TABLES where TABLE_TYPE = 'VIEW' order by TABLE_SCHEMA,TABLE_NAME", sqlcon);
            sqlcmd.CommandType = CommandType.Text;
            SqlDataAdapter da = new SqlDataAdapter(sqlcmd);
            DataSet ds = new DataSet();
            DataTable dss = new DataTable();
            da.Fill(ds);


            DataTable statusMessage = new DataTable();
            statusMessage.Columns.Add("status", System.Type.GetType("System.String"));
            DataRow rw = statusMessage.NewRow();
            rw[0] = "fail";
            statusMessage.Rows.Add(rw);

            if (ds.Tables.Count > 0)
            {
                if (ds.Tables[0].Rows.Count > 0)
                {
                    dss = ds.Tables[0];
                }
                else
                {
                    dss = statusMessage;
                }
            }
            else
            {
                dss = statusMessage;
            }

            return Ok(dss);

        }

        /// <summary>
        /// Lists stored procedures in DBname with the same aSchema and aEntityName columns as the
        /// table and view lists.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetSPListbyDB(string DBname, string sample)
        {
            string dbconnstr = string.Empty;

            dbconnstr = ed.Decrypt(sample);
            using SqlConnection sqlcon = new SqlConnection(dbconnstr);
            if (sqlcon.State == ConnectionState.Closed)
            {
                sqlcon.Open();
            }
            // Rows are sorted by ROUTINE_NAME only, so procedures with the same name in different
            // schemas are not grouped by schema as tables and views are.
            SqlCommand sqlcmd = new SqlCommand("SELECT ROUTINE_SCHEMA as [aSchema], ROUTINE_NAME  as aEntityName FROM " + QuoteName(DBname) + ".INFORMATION_SCHEMA.ROUTINES WHERE ROUTINE_TYPE = 'PROCEDURE' order by ROUTINE_NAME", sqlcon);
            sqlcmd.CommandType = CommandType.Text;
            SqlDataAdapter da = new SqlDataAdapter(sqlcmd);
            DataSet ds = new DataSet();
            DataTable dss = new DataTable();
            da.Fill(ds);


            DataTable statusMessage = new DataTable();
            statusMessage.Columns.Add("status", System.Type.GetType("System.String"));
            DataRow rw = statusMessage.NewRow();
            rw[0] = "fail";
            statusMessage.Rows.Add(rw);

            if (ds.Tables.Count > 0)
            {
                if (ds.Tables[0].Rows.Count > 0)
                {
                    dss = ds.Tables[0];
                }
                else
                {
                    dss = statusMessage;
                }
            }
            else
            {
                dss = statusMessage;
            }

            return Ok(dss);



        }

        /// <summary>
        /// Returns the name, schema and type code of every object in DBname whose type equals
        /// TypeI.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetEntityCommon(string DBname,string TypeI, string sample)
        {
            string dbconnstr = string.Empty;
            dbconnstr = ed.Decrypt(sample);
            using SqlConnection sqlcon = new SqlConnection(dbconnstr);
            if (sqlcon.State == ConnectionState.Closed)
            {
                sqlcon.Open();
            }
            // @TypeI is bound as one value, so `in (@TypeI)` compares against a single string. A
            // list such as "P,U" matches no object and yields the "fail" table.
            SqlCommand sqlcmd = new SqlCommand("USE " + QuoteName(DBname) + " select Distinct  o.name as aEntityName,s.name as [aSchema],o.type from sys.objects o join sys.schemas s on o.schema_id = s.schema_id where type in (@TypeI) order by o.type", sqlcon);
            // A null TypeI is sent as DBNull, and `type in (NULL)` matches no row, which also
            // produces the "fail" table.
            sqlcmd.Parameters.AddWithValue("@TypeI", (object)TypeI ?? DBNull.Value);
            sqlcmd.CommandType = CommandType.Text;
            SqlDataAdapter da = new SqlDataAdapter(sqlcmd);
            DataSet ds = new DataSet();
            DataTable dss = new DataTable();
            da.Fill(ds);

            DataTable statusMessage = new DataTable();
            statusMessage.Columns.Add("status", System.Type.GetType("System.String"));
            DataRow rw = statusMessage.NewRow();
            rw[0] = "fail";
            statusMessage.Rows.Add(rw);

            if (ds.Tables.Count > 0)
            {
                if (ds.Tables[0].Rows.Count > 0)
                {
                    dss = ds.Tables[0];
                }
                else
                {
                    dss = statusMessage;
                }
            }
            else
            {
                dss = statusMessage;
            }

            return Ok(dss);

        }


        /// <summary>
        /// For the object named NAME with type TypeI in DBname, returns its schema, name and type,
        /// plus a ParameterName column describing its parameters.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetSPorFNWithParameter(string DBname, string NAME, string TypeI,string sample)
        {
            string dbconnstr = string.Empty;

            dbconnstr = ed.Decrypt(sample);

            using SqlConnection sqlcon = new SqlConnection(dbconnstr);
            if (sqlcon.State == ConnectionState.Closed)
            {
                sqlcon.Open();
            }
            SqlCommand sqlcmd = new SqlCommand("USE " + QuoteName(DBname) + " SELECT s.name [aSchema],SP.name, SP.type,"
                + "ParameterName = STUFF((SELECT ',' + p.name + ' /*' + t.name + CASE WHEN p.is_output = 1 then '(OUT parameter)' ELSE ''END + '*/' FROM sys.parameters AS p JOIN sys.types AS t ON t.user_type_id = p.user_type_id "
                + "WHERE object_id = SP.OBJECT_ID Order by p.is_output FOR XML PATH('')), 1, 1, '') FROM sys.objects SP  join  sys.schemas s on SP.schema_id = s.schema_id " 
                + "WHERE(SP.type = @TypeI) AND SP.name = @NAME order by s.name,SP.name", sqlcon);
            sqlcmd.Parameters.AddWithValue("@TypeI", (object)TypeI ?? DBNull.Value);
            sqlcmd.Parameters.AddWithValue("@NAME", (object)NAME ?? DBNull.Value);
            sqlcmd.CommandType = CommandType.Text;
            SqlDataAdapter da = new SqlDataAdapter(sqlcmd);
            DataSet ds = new DataSet();
            DataTable dss = new DataTable();
            da.Fill(ds);

            DataTable statusMessage = new DataTable();
            statusMessage.Columns.Add("status", System.Type.GetType("System.String"));
            DataRow rw = statusMessage.NewRow();
            rw[0] = "fail";
            statusMessage.Rows.Add(rw);

            if (ds.Tables.Count > 0)
            {
                if (ds.Tables[0].Rows.Count > 0)
                {
                    dss = ds.Tables[0];
                }
                else
                {
                    dss = statusMessage;
                }
            }
            else
            {
                dss = statusMessage;
            }

            return Ok(dss);

        }


        /// <summary>
        /// Runs Query exactly as given against the decoded connection and returns its first result
        /// table. This is the only action that catches exceptions.
        /// </summary>
        [HttpGet]
        public IHttpActionResult ExecuteSQL(string Query,string sample)
        {
            try
            {
                string dbconnstr = string.Empty;
                dbconnstr = ed.Decrypt(sample);
                using SqlConnection sqlcon = new SqlConnection(dbconnstr);
                if (sqlcon.State == ConnectionState.Closed)
                {
                    sqlcon.Open();
                }
                SqlCommand sqlcmd = new SqlCommand(Query, sqlcon);
                sqlcmd.CommandType = CommandType.Text;
                SqlDataAdapter da = new SqlDataAdapter(sqlcmd);
                DataSet ds = new DataSet();
                DataTable dss = new DataTable();
                // Fill adds one table for each result set, but only Tables[0] is returned. A
                // statement that returns no result set, such as an UPDATE, leaves Tables empty and
                // gets the "fail" table even when it succeeds.
                da.Fill(ds);

                DataTable statusMessage = new DataTable();
                statusMessage.Columns.Add("status", System.Type.GetType("System.String"));
                DataRow rw = statusMessage.NewRow();
                rw[0] = "fail";
                statusMessage.Rows.Add(rw);

                if (ds.Tables.Count > 0)
                {
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        dss = ds.Tables[0];
                    }
                    else
                    {
                        dss = statusMessage;
                    }
                }
                else
                {
               
                    dss = statusMessage;
                }

                return Ok(dss);

                
            }
            catch (Exception ex)
            {
                // Any exception ends up here, whether it comes from decoding, connecting or the
                // SQL itself. The response is still a 200 with "status" set to "fail" and a second
                // column "desc" holding the exception message, one column more than the fallback
                // has.
                DataTable statusMessage = new DataTable();
                statusMessage.Columns.Add("status", System.Type.GetType("System.String"));
                statusMessage.Columns.Add("desc", System.Type.GetType("System.String"));
                DataRow rw = statusMessage.NewRow();
                rw[0] = "fail";
                rw[1] = ex.Message;
                statusMessage.Rows.Add(rw);
                return Ok(statusMessage);
            }
        }
    }
}
