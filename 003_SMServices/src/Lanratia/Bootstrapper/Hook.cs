/*
 * Starts a Windows service host after registering a handler that supplies dependent assemblies
 * from resources embedded in the running assembly. On each request the handler declines satellite
 * resource assemblies, lists the embedded STORDLL. and PACKDLL. resources once, then returns a
 * cached assembly or loads one, trying the raw resource before the gzip-compressed one. Lookup and
 * loading run under one lock, so the name list and cache are touched by one thread at a time.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Lanratia;

namespace Lanratia.Bootstrapper
{
	public class Hook
	{
		/// <summary>
		/// Keyed by full resource name, so an assembly already loaded is returned again instead of
		/// being loaded twice.
		/// </summary>
		static readonly Dictionary<string, Assembly> _cache = new Dictionary<string, Assembly>();
		static object _lock = new object();

		public static void Main()
		{
			__eqbstrap__();
		}

		[STAThread]
		public static void __eqbstrap__()
		{
			// Registered before the host is called, so dependencies the host needs can be found
			// through this handler.
			AppDomain.CurrentDomain.AssemblyResolve += BootstrapperAssemblyResolve;
			SMServices.SMWindowsServiceHost.Main(CommandLine);
		}

		public static string[] CommandLine
		{
			get
			{
				var allargs = Environment.GetCommandLineArgs();
				// Drops element zero, the program path; for example "svc.exe -i" becomes ["-i"].
				var commandLineArgs = new string[allargs.Length - 1];
				for (int i = 1; i < allargs.Length; i++)
				{
					commandLineArgs[i-1] = allargs[i];
				}
				return commandLineArgs;
			}
		}

		/// <summary>
		/// Filled on the first resolve request, then reused.
		/// </summary>
		static IList<string> _validNames = null;
		private static Assembly BootstrapperAssemblyResolve(object sender, ResolveEventArgs args)
		{
			Assembly executingAssembly = Assembly.GetExecutingAssembly();

			var args_res_name = new AssemblyName(args.Name);

			// Satellite requests such as "X.resources" are declined with null.
			if (args_res_name.Name.Contains(".resources"))
			{
				return null;
			}

			lock (_lock)
			{
				if (_validNames == null)
				{
					_validNames = executingAssembly.GetManifestResourceNames().Where(x=> x.StartsWith("STORDLL.") || x.StartsWith("PACKDLL.")).ToList();
				}
				
				var assNameWithExtUnpacked = "STORDLL." + args_res_name.Name + ".dll";
				var assNameWithExtPacked = "PACKDLL." + args_res_name.Name + ".dll";

				if (_cache.ContainsKey(assNameWithExtUnpacked))
				{
					return _cache[assNameWithExtUnpacked];
				}
				if (_cache.ContainsKey(assNameWithExtPacked))
				{
					return _cache[assNameWithExtPacked];
				}

				if (!_validNames.Contains(assNameWithExtUnpacked) && !_validNames.Contains(assNameWithExtPacked))
				{
					return null;
				}
				
				// Materialize returns null when the uncompressed resource is absent, so the packed
				// form is tried next.
				return Materialize(executingAssembly, assNameWithExtUnpacked, false) ?? Materialize(executingAssembly, assNameWithExtPacked, true);
			}
		}

		private static Assembly Materialize(Assembly executingAssembly, string name, bool decompress)
		{
			try
			{
				using (var stream = executingAssembly.GetManifestResourceStream(name))
				{
					if (stream != null)
					{
						var asBytes = new Byte[stream.Length];
						stream.Read(asBytes, 0, asBytes.Length);
						var result = Assembly.Load(decompress ? Decompress(asBytes) : asBytes);
						_cache[name] = result;
						return result;
					}
				}
			}
			catch { }
			// Any failure, including a missing resource or a load error, yields null.
			return null;
		}

		private static byte[] Decompress(byte[] gzip)
		{
			// Create a GZIP stream with decompression mode.
			// ... Then create a buffer and write into while reading from the GZIP stream.
			using (GZipStream stream = new GZipStream(new MemoryStream(gzip),
				CompressionMode.Decompress))
			{
				byte[] buffer = new byte[4096];
				using (MemoryStream memory = new MemoryStream())
				{
					int count = 0;
					do
					{
						// A read of zero marks the end of the decompressed data.
						count = stream.Read(buffer, 0, 4096);
						if (count > 0)
						{
							memory.Write(buffer, 0, count);
						}
					}
					while (count > 0);
					return memory.ToArray();
				}
			}
		}
	}
}
