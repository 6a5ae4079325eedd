/*
 * A Web API controller whose GET actions cover login, sign-out, registration, verification codes,
 * password reset, saved connections and profile edits, plus two format checks. Each database
 * action reads the "conn" app setting, opens its own SqlConnection, and calls a stored procedure
 * whose @Flag parameter selects the operation. Nine actions fill a DataSet and return its first
 * table when that table has rows, or else a one-row table whose status is "fail". UserSignOut
 * instead reads an output parameter and picks the HTTP status from it. The two Is* actions match a
 * regex and never touch the database.
 */
using CQL.Models;
using System;
using System.Data;
using System.Net.Http;
using System.Web.Http;
using System.Data.SqlClient;
using System.Configuration;
using System.Text.RegularExpressions;

namespace CQL.Controllers
{
    /// <summary>
    /// Each action builds its own connection and command, so actions share no database state. The
    /// only shared state is the two helper instances below, which live as long as the controller
    /// instance.
    /// </summary>
    public class LoginNProfileController : ApiController
    {
        /// <summary>
        /// Used to transform passwords before they reach the database. GetUserList, RegisterUser
        /// and RegisterUser2 pass their plain input through Encrypt. ForgotPassword does not use
        /// it.
        /// </summary>
        private EncryptDecrypt objEC = new EncryptDecrypt();
        /// <summary>
        /// RandomPassword supplies the code value that RegisterUser, RegisterUser2 and
        /// SendVerificationCode store. A fresh value is produced on every call.
        /// </summary>
        private VerificationCodeGenerator objVCG = new VerificationCodeGenerator();

        /// <summary>
        /// Login check through SPR_Login_Logout with flag LOGIN. The password is sent as
        /// Encrypt(password), so it can only match a value stored through the same Encrypt call, as
        /// in RegisterUser.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetUserList(string email, string password, string IMEI_No)
        {
            string Conn_Str = string.Empty;
            Conn_Str = ConfigurationManager.AppSettings["conn"];
            using SqlConnection con = new SqlConnection(Conn_Str);
            // A newly constructed SqlConnection starts Closed, so Open always runs here. The using
            // declaration disposes the connection when the method returns.
            if ((con.State == System.Data.ConnectionState.Closed))
            {
                con.Open();
            }

            SqlCommand cmd = new SqlCommand("SPR_Login_Logout", con);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@Flag", "LOGIN");
            cmd.Parameters.AddWithValue("@LoginID", email);
            // This encrypted form is what the procedure compares against, not the raw password.
            cmd.Parameters.AddWithValue("@Password", objEC.Encrypt(password));
            cmd.Parameters.AddWithValue("@IMEI_No", IMEI_No);

            SqlDataAdapter sda = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            // Fill runs on the already open connection and leaves it open. The using declaration
            // closes it at method exit.
            sda.Fill(ds);

            DataTable data = new DataTable();
            DataTable result = new DataTable();

            // Fallback payload: a table with one string column "status" and one row set to "fail".
            // It is built before the result is examined, so it exists on every path.
            result.Columns.Add("status", System.Type.GetType("System.String"));
            DataRow NewRow = result.NewRow();
            NewRow["status"] = "fail";
            result.Rows.Add(NewRow);

            // Three cases are handled. If the procedure returns no result set, Tables.Count is 0
            // and the fallback is used. If it returns an empty table, the fallback is used too. If
            // it returns rows, that table is passed back as is, with whatever columns the
            // procedure chose.
            if (ds.Tables.Count > 0)
            {
                if (ds.Tables[0].Rows.Count > 0)
                {
                    data = ds.Tables[0];
                }
                else
                {
                    data = result;
                }
            }
            else
            {
                data = result;
            }
            // The response is always 200, even when the body is the "fail" row, so clients must
            // read the body to tell success from failure.
            return Ok(data);
        }


