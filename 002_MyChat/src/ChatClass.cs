/*
 * Keeps chat state for an ASP.NET app in the application cache: a signed-in user's ChatUser is
 * stored under the user name and holds a MsgTable of private messages, and a group lives as a
 * MyGroup under "$" plus its group id. When a table reaches its MaxRecord limit, Add moves read or
 * older entries into the msg or groupmsg tables and sets HaveOtherMsg, which tells later reads to
 * query the database as well. AddNewUser fills a user's table from unread msg rows and creates
 * missing group entries. UpdateSelfTime refreshes the user's WillTime, and LoadStr lists a friend
 * as online only while that time lies ahead. tools also renders friend and group lists as HTML,
 * looks up users and encrypts strings with DES.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Security.Principal;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Security.Cryptography;
using System.IO;
using System.Runtime.CompilerServices;
namespace MyChat
{
    /// <summary>
    /// Holds one chat message: sender, text, send time and a database row id. The id stays 0 unless
    /// the four-argument constructor supplies it, and sendtime defaults to the moment the object is
    /// built.
    /// </summary>
    public class BaseMsg           //一个完整的聊天消息按格式包含的内容
    {
        private int id = 0;
        private String sendername;      //发信人
        private String msg;         //发信息
        private DateTime sendtime = DateTime.Now ;      //发信时间

        /// <summary>
        /// The constructors assign msg directly, so text passed here is not cut to 150 characters;
        /// only the Message setter truncates.
        /// </summary>
        public BaseMsg(String senderName, String message)
        {
            msg = message;
            this.sendername = senderName;
        }
        public BaseMsg(String senderName, String message,DateTime sendtime1)
        {
            msg = message;
            sendername = senderName;
            sendtime = sendtime1;
        }

        public BaseMsg(int id1,String senderName, String message, DateTime sendtime1)
        {
            msg = message;
            sendername = senderName;
            id = id1;
            sendtime = sendtime1;
        }

        public int ID
        {
            get { return id; }
            set { id = value; }
        }

        public String SenderName
        {
            get
            {
                return sendername;
            }
            set
            {
                sendername = value;
            }
        }
        public String Message
        {
            get
            {
                return msg;
            }
            set
            {
                // Cuts longer text to its first 150 characters; for example, a 200-character value
                // keeps characters 0 to 149. A null value would throw at value.Length.
                if (value.Length > 150)
                    value = value.Substring(0, 150);
                msg = value;
            }
        }
        public DateTime SendTime
        {
            get
            {
                return sendtime;
            }
            set
            {
                sendtime = value;
            }
        }
    }

    /// <summary>
    /// Private message entry used by MsgTable. IfRead tracks whether the receiver has seen it, and
    /// IfInDB tracks whether a msg row already exists, which decides between insert and update when
    /// the entry leaves memory.
    /// </summary>
    public class Msg : BaseMsg
    {
        private bool ifread = false;
        private bool ifInDB = false;       //是否写入后备数据库中  
        public Msg(String senderName, String message)
            :
            base(senderName, message)
        {
        }

        public Msg(int id1, String senderName, String message, DateTime sendtime1,bool ifread1)
            :
            base(id1,senderName, message, sendtime1)
        {
            ifread = ifread1;
            // Marking it as stored keeps MsgTable.Add and the ChatUser finalizer from inserting a
            // second row for it.
            ifInDB = true;      //带id的消息来自数据库
        }

        public bool IfRead
        {
            get
            {
                return ifread;
            }
            set
            {
                ifread = value;
            }
        }
        public bool IfInDB
        {
            get { return ifInDB; }
            set { ifInDB = value; }
        }
    }
    /// <summary>
    /// Per-user inbox of private messages kept in memory up to MaxRecord entries (30 by default);
    /// overflow goes to the msg table and is signalled through HaveOtherMsg.
    /// </summary>
    public class MsgTable   //ChatList 消息数据结构
    {
        private ArrayList list;
        /// <summary>
        /// Read from HttpContext.Current when the table is created, so it must be built during a
        /// request; this name is the receivername of every row that Add writes.
        /// </summary>
        private String receivername = HttpContext.Current.User.Identity.Name;      //消息表属于创建它的用户

        public int MaxRecord
        {
            get { return maxrecord; }
            set { maxrecord = value; }
        }
        private int maxrecord = 30;
        /// <summary>
        /// Set once entries have been moved to the database; CheckMessage and GetSysMsgNum then
        /// also query msg for unread rows not held in List.
        /// </summary>
        public bool HaveOtherMsg
        {
            get { return haveothermsg; }
            set { haveothermsg = value; }
        }
        private bool haveothermsg = false;

        public ArrayList List
        {
            get { return list; }
        }

        public MsgTable()
        {
            list = new ArrayList();
        }

        public MsgTable(Msg msg1)
        {
            list = new ArrayList();
            Add(msg1);
        }

        //用于添加消息
        public void Add(Msg msg1)
        {
            //若超过了总数，则转移到数据库中  消息清空
            if (list.Count >= MaxRecord)
            {
                // The flush reuses one connection: each ExecuteSql call passes false so the
                // connection stays open, and sql.Con.Close at the end of this block releases it.
                Sql sql = new Sql();
                String query = "";
                String delQuery = "";

                // Walks from the last index down so that RemoveAt does not shift entries still to
                // be checked. A read message is inserted if it has no row yet, or its id is
                // collected if it has one, and then it is dropped from memory.
                for (int i = MaxRecord - 1; i >= 0; i--)
                {
                    if (((Msg)list[i]).IfRead)
                    {
                        if (((Msg)list[i]).IfInDB)
                        {
                            delQuery += " or id = " + ((Msg)list[i]).ID;
                        }
                        else
                        {
                            // Column ifread is the inverse of Msg.IfRead: '0' stores a read
                            // message and '1' an unread one, which is the value AddNewUser selects
                            // with ifread = 1.
                            query = "insert msg(sendername,receivername,msg,sendtime,ifread) values(@sendername,@receivername,@msg,@sendtime,'0')";
                            sql.ExecuteSql(query, false,
                                Sql.CreateParameter("@sendername", ((Msg)list[i]).SenderName),
                                Sql.CreateParameter("@receivername", receivername),
                                Sql.CreateParameter("@msg", ((Msg)list[i]).Message),
                                Sql.CreateParameter("@sendtime", ((Msg)list[i]).SendTime));
                        }
                        list.RemoveAt(i);
                    }
                }
                // Starting from the always-false 1=2 lets each ' or id = n' clause be appended the
                // same way; for example, collected ids 9 and 7 give 'where 1=2 or id = 9 or id =
                // 7', which marks exactly those rows as read (0).
                if (delQuery != "")
                    sql.ExecuteSql("update msg set  ifread = 0 where 1=2 " + delQuery,false);
                // If the list is still at the limit, its first MaxRecord entries without a row are
                // inserted as unread ('1'). The whole list is then cleared and HaveOtherMsg is set
                // so that later reads query msg.
                if (list.Count >= MaxRecord)
                {
                    for (int i = 0; i < MaxRecord; i++)
                    {
                        if (!((Msg)list[i]).IfInDB)
                        {
                            query = "insert msg(sendername,receivername,msg,sendtime,ifread) values(@sendername,@receivername,@msg,@sendtime,'1')";
                            sql.ExecuteSql(query, false,
                                Sql.CreateParameter("@sendername", ((Msg)list[i]).SenderName),
                                Sql.CreateParameter("@receivername", receivername),
                                Sql.CreateParameter("@msg", ((Msg)list[i]).Message),
                                Sql.CreateParameter("@sendtime", ((Msg)list[i]).SendTime));
                        }
                    }
                    list.Clear();
                    haveothermsg = true;
                }
                sql.Con.Close();
            }
            //添加到列表中
            list.Add(msg1);
        }
        /// <summary>
        /// Wraps the text in a new Msg so it goes through the same overflow handling.
        /// </summary>
        public void Add(String sendername, String message)
        {
            Add(new Msg(sendername, message));
        }

    }


    /// <summary>
    /// One user's last receive time in a group; MyGroup.ReceiveMsg reads it as the start of the
    /// next fetch and sets it to now afterwards.
    /// </summary>
    public class RT   //收到的时间   GroupMsgTable里的数据结构
    {
        private String username;
        private DateTime time = DateTime.Now;

        public String UserName
        {
            get { return username; }
            set { username = value; }
        }

        public DateTime Time
        {
            get { return time; }
            set { time = value; }
        }

        public RT(String un)
        {
            username = un;
        }

    }

    /// <summary>
    /// List of RT entries used as a group's ReceiveTime; Add only forwards to ArrayList.
    /// </summary>
    public class RTT : ArrayList
    {
        public override int Add(object value)
        {
            return base.Add(value);
        }
    }

    /// <summary>
    /// In-memory message list for one group, archived to the groupmsg table once it holds MaxRecord
    /// entries (100 by default).
    /// </summary>
    public class GroupMsgTable //群消息
    {
        private int maxrecord = 100;
        private int id = 0;     //若为-1  则表示自己的消息      消息保存的id;
        private bool haveothermsg = false;
        private RTT receivetime = new RTT();
        /// <summary>
        /// 500 seconds, that is 8 minutes 20 seconds; on overflow, only messages older than this
        /// are archived in the first pass.
        /// </summary>
        private TimeSpan ts = new TimeSpan(0, 0, 500);
        /// <summary>
        /// Counts the database reads ReceiveMsg makes while HaveOtherMsg is set; see the reset
        /// there.
        /// </summary>
        private int askdbnum = 0;

        protected ArrayList list;

        public int MaxRecord
        {
            get { return maxrecord; }
            set { maxrecord = value; }
        }

        public int ID
        {
            get { return id; }
            set { id = value; }
        }
        public ArrayList List
        {
            get { return list; }
        }
        public bool HaveOtherMsg
        {
            get { return haveothermsg; }
            set { haveothermsg = value; }
        }

        public GroupMsgTable()
        {
            list = new ArrayList();
        }

        public GroupMsgTable(String groupid)
        {
            // groupid must be a decimal integer string, otherwise int.Parse throws
            // FormatException; the parsed value is written directly into the archive INSERT text.
            id = int.Parse(groupid);
            list = new ArrayList();
        }

        public GroupMsgTable(BaseMsg msg1, String groupid)
        {
            id = int.Parse(groupid);
            list = new ArrayList();
            Add(msg1);
        }

        public RTT ReceiveTime
        {
            get { return receivetime; }
            set { receivetime = value; }
        }
        public int AskDbNum
        {
            get { return askdbnum; }
            set { askdbnum = value; }
        }

        //用于添加消息
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Add(BaseMsg msg1)
        {
            //若超过了总数，则转移到数据库中  消息清空
            if (list.Count >= MaxRecord)
            {
                // Synchronized locks on this instance, so Add and MyGroup.ReceiveMsg on the same
                // group do not interleave. On overflow, the first pass walks backwards and
                // archives each message older than ts, putting the group id in the SQL text and
                // the other values in parameters.
                Sql sql = new Sql();

                String query = "";

                for (int i = MaxRecord - 1; i >= 0; i--)
                {
                    query = "insert groupmsg(groupid,sendername,sendtime,msg) values(" + id + ",@sendername,@sendtime,@msg)";
                    // Messages sent within the last ts stay in memory; for example, at 12:00:00
                    // anything sent at or after 11:51:40 is skipped.
                    if (((BaseMsg)list[i]).SendTime >= DateTime.Now - ts)
                        continue;
                    else
                    {

                        sql.ExecuteSql(query, false,
                            Sql.CreateParameter("@sendername", ((BaseMsg)list[i]).SenderName),
                            Sql.CreateParameter("@sendtime", ((BaseMsg)list[i]).SendTime),
                            Sql.CreateParameter("@msg", ((BaseMsg)list[i]).Message));
                        list.RemoveAt(i);
                        haveothermsg = true;
                    }
                }
                //若依然有信息没有及时发送
                if (list.Count >= MaxRecord)
                {
                    // If nothing was old enough, the first MaxRecord entries are archived
                    // regardless of age and memory starts empty; haveothermsg then makes
                    // ReceiveMsg read groupmsg too.
                    for (int i = 0; i < MaxRecord; i++)
                    {
                        query = "insert groupmsg(groupid,sendername,sendtime,msg) values(" + id + ",@sendername,@sendtime,@msg)";

                        sql.ExecuteSql(query, false,
                            Sql.CreateParameter("@sendername", ((BaseMsg)list[i]).SenderName),
                            Sql.CreateParameter("@sendtime", ((BaseMsg)list[i]).SendTime),
                            Sql.CreateParameter("@msg", ((BaseMsg)list[i]).Message));
                    }
                    list.Clear();
                    haveothermsg = true;
                }
                // Closes the connection left open by the ExecuteSql(..., false) calls, even when
                // no row was written.
                sql.Con.Close();
            }
            //添加到列表中
            list.Add(msg1);
        }
    }


    /// <summary>
    /// Group stored in the application cache under '$' plus its id; ReceiveMsg gives each member
    /// only the messages that arrived since that member's previous call.
    /// </summary>
    public class MyGroup : GroupMsgTable  //My group
    {
        public MyGroup(String groupid)
            :
            base(groupid)
        {
        }
        /// <summary>
        /// Locks the group in the same way as Add. The caller's RT entry gives the start time, and
        /// a user without one gets the last three minutes. Database rows are gathered first, then
        /// in-memory messages from other senders, and finally the caller's time is set to now or a
        /// new RT is added.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public GroupMsgTable ReceiveMsg()  //收消息
        {
            GroupMsgTable msgTable = new GroupMsgTable();
            DateTime startTime = DateTime.Now.AddMinutes(-3);
            int index = -1;
            String username = HttpContext.Current.User.Identity.Name;
            for (int i = 0; i < ReceiveTime.Count; i++)
            {
                if (((RT)ReceiveTime[i]).UserName == username)
                {
                    startTime = ((RT)ReceiveTime[i]).Time;
                    index = i;
                    break;
                }
            }

            //先查询数据库其他记录
            if (HaveOtherMsg)
            {
                // Fetches archived rows of this group sent after startTime, from any sender.
                String query = "select groupid,sendername,sendtime,msg from groupmsg where groupid =" + ID + " and sendtime>'" + startTime + "'";
                Sql sql = new Sql();

                SqlDataReader reader = sql.GetReader(query);

                while (reader.Read())
                {
                    msgTable.List.Add(new BaseMsg(reader["sendername"].ToString(), reader["msg"].ToString(), DateTime.Parse(reader["sendtime"].ToString())));
                }
                reader.Close();

                // For example, the 51st such call raises AskDbNum to 51, which is over 50, so the
                // counter resets and the flag clears. Later calls then use only List until an
                // overflow in Add sets HaveOtherMsg again.
                AskDbNum += 1;
                if (AskDbNum > 50)
                {
                    AskDbNum = 0;
                    HaveOtherMsg = false;
                }
            }
            //再查询自身记录

            for (int i = 0; i < list.Count; i++)
            {
                // Keeps messages sent at or after startTime that were not sent by the caller, so
                // users do not get their own posts back from memory.
                if (((BaseMsg)list[i]).SendTime >= startTime && ((BaseMsg)list[i]).SenderName != username)
                {
                    msgTable.List.Add(list[i]);
                }
            }
            // index is -1 when the caller had no RT entry; a new RT's Time defaults to now.
            if (index != -1)
                ((RT)ReceiveTime[index]).Time = DateTime.Now;
            else
            {
                ReceiveTime.Add(new RT(username));
            }
            return msgTable;
        }

    }



    /// <summary>
    /// A signed-in user's cached state, stored under the user name: userid, a MsgTable inbox, and
    /// WillTime, the moment after which LoadStr lists the user as offline.
    /// </summary>
    public class ChatUser       //应用程序缓存中存储用的
    {
        private int userid;
        private string username;
        private HttpContext context = HttpContext.Current;
        /// <summary>
        /// Starts one minute ahead; each call to UpdateSelfTime moves it to 30 seconds after that
        /// call.
        /// </summary>
        private DateTime willtime = DateTime.Now.AddMinutes(1);
        private MsgTable message = new MsgTable();

        public ChatUser()
        {
            // Needs an authenticated request and a userinfo row for the name: GetUserId returns an
            // empty string when no row exists, and int.Parse then throws FormatException.
            username = HttpContext.Current.User.Identity.Name;
            userid = int.Parse(tools.GetUserId(username));
        }

        /// <summary>
        /// Runs on the finalizer thread when the object is collected. Messages without a row are
        /// inserted with ifread inverted from IfRead, and stored messages that were read get ifread
        /// set to 0. Each insert passes true, so the connection closes and reopens for every
        /// message.
        /// </summary>
        ~ChatUser()               //析构函数把消息保存到数据库中
        {
            Sql sql = new Sql();
            for (int i = 0; i < Message.List.Count; i++)
            {
                String query = "";
                if (!((Msg)Message.List[i]).IfInDB)
                {
                    String ifread = "1";
                    if (((Msg)Message.List[i]).IfRead)
                        ifread = "0";
                    query = "insert msg(sendername,receivername,msg,sendtime,ifread) values(@sendername,@receivername,@msg,@sendtime,'" + ifread + "')";
                    sql.ExecuteSql(query, true,
                        Sql.CreateParameter("@sendername", ((Msg)Message.List[i]).SenderName),
                        Sql.CreateParameter("@receivername", UserName),
                        Sql.CreateParameter("@msg", ((Msg)Message.List[i]).Message),
                        Sql.CreateParameter("@sendtime", ((Msg)Message.List[i]).SendTime));
                }
                else
                {
                    if (((Msg)Message.List[i]).IfRead)
                    {
                        query = "update msg set ifread=0 where id =" + ((Msg)Message.List[i]).ID;
                        sql.ExecuteSql(query);
                    }
                }
            }
        }
        public int Userid
        {
            get { return userid; }
        }

        public string UserName
        {
            get { return username; }
        }
        public DateTime WillTime
        {
            get { return willtime; }
            set { willtime = value; }
        }

        public MsgTable Message
        {
            get { return message; }
            set { message = value; }
        }
    }

    /// <summary>
    /// Per-request helper: the constructor resolves the caller's name and id, which stay null and 0
    /// for anonymous requests, while the static members work directly on HttpContext.Current and
    /// the cache.
    /// </summary>
    public class tools
    {

        /// <summary>
        /// Connection for LoadStr's friend query; its reader stays open during the loop, so the
        /// nested lookups in CheckMessage create their own Sql.
        /// </summary>
        Sql s;
        int selfid;
        string selfname;

        public tools()
        {
            s = new Sql();
            if (HttpContext.Current.User.Identity.IsAuthenticated)
            {
                selfname = HttpContext.Current.User.Identity.Name;
                selfid = int.Parse(GetUserId(selfname));
            }

        }
        /// <summary>
        /// Heartbeat for the current user: creates and caches a ChatUser if none exists, then sets
        /// its WillTime to 30 seconds from now. Anonymous requests are ignored.
        /// </summary>
        public static void UpdateSelfTime()
        {
            if (!HttpContext.Current.User.Identity.IsAuthenticated)
                return;
            HttpContext hc = HttpContext.Current;
            if (hc.Cache[HttpContext.Current.User.Identity.Name] == null)
            {

                ChatUser curUser = new ChatUser();
                // Stores the ChatUser under its UserName; this path loads no stored messages,
                // unlike AddNewUser.
                hc.Cache.Insert(curUser.UserName, curUser);
            }
            ((ChatUser)hc.Cache[HttpContext.Current.User.Identity.Name]).WillTime = System.DateTime.Now.AddSeconds(30);
        }
        //利用username获取用户id
        public static string GetUserId(string username)
        {
            // Returns the id as a string, or an empty string when no userinfo row matches; callers
            // that pass the result to int.Parse throw in that case.
            string userid = "";
            Sql query = new Sql();
            DataTable tb = query.getMyDataSet("select userid from userinfo where username=@username", Sql.CreateParameter("@username", username)).Tables[0];
            if (tb.Rows.Count > 0)
                userid = tb.Rows[0][0].ToString();
            return userid;
        }
        //利用userid获取usename
        public static string GetMyUserName(string userid)
        {
            // Reverse lookup; returns an empty string for an unknown id.
            string username = "";
            Sql query = new Sql();
            DataTable tb = query.getMyDataSet("select username from userinfo where userid=@userid", Sql.CreateParameter("@userid", userid)).Tables[0];
            if (tb.Rows.Count > 0)
                username = tb.Rows[0][0].ToString();
            return username;
        }
        //设置在线状态
        public static void SetOnlineStatus(String status)
        {
            // The status is stored as given in ifshowonline; LoadStr shows a friend as online only
            // when this column reads '1'.
            String username = HttpContext.Current.User.Identity.Name;
            Sql query = new Sql();
            query.ExecuteSql("update userinfo set ifshowonline=@status where username=@username", true,
                Sql.CreateParameter("@status", status),
                Sql.CreateParameter("@username", username));
        }
        //检查是否有消息
        public bool CheckMessage(String sn)
        {
            // Reports whether sender sn has an unread message for the caller. Memory is checked
            // first and the method returns at the first unread match. Otherwise the ids of all
            // held messages are collected so that the database query, run only when HaveOtherMsg
            // is set, skips rows already in memory.
            bool ifhavemsg = false;
            // Seeded with '0' so the NOT IN list is never empty; for example, held ids 12 and 15
            // give '0,12,15', and each message not loaded from the database adds another 0.
            String ids = "0";
            ChatUser cu = (ChatUser)HttpContext.Current.Cache[selfname];
            if (cu == null)
            {
                AddNewUser(HttpContext.Current);
                cu = (ChatUser)HttpContext.Current.Cache[selfname];
            }
            for (int i = 0; i < cu.Message.List.Count; i++)
            {
                if (((Msg)cu.Message.List[i]).SenderName == sn)     //有发信者为选中项的消息
                {
                    if (!((Msg)cu.Message.List[i]).IfRead)
                    {
                        ifhavemsg = true;
                        return ifhavemsg;
                    }
                }

                ids += "," + ((Msg)cu.Message.List[i]).ID;
            }
            if (cu.Message.HaveOtherMsg)
            {
                Sql query = new Sql();
                // ifread=1 selects unread rows; the id list comes from integer IDs, and both names
                // are passed as parameters.
                SqlDataReader dt = query.GetReader("Select [id] From  msg  Where [receivername] =@receivername and sendername=@sendername and ifread=1 and id not in (" + ids + ") ",
                    Sql.CreateParameter("@receivername", selfname),
                    Sql.CreateParameter("@sendername", sn));
                if (dt.HasRows)
                {
                    ifhavemsg = true;
                }
                dt.Close();
            }
            return ifhavemsg;
        }
        //获取所有为读消息数量
        public static int GetSysMsgNum()
        {
            // Counts the caller's unread messages from the fixed system sender name: unread
            // entries in memory, plus unread msg rows not already held when HaveOtherMsg is set.
            int total = 0;

            String username = HttpContext.Current.User.Identity.Name;
            String ids = "0";
            ChatUser cu = (ChatUser)HttpContext.Current.Cache[username];

            if (cu == null)
            {
                AddNewUser(HttpContext.Current);
                cu = (ChatUser)HttpContext.Current.Cache[username];
            }
            // AddNewUser swallows its errors and may leave no entry, in which case the count is 0.
            if (cu == null)
                return 0;

            for (int i = 0; i < cu.Message.List.Count; i++)
            {
                if (((Msg)cu.Message.List[i]).SenderName == "valrovio" && !((Msg)cu.Message.List[i]).IfRead)     //系统信
                {
                    total++;
                }
                ids += "," + ((Msg)cu.Message.List[i]).ID;

            }
            if (cu.Message.HaveOtherMsg)
            {
                Sql query = new Sql();
                DataSet dt = query.getMyDataSet("Select [id] From  msg  Where [receivername] =@receivername and sendername='valrovio' and ifread=1 and id not in (" + ids + ") ",
                    Sql.CreateParameter("@receivername", username));
                total += dt.Tables[0].Rows.Count;
            }
            return total;
        }

        //显示所有在线用户
        public string LoadStr(int type, out bool ifhavemsg)
        {
            //如果type为1，显示用户状态
            string onlinetmp = "";
            // Builds HTML for the caller's friends of the given type, with online entries first
            // and offline ones after. ifhavemsg becomes true if any friend has an unread message
            // for the caller. An empty result set returns an empty string with ifhavemsg false.
            string offlinetmp = "";
            ifhavemsg = false;     //初始无消息
            // Friends are the friend rows of selfid with the given type, joined to userinfo by
            // name for the id, avatar, heartbeat and visibility.
            SqlDataReader query = s.GetReader("Select a.userid,a.username,a.head,a.willtime,a.ifshowonline From  friend  as b inner join [userinfo] as a  on a.username = b.othername where  type =" + type + " and b.userid = " + selfid + "");
            if (!query.HasRows)
            {
                query.Close();
                return "";
            }
            while (query.Read())
            {
                string menuID = query["userid"].ToString();
                string username = (string)query["username"];
                // JavaScriptStringEncode escapes the name for the quoted JS argument, and
                // HtmlAttributeEncode escapes it for the onclick attribute around that argument;
                // the visible text uses HtmlEncode instead.
                string jsname = HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(username));     //onclick里的用户名
                string head = null;
                if (CheckMessage(username))
                {

                    if (!ifhavemsg)
                        ifhavemsg = true;
                    // A friend with unread messages gets dhead.gif, or, when the head value
                    // contains 'why', the part before its first dot plus .gif; for example,
                    // 'why3.png' becomes 'why3.gif'.
                    head = "dhead.gif";
                    if (query["head"].ToString().IndexOf("why") != -1)
                    {
                        string temp = query["head"].ToString().Substring(0, query["head"].ToString().IndexOf('.'));
                        head = temp + ".gif";
                    }
                }
                else
                {
                    //print this was if avaiter is empty (because we can't insert the field to NULL,use '')
                    if (query["head"] == DBNull.Value)
                        head = "11-1.gif";
                    else
                        head = query["head"].ToString();
                }
                // Online means a cached ChatUser whose WillTime is still ahead and whose
                // ifshowonline is '1'. A user without a cache entry, with an expired time, or who
                // is hidden is listed offline.
                ChatUser chatuser = (ChatUser)HttpContext.Current.Cache[username];
                if (chatuser != null && chatuser.WillTime > System.DateTime.Now && query["ifshowonline"].ToString() == "1")  //在线
                {

                    onlinetmp += "<table border='0'  cellpadding='0' cellspacing='0'";
                    if (type == 1)
                        onlinetmp += "onclick= \"parent.getdetail(" + menuID + ",'" + jsname + "')\"";
                    else
                        onlinetmp += "onclick=\"parent.getChatWnd('" + menuID + "','" + jsname + "')\"";
                    onlinetmp += " ><tr><td ><span  id='sp" + menuID + "' class='FileListBig' ><img id='fc" + menuID + "' src='face/" + head;
                    onlinetmp += "' width=32 height=32 border=0 title='趣查帐号：" + menuID + "' class='face' onMouseDown=this.className='face-2' onMouseUp=this.className='face-1' onMouseOver=this.className='face-1' onMouseOut=this.className='face'></td><td><span class='FileListTitle'>";
                    onlinetmp += HttpUtility.HtmlEncode(username) + "</span></span></td></tr></table>";
                }
                else  //离线
                {
                    // Expired entries are removed from the cache here, so users who stop sending
                    // heartbeats are evicted the next time a friend's list is built.
                    if (chatuser != null && chatuser.WillTime < System.DateTime.Now)
                        HttpContext.Current.Cache.Remove(username);
                    offlinetmp += "<table border='0'  cellpadding='0' cellspacing='0'";
                    if (type == 1)
                        offlinetmp += "onclick= \"parent.getdetail(" + menuID + ",'" + jsname + "')\"";
                    else
                        offlinetmp += "onclick=\"parent.getChatWnd('" + menuID + "','" + jsname + "')\"";
                    offlinetmp += "><tr><td ><span  id='sp" + menuID + "' class='FileListBig' ><img id='fc" + menuID + "' src='face/" + head;
                    // Same markup as the online case, plus a gray filter style on the avatar.
                    offlinetmp += "' width=32 height=32 border=0 title='趣查帐号：" + menuID + "' class='face' onMouseDown=this.className='face-2' onMouseUp=this.className='face-1' onMouseOver=this.className='face-1' onMouseOut=this.className='face' style='filter: Gray;'></td><td><span class='FileListTitle'>";
                    offlinetmp += HttpUtility.HtmlEncode(username) + "</span></span></td></tr></table>";
                }
            }
            query.Close();
            return onlinetmp + offlinetmp;
        }


        //显示群
        public string LoadGroupStr()
        {

            // Lists each group the caller belongs to as a span whose id is 'gp' plus the group id
            // and whose click calls parent.getChatWnd with that id; group names are HTML-encoded.
            Sql query = new Sql();
            SqlDataReader tb = query.GetReader("select [group].name,[group].id from group_user inner join [group] on group_user.groupid = [group].id where group_user.username =@username",
                Sql.CreateParameter("@username", selfname));
            String mystr = "";
            while (tb.Read())
            {
                mystr += "<span id='gp" + tb["id"].ToString();
                mystr += "' onMouseOver=this.className='face-1' onMouseOut=this.className='face' style='filter: Gray;height:22' onMouseDown=this.className='face-2' onMouseUp=this.className='face-1' class='FileListBig' onclick=parent.getChatWnd('";
                mystr += tb["id"].ToString() + "')><span class='FileListTitle'>" + HttpUtility.HtmlEncode(tb["name"].ToString()) + "</span></span><br/>";
            }
            tb.Close();
            return mystr;
        }
        //添加某个用户，主要是未读消息
        public static bool AddNewUser(HttpContext context)
        {
            // Builds a fresh ChatUser for the current request and loads up to MaxRecord unread msg
            // rows into it, setting HaveOtherMsg when more rows remain. It then replaces any
            // cached entry and caches a MyGroup for each of the user's groups that is not present
            // yet. Any exception is swallowed and the method returns false, leaving whatever was
            // cached by then.
            bool result = false;
            try
            {
                ChatUser curUser = new ChatUser() ;   //在线时间
                Sql sql = new Sql();
                SqlDataReader dt = sql.GetReader("select * from msg where receivername = @username  and ifread =1",
                    Sql.CreateParameter("@username", curUser.UserName));
                while (dt.Read())
                {
                    // Checking Count first keeps Add out of its overflow branch while loading;
                    // rows come in with IfInDB true and, because ifread is 1, with IfRead false.
                    if (curUser.Message.List.Count < curUser.Message.MaxRecord)
                        curUser.Message.Add(new Msg(int.Parse(dt["id"].ToString()), dt["sendername"].ToString(), dt["msg"].ToString(), DateTime.Parse(dt["sendtime"].ToString()), dt["ifread"].ToString() != "1"));
                    else
                    {
                        curUser.Message.HaveOtherMsg = true;
                        break;
                    }
                }
                if (context.Cache[curUser.UserName] != null)
                    context.Cache.Remove(curUser.UserName);

                context.Cache[curUser.UserName] = curUser;
                dt.Close();
                //加入在线消息中
                dt = sql.GetReader("select * from group_user where username = @username",
                    Sql.CreateParameter("@username", curUser.UserName));
                while (dt.Read())
                {
                    // Group tables are created only when missing, so an existing group's messages
                    // and receive times survive a member's reload.
                    if (context.Cache["$" + dt["groupid"].ToString()] == null)
                        context.Cache.Insert("$" + dt["groupid"].ToString(), new MyGroup(dt["groupid"].ToString()));
                }
                dt.Close();
                result = true;
            }
            catch
            {
            }
            return result;
        }
        /// <summary>
        /// Encrypts UTF-8 text with DES in the provider's default mode and padding, using the UTF-8
        /// bytes of strEncrKey as the key and the fixed IV, and returns Base64. DES needs an 8-byte
        /// key, so a key of another length throws and the method returns 'error:' plus the
        /// exception message instead.
        /// </summary>
        public static string Encrypt(string strText, string strEncrKey)          //加密方法
        {
            byte[] key = null;
            byte[] IV = { 0x56, 0x78, 0x90, 0xAB, 0xCD, 0xEF, 0x11, 0x12 };
            try
            {
                key = System.Text.Encoding.UTF8.GetBytes(strEncrKey);
                DESCryptoServiceProvider dsp = new DESCryptoServiceProvider();
                Byte[] by = Encoding.UTF8.GetBytes(strText);
                MemoryStream ms = new MemoryStream();
                CryptoStream cst = new CryptoStream(ms, dsp.CreateEncryptor(key, IV), CryptoStreamMode.Write);
                cst.Write(by, 0, by.Length);
                cst.FlushFinalBlock();
                return Convert.ToBase64String(ms.ToArray());
            }
            catch (Exception ex)
            {
                return "error:" + ex.Message + "\r";
            }
        }

    }
}
