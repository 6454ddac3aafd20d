-- MyChat's database (PostgreSQL), reached through the SQL Server stand-in in stubs/SqlServer.
create table userinfo(userid serial primary key, username varchar(50) not null unique, head varchar(50),
    willtime timestamp, ifshowonline int not null default 1);
create table friend(userid int not null, othername varchar(50) not null, type int not null default 0);
-- ifread: 1 unread, 0 read
create table msg(id serial primary key, sendername varchar(50), receivername varchar(50), msg text,
    sendtime timestamp, ifread int);
create table groupmsg(groupid int, sendername varchar(50), sendtime timestamp, msg text);
create table "group"(id serial primary key, name varchar(50));
create table group_user(groupid int, username varchar(50));

-- sample rows: alice, bob and carol are friends and share a group; valrovio sends system messages
insert into userinfo(username, head) values ('alice', '1-1.gif'), ('bob', null), ('carol', '2-1.gif'), ('valrovio', null);
insert into friend(userid, othername) values (1, 'bob'), (1, 'carol'), (2, 'alice'), (2, 'carol'), (3, 'alice'), (3, 'bob');
insert into "group"(name) values ('friends');
insert into group_user(groupid, username) values (1, 'alice'), (1, 'bob'), (1, 'carol');
insert into msg(sendername, receivername, msg, sendtime, ifread) values ('valrovio', 'alice', 'welcome to the chat', now(), 1);
