// Stand-in for the backup server's device sign-in web pages that the Connect programs post to
// (http://{WebServerHost}/devicegetauthtype, /devicelogin, /devicesetup). Replies are in the
// semicolon forms the Connect programs parse: AuthType;"0", orgs;id,"name";...,
// macs;id,"name";...;org;id,"name", lic;"code" and fail;"message".
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace BackupServerStandIn
{
    public class SignIn
    {
        private readonly BackupServer gServer;
        private HttpListener gListener;

        public SignIn(BackupServer server)
        {
            gServer = server;
        }

        public void Start(int port)
        {
            gListener = new HttpListener();
            gListener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            gListener.Start();
            new Thread(loop) { IsBackground = true, Name = "sign-in" }.Start();
        }

        public void Stop()
        {
            try { gListener?.Stop(); } catch (ObjectDisposedException) { }
        }

        private void loop()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = gListener.GetContext(); }
                catch (Exception) { return; }
                string reply;
                try
                {
                    string body;
                    using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                        body = r.ReadToEnd();
                    NameValueCollection form = HttpUtility.ParseQueryString(body);
                    reply = Answer(ctx.Request.Url.AbsolutePath.Trim('/').ToLowerInvariant(), form);
                }
                catch (Exception ex)
                {
                    reply = fail("Server error: " + ex.Message);
                }
                gServer.Print("sign-in {0}: {1}", ctx.Request.Url.AbsolutePath, reply.StartsWith("lic;") ? "lic;\"...\"" : reply);
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                ctx.Response.ContentType = "text/plain";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        /// <summary>
        /// devicelogin goes in steps: the user's organisations, then the devices of the chosen
        /// organisation, then the licence of the chosen device (mac=-1: a new one).
        /// </summary>
        public string Answer(string page, NameValueCollection form)
        {
            ServerConfig cfg = gServer.Config;
            switch (page)
            {
                case "devicegetauthtype":
                    return findUser(form["user"]) == null ? fail("Unknown user") : "AuthType;\"0\"";

                case "devicelogin":
                    User user = findUser(form["user"]);
                    if (user == null || !string.Equals(user.PasswordSha256, form["pass"], StringComparison.OrdinalIgnoreCase))
                        return fail("Username or password is incorrect");
                    if (string.IsNullOrEmpty(form["org"]))
                    {
                        var orgs = cfg.Organisations.Where(o => user.InOrg(o.Id)).ToList();
                        if (orgs.Count == 0)
                            return fail("The user has no organisation");
                        return "orgs;" + string.Join(";", orgs.Select(item));
                    }
                    Organisation org = cfg.Organisations.Find(o => o.Id.ToString() == form["org"]);
                    if (org == null || !user.InOrg(org.Id))
                        return fail("Unknown organisation");
                    if (string.IsNullOrEmpty(form["mac"]))
                    {
                        List<Device> devs = gServer.Store.DevicesOfOrg(org.Id);
                        var parts = new List<string> { "macs" };
                        parts.AddRange(devs.Select(d => d.MachineId + ",\"" + d.Name + "\""));
                        parts.Add("org");
                        parts.Add(item(org));
                        return string.Join(";", parts);
                    }
                    if (!long.TryParse(form["mac"], out long mac))
                        return fail("Unknown device");
                    if (mac != -1 && !gServer.Store.DevicesOfOrg(org.Id).Any(d => d.MachineId == mac))
                        return fail("Unknown device");
                    return register(mac, form["host"], org);

                case "devicesetup":
                    Organisation sorg = cfg.Organisations.Find(o => o.Id.ToString() == form["org"]);
                    if (sorg == null || string.IsNullOrEmpty(sorg.InstallerValue) || sorg.InstallerValue != form["val"])
                        return fail("Installer code is wrong");
                    return register(-1, form["host"], sorg);

                default:
                    return fail("Unknown page " + page);
            }
        }

        private string register(long mac, string host, Organisation org)
        {
            var code = gServer.Store.Register(mac, host, org.Id);
            gServer.Print("sign-in: device {0} '{1}' in organisation {2} has a new key", code.MachineId, host, org.Id);
            return "lic;\"" + code + "\"";
        }

        private User findUser(string name)
        {
            return gServer.Config.Users.Find(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private static string item(Organisation o)
        {
            return o.Id + ",\"" + o.Name + "\"";
        }

        private static string fail(string message)
        {
            return "fail;\"" + message + "\"";
        }
    }
}
