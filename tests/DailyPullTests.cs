using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using Stubs;
using Xunit;

namespace AzureConsumptionDashboard.Tests
{
    /// <summary>
    /// The daily pull run as --now runs it, through the WebJobs host, against the stand-ins of
    /// stubs/ on free loopback ports; the rows are then read from the SQLite file.
    /// </summary>
    public class DailyPullTests : IClassFixture<DailyPullTests.StandIns>
    {
        public class StandIns
        {
            /// <summary>
            /// A new file name for each fixture, so every test run starts from an empty database,
            /// in which SqlServer creates the table.
            /// </summary>
            public readonly string Db = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            readonly Dictionary<string, string> settings;

            public StandIns()
            {
                // vm has every field, disk has only Quantity and Cost, ip has only Tags "{}",
                // sub-b has one line, and sub-c's line is never asked for because sub-c is not in
                // SubscriptionIDs.
                var lines = Path.GetTempFileName();
                File.WriteAllText(lines, """
                    [
                      { "SubscriptionId": "sub-a", "ResourceId": "vm", "Tags": "{\"env\":\"prod\"}", "CustomerName": "Contoso",
                        "AdvisorMpnId": "123", "BillingMpnId": "456", "Quantity": 24, "RRP": 2.5, "Cost": 2.25 },
                      { "SubscriptionId": "sub-a", "ResourceId": "disk", "Quantity": 0.5, "Cost": 0.125 },
                      { "SubscriptionId": "sub-a", "ResourceId": "ip", "Tags": "{}" },
                      { "SubscriptionId": "sub-b", "ResourceId": "app" },
                      { "SubscriptionId": "sub-c", "ResourceId": "other" }
                    ]
                    """);
                int apiPort = FreePort(), sqlPort = FreePort();
                new UsageApi("client", "secret", lines, apiPort);
                new SqlServer(Db, sqlPort);
                settings = new Dictionary<string, string>
                {
                    // sub-x is unknown to the usage API: its fetch fails, and the next one goes on.
                    ["SubscriptionIDs"] = "[\"sub-a\",\"sub-x\",\"sub-b\"]",
                    ["ClientID"] = "client",
                    ["ClientSecret"] = "secret",
                    ["AccessTokenURL"] = $"http://127.0.0.1:{apiPort}/core/connect/token",
                    ["DailyConsumptionURL"] = $"http://127.0.0.1:{apiPort}/api/v2/microsoftcsp/azure/detailed/",
                    ["sqldb_connection"] = $"Server=127.0.0.1,{sqlPort};User ID=sa;Password=x",
                };
                // The pull runs here once, so the table should hold four rows: the three lines of
                // sub-a, then the one line of sub-b.
                Run();
            }

            // Starts the program as its own process with --now, one setting changed if given, and
            // returns what it logged.
            public string Run(string name = null, string value = null)
            {
                // The built program sits beside the test assembly; --now makes it run the function
                // once and stop instead of waiting for the timer.
                var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "AzureConsumptionDashboard.dll")}\" --now")
                {
                    RedirectStandardOutput = true,
                };
                // Settings reach the program as environment variables of the child process; a name
                // given to Run is set after this loop, so it overrides the same key.
                foreach (var setting in settings)
                    start.Environment[setting.Key] = setting.Value;
                if (name != null)
                    start.Environment[name] = value;
                using var program = Process.Start(start);
                // Standard output is read to its end before WaitForExit, so the child cannot block
                // on a full pipe.
                var output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                return output;
            }

            public static int FreePort()
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                return port;
            }

            public List<object[]> Rows()
            {
                using var db = new SqliteConnection($"Data Source={Db}");
                db.Open();
                var command = db.CreateCommand();
                command.CommandText = "SELECT ResourceId, UsageDate, Quantity, RRP, Cost, Tags, CustomerName, AdvisorMpnId, BillingMpnId FROM DailyConsumptionLogs ORDER BY rowid";
                var rows = new List<object[]>();
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    // GetValues gives UsageDate in the form SQLite stores it, so the column is
                    // read again as a DateTime to compare it with DateTime.Today.
                    row[1] = reader.GetDateTime(1);
                    rows.Add(row);
                }
                return rows;
            }
        }

        readonly StandIns standIns;

        public DailyPullTests(StandIns standIns) => this.standIns = standIns;

        [Fact]
        public void StoresEachLineOfTheConfiguredSubscriptionsForTheDayBeforeYesterday()
        {
            var rows = standIns.Rows();
            // sub-x fails between sub-a and sub-b, yet sub-b's app line is still stored after
            // sub-a's three, and sub-c's line never appears.
            Assert.Equal(new object[] { "vm", "disk", "ip", "app" }, rows.ConvertAll(row => row[0]));
            // One row per line and every row dated two days back means the program asked the usage
            // API for that single day.
            Assert.All(rows, row => Assert.Equal(DateTime.Today.AddDays(-2), row[1]));
            // Columns 2 to 4 are Quantity, RRP and Cost; disk has no RRP, and it is stored as 0.0.
            Assert.Equal(new object[] { 24.0, 2.5, 2.25 }, rows[0][2..5]);
            Assert.Equal(new object[] { 0.5, 0.0, 0.125 }, rows[1][2..5]);
        }

        [Fact]
        public void StoresTagsWithoutBracesMissingTextAsEmptyAndMissingMpnIdsAsNull()
        {
            var rows = standIns.Rows();
            // vm's Tags lose their outer braces, leaving only the key and value text.
            Assert.Equal(new object[] { "\"env\":\"prod\"", "Contoso", "123", "456" }, rows[0][5..]);
            // The line with no Tags is stored, and so is the line after it.
            Assert.Equal(new object[] { "", "", DBNull.Value, DBNull.Value }, rows[1][5..]);
            // ip's Tags "{}" lose their braces and become the empty string.
            Assert.Equal("", rows[2][5]);
        }

        [Fact]
        public void FailedRequestsStoreNoRowsAndAreLogged()
        {
            var before = standIns.Rows().Count;
            var output = standIns.Run("ClientSecret", "wrong");
            Assert.Contains("Exception in Line --- 85", output);
            Assert.Contains("Exception in Line --- 165", output);
            // Without a token endpoint the run ends as failed.
            output = standIns.Run("AccessTokenURL", $"http://127.0.0.1:{StandIns.FreePort()}/core/connect/token");
            Assert.Contains("Exception in Line --- 53", output);
            Assert.Contains("(Failed", output);
            // Neither broken run may add rows to the table filled by the fixture's run.
            Assert.Equal(before, standIns.Rows().Count);
        }
    }
}