        [HttpGet]
        public IHttpActionResult UserSignOut(long LOGINxp_USERm_ID, string LOGINxp_IMEI_No)
        {
            string Conn_Str = string.Empty;
            Conn_Str = ConfigurationManager.AppSettings["conn"];
            using SqlConnection con = new SqlConnection(Conn_Str);
            if ((con.State == System.Data.ConnectionState.Closed))
            {
                con.Open();
            }

            SqlCommand cmd = new SqlCommand("SPR_IU_Login_Trail", con);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@flag", "signout");
            cmd.Parameters.AddWithValue("@LOGINxp_USERm_ID", LOGINxp_USERm_ID);
            cmd.Parameters.AddWithValue("@LOGINxp_IMEI_No", LOGINxp_IMEI_No);
            // The output parameter must be added before ExecuteNonQuery. Its Value is only
            // populated once the command has run.
            SqlParameter outputIdParam = cmd.Parameters.Add("@LOGINxp_ID", SqlDbType.BigInt, 500);
            outputIdParam.Direction = ParameterDirection.Output;
            cmd.ExecuteNonQuery();
            string UserID = string.Empty;
            // If the procedure leaves the output NULL, Value is DBNull and ToString gives an empty
            // string, which leads to the fail branch below.
            UserID = cmd.Parameters["@LOGINxp_ID"].Value.ToString();
            // The connection is closed explicitly here. Disposal by the using declaration at
            // method exit still follows.
            con.Close();
            cmd.Dispose();

            DataTable result = new DataTable();
            result.Columns.Add("Status", System.Type.GetType("System.String"));
            DataRow NewRow = result.NewRow();
            // Worked example: an output of 57 gives "User Successfully Logged Out.", while 0 or an
            // empty string gives "fail". The value comes from a BigInt, so Convert.ToInt64
            // receives digits whenever the string is non-empty.
            if (!string.IsNullOrEmpty(UserID) && Convert.ToInt64(UserID) != 0)
            {
                NewRow["Status"] = "User Successfully Logged Out.";
                result.Rows.Add(NewRow);
            }
            else
            {
                NewRow["Status"] = "fail";
                result.Rows.Add(NewRow);
            }
            // The same test is repeated to choose the response code. Success returns 200 with the
            // status row, and failure returns 400 with the "fail" row.
            if (!string.IsNullOrEmpty(UserID) && Convert.ToInt64(UserID) != 0)
            {
                return Ok(result);
            }
            else
            {
                return Content(System.Net.HttpStatusCode.BadRequest, result);
            }
        }

        /// <summary>
        /// Creates a user through SPR_IU_M_User with flag INSERT, sending the encrypted password
        /// and a newly generated verification code. The result follows the shared
        /// first-table-or-fail rule.
        /// </summary>
        [HttpGet]
        public IHttpActionResult RegisterUser(string FName, string MName, string LName, string MobileNum, string EmailID, string Password)
        {
            string Conn_Str = string.Empty;
            Conn_Str = ConfigurationManager.AppSettings["conn"];
            using SqlConnection con = new SqlConnection(Conn_Str);
            if ((con.State == System.Data.ConnectionState.Closed))
            {
                con.Open();
            }

            SqlCommand cmd = new SqlCommand("SPR_IU_M_User", con);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@Flag", "INSERT");
            cmd.Parameters.AddWithValue("@USERm_FName", FName);
            cmd.Parameters.AddWithValue("@USERm_MName", MName);
            cmd.Parameters.AddWithValue("@USERm_LName", LName);
            cmd.Parameters.AddWithValue("@USERm_MobileNum", MobileNum);
            cmd.Parameters.AddWithValue("@USERm_EmailID", EmailID);
            cmd.Parameters.AddWithValue("@USERm_Password", objEC.Encrypt(Password));
            // The subscription window runs from server local time now to the same moment 30 days
            // later. For example, a call at 10:00 on day D ends at 10:00 on day D+30.
            cmd.Parameters.AddWithValue("@USERSUBmc1_StartDate", DateTime.Now);
            cmd.Parameters.AddWithValue("@USERSUBmc1_EndDate", DateTime.Now.AddDays(30));
            // The code is stored with code-for value 0. VerifyCode and SendVerificationCode
            // instead take that value from the caller.
            cmd.Parameters.AddWithValue("@USERVRImc2_CODE", objVCG.RandomPassword());
            cmd.Parameters.AddWithValue("@USERVRImc2_CODE_FOR", 0);


            SqlDataAdapter sda = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            DataTable data = new DataTable();
            sda.Fill(ds);



            DataTable result = new DataTable();

            result.Columns.Add("status", System.Type.GetType("System.String"));
            DataRow NewRow = result.NewRow();
            NewRow["status"] = "fail";
            result.Rows.Add(NewRow);

            if (ds.Tables.Count > 0)
            {
                if (ds.Tables[0].Rows.Count > 0)
                {
                    data = ds.Tables[0];
                }
                else
                {
                    data = result;
                }
            }
            else
            {
                data = result;
            }
            return Ok(data);
        }

