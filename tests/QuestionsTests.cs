/*
 * Builds QuestionsView from the bundle's recipe and a profile picked by name prefix. Collect reads
 * the controls into Answers, and Validate checks them and returns a message. Logic.Plan turns the
 * answers into the ordered steps that the plan tests compare.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Podgotvitelyat.Tests
{
    /// <summary>The questions page and the plan.</summary>
    public class QuestionsTests
    {
        /// <summary>
        /// xUnit creates the class again for each test, so every test logs in and fetches its own
        /// recipe.
        /// </summary>
        readonly Recipe _r = Stand.Recipe();

        /// <summary>
        /// First throws if no profile name starts with the prefix.
        /// </summary>
        Dictionary<string, object> Profile(string start) { return _r.Profiles.First(p => p.S("name").StartsWith(start)); }

        [Fact]
        public void ProfileFillsLocksSetsAndHides()
        {
            var shop = new QuestionsView(_r, Profile("Магазин"));
            var a = shop.Collect();
            // The shop profile disables the server checkbox but leaves Сметалото editable. It also
            // fixes the instance and the product version, and marks the SQL password as secret.
            Assert.False(Stand.Find<CheckBox>(shop, c => c.Text.StartsWith("SQL Server")).Enabled);
            Assert.True(Stand.Find<CheckBox>(shop, c => c.Text == "Сметалото").Enabled);
            Assert.Equal("SQLEXPRESS", a.Str("sql.instance"));
            Assert.Equal("3.07.075", Logic.VersionFor(a, "WarehousePro"));
            Assert.Contains("sql.password", a.Secret);

            var office = new QuestionsView(_r, Profile("Офис")).Collect();
            // A boolean is read back as the text "false" and a list is joined with commas.
            // Questions hidden by the profile are missing, so Get returns null.
            Assert.Equal("false", office.Str("sql.server"));
            Assert.Equal("DeltaPro,InvoicePro", office.Str("mi.products"));
            Assert.Null(office.Get("sql.edition"));
            Assert.Null(office.Get("sql.instance"));
        }

        [Fact]
        public void EmptyRequiredIsRefusedAndThePasswordGeneratedOnce()
        {
            var v = new QuestionsView(_r, Profile("Магазин"));
            Assert.Contains("Клиент", v.Validate(v.Collect()));

            // This is the first non-secret TextBox found depth-first, which the test treats as the
            // client field.
            Stand.Find<TextBox>(v, t => !(t is SecretBox)).Text = "Проба ЕООД";
            var shown = new List<string>();
            // The password dialog is modal and would block Collect or Validate. A WinForms Timer
            // keeps ticking inside the modal loop, records the shown password and closes the
            // dialog.
            var timer = new Timer { Interval = 200 };
            timer.Tick += delegate
            {
                foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Text == "Паролата на SQL").ToList())
                { shown.Add(Stand.Find<TextBox>(f, t => true).Text); f.Close(); }
            };
            timer.Start();
            var a = v.Collect();
            // The first valid check returns "" and the second returns null. The 16-character
            // password is shown exactly once and kept by later Collect calls.
            Assert.Equal("", v.Validate(a));
            timer.Stop();
            Assert.Equal(16, a.Str("sql.password").Length);
            Assert.Equal(new[] { a.Str("sql.password") }, shown);
            Assert.Null(v.Validate(v.Collect()));
            Assert.Equal(a.Str("sql.password"), v.Collect().Str("sql.password"));
        }

        [Fact]
        public void PlanFollowsWhenAndEach()
        {
            // With the server on, Сметалото off and two products, only WarehousePro has a chosen
            // version.
            var a = Stand.Answers("client", "К", "sql.server", true, "smetaloto", false,
                "mi.products", new List<string> { "WarehousePro", "DeltaPro" },
                "mi.versions", new Dictionary<string, string> { { "WarehousePro", "3.07.075" } });
            var plan = Logic.Plan(_r, a);
            // Step titles follow the list order of the products, and a version is appended only
            // where one was set. The repeated step records its product in Def "item".
            Assert.Equal(new[] { "Windows: захранване и .NET 3.5", "SQL Server 2022 Express", "SQL Server: мрежа и защитна стена",
                "Микроинвест WarehousePro 3.07.075", "Микроинвест DeltaPro" }, plan.Select(p => p.Title));
            Assert.Equal("DeltaPro", plan[4].Def.S("item"));

            a.Values["sql.server"] = false;
            a.Values["smetaloto"] = true;
            // With the server off and Сметалото on, the plan is one ps step followed by three
            // installs.
            Assert.Equal(new[] { "ps", "install", "install", "install" }, Logic.Plan(_r, a).Select(p => p.Do));
        }
    }
}
