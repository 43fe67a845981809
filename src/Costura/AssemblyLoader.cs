/*
 * Loads assemblies that are stored as embedded resources of this executable. Attach subscribes
 * ResolveAssembly to AppDomain.AssemblyResolve. ResolveAssembly first returns a matching assembly
 * that is already loaded; otherwise it maps the lowercase name, with a culture prefix if there is
 * one, through assemblyNames to a resource, inflates ".zip" resources, and loads the bytes
 * together with symbols when symbolNames has an entry. Names that cannot be found are recorded in
 * nullCache, so later requests for them return null at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace Costura
{
    static class AssemblyLoader
    {
        /// <summary>
        /// Locked on every access because resolve events can be raised on any thread.
        /// </summary>
        static readonly IDictionary<string, bool> nullCache = new Dictionary<string, bool>();

        static readonly Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        static readonly Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }
            return culture.Name;
        }

        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();

                // Matches on simple name and culture name only, ignoring case and version, so any
                // loaded version of the same name is reused.
                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) && string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }
            return null;
        }

        static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920]; int read;

            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "The MemoryStream is returned to the caller.")]
        static Stream LoadStream(string fullname)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            // Resources ending in ".zip" hold raw deflate data. They are inflated into a
            // MemoryStream rewound to 0, because ReadStream sizes its buffer from Length, which
            // the inflating stream cannot provide.
            if (fullname.EndsWith(".zip"))
            {
                using (var stream = executingAssembly.GetManifestResourceStream(fullname))
                using (var compression = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    var memoryStream = new MemoryStream();
                    CopyTo(compression, memoryStream);
                    memoryStream.Position = 0;

                    return memoryStream;
                }
            }

            return executingAssembly.GetManifestResourceStream(fullname);
        }

        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }
            return null;
        }

        static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            // Reads the whole stream in one call into a buffer the size of Length.
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // Builds the resource key, for example "DotNetZip" with no culture becomes
            // "dotnetzip", and with culture "fr" becomes "fr.dotnetzip".
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyName = string.Format("{0}.{1}", requestedAssemblyName.CultureInfo.Name, assemblyName);
            }

            byte[] assemblyBytes;
            using (var stream = LoadStream(assemblyNames, assemblyName))
            {
                if (stream == null)
                {
                    return null;
                }
                assemblyBytes = ReadStream(stream);
            }

            using (var stream = LoadStream(symbolNames, assemblyName))
            {
                if (stream != null)
                {
                    var symbolBytes = ReadStream(stream);
                    return Assembly.Load(assemblyBytes, symbolBytes);
                }
            }
            return Assembly.Load(assemblyBytes);
        }


		public static Assembly ResolveAssembly(string assemblyName)
		{
			lock (nullCache)
			{
				if (nullCache.ContainsKey(assemblyName))
				{
					return null;
				}
			}

			var name = new AssemblyName(assemblyName);
			var existingAssembly = ReadExistingAssembly(name);
			if (existingAssembly != null)
			{
				return existingAssembly;
			}

			var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, name);
			if (assembly == null)
			{
				lock (nullCache)
				{
					nullCache[assemblyName] = true;
				}

				// Retargetable names are passed to Assembly.Load even after being cached as not
				// found.
				if ((name.Flags & AssemblyNameFlags.Retargetable) == AssemblyNameFlags.Retargetable)
				{
					assembly = Assembly.Load(name);
				}
			}
			return assembly;
		}


        
        static AssemblyLoader()
        {
            // Only one mapping is registered and symbolNames stays empty, so this library is
            // loaded without symbols.
            assemblyNames.Add("dotnetzip", "costura.dotnetzip.dll.zip");
        }

        static ResolveEventHandler h;

        public static void Attach()
        {
            var currentDomain = AppDomain.CurrentDomain;
            // The lambda is created on the first call and kept in h, so every Attach call
            // subscribes that same delegate instance.
            currentDomain.AssemblyResolve += h ?? (h = (s, e) => ResolveAssembly(e.Name));
        }
    }
}
