/*
 * Runs the built integration program as a separate dotnet process against a file-backed management
 * group and checks its exit code, console output, log file and saved alert store. Each test gets
 * its own temporary folder holding a log directory and scom.xml, written by the constructor and
 * removed by Dispose. Run passes the arguments in order, RunOnAlert fills the connection ones for
 * the current account, and Update wraps the shared checks after a successful change. Success ends
 * with exit code 0 and every failure shown with 99.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace GarleVio.Tests
{
    //runs the built ralreDexIntegration.dll as its callers do, in a fresh folder with log/ and the store of server "scom"
    public class RalreDexTests : IDisposable
    {
        /// <summary>
        /// Lowercase ids match the form Guid.ToString writes back when an alert is saved, so
        /// Alert(id) still finds the alert after an update.
        /// </summary>
        const string AlertId = "3f2b8c1e-5d4a-4b7e-9a61-0c2d7e8f9a10";
        const string OtherId = "c41d7f39-6e2a-4c8b-b5d0-3e7f9a1b2c34";
        //web01 is contained in sql01
        const string Store = "<ManagementGroup><MonitoringObject Name='sql01'><Alert Id='" + OtherId + "' Name='Database backup failed' ResolutionState='0' TicketId='INC1' />"
            + "<MonitoringObject Name='web01'><Alert Id='" + AlertId + "' Name='Web site unreachable' ResolutionState='0' /></MonitoringObject></MonitoringObject></ManagementGroup>";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from its own untouched
        /// store.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory("ralreDex").FullName;

        public RalreDexTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "log"));
            File.WriteAllText(StoreFile, Store);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        string StoreFile => Path.Combine(folder, "scom.xml");

        string Log => File.ReadAllText(Path.Combine(folder, "log", "ralreDexIntegrationLog.txt"));

        /// <summary>
        /// Single throws if the id is missing or appears twice, which fails the test.
        /// </summary>
        XElement Alert(string id) => XDocument.Load(StoreFile).Descendants("Alert").Single(alert => (string)alert.Attribute("Id") == id);

        (int exitCode, string output, string error) Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ralreDexIntegration.dll"));
            args.ToList().ForEach(start.ArgumentList.Add);
            using Process process = Process.Start(start);
            // Standard error is read asynchronously while standard output is read to the end;
            // reading both synchronously could block once the child fills the error pipe.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Trim drops the trailing newline so the output compares against the bare message.
            return (process.ExitCode, output.Trim(), error.Result);
        }

        (int exitCode, string output, string error) RunOnAlert(string alertId, string action, params string[] rest) =>
            Run(new[] { "false", "true", "scom", "", "", "", alertId, action }.Concat(rest).ToArray());

        //runs an update on the first alert and checks that it was saved with its comment, and that the other alert is untouched
        XElement Update(string action, params string[] values)
        {
            // The history comment comes before the values, e.g. updateTicketId gets "per ticket
            // 42" and then "INC42".
            var (exitCode, output, error) = RunOnAlert(AlertId, action, new[] { "per ticket 42" }.Concat(values).ToArray());
            Assert.True(exitCode == 0, error);
            Assert.Equal(action + " executed successfully.", output);
            // The first Alert in the original store is the sql01 one, so this compares it with its
            // saved form, attribute for attribute.
            Assert.True(XNode.DeepEquals(XElement.Parse(Store).Descendants("Alert").First(), Alert(OtherId)));
            XElement alert = Alert(AlertId);
            Assert.Equal("per ticket 42", (string)alert.Element("History"));
            return alert;
        }

        [Fact]
        public void GetAlertPropertyPrintsThatAlertsProperty()
        {
            // The sql01 object also contains web01 and its alert, so both lookups check that the
            // named alert, not a contained one, is read.
            Assert.Equal((0, "Database backup failed", ""), RunOnAlert(OtherId, "getAlertProperty", "Name"));
            Assert.Equal((0, "Web site unreachable", ""), RunOnAlert(AlertId, "getAlertProperty", "Name"));
            // Reading a property must leave the store text exactly as written.
            Assert.Equal(Store, File.ReadAllText(StoreFile));
        }

        [Fact]
        public void UpdateResolutionStateSetsStateAndOwner()
        {
            XElement alert = Update("updateResolutionState", "255", "jdoe");
            // 255 is the largest value ResolutionState, a byte, can hold.
            Assert.Equal("255", (string)alert.Attribute("ResolutionState"));
            Assert.Equal("jdoe", (string)alert.Attribute("Owner"));
        }

        [Fact]
        public void UpdateTicketIdSetsTicketId()
        {
            Assert.Equal("INC42", (string)Update("updateTicketId", "INC42").Attribute("TicketId"));
        }

        /// <summary>
        /// Yields the numbers 1 to 10, one test case each.
        /// </summary>
        public static IEnumerable<object[]> CustomFields => Enumerable.Range(1, 10).Select(number => new object[] { number });

        [Theory]
        [MemberData(nameof(CustomFields))]
        public void UpdateCustomSetsOnlyThatField(int field)
        {
            XElement alert = Update("updateCustom" + field, "rack 7");
            // Single fails if the value lands in no attribute or in more than one.
            Assert.Equal("CustomField" + field, alert.Attributes().Single(attribute => attribute.Value == "rack 7").Name.LocalName);
        }

        [Fact]
        public void OtherActionOnlyAddsTheComment()
        {
            XElement alert = Update("addComment");
            // Owner, TicketId and the custom fields are null, and saving a null value writes no
            // attribute, so only the three attributes from the store remain, in their order.
            Assert.Equal(new[] { "Id", "Name", "ResolutionState" }, alert.Attributes().Select(attribute => attribute.Name.LocalName));
        }

        [Fact]
        public void SignInWithDomainUserAndPassword()
        {
            // With the second argument false, the domain, user name and password are used to
            // connect.
            var (exitCode, output, error) = Run("false", "false", "scom", "CORP", "operator", "secret", AlertId, "updateTicketId", "signed in", "INC7");
            Assert.True(exitCode == 0, error);
            Assert.Equal("updateTicketId executed successfully.", output);
            Assert.Equal("INC7", (string)Alert(AlertId).Attribute("TicketId"));
        }

        [Fact]
        public void LogDebugInfoLogsArgumentsAndCompletion()
        {
            // The first argument true turns on logging to log/ralreDexIntegrationLog.txt.
            Assert.Equal(0, Run("true", "false", "scom", "CORP", "operator", "secret", AlertId, "getAlertProperty", "TicketId").exitCode);
            Assert.Contains("alertID = " + AlertId, Log);
            Assert.Contains("alertProperty = TicketId", Log);
            Assert.Contains("Interaction with SCOM 2007 completed successfully.", Log);
            // The password must never reach the log.
            Assert.DoesNotContain("secret", Log);
        }

        [Fact]
        public void EmptySettingListsTheSettingsWithThePasswordMasked()
        {
            // The empty string is the history comment, so the update is refused.
            var (exitCode, _, error) = Run("false", "false", "scom", "CORP", "operator", "secret", AlertId, "updateTicketId", "", "INC7");
            Assert.Equal(99, exitCode);
            // The empty setting is listed as its name and a colon with nothing before the line
            // end.
            Assert.Contains("historyComment : " + Environment.NewLine, error);
            Assert.Contains("password : ********", error);
            Assert.DoesNotContain("secret", error);
            // Nothing is saved when a setting is empty.
            Assert.Equal(Store, File.ReadAllText(StoreFile));
        }

        [Fact]
        public void UnknownServerEndsInError()
        {
            // No nosuch.xml exists in the folder, so loading the store fails.
            Assert.Equal(99, Run("false", "true", "nosuch", "", "", "", AlertId, "getAlertProperty", "Name").exitCode);
        }

        [Fact]
        public void UnknownPropertyEndsInErrorAndIsLogged()
        {
            // Severity is not a property of MonitoringAlert; the test expects the
            // NullReferenceException on standard error and in the log.
            var (exitCode, _, error) = RunOnAlert(AlertId, "getAlertProperty", "Severity");
            Assert.Equal(99, exitCode);
            Assert.Contains("NullReferenceException", error);
            Assert.Contains("An exception has occurred please review the following message", Log);
            Assert.Contains("NullReferenceException", Log);
        }

        [Fact]
        public void UnknownAlertIdEndsInErrorAndSavesNothing()
        {
            // A fresh random id matches no alert in the store.
            var (exitCode, output, error) = RunOnAlert(Guid.NewGuid().ToString(), "updateTicketId", "per ticket 42", "INC42");
            // A failed run prints nothing to standard output.
            Assert.Equal((99, ""), (exitCode, output));
            Assert.Contains("No alert was found", error);
            Assert.Equal(Store, File.ReadAllText(StoreFile));
        }
    }
}
