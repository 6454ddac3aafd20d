/*
 * Answers each request with an HTML fragment that echoes the "msg" parameter, the caller's IP
 * address and the server's current time.
 */
using System;
using System.Web;
namespace HelloAjax
{
    public class HttpHandler : System.Web.IHttpHandler
    {
        /// <summary>
        /// Returning true lets ASP.NET reuse one instance across requests; this works because the
        /// class keeps no per-request fields.
        /// </summary>
        public Boolean IsReusable
        {
            get
            {
                return true;
            }
        }
        public void ProcessRequest(HttpContext context)
        {
            // The "msg" value is HTML-encoded before it goes into the reply, so markup sent by the
            // client shows as text.
            string str = "服务器Hander得到了您输入的信息：" + HttpUtility.HtmlEncode(context.Request["msg"]) + "<br/>您的IP地址是：";
            str += context.Request.UserHostAddress;
            str += "<br/>当前服务器的时间：";
            str += DateTime.Now.ToLocalTime();
            context.Response.Write(str);
        }
    }
}
