using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using MySqlConnector;
using Xunit;

namespace Gemini2TFS.Tests
{
    /// <summary>
    /// Each test puts its own rows into the gemini database, runs the program's Main in a new working
    /// directory and reads what the TFS stand-in saved there.
    /// </summary>
    public class ConverterTests
    {
        private static readonly string Gemini = "Server=/run/mysqld/mysqld.sock;Protocol=Unix;Database=gemini;User ID=" + Environment.UserName;

        public ConverterTests()
        {
            // workitems.json is read and written relative to the working directory, so without a
            // fresh one, items saved by an earlier test would be found again.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            Environment.SetEnvironmentVariable("TEAM_FOUNDATION_SERVER_NAME", "http://localhost:8080");
            // The database outlives each test, so rows from earlier tests are removed;
            // MySqlConnector runs all four statements in one command.
            Sql("DELETE FROM issues; DELETE FROM issuecomments; DELETE FROM issueattachments; DELETE FROM issuelinks");
        }

        [Fact]
        public void MigratesOpenIssuesOfTheProject()
        {
            AddIssue(0, "Unknown type", "Question", "Open");
            AddIssue(1, "Paging fails", "Bug", "For Verification", "Core product",
                "Steps:<br/>click <b>next</b><ul><li>boom</li></ul>Set &lt;b&gt;AllowPaging&lt;/b&gt; to &amp;lt;true");
            AddIssue(2, "Export to PDF", "Enhancement", "Open", "Skins");
            AddIssue(3, "Docs", "Task", "Reopened", "Documentation", assignee: "Jane Roe");
            AddIssue(4, "Already closed", "Bug", "Closed");
            AddIssue(5, "Prometheus port", "Bug", "Open");
            AddIssue(6, "Other product", "Bug", "Open", project: "RCAL");

            Run();

            List<SavedWorkItem> items = Store();
            // Only issues 1 to 3 come through, and the issue types map Bug to Bug, Enhancement to
            // Feature Request and Task to Task.
            Assert.Equal(new[] { "Paging fails", "Export to PDF", "Docs" }, items.Select(item => Current(item)["Title"]));
            Assert.Equal(new[] { "Bug", "Feature Request", "Task" }, items.Select(item => item.Type));

            Dictionary<string, string> bug = Current(items[0]);
            // A header with the issue number and reporter comes first. Then <br/> becomes a
            // newline, other tags are dropped, each li item becomes "-" plus its text, and
            // entities are decoded once. So "&lt;b&gt;" becomes "<b>" and "&amp;lt;" becomes
            // "&lt;".
            Assert.Equal("Gemini #1\r\n Reported by Ann\r\nSteps:" + Environment.NewLine + "click next" + Environment.NewLine
                + "-boomSet <b>AllowPaging</b> to &lt;true", bug["Description"]);
            // The component Core product gives the base area path, while Skins adds a child folder
            // (see below).
            Assert.Equal(@"RadControls\RadGrid", bug["Area Path"]);
            Assert.Equal("1", bug["Priority"]);
            Assert.Equal("John Doe", bug["Assigned To"]);
            // The status For Verification is saved as two revisions, Active then Resolved, while
            // Open gives a single Active revision.
            Assert.Equal(new[] { "Active", "Resolved" }, items[0].Revisions.Select(revision => revision["State"]));

            Dictionary<string, string> feature = Current(items[1]);
            Assert.Equal(@"RadControls\RadGrid\Skins", feature["Area Path"]);
            Assert.Equal("Active", feature["State"]);
            Assert.Single(items[1].Revisions);
            Assert.Equal("Jane Roe", Current(items[2])["Assigned To"]);
        }

