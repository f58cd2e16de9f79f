// Stand-in for the EDM schema resources (System.Data.Resources.*.xsd) that Mono's
// System.Data.Entity lacks: a missing one is taken from Entity Framework 6's assembly, which
// carries the same schemas under the same names.
using System;
using System.Reflection;

namespace SMServices
{
    internal static class EdmSchemaResources
    {
        public static void Register()
        {
            AppDomain.CurrentDomain.ResourceResolve += (sender, e) => e.Name.StartsWith("System.Data.Resources.", StringComparison.Ordinal)
                ? Assembly.Load("EntityFramework, Version=6.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089")
                : null;
        }
    }
}
