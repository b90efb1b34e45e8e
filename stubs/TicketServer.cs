// Stand-in for the ticket system's web server, which can't be had here: not the real server.
// It answers only the calls that the card makes, from users.txt and tickets.txt in its data
// folder, read again on each request. Run: mono TicketServer.exe <port> [data folder].
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace MelvaVik.Stubs
{
  public class TicketServer
  {
    private readonly HttpListener listener = new HttpListener();
    private readonly string dataDir;
    private readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
    private readonly Dictionary<string, string> workStatus = new Dictionary<string, string>();
    /// <summary>
    /// The one-time handoff codes handed out, each with the ticket id it was asked for.
    /// </summary>
    public readonly Dictionary<string, string> Handoffs = new Dictionary<string, string>();

    public TicketServer(int port, string dataDir)
    {
      this.dataDir = dataDir;
      listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
    }

    public static void Main(string[] args)
    {
      new TicketServer(int.Parse(args[0]), args.Length > 1 ? args[1] : ".").Start();
      Console.WriteLine("Stand-in ticket server on http://127.0.0.1:" + args[0] + "/");
      Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
      listener.Start();
      new Thread(() => {
        while (true) {
          HttpListenerContext c;
          try { c = listener.GetContext(); } catch { return; }
          try { Handle(c); } catch (Exception ex) { Send(c, 500, "{\"error\":\"" + Json(ex.Message) + "\"}"); }
        }
      }) { IsBackground = true }.Start();
    }

    public void Stop()
    {
      listener.Close();
    }

    private void Handle(HttpListenerContext c)
    {
      string path = c.Request.Url.AbsolutePath, method = c.Request.HttpMethod;
      string body = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
      string site = c.Request.Url.GetLeftPart(UriPartial.Authority);
      if (method == "POST" && path == "/api/auth/login") {
        string[] u = Rows("users.txt", 3).FirstOrDefault(r => r[0] == Field(body, "username"));
        if (u == null || u[1] != Field(body, "password")) { Send(c, 401, "{}"); return; }
        string token = NewCode();
        sessions[token] = u[0];
        Send(c, 200, "{\"token\":\"" + token + "\"}");
        return;
      }
      string session = c.Request.Headers["X-XJ-Session"] ?? "", name;
      string[] user = sessions.TryGetValue(session, out name) ? Rows("users.txt", 3).FirstOrDefault(r => r[0] == name) : null;
      if (user == null) { Send(c, 401, "{}"); return; }
      bool engineer = user[2] == "engineer";
      string status;
      if (!workStatus.TryGetValue(name, out status)) status = "上班";

      if (method == "POST" && path == "/api/auth/logout") {
        sessions.Remove(session);
        Send(c, 200, "{}");
      } else if (method == "GET" && path == "/api/card/summary") {
        // A student's own tickets, an engineer's assigned ones; the newest first.
        List<string[]> mine = Rows("tickets.txt", 7).Where(t => t[engineer ? 2 : 1] == name)
          .OrderByDescending(t => t[4], StringComparer.Ordinal).ToList();
        List<string[]> open = mine.Where(t => t[3] == "open").ToList();
        StringBuilder sb = new StringBuilder("{\"openCount\":" + open.Count + ",\"role\":\"" + Json(user[2]) + "\"");
        sb.Append(",\"activityId\":\"" + (mine.Count > 0 ? Json(mine[0][0]) : "") + "\"");
        sb.Append(",\"activityAt\":\"" + (mine.Count > 0 ? Json(mine[0][4]) : "") + "\"");
        if (open.Count > 0)
          sb.Append(",\"latest\":{\"id\":\"" + Json(open[0][0]) + "\",\"title\":\"" + Json(open[0][6]) + "\",\"category\":\"" + Json(open[0][5]) + "\"}");
        if (engineer)
          sb.Append(",\"workStatus\":\"" + status + "\",\"effectiveWorkStatus\":\"" + status + "\"");
        Send(c, 200, sb.Append("}").ToString());
      } else if (method == "PUT" && path == "/api/engineer/status") {
        string next = Field(body, "workStatus");
        if (!engineer) { Send(c, 403, "{}"); return; }
        if (next != "上班" && next != "下班" && next != "休息") { Send(c, 400, "{}"); return; }
        workStatus[name] = next;
        Send(c, 200, "{\"workStatus\":\"" + next + "\",\"effectiveWorkStatus\":\"" + next + "\"}");
      } else if (method == "POST" && path == "/api/card/handoff") {
        string code = NewCode(), id = Field(body, "ticketId");
        Handoffs[code] = id;
        Send(c, 200, "{\"url\":\"" + site + "/handoff?code=" + code + "&ticket=" + Uri.EscapeDataString(id) + "\"}");
      } else if (method == "GET" && path == "/api/card/ticket-url") {
        string id = c.Request.QueryString["id"];
        Send(c, 200, "{\"url\":\"" + site + (string.IsNullOrEmpty(id) ? "/tickets/new" : "/tickets/" + Uri.EscapeDataString(id)) + "\"}");
      } else {
        Send(c, 404, "{}");
      }
    }

    /// <summary>
    /// The data lines of a file: blank lines and # comments skipped, split on whitespace into at
    /// most count fields, the last taking the rest of the line.
    /// </summary>
    private IEnumerable<string[]> Rows(string file, int count)
    {
      return File.ReadAllLines(Path.Combine(dataDir, file), Encoding.UTF8)
        .Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("#"))
        .Select(l => l.Trim().Split(new[] { ' ', '\t' }, count, StringSplitOptions.RemoveEmptyEntries))
        .Where(r => r.Length == count).ToList();
    }

    private static string Field(string json, string key)
    {
      Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
      return m.Success ? Regex.Unescape(m.Groups[1].Value) : "";
    }

    private static string Json(string s)
    {
      return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    private static string NewCode()
    {
      return Guid.NewGuid().ToString("N");
    }

    private static void Send(HttpListenerContext c, int status, string json)
    {
      byte[] data = Encoding.UTF8.GetBytes(json);
      c.Response.StatusCode = status;
      c.Response.ContentType = "application/json; charset=utf-8";
      c.Response.ContentLength64 = data.Length;
      c.Response.OutputStream.Write(data, 0, data.Length);
      c.Response.Close();
    }
  }
}
