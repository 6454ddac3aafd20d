/*
 * Checks the data helpers directly: tools lookups between user names and ids, SetOnlineStatus
 * writing userinfo for the signed-in user, the Sql class running procedures by name and then plain
 * text, and a failing statement surfacing as SqlException.
 */
using System.Data;
using System.Data.SqlClient;
using MyChat;
using Xunit;

[Collection("chat")]
public class DataTests
{
    [Fact]
    public void FindsUserIdAndNameBothWays()
    {
        Assert.Equal("2", tools.GetUserId("bob"));
        Assert.Equal("bob", tools.GetMyUserName("2"));
        // An unknown name gives an empty string, not null.
        Assert.Equal("", tools.GetUserId("nobody"));
    }

    [Fact]
    public void SetOnlineStatusChangesUserinfo()
    {
        Chat.SignIn("carol");
        tools.SetOnlineStatus("0");
        Assert.Equal("0", new Sql().getMyDataSet("select ifshowonline from userinfo where username='carol'").Tables[0].Rows[0][0].ToString());
        tools.SetOnlineStatus("1");
        Assert.Equal("1", new Sql().getMyDataSet("select ifshowonline from userinfo where username='carol'").Tables[0].Rows[0][0].ToString());
    }

    [Fact]
    public void RunsStoredProcedures()
    {
        // The procedures are made as a set-returning and a void SQL function so that getDataSet
        // and exec can call them by name. Four userinfo rows are expected.
        new Sql().ExecuteSql("create or replace function usercount() returns table(n bigint) as 'select count(*) from userinfo' language sql");
        new Sql().ExecuteSql("create or replace function markall() returns void as 'update msg set ifread = ifread' language sql");
        Sql sql = new Sql();
        DataTable table = sql.getDataSet("usercount").Tables[0];
        Assert.Equal(4L, table.Rows[0]["n"]);
        Assert.Equal(4L, sql.getMyDataSet("select count(*) from userinfo").Tables[0].Rows[0][0]); // plain text after a procedure
        sql.ExecuteSql("update msg set ifread = ifread", false);
        // After ExecuteSql with false, the same Sql object still runs queries.
        Assert.Equal(4L, sql.getMyDataSet("select count(*) from userinfo").Tables[0].Rows[0][0]); // on the connection left open
        Assert.True(new Sql().exec("markall"));
    }

    [Fact]
    public void BadStatementIsSqlException()
    {
        SqlException e = Assert.Throws<SqlException>(() => new Sql().ExecuteSql("select * from nosuchtable"));
        Assert.Contains("nosuchtable", e.Message);
    }
}
