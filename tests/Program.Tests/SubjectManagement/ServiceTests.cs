/*
 * Tests the service's identity endpoints, its refusal of unknown Basic credentials, a database
 * that cannot be upgraded, and two console commands. The first two tests run against a
 * RunningService; the last two call SQLiteDatabase and ServiceCore.Instance directly.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using SMServices;
using Xunit;

namespace Program.Tests.SubjectManagement
{
    public class ServiceTests
    {
        // The job: the started service answers who it is, in XML and JSON, to a caller on this machine.
        [Fact]
        public void AStartedServiceAnswersItsInformationToThisMachine()
        {
            using (RunningService service = new RunningService())
            {
                Assert.True(service.Started);
                // The name from the settings, "Test Subjects", is reported with " V2" appended;
                // the XML form wraps it in a string element and the JSON form is a quoted string.
                Assert.Contains(">Test Subjects V2</string>", service.Get("GetServiceName"));
                Assert.Equal("\"Test Subjects V2\"", service.Get("json/GetServiceName"));
                Assert.Contains(">2</int>", service.Get("GetServiceVersion"));
                Assert.Equal("\"SMS-TEST\"", service.Get("json/GetServerInstanceId"));
                // Checked after all four requests have finished, since Get waits for each
                // response.
                Assert.Empty(OperationContextRequestId._items);   // each request's user is let go once it is answered
            }
        }

        // The job: a caller with credentials that are not recognised is refused.
        [Fact]
        public void UnknownCredentialsAreRefused()
        {
            using (RunningService service = new RunningService())
            {
                // The Basic header applies to every later request from this client.
                service.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("nobody:wrong")));
                Assert.Equal(HttpStatusCode.Unauthorized, service.Send(HttpMethod.Get, "GetServiceName").StatusCode);
            }
        }

        [Fact]
        public void ADatabaseThatCannotBeUpgradedIsReportedFailed()
        {
            string file = Path.GetTempFileName();
            try
            {
                // a version 1 database without the tables that the upgrade alters
                using (var connection = new System.Data.SQLite.SQLiteConnection("Data Source=" + file))
                {
                    connection.Open();
                    using (var command = new System.Data.SQLite.SQLiteCommand("PRAGMA user_version=1", connection)) command.ExecuteNonQuery();
                }
                long version;
                // InitDatabase reports Failed through its return value rather than by throwing.
                Assert.Equal(SQLiteDatabase.DatabaseStatus.Failed, new SQLiteDatabase().InitDatabase(file, out version));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ConsoleCommandsExitAndUnknown()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Console output is captured so the unknown-command message can be checked.
            Console.SetOut(output);
            try
            {
                // EXIT returns false; an unknown command returns true and is echoed in the
                // message.
                Assert.False(ServiceCore.Instance.ParseInputQuery("EXIT"));
                Assert.True(ServiceCore.Instance.ParseInputQuery("status"));
                Assert.Contains("? 'status' COMMAND UNKNOWN.", output.ToString());
            }
            finally
            {
                // Restored in finally so that other tests write to the real console.
                Console.SetOut(console);
            }
        }
    }
}