        /// <summary>
        /// Checks a submitted code with flag VerifyCode. The code, email and code-for value are
        /// passed straight through, and the procedure decides the match.
        /// </summary>
        [HttpGet]
        public IHttpActionResult VerifyCode(string vcode, string USERm_EmailID, int USERVRImc2_CODE_FOR)
        {
            string Conn_Str = string.Empty;
            Conn_Str = ConfigurationManager.AppSettings["conn"];
            using SqlConnection con = new SqlConnection(Conn_Str);
            if ((con.State == System.Data.ConnectionState.Closed))
            {
                con.Open();
            }

            SqlCommand cmd = new SqlCommand("SPR_IU_M_User", con);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@Flag", "VerifyCode");
            cmd.Parameters.AddWithValue("@USERVRImc2_CODE", vcode);
            cmd.Parameters.AddWithValue("@USERm_EmailID", USERm_EmailID);
            // This value must equal the one stored with the code for the procedure to find it.
            // RegisterUser stores 0.
            cmd.Parameters.AddWithValue("@USERVRImc2_CODE_FOR", USERVRImc2_CODE_FOR);

            SqlDataAdapter sda = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            sda.Fill(ds);

            DataTable data = new DataTable();
            DataTable result = new DataTable();

            result.Columns.Add("status", System.Type.GetType("System.String"));
            DataRow NewRow = result.NewRow();
            NewRow["status"] = "fail";
            result.Rows.Add(NewRow);

            if (ds.Tables.Count > 0)
            {
                if (ds.Tables[0].Rows.Count > 0)
                {
                    data = ds.Tables[0];
                }
                else
                {
                    data = result;
                }
            }
            else
            {
                data = result;
            }
            return Ok(data);
        }

        /// <summary>
        /// Saves a database connection entry for a user with flag SaveConnection. Port is sent as a
        /// string, exactly as received.
        /// </summary>
        [HttpGet]
        public IHttpActionResult UserConnections(string Host, Int32 USERm_ID, string Port,string DB)
        {
            string Conn_Str = string.Empty;
            Conn_Str = ConfigurationManager.AppSettings["conn"];
            using SqlConnection con = new SqlConnection(Conn_Str);
            if ((con.State == System.Data.ConnectionState.Closed))
            {
                con.Open();
            }

            SqlCommand cmd = new SqlCommand("SPR_IU_M_User", con);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@Flag", "SaveConnection");
            cmd.Parameters.AddWithValue("@Host", Host);
            // Host is sent as both @Host and @Name, so the saved entry's name equals its host.
            cmd.Parameters.AddWithValue("@Name", Host);
            cmd.Parameters.AddWithValue("@UserDefaultDBName", DB);
            cmd.Parameters.AddWithValue("@USERm_ID", USERm_ID);
            cmd.Parameters.AddWithValue("@Port", Port);

            SqlDataAdapter sda = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            sda.Fill(ds);

            DataTable data = new DataTable();
            DataTable result = new DataTable();

            result.Columns.Add("status", System.Type.GetType("System.String"));
            DataRow NewRow = result.NewRow();
            NewRow["status"] = "fail";
            result.Rows.Add(NewRow);

            if (ds.Tables.Count > 0)
            {
                if (ds.Tables[0].Rows.Count > 0)
                {
                    data = ds.Tables[0];
                }
                else
                {
                    data = result;
                }
            }
            else
            {
                data = result;
            }
            return Ok(data);
        }

        /// <summary>
        /// Lists a user's saved connections from SPR_FE_M_User. The flag string is sent exactly as
        /// written.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetUserConnections(Int32 USERm_ID)
        {
            string Conn_Str = string.Empty;
            Conn_Str = ConfigurationManager.AppSettings["conn"];
            using SqlConnection con = new SqlConnection(Conn_Str);
            if ((con.State == System.Data.ConnectionState.Closed))
            {
                con.Open();
            }

            SqlCommand cmd = new SqlCommand("SPR_FE_M_User", con);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@Flag", "GetExsistingConnList");
            cmd.Parameters.AddWithValue("@USERm_ID", USERm_ID);
            SqlDataAdapter sda = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            sda.Fill(ds);

            DataTable data = new DataTable();
            DataTable result = new DataTable();

            result.Columns.Add("status", System.Type.GetType("System.String"));
            DataRow NewRow = result.NewRow();
            NewRow["status"] = "fail";
            result.Rows.Add(NewRow);

            if (ds.Tables.Count > 0)
            {
                // A user with no saved connections produces no rows and so receives the same
                // "fail" row as any other empty result.
                if (ds.Tables[0].Rows.Count > 0)
                {
                    data = ds.Tables[0];
                }
                else
                {
                    data = result;
                }
            }
            else
            {
                data = result;
            }
            return Ok(data);
        }

