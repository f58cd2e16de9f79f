using System;
using System.IO;
using System.Net;
using System.Net.Http;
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
        public const string Address = "http://localhost:18733/SubjectManagement/";
        private readonly string settings = Path.Combine(SMController.DefaultConfigurationPath, "SystemConfig.xml");
        private readonly string backup = Path.GetTempFileName();
        private readonly bool hadSettings;
        public readonly ServiceCore Core = ServiceCore.NewInstance;
        public readonly HttpClient Client = new HttpClient();
        public readonly bool Started;

        public RunningService(string options = "")
        {
            Directory.CreateDirectory(SMController.DefaultConfigurationPath);
            hadSettings = File.Exists(settings);
            if (hadSettings) File.Copy(settings, backup, true);
            File.WriteAllText(settings, "<ConfigurationInfo><Name>Test Subjects</Name><ServerId>SMS-TEST</ServerId><ServiceAddress>http://localhost:18733</ServiceAddress>"
                + "<PipeChannelEnabled>false</PipeChannelEnabled><Logging>true</Logging>" + options + "</ConfigurationInfo>");
            Started = Core.StartServices();
        }

        public HttpResponseMessage Send(HttpMethod method, string path, string body = null, string contentType = "application/xml")
        {
            HttpRequestMessage request = new HttpRequestMessage(method, Address + path);
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, contentType);
            return Client.SendAsync(request).Result;
        }

        public string Get(string path)
        {
            HttpResponseMessage response = Send(HttpMethod.Get, path);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        public void Dispose()
        {
            Core.StopServices();
            Client.Dispose();
            if (hadSettings) File.Copy(backup, settings, true); else File.Delete(settings);
            File.Delete(backup);
        }
    }
}
