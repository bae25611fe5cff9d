/*
 * Sends one JSON action to the diagnostics web endpoint and returns the parsed reply. Call
 * validates the token, builds a small payload whose content depends on the action, enforces size
 * limits both ways, and turns HTTP failures into InvalidOperationException messages meant for the
 * user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace JALLEFEN
{
    internal sealed class RemoteApi
    {
        /// <summary>
        /// The program calls only this endpoint, or the one in the environment variable
        /// JALLEFEN_ENDPOINT when that is set, and AllowAutoRedirect is off, so the bearer token is
        /// never sent anywhere else.
        /// </summary>
        private const string Endpoint = "https://diagnostics.example/functions/v1/diag-remoto-v91";

        /// <summary>
        /// Takes the action name and, for "enviar", the result to upload; every failure leaves as
        /// InvalidOperationException.
        /// </summary>
        public static Dictionary<string, object> Call(string token, string action, Dictionary<string, object> result = null)
        {
            // The token must be exactly 64 lowercase hexadecimal characters, checked before
            // anything is sent.
            if (token == null || !Regex.IsMatch(token, "^[a-f0-9]{64}$")) throw new InvalidOperationException("Código inválido.");
            var payload = new Dictionary<string, object>();
            payload["acao"] = action;
            if (action == "consentir") payload["consentimento"] = true;
            if (action == "enviar") payload["resultado"] = result;
            // Serialization limits cap nesting at 16 and output at 16,000 characters; the same
            // serializer later parses the reply.
            var js = new JavaScriptSerializer { MaxJsonLength = 16000, RecursionLimit = 16 };
            var bytes = Encoding.UTF8.GetBytes(js.Serialize(payload));
            // The encoded request is limited to 12,000 bytes, checked before any connection is
            // opened.
            if (bytes.Length > 12000) throw new InvalidOperationException("Resultado excede o limite de envio.");
            // An environment variable, when present, replaces the built-in endpoint address.
            var req = (HttpWebRequest)WebRequest.Create(Environment.GetEnvironmentVariable("JALLEFEN_ENDPOINT") ?? Endpoint);
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Accept = "application/json";
            req.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            req.AllowAutoRedirect = false;
            req.Timeout = 15000;
            req.ReadWriteTimeout = 15000;
            // The length is declared before the body is written, so the exact byte count must
            // match.
            req.ContentLength = bytes.Length;
            try
            {
                using (var stream = req.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                using (var response = (HttpWebResponse)req.GetResponse())
                {
                    // Any status other than 200 that arrives without a WebException is refused.
                    if (response.StatusCode != HttpStatusCode.OK) throw new InvalidOperationException("Resposta inesperada do servidor.");
                    using (var stream = response.GetResponseStream())
                    using (var output = new MemoryStream())
                    {
                        var buffer = new byte[2048];
                        int n;
                        while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Reading stops with an error once the reply would exceed 16,000
                            // bytes.
                            if (output.Length + n > 16000) throw new InvalidOperationException("Resposta excede o limite.");
                            output.Write(buffer, 0, n);
                        }
                        var data = js.DeserializeObject(Encoding.UTF8.GetString(output.ToArray())) as Dictionary<string, object>;
                        // A reply is accepted only if it parses as a JSON object containing
                        // "status".
                        if (data == null || !data.ContainsKey("status")) throw new InvalidOperationException("Resposta inválida do servidor.");
                        return data;
                    }
                }
            }
            catch (WebException ex)
            {
                // Only this catch translates errors; exceptions thrown inside the try are not
                // WebException and pass through unchanged.
                var http = ex.Response as HttpWebResponse;
                if (http != null)
                {
                    int code = (int)http.StatusCode;
                    http.Dispose();
                    // Authorization failures and rate limiting get specific messages; any other
                    // status, or no response at all, falls through to the generic network message.
                    if (code == 401 || code == 403) throw new InvalidOperationException("Código inválido, expirado, cancelado ou dados rejeitados. Consulte a JALLEFEN.");
                    if (code == 429) throw new InvalidOperationException("Limite de solicitações atingido. Tente novamente mais tarde.");
                }
                throw new InvalidOperationException("Falha na comunicação com a JALLEFEN. Verifique a internet e tente novamente.");
            }
        }
    }
}