        /// <summary>
        /// Same INSERT as RegisterUser, but the fields are read from a RegisterUser model object.
        /// ru must be non-null, or reading ru.FName throws.
        /// </summary>
        [HttpGet]
        public IHttpActionResult RegisterUser2(RegisterUser ru)
        {
            string Conn_Str = string.Empty;
            Conn_Str = ConfigurationManager.AppSettings["conn"];
            using SqlConnection con = new SqlConnection(Conn_Str);
            if ((con.State == System.Data.ConnectionState.Closed))
            {
                con.Open();
            }

            SqlCommand cmd = new SqlCommand("SPR_IU_M_User", con);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@Flag", "INSERT");
            // Parameter names and the order of values match RegisterUser. A change to one action's
            // parameter list must be mirrored in the other.
            cmd.Parameters.AddWithValue("@USERm_FName", ru.FName);
            cmd.Parameters.AddWithValue("@USERm_MName", ru.MName);
            cmd.Parameters.AddWithValue("@USERm_LName", ru.LName);
            cmd.Parameters.AddWithValue("@USERm_MobileNum", ru.MobileNum);
            cmd.Parameters.AddWithValue("@USERm_EmailID", ru.EmailID);
            cmd.Parameters.AddWithValue("@USERm_Password", objEC.Encrypt(ru.Password));
            cmd.Parameters.AddWithValue("@USERSUBmc1_StartDate", DateTime.Now);
            cmd.Parameters.AddWithValue("@USERSUBmc1_EndDate", DateTime.Now.AddDays(30));
            cmd.Parameters.AddWithValue("@USERVRImc2_CODE", objVCG.RandomPassword());
            cmd.Parameters.AddWithValue("@USERVRImc2_CODE_FOR", 0);


            SqlDataAdapter sda = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            DataTable data = new DataTable();
            sda.Fill(ds);



            DataTable result = new DataTable();

            result.Columns.Add("status", System.Type.GetType("System.String"));
            DataRow NewRow = result.NewRow();
            NewRow["status"] = "fail";
            result.Rows.Add(NewRow);

            if (ds.Tables.Count > 0)
            {
                if (ds.Tables[0].Rows.Count > 0)
                {
                    data = ds.Tables[0];
                }
                else
                {
                    data = result;
                }
            }
            else
            {
                data = result;
            }
            return Ok(data);
        }


        /// <summary>
        /// Issues a new code for an email with flag SendVerificationCode. A fresh RandomPassword
        /// value is stored on every call, together with the caller's code-for value.
        /// </summary>
        [HttpGet]
        public IHttpActionResult SendVerificationCode(string EmailID, int USERVRImc2_CODE_FOR)
        {
            string Conn_Str = string.Empty;
            Conn_Str = ConfigurationManager.AppSettings["conn"];
            using SqlConnection con = new SqlConnection(Conn_Str);
            if ((con.State == System.Data.ConnectionState.Closed))
            {
                con.Open();
            }

            SqlCommand cmd = new SqlCommand("SPR_IU_M_User", con);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@Flag", "SendVerificationCode");
            cmd.Parameters.AddWithValue("@USERm_EmailID", EmailID);
            // Each call produces a different value, so calling twice leaves the procedure holding
            // the newer code.
            cmd.Parameters.AddWithValue("@USERVRImc2_CODE", objVCG.RandomPassword());
            cmd.Parameters.AddWithValue("@USERVRImc2_CODE_FOR", USERVRImc2_CODE_FOR);

            SqlDataAdapter sda = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            sda.Fill(ds);

            DataTable data = new DataTable();
            DataTable result = new DataTable();

            result.Columns.Add("status", System.Type.GetType("System.String"));
            DataRow NewRow = result.NewRow();
            NewRow["status"] = "fail";
            result.Rows.Add(NewRow);

            if (ds.Tables.Count > 0)
            {
                if (ds.Tables[0].Rows.Count > 0)
                {
                    data = ds.Tables[0];
                }
                else
                {
                    data = result;
                }
            }
            else
            {
                data = result;
            }
            return Ok(data);
        }

