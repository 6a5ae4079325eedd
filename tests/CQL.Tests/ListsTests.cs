namespace CQL.Tests;

// A database of its own, made through ExecuteSQL: two tables, a view, a function and a procedure.
public class ListsDatabase : IAsyncLifetime
{
    /// <summary>
    /// The suffix is eight lowercase hex characters, so each run gets a new database and an
    /// unquoted CREATE DATABASE keeps the name exactly as written.
    /// </summary>
    public readonly string Name = "lists_" + Guid.NewGuid().ToString("N")[..8];

    public async Task InitializeAsync()
    {
        // CREATE DATABASE has to run on a connection to master; the second call then connects to
        // the new database itself.
        await Api.Get("Lists/ExecuteSQL", "Query", $"CREATE DATABASE {Name}", "sample", Api.Sample("master"));
        // These statements make one object of each kind that the type test expects: tables (U), a
        // view (V), a function (FN) and a procedure (P).
        await Api.Get("Lists/ExecuteSQL", "sample", Api.Sample(Name), "Query",
            "CREATE TABLE item(id int, title text); CREATE TABLE stock(item_id int, qty int);" +
            " CREATE VIEW cheap_item AS SELECT * FROM item;" +
            " CREATE FUNCTION twice(n int) RETURNS int LANGUAGE sql AS 'SELECT n * 2';" +
            " CREATE PROCEDURE restock(item int, INOUT total int) LANGUAGE plpgsql AS 'BEGIN total := item; END';" +
            " INSERT INTO item VALUES (1, 'pen'), (2, 'ink')");
    }

    /// <summary>
    /// Nothing is dropped, so each run leaves one lists_ database behind.
    /// </summary>
    public Task DisposeAsync() => Task.CompletedTask;
}

public class ListsTests(ListsDatabase db) : IClassFixture<ListsDatabase>
{
    /// <summary>
    /// Appends DBname and a master connection to the query. The action is therefore expected to
    /// find the objects through DBname, not through the connection's own database.
    /// </summary>
    Task<System.Text.Json.JsonElement> List(string action, params string[] query) =>
        Api.Get("Lists/" + action, [.. query, "DBname", db.Name, "sample", Api.Sample("master")]);

    [Fact]
    public async Task GetDBList_ListsTheNewDatabase() =>
        Assert.Contains(db.Name, Api.Column(await Api.Get("Lists/GetDBList", "sample", Api.Sample("master")), "dbname"));

    [Fact]
    public async Task GetTypeList_GivesTheTypesOfTheUsersObjects() =>
        Assert.Equal(["FN", "P", "U", "V"], Api.Column(await List("GetTypeList"), "type"));

    [Fact]
    public async Task GetTableListbyDB_ListsTablesNotViews()
    {
        var names = Api.Column(await List("GetTableListbyDB"), "aEntityName");
        Assert.Contains("item", names);
        Assert.Contains("stock", names);
        Assert.DoesNotContain("cheap_item", names);
    }

    [Fact]
    public async Task GetViewListbyDB_ListsViewsNotTables()
    {
        var names = Api.Column(await List("GetViewListbyDB"), "aEntityName");
        Assert.Contains("cheap_item", names);
        Assert.DoesNotContain("item", names);
    }

    [Fact]
    public async Task GetSPListbyDB_ListsProceduresNotFunctions()
    {
        var names = Api.Column(await List("GetSPListbyDB"), "aEntityName");
        Assert.Contains("restock", names);
        Assert.DoesNotContain("twice", names);
    }

    [Fact]
    public async Task GetEntityCommon_GivesTheObjectsOfOneType_OrFail()
    {
        var tables = await List("GetEntityCommon", "TypeI", "U");
        Assert.Equal(["item", "stock"], Api.Column(tables, "aEntityName").Order());
        Assert.Equal(["public", "public"], Api.Column(tables, "aSchema"));
        // No object of type TF exists, and the action is expected to answer with a status of fail
        // rather than an empty list.
        Assert.Equal("fail", (await List("GetEntityCommon", "TypeI", "TF"))[0].GetProperty("status").GetString());
    }

    [Fact]
    public async Task GetSPorFNWithParameter_JoinsTheParametersIntoOneString()
    {
        var row = (await List("GetSPorFNWithParameter", "NAME", "restock", "TypeI", "P"))[0];
        Assert.Equal("restock", row.GetProperty("name").GetString());
        // Parameters are joined with a comma and no space, each followed by its type in a comment;
        // an output parameter is marked inside that comment.
        Assert.Equal("@item /*int4*/,@total /*int4(OUT parameter)*/", row.GetProperty("ParameterName").GetString());
    }

    [Fact]
    public async Task ExecuteSQL_GivesTheRows_OrTheDatabasesError()
    {
        // The alias Doubled is mixed case, so it keeps that case as a column name; an unquoted
        // alias would come back lowercased on PostgreSQL.
        var rows = await Api.Get("Lists/ExecuteSQL", "Query", "SELECT title, twice(id) AS Doubled FROM item ORDER BY id", "sample", Api.Sample(db.Name));
        Assert.Equal(["pen", "ink"], Api.Column(rows, "title"));
        Assert.Equal(["2", "4"], Api.Column(rows, "Doubled"));
        var error = (await Api.Get("Lists/ExecuteSQL", "Query", "SELECT * FROM nothing", "sample", Api.Sample(db.Name)))[0];
        Assert.Equal("fail", error.GetProperty("status").GetString());
        // The text is PostgreSQL's own error message, passed through unchanged in desc.
        Assert.Contains("relation \"nothing\" does not exist", error.GetProperty("desc").GetString());
    }
}
