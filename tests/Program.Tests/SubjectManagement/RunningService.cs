/*
 * Starts the Subject Management service in-process on a clean data folder and puts the folder back
 * afterwards. The constructor moves any existing DataStore.sqldb files into a temp folder, backs
 * up SystemConfig.xml, writes test settings and then starts the services; Dispose stops them and
 * reverses each step. Tests talk to the service over HTTP at Address, using helpers that assert a
 * 200 and read either XML text or JSON data contracts.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using SMLibrary;
using SMServices;
using Xunit;

namespace Program.Tests.SubjectManagement
{
    /// <summary>
    /// The Subject Management Service started as its Windows service starts it, with test settings
    /// in its folder; the folder's settings are put back when it stops.
    /// </summary>
    internal sealed class RunningService : IDisposable
    {
        /// <summary>
        /// Must match the ServiceAddress written by WriteSettings plus the SubjectManagement path.
        /// </summary>
        public const string Address = "http://localhost:18733/SubjectManagement/";
        private readonly string settings = Path.Combine(SMController.DefaultConfigurationPath, "SystemConfig.xml");
        private readonly string backup = Path.GetTempFileName();
        private readonly bool hadSettings;
        private readonly string databases = Path.Combine(Path.GetTempPath(), "sms-" + Guid.NewGuid().ToString("N"));
        public ServiceCore Core = ServiceCore.NewInstance;
        public readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// Holds the result of StartServices instead of asserting it, so each test decides what a
        /// failed start means.
        /// </summary>
        public readonly bool Started;

        public RunningService(string options = "")
        {
            EdmSchemaResources.Register();
            Directory.CreateDirectory(SMController.DefaultConfigurationPath);
            Directory.CreateDirectory(databases);
            // Existing databases are moved out so the service starts with an empty store; Dispose
            // moves them back.
            foreach (string file in Directory.GetFiles(SMController.DefaultConfigurationPath, "DataStore.sqldb*"))
                File.Move(file, Path.Combine(databases, Path.GetFileName(file)));
            hadSettings = File.Exists(settings);
            if (hadSettings) File.Copy(settings, backup, true);
            // The file must exist before WriteSettings, which opens it with FileMode.Truncate.
            File.WriteAllText(settings, string.Empty);
            WriteSettings(options);
            Started = Core.StartServices();
        }

        public HttpResponseMessage Send(HttpMethod method, string path, string body = null, string contentType = "application/xml")
        {
            HttpRequestMessage request = new HttpRequestMessage(method, Address + path);
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, contentType);
            // Blocks until the response arrives; the client's 10 s timeout bounds the wait.
            return Client.SendAsync(request).Result;
        }

        public string Get(string path)
        {
            HttpResponseMessage response = Send(HttpMethod.Get, path);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        public void WriteSettings(string options)
        {
            // written in place: the service watches for changes, not for a new file
            using (StreamWriter writer = new StreamWriter(new FileStream(settings, FileMode.Truncate)))
                writer.Write("<ConfigurationInfo><Name>Test Subjects</Name><ServerId>SMS-TEST</ServerId><ServiceAddress>http://localhost:18733</ServiceAddress>"
                    + "<PipeChannelEnabled>false</PipeChannelEnabled><Logging>true</Logging>" + options + "</ConfigurationInfo>");
        }

        public void Restart()
        {
            Core.StopServices();
            // A new core instance is started in place of the stopped one.
            Core = ServiceCore.NewInstance;
            Assert.True(Core.StartServices());
        }

        public T Json<T>(HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Reads the body as a T data contract; a JSON null body gives null, which several
            // tests assert on.
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(response.Content.ReadAsStreamAsync().Result);
        }

        public T Json<T>(HttpMethod method, string path, string body = null)
        {
            // a request without a body is sent as curl -d '' sends it
            return Json<T>(Send(method, "json/" + path, body, body == string.Empty ? "application/x-www-form-urlencoded" : "application/json"));
        }

        public void Dispose()
        {
            // Stops the service before touching any files; then the settings are restored or
            // removed, the test databases are deleted and the original databases are moved back.
            Core.StopServices();
            Client.Dispose();
            if (hadSettings) File.Copy(backup, settings, true); else File.Delete(settings);
            File.Delete(backup);
            foreach (string file in Directory.GetFiles(SMController.DefaultConfigurationPath, "DataStore.sqldb*"))
                File.Delete(file);
            foreach (string file in Directory.GetFiles(databases))
                File.Move(file, Path.Combine(SMController.DefaultConfigurationPath, Path.GetFileName(file)));
            Directory.Delete(databases);
        }
    }
}