        /// <summary>
        /// Sets a password by email with flag ForgotPassword. EnPassword is sent exactly as
        /// received, without passing through objEC, so the caller supplies the stored form.
        /// </summary>
        [HttpGet]
        public IHttpActionResult ForgotPassword(string EmailID, string EnPassword)
        {
            string Conn_Str = string.Empty;
            Conn_Str = ConfigurationManager.AppSettings["conn"];
            using SqlConnection con = new SqlConnection(Conn_Str);
            if ((con.State == System.Data.ConnectionState.Closed))
            {
                con.Open();
            }

            SqlCommand cmd = new SqlCommand("SPR_IU_M_User", con);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@Flag", "ForgotPassword");
            cmd.Parameters.AddWithValue("@USERm_EmailID", EmailID);
            // Unlike GetUserList and RegisterUser, this value is not passed through Encrypt before
            // being sent.
            cmd.Parameters.AddWithValue("@USERm_Password", EnPassword);

            SqlDataAdapter sda = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            sda.Fill(ds);

            DataTable data = new DataTable();
            DataTable result = new DataTable();

            result.Columns.Add("status", System.Type.GetType("System.String"));
            DataRow NewRow = result.NewRow();
            NewRow["status"] = "fail";
            result.Rows.Add(NewRow);

            if (ds.Tables.Count > 0)
            {
                if (ds.Tables[0].Rows.Count > 0)
                {
                    data = ds.Tables[0];
                }
                else
                {
                    data = result;
                }
            }
            else
            {
                data = result;
            }
            return Ok(data);
        }

        /// <summary>
        /// Returns 200 with a boolean body. The database is not used.
        /// </summary>
        [HttpGet]
        public IHttpActionResult IsValidTelephoneNo(string number)
        {
            // This pattern needs two digits from 1 to 9 inside parentheses, followed by exactly
            // ten digits and nothing else. For example, "(12)3456789012" matches. "(02)3456789012"
            // fails because 0 is excluded, and "123456789012" fails because it lacks the
            // parentheses. A null number makes Regex.IsMatch throw ArgumentNullException.
            string phoneExpr = @"^\([1-9]{2}\)[0-9]{10}$";
            return Ok(Regex.IsMatch(number, phoneExpr));
        }

        /// <summary>
        /// Returns 200 with a boolean body and no database access. A null s throws inside
        /// Regex.IsMatch.
        /// </summary>
        [HttpGet]
        public IHttpActionResult IsValidEmailAddress(string s)
        {
            string validateEmailExpression = @"^[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?$";
            return Ok(Regex.IsMatch(s, validateEmailExpression, RegexOptions.IgnoreCase));
        }

        /// <summary>
        /// Updates a user's name, mobile number and email with flag UpdateUser. No password is
        /// sent, and the result follows the shared first-table-or-fail rule.
        /// </summary>
        [HttpGet]
        public IHttpActionResult UpdateProfile(Int32 USERm_ID, string FName, string MName, string LName, string MobileNum, string EmailID)
        {
            string Conn_Str = string.Empty;
            Conn_Str = ConfigurationManager.AppSettings["conn"];
            using SqlConnection con = new SqlConnection(Conn_Str);
            if ((con.State == System.Data.ConnectionState.Closed))
            {
                con.Open();
            }

            SqlCommand cmd = new SqlCommand("SPR_IU_M_User", con);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@Flag", "UpdateUser");
            cmd.Parameters.AddWithValue("@USERm_ID", USERm_ID);
            cmd.Parameters.AddWithValue("@USERm_FName", FName);
            cmd.Parameters.AddWithValue("@USERm_MName", MName);
            cmd.Parameters.AddWithValue("@USERm_LName", LName);
            cmd.Parameters.AddWithValue("@USERm_MobileNum", MobileNum);
            // Every field is sent as received, so a null or empty argument is passed to the
            // procedure unchanged.
            cmd.Parameters.AddWithValue("@USERm_EmailID", EmailID);
            

            SqlDataAdapter sda = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            DataTable data = new DataTable();
            sda.Fill(ds);



            DataTable result = new DataTable();

            result.Columns.Add("status", System.Type.GetType("System.String"));
            DataRow NewRow = result.NewRow();
            NewRow["status"] = "fail";
            result.Rows.Add(NewRow);

            if (ds.Tables.Count > 0)
            {
                if (ds.Tables[0].Rows.Count > 0)
                {
                    data = ds.Tables[0];
                }
                else
                {
                    data = result;
                }
            }
            else
            {
                data = result;
            }
            return Ok(data);
        }
    }
}
