// Заместител на сървъра за обновления (на тази машина няма истинския): API-то му
// на 127.0.0.1. Потребителите са от stubs/users.json, рецептата е stubs/recipe.json, подписана
// при всяко искане със собствения ключ stubs/server-key.xml; файловете на рецептата са
// инсталаторът-заместител (stubs/Installer.cs) под имената им. Заявките, смените на пароли и
// дневниците на инсталациите остават в <var>/server, където се четат.
// Пуска се: mono UpdateServer.exe <stubs> <var> <Installer.exe> <порт>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Serves a JSON API through an HttpListener on the loopback port, handling one request at a time
/// in the main loop. Login checks the password against users.json, or against var's passwords.json
/// once a password is changed. It hands out bearer tokens that are held only in memory and are
/// needed for the bundle, password, installs and install-log routes. The bundle re-signs
/// recipe.json with server-key.xml on each request and points every recipe file at /files/, which
/// serves the same installer bytes under any listed name. Requests, registrations, password changes
/// and install records are written under var/server.
/// </summary>
static class UpdateServer
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();
    static string Stubs, Var, Installer, Base;

    static void Main(string[] args)
    {
        Stubs = args[0]; Var = Path.Combine(args[1], "server"); Installer = args[2];
        Base = "http://127.0.0.1:" + args[3];
        Directory.CreateDirectory(Path.Combine(Var, "installs"));
        var http = new HttpListener();
        http.Prefixes.Add(Base + "/");
        http.Start();
        Console.WriteLine("сървърът-заместител слуша на " + Base);
        while (true)
        {
            var c = http.GetContext();
            int status = 200;
            object answer;
            try { answer = Handle(c); }
            catch (Refusal r) { status = r.Status; answer = new Dictionary<string, object> { { "error", r.Message } }; }
            catch (Exception e) { status = 500; answer = new Dictionary<string, object> { { "error", e.Message } }; }
            File.AppendAllText(Path.Combine(Var, "server.log"), DateTime.Now.ToString("s") + " " + c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath + " " + status + "\n");
            if (answer == null) continue;
            byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(answer));
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json; charset=utf-8";
            c.Response.ContentLength64 = data.Length;
            c.Response.OutputStream.Write(data, 0, data.Length);
            c.Response.Close();
        }
    }

    sealed class Refusal : Exception
    {
        public readonly int Status;
        public Refusal(int status, string message) : base(message) { Status = status; }
    }

    static object Handle(HttpListenerContext c)
    {
        string path = c.Request.Url.AbsolutePath, method = c.Request.HttpMethod;
        if (path.StartsWith("/files/")) { ServeFile(c, Uri.UnescapeDataString(path.Substring(7))); return null; }
        var body = method == "POST" ? Json.DeserializeObject(new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd()) as Dictionary<string, object> : null;
        body = body ?? new Dictionary<string, object>();
        if (path == "/api/login")
        {
            var u = Users().FirstOrDefault(x => string.Equals(S(x, "email"), S(body, "email"), StringComparison.OrdinalIgnoreCase));
            if (u == null || Password(S(u, "email")) != S(body, "password")) throw new Refusal(401, "Грешен имейл или парола.");
            string token = Guid.NewGuid().ToString("N");
            lock (Tokens) Tokens[token] = S(u, "email");
            return new Dictionary<string, object> { { "token", token }, { "user", new Dictionary<string, object> { { "name", S(u, "name") }, { "email", S(u, "email") } } } };
        }
        if (path == "/api/register")
        {
            if (!S(body, "email").Contains("@") || S(body, "name").Trim().Length == 0) throw new Refusal(400, "Нужни са имейл и име.");
            Record("registrations.log", body);
            return new Dictionary<string, object> { { "message", "Заявката за " + S(body, "email") + " е приета — ще получиш писмо, когато профилът е одобрен." } };
        }
        string email;
        string auth = c.Request.Headers["Authorization"] ?? "";
        lock (Tokens) if (!auth.StartsWith("Bearer ") || !Tokens.TryGetValue(auth.Substring(7), out email)) throw new Refusal(401, "Входът е изтекъл — влез отново.");
        if (path == "/api/logout") { lock (Tokens) Tokens.Remove(auth.Substring(7)); return new Dictionary<string, object>(); }
        if (path == "/api/bundle" && method == "GET") return Bundle();
        if (path == "/api/password")
        {
            if (Password(email) != S(body, "old")) throw new Refusal(403, "Сегашната парола не е вярна.");
            if (S(body, "new").Length < 12) throw new Refusal(400, "Новата парола трябва да е поне 12 знака.");
            var pw = Passwords();
            pw[email] = S(body, "new");
            File.WriteAllText(Path.Combine(Var, "passwords.json"), Json.Serialize(pw));
            Record("password-changes.log", new Dictionary<string, object> { { "email", email } });
            return new Dictionary<string, object> { { "message", "Паролата е сменена." } };
        }
        if (path == "/api/installs")
        {
            long id = Directory.GetFiles(Path.Combine(Var, "installs"), "*.json").Length + 1;
            body["user"] = email;
            body["started"] = DateTime.Now.ToString("s");
            File.WriteAllText(Path.Combine(Var, "installs", id + ".json"), Json.Serialize(body));
            return new Dictionary<string, object> { { "id", id } };
        }
        var parts = path.Split('/');
        long n;
        if (parts.Length == 5 && parts[2] == "installs" && parts[4] == "log" && long.TryParse(parts[3], out n) && File.Exists(Path.Combine(Var, "installs", n + ".json")))
        {
            string log = Path.Combine(Var, "installs", n + ".log");
            File.AppendAllText(log, S(body, "text"));
            if (body.ContainsKey("result") && body["result"] != null) File.AppendAllText(log, "== край: " + S(body, "result") + " ==\n");
            return new Dictionary<string, object>();
        }
        throw new Refusal(404, "Няма такова нещо: " + method + " " + path);
    }

    /// <summary>The recipe with its files (link, SHA-256, size of what is served), signed now.</summary>
    static object Bundle()
    {
        var recipe = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(Path.Combine(Stubs, "recipe.json")));
        byte[] exe = File.ReadAllBytes(Installer);
        string hash;
        using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(exe)).Replace("-", "").ToLowerInvariant();
        var files = new Dictionary<string, object>();
        foreach (var kv in (Dictionary<string, object>)recipe["files"])
            files[kv.Key] = new Dictionary<string, object> { { "url", Base + "/files/" + Uri.EscapeDataString((string)kv.Value) }, { "sha256", hash }, { "size", exe.Length } };
        recipe["files"] = files;
        string payload = Json.Serialize(recipe);
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.FromXmlString(File.ReadAllText(Path.Combine(Stubs, "server-key.xml")));
            string keyId;
            using (var sha = SHA256.Create()) keyId = BitConverter.ToString(sha.ComputeHash(rsa.ExportParameters(false).Modulus)).Replace("-", "").Substring(0, 16).ToLowerInvariant();
            string sig = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(payload), CryptoConfig.MapNameToOID("SHA256")));
            return new Dictionary<string, object> { { "key_id", keyId }, { "payload", payload }, { "sig", sig } };
        }
    }

    static void ServeFile(HttpListenerContext c, string name)
    {
        var recipe = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(Path.Combine(Stubs, "recipe.json")));
        bool known = ((Dictionary<string, object>)recipe["files"]).Values.Contains(name);
        byte[] exe = known ? File.ReadAllBytes(Installer) : new byte[0];
        c.Response.StatusCode = known ? 200 : 404;
        c.Response.ContentType = "application/octet-stream";
        c.Response.ContentLength64 = exe.Length;
        if (c.Request.HttpMethod != "HEAD") c.Response.OutputStream.Write(exe, 0, exe.Length);
        c.Response.Close();
        File.AppendAllText(Path.Combine(Var, "server.log"), DateTime.Now.ToString("s") + " " + c.Request.HttpMethod + " /files/" + name + " " + c.Response.StatusCode + "\n");
    }

    static List<Dictionary<string, object>> Users()
    {
        return ((object[])Json.DeserializeObject(File.ReadAllText(Path.Combine(Stubs, "users.json")))).Cast<Dictionary<string, object>>().ToList();
    }

    static Dictionary<string, object> Passwords()
    {
        string f = Path.Combine(Var, "passwords.json");
        return File.Exists(f) ? (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(f)) : new Dictionary<string, object>();
    }

    /// <summary>A changed password (kept in var) wins over the seeded one.</summary>
    static string Password(string email)
    {
        object pw;
        return Passwords().TryGetValue(email, out pw) ? (string)pw : S(Users().First(u => S(u, "email") == email), "password");
    }

    static void Record(string file, Dictionary<string, object> what)
    {
        what["at"] = DateTime.Now.ToString("s");
        File.AppendAllText(Path.Combine(Var, file), Json.Serialize(what) + "\n");
    }

    static string S(Dictionary<string, object> d, string k)
    {
        object v;
        return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : "";
    }
}
