/*
 * Checks two validation endpoints by calling each through Api.Get with one named parameter and
 * asserting the reply read as a boolean.
 */
namespace CQL.Tests;

public class ValidationTests
{
    [Fact]
    public async Task IsValidTelephoneNo_WantsTwoDigitsInBracketsThenTen()
    {
        Assert.True((await Api.Get("LoginNProfile/IsValidTelephoneNo", "number", "(12)1234567890")).GetBoolean());
        // Differs from the accepted number only by a leading zero inside the brackets, so that
        // zero must make it invalid.
        Assert.False((await Api.Get("LoginNProfile/IsValidTelephoneNo", "number", "(02)1234567890")).GetBoolean());
    }

    [Fact]
    public async Task IsValidEmailAddress_WantsAnAddress()
    {
        Assert.True((await Api.Get("LoginNProfile/IsValidEmailAddress", "s", "a@b.com")).GetBoolean());
        Assert.False((await Api.Get("LoginNProfile/IsValidEmailAddress", "s", "not-an-email")).GetBoolean());
    }
}
