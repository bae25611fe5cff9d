// Stand-in for the JALLEFEN endpoint that RemoteApi calls, for this machine only. It keeps the
// authorized requests given on its command line in memory, each valid for 24 hours from the start,
// and answers each POST from the Bearer code and "acao" with the JSON that ClientForm reads.
// Usage: Server.exe PREFIX CODE=TEST,TEST,... [CODE=...]   (PREFIX such as http://127.0.0.1:8091/)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace JALLEFEN.Stubs
{
    internal static class Server
    {
        sealed class Request { public string[] Tests; public string Status = "autorizada"; }

        static void Main(string[] args)
        {
            var requests = new Dictionary<string, Request>(); var expiry = DateTimeOffset.UtcNow.AddHours(24); var js = new JavaScriptSerializer();
            foreach (string arg in args.Skip(1)) { string[] parts = arg.Split('='); requests[parts[0]] = new Request { Tests = parts[1].Split(',') }; }
            var listener = new HttpListener(); listener.Prefixes.Add(args[0]); listener.Start();
            Console.WriteLine("Aguardando em " + args[0]);
            while (true)
            {
                var context = listener.GetContext(); int status = 200; Request r = null;
                try
                {
                    string auth = context.Request.Headers["Authorization"] ?? "", body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                    if (context.Request.HttpMethod != "POST") status = 405;
                    else if (!auth.StartsWith("Bearer ") || !requests.TryGetValue(auth.Substring(7), out r) || DateTimeOffset.UtcNow > expiry) status = 401;
                    else
                    {
                        var payload = (Dictionary<string, object>)js.DeserializeObject(body); object action, consent, sent;
                        payload.TryGetValue("acao", out action); payload.TryGetValue("consentimento", out consent); payload.TryGetValue("resultado", out sent);
                        var results = sent as Dictionary<string, object>; string act = action as string;
                        if (act == "consentir") { status = r.Status == "recebida" ? 403 : true.Equals(consent) ? 200 : 400; if (status == 200) r.Status = "em_execucao"; }
                        else if (act == "enviar")
                        {
                            status = r.Status == "em_execucao" && results != null && results.Count == r.Tests.Length && r.Tests.All(results.ContainsKey) ? 200 : 403;
                            if (status == 200) { r.Status = "recebida"; Console.WriteLine("Resultados recebidos para " + auth.Substring(7) + ":" + Environment.NewLine + js.Serialize(results)); }
                        }
                        else if (act != "consultar") status = 400;
                    }
                }
                catch (Exception) { status = 400; }
                context.Response.StatusCode = status;
                if (status == 200)
                {
                    var bytes = Encoding.UTF8.GetBytes(js.Serialize(new Dictionary<string, object> { { "status", r.Status }, { "testes", r.Tests }, { "expira_em", expiry.ToString("o") } }));
                    context.Response.ContentType = "application/json"; context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                context.Response.Close();
            }
        }
    }
}
