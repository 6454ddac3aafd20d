/*
 * Runs HelloAjax.HttpHandler on a bare SimpleWorkerRequest and checks its echo: the msg value
 * HTML-encoded before <br/>, the client address and the current year. With no msg, the reply still
 * holds the full-width colon and <br/>.
 */
using System.IO;
using System.Web;
using System.Web.Hosting;
using Xunit;

public class HelloAjaxTests
{
    static string Answer(string query)
    {
        StringWriter output = new StringWriter();
        HttpContext context = new HttpContext(new SimpleWorkerRequest("/", Path.GetTempPath(), "HttpHandler.ashx", query, output));
        new HelloAjax.HttpHandler().ProcessRequest(context);
        context.Response.Flush();
        return output.ToString();
    }

    [Fact]
    public void EchoesTheMessageEncodedWithIpAndTime()
    {
        string answer = Answer("msg=" + HttpUtility.UrlEncode("a&b\"c"));
        Assert.Contains("a&amp;b&quot;c<br/>", answer);
        Assert.Contains("127.0.0.1", answer);
        Assert.Contains(System.DateTime.Now.ToString("yyyy"), answer);
    }

    [Fact]
    public void AnswersWithoutAMessage()
    {
        Assert.Contains("：<br/>", Answer(""));
    }
}
