/*
 * Checks database attaching through the dialog's grid and through SqlAttach directly. Scan lists
 * the .mdf files of the data folder with their state, and Attach refuses a name that is already
 * taken, a file newer than the server and a log file that does not match.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Podgotvitelyat.Tests
{
    /// <summary>Attaching databases: the dialog and the refusals.</summary>
    public class SqlTests
    {
        [Fact]
        public void DialogListsTheDataFolder()
        {
            using (var f = new SqlAttachForm(SqlAttach.LocalInstances(), null, null))
            {
                f.Show();
                var grid = Stand.Find<DataGridView>(f, g => true);
                // The grid fills asynchronously, so messages are pumped for up to 30 seconds until
                // rows appear.
                for (var t0 = DateTime.Now; grid.Rows.Count == 0 && DateTime.Now - t0 < TimeSpan.FromSeconds(30); ) Application.DoEvents();
                Assert.Equal(new[] { "Arhiv.mdf", "Nova.mdf", "Sklad.mdf", "Sklad_kopie.mdf", "Smetki.mdf", "Zaklyuchena.mdf" },
                    grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["mdf"].Value));
                // Smetki.mdf е готова или вече закачена от другия тест — останалите не се менят.
                Assert.Equal(new[] { "Sklad_kopie.mdf" }, grid.Rows.Cast<DataGridViewRow>()
                    .Where(r => !r.Cells["name"].ReadOnly && (string)r.Cells["mdf"].Value != "Smetki.mdf").Select(r => (string)r.Cells["mdf"].Value));
            }
        }

        [Fact]
        public void TakenNamesAndNewerFilesAreRefused()
        {
            SqlServerInfo info;
            // Scan returns the rows and passes the server details out through info.
            var rows = SqlAttach.Scan("MSSQLSERVER", null, out info);
            var copy = rows.First(d => d.MdfName == "Sklad_kopie.mdf");
            Assert.Equal("Вече има база с име „Склад“.", Assert.Throws<Exception>(() => SqlAttach.Attach("MSSQLSERVER", copy, s => { })).Message);
            var nova = rows.First(d => d.MdfName == "Nova.mdf");
            Assert.StartsWith("версията на файла не отговаря на този SQL Server (грешка 948)",
                Assert.Throws<Exception>(() => SqlAttach.Attach("MSSQLSERVER", nova, s => { })).Message);
            // A new name gets past the name check, so the server itself refuses the other file's
            // log with error 5173.
            copy.Ldf = nova.Ldf;
            copy.Name = "Друго име";
            Assert.Contains("(грешка 5173)", Assert.Throws<Exception>(() => SqlAttach.Attach("MSSQLSERVER", copy, s => { })).Message);
        }
    }
}
