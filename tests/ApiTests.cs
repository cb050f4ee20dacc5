/*
 * Exercises the Api client against the test server, with each test logging in first and then
 * checking one server path. GetBundle keeps the raw signed parts in LastKeyId, LastPayload and
 * LastSig, so tests can run the static VerifyBundle again on altered input. Failures arrive as
 * plain Exception, and the tests match the Bulgarian text in its Message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Podgotvitelyat.Tests
{
    /// <summary>Login, the signed bundle, registration, password change and the install log.</summary>
    public class ApiTests
    {
        [Fact]
        public void LoginFetchesAVerifiedBundle()
        {
            var api = new Api();
            api.Login(Stand.Email, Stand.Password);
            // The Recipe is parsed from the bundle, and verifying the raw payload again must yield
            // the same "v" field as the parsed body.
            var r = new Recipe(api.GetBundle());
            Assert.Equal("Иван Техников", J.S(api.User, "name"));
            Assert.Equal("2026.12", r.Body.S("v"));
            Assert.NotEmpty(r.Questions);
            Assert.Equal(r.Body.S("v"), Api.VerifyBundle(api.LastKeyId, api.LastPayload, api.LastSig).S("v"));
        }

        [Fact]
        public void TamperedPayloadAndOtherKeyAreRefused()
        {
            var api = new Api();
            api.Login(Stand.Email, Stand.Password);
            api.GetBundle();
            // Changing one letter of a file name inside the payload keeps it valid JSON, so only
            // the signature check can catch it.
            var tampered = api.LastPayload.Replace("SQLEXPR_x64_BGR.exe", "SQLEXPR_x64_BGX.exe");
            Assert.Contains("Подписът", Assert.Throws<Exception>(() => Api.VerifyBundle(api.LastKeyId, tampered, api.LastSig)).Message);
            // A key id that VerifyBundle does not know gets its own message, different from the
            // signature failure above.
            Assert.Contains("непознат ключ", Assert.Throws<Exception>(() => Api.VerifyBundle("0d353697026690af", api.LastPayload, api.LastSig)).Message);
        }

        [Fact]
        public void WrongPasswordShowsTheServersText()
        {
            // The whole message is compared, so Login passes the server's error text through
            // unchanged.
            Assert.Equal("Грешен имейл или парола.", Assert.Throws<Exception>(() => new Api().Login(Stand.Email, "грешна")).Message);
        }

        [Fact]
        public void RegistrationIsRecorded()
        {
            Assert.Contains("нов@prep.invalid", Api.Register("нов@prep.invalid", "Нов Техник", "Обект 7"));
            // Stand.Log returns an empty string for a missing file, so this fails rather than
            // throws if nothing was written.
            Assert.Contains("Обект 7", Stand.Log("server/registrations.log"));
        }

        [Fact]
        public void PasswordChangeNeedsTwelveCharacters()
        {
            var api = new Api();
            api.Login("proba@prep.invalid", "Druga-Parola-2026");
            // A new password shorter than 12 characters is refused with a message that names the
            // limit. The fresh Api login afterwards proves the change reached the server.
            Assert.Contains("12", Assert.Throws<Exception>(() => api.ChangePassword("Druga-Parola-2026", "къса")).Message);
            Assert.Equal("Паролата е сменена.", api.ChangePassword("Druga-Parola-2026", "Нова-Парола-2027!"));
            new Api().Login("proba@prep.invalid", "Нова-Парола-2027!");
        }

        [Fact]
        public void InstallLogReachesTheServer()
        {
            var api = new Api();
            api.Login(Stand.Email, Stand.Password);
            // The returned id names the server's log file, installs/<id>.log under Var.
            long id = api.InstallStart("машина", "Клиент", new Dictionary<string, object> { { "client", "Клиент" } });
            api.InstallLog(id, "[1/1] стъпка\n", null);
            // An empty text with the status "ok" closes the log, and the server appends the "==
            // край: ok ==" line.
            api.InstallLog(id, "", "ok");
            Assert.Equal("[1/1] стъпка\n== край: ok ==\n", File.ReadAllText(Path.Combine(Stand.Var, "server", "installs", id + ".log")));
            // After Logout the same id is refused with an expired-session message, so InstallLog
            // needs a live session and not just the id.
            api.Logout();
            Assert.Contains("изтекъл", Assert.Throws<Exception>(() => api.InstallLog(id, "x", null)).Message);
        }
    }
}
