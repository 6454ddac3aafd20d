using System.Collections;
using System.IO;
using System.Security.Principal;
using System.Web;
using System.Web.Hosting;
using MyChat;
using Xunit;

[CollectionDefinition("chat", DisableParallelization = true)]
public class Chat
{
    // MyChat's folder as the application root, so that ASP.NET's cache and its web.config work as in the host.
    static readonly string root = Path.GetFullPath(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "../../../../002_MyChat/"));

    static Chat()
    {
        System.AppDomain.CurrentDomain.SetData(".appVPath", "/");
        System.AppDomain.CurrentDomain.SetData(".appPath", root);
    }

    // An HttpContext for a signed-in user (none when user is null), set as HttpContext.Current as ASP.NET does.
    public static HttpContext SignIn(string user, string query = "", TextWriter output = null)
    {
        HttpContext context = new HttpContext(new Request(query, output ?? new StringWriter()));
        if (user != null)
            context.User = new GenericPrincipal(new GenericIdentity(user), new string[0]);
        HttpContext.Current = context;
        return context;
    }

    // Mono's SimpleWorkerRequest maps no path outside a host; ASP.NET maps them to find web.config.
    class Request : SimpleWorkerRequest
    {
        public Request(string query, TextWriter output) : base("/", root, "Chat.ashx", query, output) { }

        public override string MapPath(string virtualPath)
        {
            return Path.Combine(root, virtualPath.TrimStart('/'));
        }
    }

    // One request to ChatHandler; returns the status code and the body.
    public static string Run(string user, string query)
    {
        StringWriter output = new StringWriter();
        HttpContext context = SignIn(user, query, output);
        new ChatHandler().ProcessRequest(context);
        context.Response.Flush();
        return context.Response.StatusCode + " " + output;
    }

    public static void Reset()
    {
        foreach (DictionaryEntry entry in HttpRuntime.Cache)
            HttpRuntime.Cache.Remove((string)entry.Key);
    }

    public static int Count(string where)
    {
        return (int)(long)new Sql().getMyDataSet("select count(*) from " + where).Tables[0].Rows[0][0];
    }
}
