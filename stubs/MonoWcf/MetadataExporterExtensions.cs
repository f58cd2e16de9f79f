// Stand-in for MetadataExporter.PolicyVersion, which Mono's System.ServiceModel lacks: sets it
// where the property exists (.NET Framework) and does nothing on Mono.
using System.ServiceModel.Description;

namespace SMServices
{
    internal static class MetadataExporterExtensions
    {
        public static void SetPolicyVersion(this MetadataExporter exporter, PolicyVersion version)
        {
            var property = typeof(MetadataExporter).GetProperty("PolicyVersion");
            if (property != null)
            {
                property.SetValue(exporter, version, null);
            }
        }
    }
}
