// STAND-IN: this is not Supabase. It stands in for the program's Supabase project, which cannot
// be reached from here, so that the counters can be read and increased on this machine.
// It serves only the two RPCs that CounterApi calls, on 127.0.0.1, and keeps the counters in
// memory (they start at 0 and are lost when it stops).
// Usage: mono SupabaseStub.exe <port> <publishable key> <controller key>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace SupabaseStub
{
    /// <summary>
    /// Requests are handled one at a time on this thread, unlike a hosted Supabase project, and the
    /// loop has no exit, so the process runs until it is killed, which Setup arranges when the test
    /// domain unloads or exits.
    /// </summary>
    static class Program
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("用法：mono SupabaseStub.exe <端口> <publishable key> <控制密钥>");
                return 2;
            }
            string publishableKey = args[1], controllerKey = args[2];
            // The metric keys of SettingsStore.CreateDefault, seeded at 0 with no update time.
            Dictionary<string, Dictionary<string, object>> rows = new Dictionary<string, Dictionary<string, object>>();
            foreach (string metricKey in new[] { "game_open_count", "oral_cut_fruit_open_count" })
                rows[metricKey] = new Dictionary<string, object> { { "metric_key", metricKey }, { "metric_value", 0L }, { "updated_at", null } };
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0], CultureInfo.InvariantCulture) + "/");
            listener.Start();
            Console.WriteLine("SupabaseStub listening on http://127.0.0.1:" + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                int status = 200;
                object answer;
                try { answer = Handle(context.Request, rows, publishableKey, controllerKey); }
                catch (RpcError error) { status = error.Status; answer = new Dictionary<string, object> { { "message", error.Message } }; }
                catch (Exception error) { status = 400; answer = new Dictionary<string, object> { { "message", error.Message } }; }
                byte[] payload = Encoding.UTF8.GetBytes(Json.Serialize(answer));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = payload.Length;
                context.Response.OutputStream.Write(payload, 0, payload.Length);
                context.Response.Close();
            }
        }

        private static object Handle(HttpListenerRequest request, Dictionary<string, Dictionary<string, object>> rows, string publishableKey, string controllerKey)
        {
            if (request.HttpMethod != "POST") throw new RpcError(405, "只支持 POST。");
            if (request.Headers["apikey"] != publishableKey) throw new RpcError(401, "Invalid API key");
            if (request.Headers["x-view-controller-key"] != controllerKey) throw new RpcError(403, "控制密钥无效。");
            Dictionary<string, object> body;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            string metricKey = body != null && body.ContainsKey("p_metric_key") ? body["p_metric_key"] as string : null;
            Dictionary<string, object> row;
            rows.TryGetValue(metricKey ?? "", out row);
            switch (request.Url.AbsolutePath)
            {
                case "/rest/v1/rpc/get_website_view_count":
                    return row == null ? new object[0] : new object[] { row };
                case "/rest/v1/rpc/increase_website_view_count":
                    if (row == null) throw new RpcError(400, "未知的计数器：" + metricKey);
                    if (!body.ContainsKey("p_amount")) throw new RpcError(400, "缺少 p_amount。");
                    row["metric_value"] = (long)row["metric_value"] + Convert.ToInt64(body["p_amount"], CultureInfo.InvariantCulture);
                    row["updated_at"] = DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture);
                    return new object[] { row };
                default:
                    throw new RpcError(404, "没有这个函数：" + request.Url.AbsolutePath);
            }
        }
    }

    sealed class RpcError : Exception
    {
        internal readonly int Status;
        internal RpcError(int status, string message) : base(message) { Status = status; }
    }
}
