/*
 * Drives the subject and sensor-association endpoints of a RunningService end to end over HTTP,
 * checking the replies and, where it matters, the daily log and the SQLite file directly. Each
 * service test starts from an empty store and works in steps that depend on earlier ones. Records
 * created first are later updated, associated, polled or deleted, and row versions, manifest ids
 * or correlation keys from one reply feed the next request. One test runs without the service to
 * check date parsing in a western time zone and association refreshing.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using SMLibrary;
using SMServices;
using Xunit;

namespace Program.Tests.SubjectManagement
{
    public class SubjectTests
    {
        /// <summary>
        /// The path is fixed once, from the date on which the class is first used.
        /// </summary>
        private static readonly string Log = Path.Combine(SMController.DefaultConfigurationPath, "System Logs", "SMSLOG_" + DateTime.Now.ToString("yyyyMMdd") + ".TXT");

        /// <summary>
        /// Returns only what was logged after the given length, so lines from earlier runs cannot
        /// satisfy an assertion; the length comes from reading the file before the action.
        /// </summary>
        private static string LoggedSince(int length)
        {
            return File.ReadAllText(Log).Substring(length);
        }

        /// <summary>
        /// A full record with thresholds, body measures, a JSON date of birth and one snapshot; the
        /// assertions expect it to read back as born on 1 Jan 1990 with a snapshot weight of 63.
        /// </summary>
        private const string Alice = "{\"SubjectId\":\"S1\",\"Name\":\"Alice\",\"HeartRateAlertHighThreshold\":150,\"RespirationRateAlertLowThreshold\":8,\"MaxHR\":190,\"RestingHR\":60,"
            + "\"WeightInKilograms\":61.5,\"HeightInMetres\":1.7,\"MaleGender\":false,\"DateOfBirth\":\"\\/Date(631152000000)\\/\","
            + "\"Snapshots\":[{\"SnapshotDate\":\"\\/Date(1700000000000)\\/\",\"WeightInKilograms\":63}]}";

        // The job: subjects are created, read, updated under their row version and deleted.
        [Fact]
        public void SubjectsAreCreatedReadUpdatedAndDeleted()
        {
            using (RunningService service = new RunningService())
            {
                // Measured before any request, so LoggedSince sees only this test's lines.
                int logged = File.ReadAllText(Log).Length;
                SubjectInfo created = service.Json<SubjectInfo>(HttpMethod.Post, "CreateSubject", Alice);
                // Without the json/ prefix, the same record is served as XML.
                Assert.Contains("<Name>Alice</Name>", service.Get("GetSubject/S1"));
                SubjectInfo read = service.Json<SubjectInfo>(HttpMethod.Get, "GetSubject/S1");
                Assert.Equal(190f, read.MaxHR);
                Assert.Equal(false, read.MaleGender);
                Assert.Equal(new DateTime(1990, 1, 1), read.DateOfBirth.Value.Date);
                Assert.Equal(63f, read.Snapshots.Single().WeightInKilograms);
                Assert.Single(service.Json<SubjectInfoCollection>(HttpMethod.Get, "GetAllSubjects"));

                // RowVersion 1 is not the stored version, so the update is refused with 409 and
                // the body carries the unchanged record.
                HttpResponseMessage stale = service.Send(HttpMethod.Put, "json/UpdateSubject/S1", "{\"Name\":\"Alicia\",\"RowVersion\":1}", "application/json");
                Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
                Assert.Contains("\"Name\":\"Alice\"", stale.Content.ReadAsStringAsync().Result);

                // Sending the version from the create reply succeeds, and the reply carries a new
                // version that any further update would need.
                SubjectInfo updated = service.Json<SubjectInfo>(HttpMethod.Put, "UpdateSubject/S1", "{\"Name\":\"Alicia\",\"RowVersion\":" + created.RowVersion + "}");
                Assert.Equal("Alicia", updated.Name);
                Assert.NotEqual(created.RowVersion, updated.RowVersion);

                // Sensor 77 is associated before the delete so the test can show that deleting a
                // subject also removes its associations.
                service.Json<SensorAllocationInfo>(HttpMethod.Post, "CreateCurrentAssociation/77/S1", string.Empty);
                Assert.Equal(HttpStatusCode.OK, service.Send(HttpMethod.Delete, "DeleteSubject/S1").StatusCode);
                // A missing subject comes back as a 200 with a JSON null body, which Json reads as
                // null.
                Assert.Null(service.Json<SubjectInfo>(HttpMethod.Get, "GetSubject/S1"));
                Assert.Empty(service.Json<SensorAllocationInfoCollection>(HttpMethod.Get, "GetAssociationHistory/77/20000101/20991231"));

                Assert.Contains("New subject record 'S1' has been created.", LoggedSince(logged));
            }
        }

        // The job: a sensor is associated with one subject at a time, now, backdated or for a
        // period, and is looked up by time.
        [Fact]
        public void SensorsAreAssociatedOneSubjectAtATime()
        {
            using (RunningService service = new RunningService())
            {
                service.Json<SubjectInfo>(HttpMethod.Post, "CreateSubject", "{\"SubjectId\":\"S1\",\"Name\":\"Alice\"}");
                service.Json<SubjectInfo>(HttpMethod.Post, "CreateSubject", "{\"SubjectId\":\"S2\",\"Name\":\"Bob\"}");

                // Sensor numbers are padded to eight digits, so 1234 is stored as "00001234".
                SensorAllocationInfo current = service.Json<SensorAllocationInfo>(HttpMethod.Post, "CreateCurrentAssociation/1234/S1", string.Empty);
                Assert.Equal("00001234", current.SensorNumber);
                // A direct Send needs the json/ prefix and the form content type that Json adds
                // for an empty body.
                HttpResponseMessage taken = service.Send(HttpMethod.Post, "json/CreateCurrentAssociation/1234/S2", string.Empty, "application/x-www-form-urlencoded");
                Assert.Equal(HttpStatusCode.BadRequest, taken.StatusCode);
                // The refusal text comes back as the HTTP reason phrase, not in the body.
                Assert.Equal("Sensor specified is already associated with subject 'S1' for a part or all of the requested time.", taken.ReasonPhrase);
                Assert.Equal("S1", service.Json<SubjectInfo>(HttpMethod.Get, "GetAssociatedSubject/1234").SubjectId);

                service.Json<SensorAllocationInfo>(HttpMethod.Post, "CreatePeriodAssociation/55/S2/20250101/20250201", string.Empty);
                // Periods are end-exclusive: S2 holds the sensor from 1 Jan up to 1 Feb and S1
                // from 1 Feb, so touching ends do not overlap, while 15 Jan to 15 Feb overlaps
                // both and is refused.
                service.Json<SensorAllocationInfo>(HttpMethod.Post, "CreatePeriodAssociation/55/S1/20250201/20250301", string.Empty);   // starts where the other ends
                Assert.Equal(HttpStatusCode.BadRequest, service.Send(HttpMethod.Post, "CreatePeriodAssociation/55/S1/20250115/20250215", string.Empty, "application/x-www-form-urlencoded").StatusCode);
                // One second before 1 Feb the sensor still belongs to S2; at exactly 1 Feb it
                // belongs to S1.
                Assert.Equal("S2", service.Json<SubjectInfo>(HttpMethod.Get, "GetAssociatedSubjectAtTime/55/20250131235959").SubjectId);
                Assert.Equal("S1", service.Json<SubjectInfo>(HttpMethod.Get, "GetAssociatedSubjectAtTime/55/20250201").SubjectId);
                Assert.Equal("S2", service.Json<SubjectInfo>(HttpMethod.Get, "GetAssociatedSubjectInPeriod/55/20250105/20250125").SubjectId);
                // A period that covers parts of two subjects' associations has no single subject,
                // so the reply is null.
                Assert.Null(service.Json<SubjectInfo>(HttpMethod.Get, "GetAssociatedSubjectInPeriod/55/20250105/20250215"));
                Assert.Equal(2, service.Json<SensorAllocationInfoCollection>(HttpMethod.Get, "GetAssociationHistory/55/20250101/20250301").Count);
                // Dates must be in yyyyMMdd form; a dashed date gets a 400.
                Assert.Equal(HttpStatusCode.BadRequest, service.Send(HttpMethod.Get, "GetAssociationHistory/55/2025-01-01/20250301").StatusCode);

                SensorAllocationInfo backdated = service.Json<SensorAllocationInfo>(HttpMethod.Post, "CreateBackdatedCurrentAssociation/66/S2/20250301", string.Empty);
                // A backdated current association has no end until the sensor is disassociated.
                Assert.Null(backdated.ExclusiveEnd);
                // Disassociating at a given time sets that time as the exclusive end.
                Assert.Equal(new DateTime(2025, 6, 1), service.Json<SensorAllocationInfo>(HttpMethod.Put, "DisassociateSensorAtTime/66/20250601", string.Empty).ExclusiveEnd.Value.Date);
                Assert.NotNull(service.Json<SensorAllocationInfo>(HttpMethod.Put, "DisassociateSensor/1234", string.Empty).ExclusiveEnd);
                Assert.Null(service.Json<SubjectInfo>(HttpMethod.Get, "GetAssociatedSubject/1234"));
                // S2 has the period on sensor 55 and the backdated association on 66, hence 2.
                Assert.Equal(2, service.Json<SensorAllocationInfoCollection>(HttpMethod.Get, "GetAssociationHistoryForSubject/S2/20240101/20991231").Count);

                Assert.Equal(HttpStatusCode.OK, service.Send(HttpMethod.Delete, "DeleteAssociation/" + backdated.ManifestId).StatusCode);
                // Deleting by ManifestId removes the record from the history rather than just
                // ending it.
                Assert.Equal(1, service.Json<SensorAllocationInfoCollection>(HttpMethod.Get, "GetAssociationHistoryForSubject/S2/20240101/20991231").Count);
            }
        }

        // The job: a client polls for the subjects created, updated and deleted since its last poll.
        [Fact]
        public void ChangesArePolledOnceEach()
        {
            using (RunningService service = new RunningService())
            {
                service.Json<SubjectInfo>(HttpMethod.Post, "CreateSubject", "{\"SubjectId\":\"S1\",\"Name\":\"Alice\"}");
                SubjectInfo bob = service.Json<SubjectInfo>(HttpMethod.Post, "CreateSubject", "{\"SubjectId\":\"S2\",\"Name\":\"Bob\"}");
                // "new" starts a poll: the reply is flagged Init and lists every existing subject
                // as new.
                SubjectInfoUpdatedCollection first = service.Json<SubjectInfoUpdatedCollection>(HttpMethod.Get, "GetAllUpdatedSubjects/new");
                Assert.Equal(SubjectInfoUpdatedStatus.Init, first.Flags);
                Assert.Equal(2, first.NewItems.Count);

                service.Json<SubjectInfo>(HttpMethod.Post, "CreateSubject", "{\"SubjectId\":\"S3\",\"Name\":\"Carol\"}");
                service.Json<SubjectInfo>(HttpMethod.Put, "UpdateSubject/S2", "{\"Name\":\"Bobby\",\"RowVersion\":" + bob.RowVersion + "}");
                service.Send(HttpMethod.Delete, "DeleteSubject/S1");

                // The key from the first reply asks for changes since that poll; each kind of
                // change sets its own flag.
                SubjectInfoUpdatedCollection changes = service.Json<SubjectInfoUpdatedCollection>(HttpMethod.Get, "GetAllUpdatedSubjects/" + first.CorrelationKey);
                Assert.Equal(SubjectInfoUpdatedStatus.Created | SubjectInfoUpdatedStatus.Updated | SubjectInfoUpdatedStatus.Deleted, changes.Flags);
                Assert.Equal("S3", changes.NewItems.Single().SubjectId);
                Assert.Equal("Bobby", changes.UpdatedItems.Single().Name);
                Assert.Equal("S1", changes.DeletedItems.Single().SubjectId);
                // Polling again with the same key returns None, so each change is reported once.
                Assert.Equal(SubjectInfoUpdatedStatus.None, service.Json<SubjectInfoUpdatedCollection>(HttpMethod.Get, "GetAllUpdatedSubjects/" + first.CorrelationKey).Flags);
                // An unknown key is answered like a first poll.
                Assert.Equal(SubjectInfoUpdatedStatus.Init, service.Json<SubjectInfoUpdatedCollection>(HttpMethod.Get, "GetAllUpdatedSubjects/unknown-key").Flags);
            }
        }

        [Fact]
        public void BirthDatesKeepTheirDayWestOfUtcAndASubjectWithoutAssociationsHasNoSensors()
        {
            string zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "America/New_York");
            // Clears the cached zone data so that TimeZoneInfo.Local picks up the TZ change.
            TimeZoneInfo.ClearCachedData();
            try
            {
                // Parsing 19900101 and formatting it again must give the same day; a date held as
                // UTC midnight and shown in New York time would read 31 Dec 1989.
                Assert.Equal("19900101", "19900101".MakeDate().Value.ToString("yyyyMMdd"));   // as it is stored again
            }
            finally
            {
                // Puts back the previous TZ, which is unset again if it was null, and clears the
                // cache once more.
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }

            SubjectInfo subject = new SubjectInfo { SubjectId = "S9", CurrentSensorAssociation = new System.Collections.Generic.List<string> { "00000077" } };
            // The test expects true and the preset sensor list emptied, because S9 has no stored
            // associations.
            Assert.True(subject.RefreshAssociations());
            Assert.Empty(subject.CurrentSensorAssociation);
        }

        // The jobs: with EncryptData and MemoryCache on (a settings change restarts the host) the
        // answers are the same and names are stored scrambled; the data outlives a restart.
        [Fact]
        public void EncryptedAndCachedSubjectsReadBackPlainAndOutliveARestart()
        {
            using (RunningService service = new RunningService())
            {
                int logged = File.ReadAllText(Log).Length;
                // Rewriting the settings in place makes the service restart its host with
                // encryption and caching on.
                service.WriteSettings("<EncryptData>true</EncryptData><MemoryCache>true</MemoryCache>");
                // Waits up to 10 s (50 × 200 ms) for the restarted host to log its endpoint before
                // any request is sent.
                for (int wait = 0; wait < 50 && !LoggedSince(logged).Contains("Bound endpoint"); wait++)
                    Thread.Sleep(200);
                Assert.Contains("Encryption=True, Cache=True", LoggedSince(logged));

                service.Json<SubjectInfo>(HttpMethod.Post, "CreateSubject", Alice);
                using (var connection = new System.Data.SQLite.SQLiteConnection("Data Source=" + Path.Combine(SMController.DefaultConfigurationPath, "DataStore.sqldb")))
                {
                    connection.Open();
                    // Reads the raw column, bypassing the service, to see how the name is stored.
                    string stored = (string)new System.Data.SQLite.SQLiteCommand("SELECT Name FROM Subject", connection).ExecuteScalar();
                    Assert.False(string.IsNullOrEmpty(stored));
                    Assert.NotEqual("Alice", stored);
                }

                // Restart stops the core and starts a new instance on the same settings and
                // database.
                service.Restart();
                // a new process starts with no cache: what is read now comes from the database
                ((System.Collections.IDictionary)typeof(RecordCache).GetField("_cache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
                SubjectInfo read = service.Json<SubjectInfo>(HttpMethod.Get, "GetSubject/S1");
                Assert.Equal("Alice", read.Name);
                Assert.Equal(false, read.MaleGender);
                Assert.Equal(new DateTime(1990, 1, 1), read.DateOfBirth.Value.Date);
                // The list endpoint returns the decrypted name as well.
                Assert.Equal("Alice", service.Json<SubjectInfoCollection>(HttpMethod.Get, "GetAllSubjects").Single().Name);
            }
        }
    }
}