        [Fact]
        public void WritesAndAttachesEachAttachment()
        {
            AddIssue(7, "Crash log", "Bug", "Open");
            // The columns are issue id, the original Windows path, the size and the content bytes.
            Sql("INSERT INTO issueattachments VALUES (@p0, @p1, @p2, @p3)", 7, @"C:\logs\crash.txt", 5, new byte[] { 1, 2, 3, 4, 5 });

            Run();

            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(@"C:\Work\QA\Tools\Gemini2TFS\Attachments\RGRI\7\crash.txt"));
            SavedAttachment attachment = Assert.Single(Assert.Single(Store()).Attachments);
            Assert.Equal("crash.txt", attachment.Name);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, attachment.Content);
        }

        [Fact]
        public void SavesEachCommentAsItsOwnRevision()
        {
            AddIssue(1, "Commented", "Bug", "Open");
            AddIssue(2, "Not commented", "Bug", "Open");
            Sql("INSERT INTO issuecomments VALUES (1, '2026-01-02 10:00', 'carol', 'First'), (1, '2026-01-03 10:00', 'dave', 'Second')");

            Run();

            List<SavedWorkItem> items = Store();
            // The revision that saves the fields has an empty History, because a History of null
            // is stored as "". Filtering out empty entries leaves only the comment revisions.
            string[] history = items[0].Revisions.Select(revision => revision["History"]).Where(entry => entry.Length > 0).ToArray();
            Assert.Equal(2, history.Length);
            Assert.StartsWith("On " + new DateTime(2026, 1, 2).ToLongDateString() + ", carol commented :", history[0]);
            Assert.EndsWith(" First", history[0]);
            Assert.StartsWith("On " + new DateTime(2026, 1, 3).ToLongDateString() + ", dave commented :", history[1]);
            Assert.All(items[1].Revisions, revision => Assert.Equal("", revision["History"]));
        }

        [Fact]
        public void LinksToMigratedIssuesAndNamesTheOthers()
        {
            AddIssue(1, "Base issue", "Bug", "Open");
            AddIssue(2, "Follows base", "Bug", "Open");
            AddIssue(3, "Follows closed", "Task", "Open");
            AddIssue(4, "Closed issue", "Bug", "Closed");
            // Issue 4 is closed and is not migrated, so 3 to 4 can only appear as text. Each link
            // to a migrated issue becomes a real link using store ids.
            Sql("INSERT INTO issuelinks VALUES (2, 1), (3, 4), (3, 1)");

            Run();

            List<SavedWorkItem> items = Store();
            Assert.Equal(new[] { items[0].Id }, items[1].Links);
            Assert.Equal(new[] { items[0].Id }, items[2].Links);
            Assert.StartsWith("Issue is linked to Gemini ID #4\r\nGemini #3", Current(items[2])["Description"]);
        }

        [Fact]
        public void SecondRunAddsNothing()
        {
            AddIssue(1, "O'Brien's grid", "Bug", "Open");
            AddIssue(2, "Export", "New Feature", "Open");

            Run();
            string first = File.ReadAllText("workitems.json");
            Run();

            Assert.Equal(first, File.ReadAllText("workitems.json"));
            Assert.Equal(2, Store().Count);
        }

        [Fact]
        public void InvalidItemIsReportedAndSkipped()
        {
            AddIssue(1, "", "Bug", "Open");
            AddIssue(2, "Next issue", "Bug", "Open");
            Sql("INSERT INTO issuecomments VALUES (1, '2026-01-02 10:00', 'carol', 'First')");

            string output = Run();

            // Validation fails before the save, so the empty title and its comment leave no item,
            // and the next issue is still processed.
            Assert.Contains("Invalid Field 'Title': InvalidEmpty" + Environment.NewLine + "Current Value: ''", output);
            Assert.Equal("Next issue", Current(Assert.Single(Store()))["Title"]);
        }

        [Fact]
        public void ExceptionEndsTheRun()
        {
            AddIssue(1, "Unknown component", "Bug", "Open", "Charting");
            AddIssue(2, "Next issue", "Bug", "Open");

            string output = Run();

            Assert.Contains("Exception caught: ", output);
            // The exception stops the run before issue 2, so nothing is written and Store returns
            // an empty list.
            Assert.Empty(Store());
        }

        [Fact]
        public void ServerComesFromTheSettingOrTheConsole()
        {
            Assert.Contains("Connecting to http://localhost:8080...", Run());

            // A blank setting counts as unset, and the server name is read from the console input.
            Environment.SetEnvironmentVariable("TEAM_FOUNDATION_SERVER_NAME", " ");
            string asked = Run("http://typed:8080\n");
            Assert.Contains("Please enter your Team Foundation Server Name", asked);
            Assert.Contains("Connecting to http://typed:8080...", asked);

            Environment.SetEnvironmentVariable("TEAM_FOUNDATION_SERVER_NAME", null);
            // With the variable removed, a built-in default server is used.
            Assert.Contains("Connecting to http://tfs.example:8082...", Run());
        }

        /// <summary>
        /// The priority Major and the reporter are fixed in the insert. The default assignee is the
        /// unassigned marker, including its trailing tab.
        /// </summary>
        private static void AddIssue(int id, string summary, string type, string status, string component = "Core product", string longdesc = "", string project = "RGRI", string assignee = "* Unassigned *\t")
        {
            Sql("INSERT INTO issues VALUES (@p0, @p1, @p2, @p3, @p4, @p5, 'Major', @p6, 'Ann', @p7)",
                id, project, summary, longdesc, type, status, component, assignee);
        }

        private static void Sql(string sql, params object[] values)
        {
            using MySqlConnection connection = new MySqlConnection(Gemini);
            connection.Open();
            MySqlCommand command = new MySqlCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i]);
            }
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// The console is redirected before the entry point runs, so prompts read from input and
        /// everything printed comes back as the result. An empty input makes any console read
        /// return null.
        /// </summary>
        private static string Run(string input = "")
        {
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            Console.SetIn(new StringReader(input));
            Assembly.Load("Gemini2TFS").EntryPoint.Invoke(null, null);
            return output.ToString();
        }

        private static List<SavedWorkItem> Store()
        {
            // A missing file means nothing was ever saved, which happens when a run ends before
            // its first save.
            return File.Exists("workitems.json") ? JsonSerializer.Deserialize<List<SavedWorkItem>>(File.ReadAllText("workitems.json")) : new List<SavedWorkItem>();
        }

        /// <summary>
        /// The last revision holds the item's current field values.
        /// </summary>
        private static Dictionary<string, string> Current(SavedWorkItem item) => item.Revisions.Last();
    }
}
