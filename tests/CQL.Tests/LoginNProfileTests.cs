/*
 * End-to-end tests of the LoginNProfile actions against the running API: registration, code
 * verification, password reset, login, sign-out, saved connections and profile updates. Each test
 * registers a user under a fresh random email, so tests do not collide with one another or with
 * earlier runs. Verification codes are read back from the app database CQL through the Lists
 * ExecuteSQL action. Several tests chain actions and check the effect of one in the next, such as
 * a password reset seen at the next login.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace CQL.Tests;

public class LoginNProfileTests
{
    /// <summary>
    /// Twelve hex characters keep addresses unique. That matters because registering the same email
    /// twice is expected to fail.
    /// </summary>
    static string NewEmail() => Guid.NewGuid().ToString("N")[..12] + "@example.org";

    static string Status(JsonElement rows) => rows[0].GetProperty("status").GetString();

    static Task<JsonElement> Register(string email, string password = "secret1") =>
        Api.Get("LoginNProfile/RegisterUser", "FName", "Ann", "MName", "B", "LName", "Cole", "MobileNum", "5551234", "EmailID", email, "Password", password);

    /// <summary>
    /// The new user's id is read from USERm_ID in the first row of the registration answer.
    /// </summary>
    static async Task<int> NewUser(string email, string password = "secret1") => (await Register(email, password))[0].GetProperty("USERm_ID").GetInt32();

    static Task<JsonElement> Login(string email, string password = "secret1", string imei = "imei-1") =>
        Api.Get("LoginNProfile/GetUserList", "email", email, "password", password, "IMEI_No", imei);

    // The code that the app database holds, read through ExecuteSQL on database CQL.
    static async Task<string> StoredCode(string email, int purpose) =>
        (await Api.Get("Lists/ExecuteSQL", "sample", Api.Sample("CQL"), "Query",
            "SELECT v.uservrimc2_code FROM m_user_verification v JOIN m_user u ON u.userm_id = v.uservrimc2_userm_id" +
            $" WHERE u.userm_emailid = '{email}' AND v.uservrimc2_code_for = {purpose}"))[0].GetProperty("uservrimc2_code").GetString();

    /// <summary>
    /// The purpose number is sent as text, like every other query value.
    /// </summary>
    static Task<JsonElement> Verify(string email, string code, int purpose) =>
        Api.Get("LoginNProfile/VerifyCode", "vcode", code, "USERm_EmailID", email, "USERVRImc2_CODE_FOR", purpose.ToString());

    [Fact]
    public async Task RegisterUser_AddsTheUser_ButNotTheSameEmailTwice()
    {
        var email = NewEmail();
        Assert.True((await Register(email))[0].GetProperty("USERm_ID").GetInt32() > 0);
        // A second registration with the same email is expected to give a status of fail.
        Assert.Equal("fail", Status(await Register(email)));
    }

    [Fact]
    public async Task RegisterUser2_TakesTheFieldsAsAJsonBody()
    {
        var email = NewEmail();
        var body = JsonSerializer.Serialize(new { FName = "Bob", MName = "", LName = "Dean", MobileNum = "1", EmailID = email, Password = "pw2" });
        // The fields travel as a JSON body on a GET request, with no query string values.
        var (_, rows) = await Api.Send("LoginNProfile/RegisterUser2", body);
        Assert.Equal("success", Status(rows));
        Assert.Equal("Bob", (await Login(email, "pw2"))[0].GetProperty("USERm_FName").GetString());
    }

    [Fact]
    public async Task VerifyCode_AcceptsTheStoredCodeOnly()
    {
        var email = NewEmail();
        var id = await NewUser(email);
        // Registration alone is expected to store a code for purpose 0, since no code is sent
        // first. A matching code gives back the user's id.
        Assert.Equal(id, (await Verify(email, await StoredCode(email, 0), 0))[0].GetProperty("USERm_ID").GetInt32());
        Assert.Equal("fail", Status(await Verify(email, "wrong", 0)));
    }

    [Fact]
    public async Task SendVerificationCode_GivesACodeForThePurpose()
    {
        var email = NewEmail();
        await NewUser(email);
        // Asking for purpose 1 stores a second code, which is then verified under purpose 1.
        var sent = await Api.Get("LoginNProfile/SendVerificationCode", "EmailID", email, "USERVRImc2_CODE_FOR", "1");
        Assert.Equal(email, sent[0].GetProperty("USERm_EmailID").GetString());
        Assert.Equal("success", Status(await Verify(email, await StoredCode(email, 1), 1)));
        // An email that was never registered is expected to fail.
        Assert.Equal("fail", Status(await Api.Get("LoginNProfile/SendVerificationCode", "EmailID", NewEmail(), "USERVRImc2_CODE_FOR", "1")));
    }

    [Fact]
    public async Task ForgotPassword_SetsTheEncodedPasswordForTheNextLogin()
    {
        var email = NewEmail();
        await NewUser(email);
        // The action takes the new password as Base64 of its UTF-8 bytes, while login takes it in
        // plain text.
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes("new-pw"));
        Assert.Equal("success", Status(await Api.Get("LoginNProfile/ForgotPassword", "EmailID", email, "EnPassword", encoded)));
        Assert.Equal("success", Status(await Login(email, "new-pw")));
        // After the reset, the registration password must no longer work.
        Assert.Equal("fail", Status(await Login(email)));
    }

    [Fact]
    public async Task GetUserList_LogsInWithTheRightPasswordOnly()
    {
        var email = NewEmail();
        var id = await NewUser(email);
        var row = (await Login(email))[0];
        Assert.Equal(id, row.GetProperty("USERm_ID").GetInt32());
        // A successful login is expected to record a login entry and return its id.
        Assert.True(row.GetProperty("LOGINxp_ID").GetInt64() > 0);
        Assert.Equal("fail", Status(await Login(email, "wrong")));
    }

    [Fact]
    public async Task UserSignOut_ClosesTheOpenLogin_ThenAnswersBadRequest()
    {
        var email = NewEmail();
        var id = (await NewUser(email)).ToString();
        // This login with imei-9 opens the login entry that the sign-out closes.
        await Login(email, imei: "imei-9");
        var (status, rows) = await Api.Send("LoginNProfile/UserSignOut", null, "LOGINxp_USERm_ID", id, "LOGINxp_IMEI_No", "imei-9");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("User Successfully Logged Out.", rows[0].GetProperty("Status").GetString());
        (status, rows) = await Api.Send("LoginNProfile/UserSignOut", null, "LOGINxp_USERm_ID", id, "LOGINxp_IMEI_No", "imei-9");
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("fail", rows[0].GetProperty("Status").GetString());
    }

    [Fact]
    public async Task UserConnections_AreSavedAndListed()
    {
        var id = (await NewUser(NewEmail())).ToString();
        Assert.Equal("success", Status(await Api.Get("LoginNProfile/UserConnections", "Host", "db1.local", "USERm_ID", id, "Port", "1433", "DB", "sales")));
        Assert.Equal("success", Status(await Api.Get("LoginNProfile/UserConnections", "Host", "db2.local", "USERm_ID", id, "Port", "1434", "DB", "hr")));
        var list = await Api.Get("LoginNProfile/GetUserConnections", "USERm_ID", id);
        // The expected order is the order of saving, so the listing must keep insertion order.
        Assert.Equal(["db1.local", "db2.local"], Api.Column(list, "Host"));
        Assert.Equal(["sales", "hr"], Api.Column(list, "UserDefaultDBName"));
    }

    [Fact]
    public async Task UpdateProfile_IsSeenInTheNextLogin()
    {
        // The update moves the user to a second, new email. The next login therefore uses that
        // email with the registration password.
        var id = await NewUser(NewEmail());
        var email = NewEmail();
        var updated = await Api.Get("LoginNProfile/UpdateProfile", "USERm_ID", id.ToString(), "FName", "Anna", "MName", "B", "LName", "Cole", "MobileNum", "999", "EmailID", email);
        Assert.Equal("success", Status(updated));
        var row = (await Login(email))[0];
        Assert.Equal("Anna", row.GetProperty("USERm_FName").GetString());
        Assert.Equal("999", row.GetProperty("USERm_MobileNum").GetString());
    }
}
