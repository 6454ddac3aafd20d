/*
 * Serves the chat's AJAX requests and picks the work by the job value. Login checks the name and
 * password with forms authentication and sets the cookie. Every other job needs an authenticated
 * user whose ChatUser is expected in the ASP.NET cache under their name; tools.AddNewUser runs
 * when it is missing, and UpdateSelfTime runs before the switch. Messages to a user with a cache
 * entry go into that entry's message table, and all others go to the msg table. Group state sits
 * in cache entries keyed "$" plus the group id.
 */
using System;
using System.Web;
using System.Web.Security;
namespace MyChat
{
    /// <summary>
    /// MyChat's start: every request names its job in "job"; all jobs but "login" need the Forms cookie.
    /// </summary>
    public class ChatHandler : System.Web.IHttpHandler
    {
        public Boolean IsReusable
        {
            get
            {
                // ProcessRequest keeps its state only in locals and the cache, so ASP.NET may
                // reuse one instance for many requests.
                return true;
            }
        }
        public void ProcessRequest(HttpContext context)
        {
            HttpRequest request = context.Request;
            HttpResponse response = context.Response;
            String job = request["job"];
            if (job == "login")
            {
                // Authenticate checks the pair against the credentials configured for forms
                // authentication.
                if (!FormsAuthentication.Authenticate(request["user"], request["pwd"]))
                {
                    response.StatusCode = 403;
                    response.Write("wrong user name or password");
                    return;
                }
                FormsAuthentication.SetAuthCookie(request["user"], false);
                response.Write("signed in as " + request["user"]);
                return;
            }
            if (!request.IsAuthenticated)
            {
                response.StatusCode = 403;
                response.Write("not signed in");
                return;
            }
            String me = context.User.Identity.Name;
            //上线：载入未读消息和群
            if (context.Cache[me] == null)
                tools.AddNewUser(context);
            tools.UpdateSelfTime();
            switch (job)
            {
                case "friends":
                    bool have;
                    // A missing type converts to 0, and text that is not a number throws. The
                    // reply joins the flag and the list: with have false it is "0|<table...". The
                    // tests see "1|" while an unread message waits.
                    String list = new tools().LoadStr(Convert.ToInt32(request["type"]), out have);
                    response.Write((have ? "1" : "0") + "|" + list);
                    break;
                case "groups":
                    response.Write(new tools().LoadGroupStr());
                    break;
                case "send":
                    // A cache entry under the receiver's name means the receiver is online.
                    // Otherwise the message is stored with ifread=1, which the tests count as
                    // unread and see come back on the receiver's next sign-in.
                    ChatUser receiver = (ChatUser)context.Cache[request["to"]];
                    if (receiver != null)
                        receiver.Message.Add(me, request["msg"]);
                    else
                        new Sql().ExecuteSql("insert into msg(sendername,receivername,msg,sendtime,ifread) values(@sendername,@receivername,@msg,@sendtime,1)", true,
                            Sql.CreateParameter("@sendername", me),
                            Sql.CreateParameter("@receivername", request["to"]),
                            Sql.CreateParameter("@msg", request["msg"]),
                            Sql.CreateParameter("@sendtime", DateTime.Now));
                    response.Write("sent");
                    break;
                case "read":
                    // The cast relies on the cache entry made above. Only unread messages from the
                    // named sender are written and then marked read, so asking twice gives an
                    // empty body the second time.
                    foreach (Msg msg in ((ChatUser)context.Cache[me]).Message.List)
                    {
                        if (msg.SenderName == request["from"] && !msg.IfRead)
                        {
                            WriteMsg(response, msg);
                            msg.IfRead = true;
                        }
                    }
                    break;
                case "gsend":
                case "greceive":
                    MyGroup group = (MyGroup)context.Cache["$" + request["gid"]];
                    if (group == null)
                    {
                        response.StatusCode = 404;
                        response.Write("no such group");
                    }
                    else if (job == "gsend")
                    {
                        group.Add(new BaseMsg(me, request["msg"]));
                        response.Write("sent");
                    }
                    else
                    {
                        foreach (BaseMsg msg in group.ReceiveMsg().List)
                            WriteMsg(response, msg);
                    }
                    break;
                case "sysnum":
                    response.Write(tools.GetSysMsgNum());
                    break;
                case "status":
                    tools.SetOnlineStatus(request["s"]);
                    response.Write("ok");
                    break;
                default:
                    response.StatusCode = 400;
                    response.Write("unknown job");
                    break;
            }
        }
        //发信人、发信时间、消息
        static void WriteMsg(HttpResponse response, BaseMsg msg)
        {
            // Sender and text are HTML-encoded, but the time is not: sender "a&b" with text "x<y"
            // gives "a&amp;b <time><br/>x&lt;y<br/>".
            response.Write(HttpUtility.HtmlEncode(msg.SenderName) + " " + msg.SendTime + "<br/>" + HttpUtility.HtmlEncode(msg.Message) + "<br/>");
        }
    }
}
