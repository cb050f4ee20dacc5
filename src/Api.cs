/*
 * Talks to the update server over JSON and keeps the session token from Login for the calls that
 * need it. Every request goes through Call, which serialises the body, adds a bearer header when a
 * token is given and turns failures into exceptions. GetBundle accepts a bundle only after
 * VerifyBundle checks the key id and RSA signature, then keeps the raw parts for later
 * re-verification. Register and VerifyBundle are static and need no session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Podgotvitelyat
{
    /// <summary>
    /// The update server at ServerKey.Url: JSON over HTTP. A refusal is a non-2xx status with
    /// {"error": "…"}, thrown as an Exception with that text, which the window shows.
    /// </summary>
    internal sealed class Api
    {
        /// <summary>
        /// Null before Login and after Logout; Call then sends no Authorization header.
        /// </summary>
        string _token;
        public Dictionary<string, object> User { get; private set; }
        public string LastKeyId { get; private set; }
        public string LastPayload { get; private set; }
        public string LastSig { get; private set; }

        public void Login(string email, string password)
        {
            var r = Call("POST", "/api/login", new Dictionary<string, object> { { "email", email }, { "password", password } }, null);
            _token = r.S("token");
            User = r.D("user");
        }

        public void Logout()
        {
            // Errors from the server are swallowed so the local token and user are cleared even
            // when it cannot be reached.
            try { if (_token != null) Call("POST", "/api/logout", null, _token); } catch (Exception) { }
            _token = null;
            User = null;
        }

        /// <summary>Подписаният пакет: проверява подписа и пази оригинала за рестарта по средата.</summary>
        public Dictionary<string, object> GetBundle()
        {
            var r = Call("GET", "/api/bundle", null, _token);
            // Verification runs before the Last* values are stored, so a rejected bundle leaves
            // the previous ones in place.
            var body = VerifyBundle(r.S("key_id"), r.S("payload"), r.S("sig"));
            LastKeyId = r.S("key_id"); LastPayload = r.S("payload"); LastSig = r.S("sig");
            return body;
        }

        public static string Register(string email, string name, string note)
        {
            return Call("POST", "/api/register", new Dictionary<string, object> { { "email", email }, { "name", name }, { "note", note } }, null).S("message");
        }

        public string ChangePassword(string old, string nw)
        {
            return Call("POST", "/api/password", new Dictionary<string, object> { { "old", old }, { "new", nw } }, _token).S("message");
        }

        public long InstallStart(string machine, string client, Dictionary<string, object> answers)
        {
            var r = Call("POST", "/api/installs", new Dictionary<string, object> { { "machine", machine }, { "client", client }, { "app", AppInfo.Full }, { "answers", answers } }, _token);
            // The indexer throws if the reply has no id; Convert.ToInt64 accepts whatever numeric
            // type the serializer produced.
            return Convert.ToInt64(r["id"]);
        }

        /// <summary>Text is appended to the install's log; a result other than null ends it.</summary>
        public void InstallLog(long id, string text, string result)
        {
            Call("POST", "/api/installs/" + id + "/log", new Dictionary<string, object> { { "text", text }, { "result", result } }, _token);
        }

        /// <summary>
        /// RSA PKCS#1 v1.5 over SHA-256 of the payload's UTF-8 bytes, with the key compiled in
        /// ServerKey; returns the parsed payload.
        /// </summary>
        public static Dictionary<string, object> VerifyBundle(string keyId, string payload, string sig)
        {
            // The key id must equal the compiled-in one exactly (ordinal comparison).
            if (keyId != ServerKey.KeyId) throw new Exception("Пакетът е подписан с непознат ключ (" + keyId + ").");
            bool ok;
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(ServerKey.PublicXml);
                    // A null payload or signature becomes empty, so verification fails instead of
                    // throwing. Malformed Base64 raises FormatException, which is treated as an
                    // invalid signature.
                    ok = rsa.VerifyData(Encoding.UTF8.GetBytes(payload ?? ""), CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(sig ?? ""));
                }
            }
            catch (FormatException) { ok = false; }
            if (!ok) throw new Exception("Подписът на пакета не е валиден.");
            // A payload that is valid JSON but not an object yields an empty dictionary.
            return J.D(J.Parse(payload));
        }

        static Dictionary<string, object> Call(string method, string path, Dictionary<string, object> body, string token)
        {
            // TrimEnd('/') keeps a trailing slash on the base from doubling the slash each path
            // starts with.
            var req = (HttpWebRequest)WebRequest.Create(ServerKey.Url.TrimEnd('/') + path);
            req.Method = method;
            req.Timeout = 60000;
            req.Accept = "application/json";
            if (token != null) req.Headers["Authorization"] = "Bearer " + token;
            // GET sends no body; other methods always send JSON, and a null body is sent as {}.
            if (method != "GET")
            {
                byte[] data = Encoding.UTF8.GetBytes(J.Write(body ?? new Dictionary<string, object>()));
                req.ContentType = "application/json; charset=utf-8";
                req.ContentLength = data.Length;
                using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                    return J.D(J.Parse(Read(resp)));
            }
            catch (WebException ex)
            {
                var resp = ex.Response as HttpWebResponse;
                // No response at all means a network failure or timeout.
                if (resp == null) throw new Exception("Сървърът не отговаря: " + ex.Message);
                string text;
                using (resp) text = Read(resp);
                string err = null;
                // A non-JSON error body is ignored, and the message falls back to the status code
                // and description.
                try { err = J.D(J.Parse(text)).S("error"); } catch (Exception) { }
                throw new Exception(err ?? "Сървърът върна " + (int)resp.StatusCode + " " + resp.StatusDescription);
            }
        }

        static string Read(HttpWebResponse resp)
        {
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
        }
    }
}
