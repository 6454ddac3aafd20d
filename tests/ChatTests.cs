/*
 * Drives ChatHandler through Chat.Run, which returns the status code and body as one string, and
 * calls tools, MsgTable and MyGroup directly under a context from Chat.SignIn. The constructor
 * empties the ASP.NET cache, so each test starts with no user online. The tests share the chat
 * collection, so they run one at a time over the same cache and database. They expect users alice,
 * bob and carol with ids 1 to 3 and group 1 named friends, and they delete the userinfo, friend
 * and group rows they add.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using MyChat;
using Xunit;

[Collection("chat")]
public class ChatTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the cache is emptied before every one.
    /// </summary>
    public ChatTests()
    {
        Chat.Reset();
    }

    [Fact]
    public void RefusesAnonymousRequestsAndWrongPasswords()
    {
        Assert.Equal("403 not signed in", Chat.Run(null, "job=groups"));
        Assert.Equal("403 wrong user name or password", Chat.Run(null, "job=login&user=alice&pwd=nope"));
    }

    [Fact]
    public void FriendsJobListsFriends()
    {
        string answer = Chat.Run("alice", "job=friends&type=0");
        Assert.StartsWith("200 0|<table", answer);
        Assert.Contains("getChatWnd('2','bob')", answer);
        Assert.Contains("getChatWnd('3','carol')", answer);
        new Sql().ExecuteSql("insert into userinfo(username) values(@name); insert into friend(userid, othername) values(1, @name)", true, Sql.CreateParameter("@name", "<b>x'y</b>"));
        answer = Chat.Run("alice", "job=friends&type=0");
        // Cleanup runs before the asserts, so a failing assert leaves no extra friend behind. The
        // name with markup and a quote must appear in neither raw form.
        new Sql().ExecuteSql("delete from friend where othername like '<b>%'; delete from userinfo where username like '<b>%'");
        Assert.DoesNotContain("<b>", answer);
        Assert.DoesNotContain("x'y", answer);
    }

    [Fact]
    public void GroupsJobListsGroups()
    {
        Assert.Contains("getChatWnd('1')><span class='FileListTitle'>friends</span>", Chat.Run("bob", "job=groups"));
        // group is quoted because it is a reserved word in SQL.
        new Sql().ExecuteSql("insert into \"group\"(name) values('<i>g</i>'); insert into group_user select id, 'bob' from \"group\" where name = '<i>g</i>'");
        string answer = Chat.Run("bob", "job=groups");
        new Sql().ExecuteSql("delete from group_user where groupid > 1; delete from \"group\" where id > 1");
        Assert.Contains("<span class='FileListTitle'>&lt;i&gt;g&lt;/i&gt;</span>", answer);
    }

    [Fact]
    public void SendAndReadJobsCarryAMessageOnce()
    {
        // Bob's first request puts him in the cache, so alice's message goes to his in-memory
        // table. The first read returns it encoded and marks it read, and the second returns
        // nothing.
        Chat.Run("bob", "job=groups");
        Assert.Equal("200 sent", Chat.Run("alice", "job=send&to=bob&msg=" + HttpUtility.UrlEncode("to bob & co")));
        Assert.StartsWith("200 1|", Chat.Run("bob", "job=friends&type=0"));
        Assert.EndsWith("<br/>to bob &amp; co<br/>", Chat.Run("bob", "job=read&from=alice"));
        Assert.Equal("200 ", Chat.Run("bob", "job=read&from=alice"));
    }

    [Fact]
    public void SendJobStoresAMessageForAnAbsentUser()
    {
        // carol has no cache entry, so the message goes to the database. Her read request, which
        // puts her in the cache, still returns it.
        string text = Guid.NewGuid().ToString();
        Chat.Run("alice", "job=send&to=carol&msg=" + text);
        Assert.Equal(1, Chat.Count("msg where receivername='carol' and ifread=1 and msg='" + text + "'"));
        Assert.Contains(text, Chat.Run("carol", "job=read&from=alice"));
    }

    [Fact]
    public void GroupJobsSendAndReceive()
    {
        Assert.Equal("200 sent", Chat.Run("bob", "job=gsend&gid=1&msg=hi+all"));
        Assert.Contains("bob ", Chat.Run("alice", "job=greceive&gid=1"));
        // Each reader gets a message once: carol still receives bob's message after alice did,
        // then gets an empty body.
        Assert.EndsWith("<br/>hi all<br/>", Chat.Run("carol", "job=greceive&gid=1"));
        Assert.Equal("200 ", Chat.Run("carol", "job=greceive&gid=1"));
        Assert.Equal("404 no such group", Chat.Run("carol", "job=greceive&gid=9"));
    }

    [Fact]
    public void SysnumJobCountsUnreadSystemMessages()
    {
        Assert.Equal("200 1", Chat.Run("alice", "job=sysnum"));
    }

    [Fact]
    public void StatusJobSetsOnlineStatus()
    {
        Assert.Equal("200 ok", Chat.Run("carol", "job=status&s=0"));
        Assert.Equal(1, Chat.Count("userinfo where username='carol' and ifshowonline=0"));
        Chat.Run("carol", "job=status&s=1");
    }

    [Fact]
    public void MsgTablePastMaxRecordMovesMessagesToTheDatabase()
    {
        string text = Guid.NewGuid().ToString();
        Chat.SignIn("bob");
        MsgTable table = new MsgTable();
        table.MaxRecord = 2;
        table.Add("alice", text + "read");
        table.Add("alice", text + "unread");
        ((Msg)table.List[0]).IfRead = true;
        Chat.SignIn("alice"); // the sender's request fills the receiver's table
        table.Add("alice", text + "2");
        // Past MaxRecord, the read message was written with ifread=0 and dropped, leaving 'unread'
        // and '2' in the list.
        Assert.Equal(1, Chat.Count("msg where receivername='bob' and ifread=0 and msg='" + text + "read'"));
        Assert.Equal(2, table.List.Count);
        table.Add("alice", text + "3"); // all unread: they go to the database as unread
        Assert.Equal(2, Chat.Count("msg where receivername='bob' and ifread=1 and msg like '" + text + "%'"));
        Assert.Single(table.List);
        Assert.True(table.HaveOtherMsg);
    }

    [Fact]
    public void GroupMsgTablePastMaxRecordWritesToTheDatabaseAndReadsBack()
    {
        Chat.SignIn("alice");
        MyGroup group = new MyGroup("2");
        group.MaxRecord = 2;
        group.Add(new BaseMsg("alice", "old", DateTime.Now.AddMinutes(-10)));
        group.Add(new BaseMsg("bob", "two"));
        // Gives 'three' a later send time than 'two'.
        System.Threading.Thread.Sleep(10);
        group.Add(new BaseMsg("bob", "three")); // the old message goes to the database, recent ones stay
        Assert.Equal(1, Chat.Count("groupmsg where groupid=2"));
        Assert.Equal(2, group.List.Count);
        Assert.True(group.HaveOtherMsg);
        group.Add(new BaseMsg("alice", "four")); // still too many: all go
        Assert.Equal(3, Chat.Count("groupmsg where groupid=2"));
        Assert.Single(group.List);
        Chat.SignIn("carol");
        // carol's receive returns the cached 'four' together with 'two' and 'three' from the
        // database, but not 'old'.
        string[] received = Array.ConvertAll(group.ReceiveMsg().List.ToArray(), m => ((BaseMsg)m).Message);
        Array.Sort(received);
        Assert.Equal(new[] { "four", "three", "two" }, received);
        new Sql().ExecuteSql("insert into groupmsg select 3, 'bob', now(), 'many' from generate_series(1, 101)");
        MyGroup many = new MyGroup("3");
        many.HaveOtherMsg = true;
        // All 101 stored rows come back for a reader of group 3, and no row is written under group
        // id 0.
        Assert.Equal(101, many.ReceiveMsg().List.Count);
        Assert.Equal(0, Chat.Count("groupmsg where groupid=0"));
    }

    /// <summary>
    /// Reads alice's friend list from the friend's name to the next &lt;/table&gt;. The friend
    /// shows as online when that slice has no Gray.
    /// </summary>
    static bool Online(string friend)
    {
        Chat.SignIn("alice");
        bool have;
        string list = new tools().LoadStr(0, out have);
        int start = list.IndexOf("'" + friend + "')");
        return list.Substring(start, list.IndexOf("</table>", start) - start).IndexOf("Gray") == -1;
    }

    [Fact]
    public void LoadStrShowsOnlineOnlyWhenCachedInTimeAndShown()
    {
        Assert.False(Online("bob"));
        Chat.Run("bob", "job=groups");
        Assert.True(Online("bob"));
        ((ChatUser)HttpRuntime.Cache["bob"]).WillTime = DateTime.Now.AddSeconds(-1);
        Assert.False(Online("bob"));
        // A WillTime already in the past makes LoadStr show bob offline and drop his cache entry.
        Assert.Null(HttpRuntime.Cache["bob"]);
        Chat.Run("bob", "job=status&s=0");
        // A cached user with status 0 still shows offline until status 1 is set.
        Assert.False(Online("bob"));
        Chat.Run("bob", "job=status&s=1");
        Assert.True(Online("bob"));
    }

    [Fact]
    public void CheckMessageMarksUnreadMessagesInCacheAndDatabase()
    {
        Chat.Run("alice", "job=groups");
        ChatUser alice = (ChatUser)HttpRuntime.Cache["alice"];
        alice.Message.Add("bob", "hello");
        // A cached message from bob counts until it is marked read. A database message from carol
        // counts only once HaveOtherMsg is set.
        Assert.True(new tools().CheckMessage("bob"));
        ((Msg)alice.Message.List[alice.Message.List.Count - 1]).IfRead = true;
        Assert.False(new tools().CheckMessage("bob"));
        new Sql().ExecuteSql("insert into msg(sendername,receivername,msg,sendtime,ifread) values('carol','alice','from db',now(),1)");
        Assert.False(new tools().CheckMessage("carol"));
        alice.Message.HaveOtherMsg = true;
        Assert.True(new tools().CheckMessage("carol"));
        new Sql().ExecuteSql("delete from msg where msg='from db'");
    }

    /// <summary>
    /// NoInlining keeps the ChatUser reference in this method's own frame. Nothing in the test
    /// method then holds it, so the GC can collect it once the cache drops it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void LeaveWithUnsavedMessage(string text)
    {
        new Sql().ExecuteSql("insert into msg(sendername,receivername,msg,sendtime,ifread) values('bob','carol','" + text + "db',now(),1)");
        Chat.Run("carol", "job=groups");
        ((ChatUser)HttpRuntime.Cache["carol"]).Message.Add("bob", text);
        HttpRuntime.Cache.Remove("carol");
    }

    [Fact]
    public void ChatUserSavesUnsavedMessagesWhenCollected()
    {
        string text = Guid.NewGuid().ToString();
        LeaveWithUnsavedMessage(text);
        // Up to five collections give the finalizer time to write the unsaved message.
        for (int i = 0; i < 5 && Chat.Count("msg where receivername='carol' and ifread=1 and msg='" + text + "'") == 0; i++)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        Assert.Equal(1, Chat.Count("msg where receivername='carol' and ifread=1 and msg='" + text + "'"));
        Assert.Equal(1, Chat.Count("msg where msg='" + text + "db'")); // loaded from the database: not saved again
    }

    [Fact]
    public void EncryptIsDesWithItsKeyAndReportsBadKeys()
    {
        string secret = tools.Encrypt("聊天 chat", "8bytekey");
        // The check decrypts with the key's UTF-8 bytes and the IV given here.
        ICryptoTransform decryptor = new DESCryptoServiceProvider().CreateDecryptor(Encoding.UTF8.GetBytes("8bytekey"), new byte[] { 0x56, 0x78, 0x90, 0xAB, 0xCD, 0xEF, 0x11, 0x12 });
        byte[] data = Convert.FromBase64String(secret);
        Assert.Equal("聊天 chat", Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length)));
        // A five-character key, too short for DES, comes back as text starting with error: instead
        // of an exception.
        Assert.StartsWith("error:", tools.Encrypt("chat", "short"));
    }
}
