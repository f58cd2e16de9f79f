/*
 * Resolves assembly requests from assemblies embedded as manifest resources of this assembly. A
 * requested name is parsed by AssemblyNameSpec and reduced to its name, culture and public key
 * token, then Base64-encoded and matched against a resource list read from StringTable. The first
 * matching entry is read and decrypted if flagged. It is loaded from memory, or written to a temp
 * folder and loaded from disk when flagged or when the in-memory load fails. Loaded assemblies are
 * kept in a shared dictionary keyed by resource name under a lock, so each resource is loaded at
 * most once per process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace AssemblyLoader
{
    internal static class AssemblyResolver
    {
        #region embedded assembly loading

        /// <summary>
        /// Win32 MoveFileEx. The calls below pass flag 4 (MOVEFILE_DELAY_UNTIL_REBOOT) with a null
        /// target, which asks Windows to delete the path at the next restart.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, int dwFlags);

        /// <summary>
        /// Returns the result of IsCalledFromOwnAssembly. NoInlining keeps this method as its own
        /// stack frame, and the fixed frame index used in that check depends on it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsTrustedCaller()
        {
            if (!IsCalledFromOwnAssembly())
                return false;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsCalledFromOwnAssembly()
        {
            var trace = new StackTrace();
            // Frame 0 is this method and frame 1 is IsTrustedCaller, so frame 3 is the method that
            // called IsTrustedCaller's caller. The check only holds while that call chain keeps
            // its current depth, which is why the methods involved are marked NoInlining.
            var currentFrame = trace.GetFrame(3);
            var currentMethod = currentFrame == null ? null : currentFrame.GetMethod();
            var type = currentMethod == null ? null : currentMethod.DeclaringType;
            if (type == typeof(RuntimeMethodHandle)) // called from reflection
                return false;
            if (type == null)
                // called from native code or reflection
                return false;
            if (type.Assembly != typeof(AssemblyResolver).Assembly)
                // called from an external assembly
                return false;
            return true;
        }

        internal static void RegisterAssemblyResolver()
        {
            // The handler fires only after normal probing fails. A null return from it lets the
            // load fail as usual.
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        /// <summary>
        /// Gets an embedded assembly by full name directly, without waiting for a failed load. It
        /// shares the same cache as the event path.
        /// </summary>
        internal static Assembly LoadAssembly(string name)
        {
            return ResolveOrLoad(name);
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            return ResolveOrLoad(args.Name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Assembly ResolveOrLoad(string fullname)
        {
            // Uppercasing makes the lookup ignore case in the request. Because the match below is
            // ordinal, a list entry only matches if it encodes the uppercase form.
            var spec = new AssemblyNameSpec(fullname.ToUpperInvariant());

            EmbeddedResources.ResourceEntry entry = null;

            // The version is left out of the key, so requests that differ only in version map to
            // the same resource.
            var encodedName = Convert.ToBase64String(Encoding.UTF8.GetBytes(spec.ToDisplayName(false)));
            // Only the first matching entry is used; any later entry with the same encoded name is
            // ignored.
            foreach (var candidate in EmbeddedResources.ParseResourceList(encodedName))
            {
                entry = candidate;
                break;
            }

            if (entry == null)
                return null;

            // The lock serialises loads, so two threads resolving the same name cannot both load
            // it and then both call Add, which would throw on the duplicate key.
            lock (AssemblyCache.Cache)
            {
                Assembly assembly;
                if (!AssemblyCache.Cache.TryGetValue(entry.ResourceName, out assembly))
                {
                    var data = EmbeddedResources.ReadResourceBytes(entry);
                    // A missing resource returns null without caching anything, so a later request
                    // tries again.
                    if (data == null)
                        return null;

                    var forceDiskLoad = entry.LoadsFromFile;

                    if (!forceDiskLoad)
                        try
                        {
                            // A FileLoadException or BadImageFormatException here switches to the
                            // disk path instead of failing the resolve.
                            assembly = Assembly.Load(data); // load from memory
                        }
                        catch (FileLoadException)
                        {
                            forceDiskLoad = true;
                        }
                        catch (BadImageFormatException)
                        {
                            forceDiskLoad = true;
                        }

                    if (forceDiskLoad)
                        try
                        {
                            // Passing the bytes already read avoids reading and decrypting the
                            // resource a second time.
                            var nameOnDisk = EmbeddedResources.ExtractResourceFile(entry, isTemporary: true, data: data);
                            assembly = Assembly.LoadFrom(nameOnDisk); // load from disk
                        }
                        catch
                        {
                        } // no success

                    // A failed disk load leaves assembly null, and that null is cached too, so
                    // later requests for this resource return null without another attempt.
                    AssemblyCache.Cache.Add(entry.ResourceName, assembly);
                }

                return assembly;
            }
        }

        /// <summary>
        /// Decrypts the array in place and returns the same array, so the caller's buffer is
        /// overwritten. The key is Base64 text from StringTable and seeds an Rc4Cipher keystream.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static byte[] DecryptResource(byte[] data)
        {
            var rc4Key = StringTable.GetString(-121635857);
            var key = Convert.FromBase64String(rc4Key);
            BlobValidator.CheckKey(key);

            var rc4 = new Rc4Cipher(key);

            var length = data.Length;
            byte b = 0;
            byte c = 121;
            var mask = new byte[8] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
            for (var i = 0; i != length; i++)
            {
                // b counts 0 to 31 and wraps, so a new keystream byte is drawn at i = 0, 32, 64
                // and so on, and each value of c is XORed into 32 consecutive data bytes. The
                // initial 121 is replaced on the first pass because b starts at 0.
                if (b == 0)
                    c = rc4.NextByte();
                b++;
                if (b == 32)
                    b = 0;
                data[i] = (byte) (data[i] ^ c ^ mask[i >> 2 & 3] ^ mask[b & 3]);
            }

            return data;
        }

        /// <summary>
        /// Holds the parts of a comma-separated assembly name. Each Has flag records whether that
        /// part appeared at all, separately from its value being null.
        /// </summary>
        private struct AssemblyNameSpec
        {
            public Version RequiredVersion;
            public bool HasVersion; // Version was specified
            public string SimpleName;
            public string Culture;
            public bool HasCulture; // Culture was specified
            public string PublicKeyToken;
            public bool HasPublicKeyToken; // PublicKeyToken was specified

            public AssemblyNameSpec(string name)
            {
                // A struct constructor must assign every field, so default is set first; the next
                // two lines then replace the defaults for the version and the name.
                this = default(AssemblyNameSpec);
                RequiredVersion = new Version();
                SimpleName = string.Empty;
                // Each trimmed piece is checked against prefixes read from StringTable. A piece
                // that matches none becomes SimpleName, so when there are several such pieces the
                // last one wins.
                foreach (var item in name.Split(','))
                {
                    var pair = item.Trim();
                    if (pair.StartsWith(StringTable.GetString(-121636578), StringComparison.OrdinalIgnoreCase))
                    {
                        // new Version throws on text it cannot parse, and the exception propagates
                        // out of the constructor and so out of ResolveOrLoad.
                        RequiredVersion = new Version(pair.Substring(StringTable.GetString(-121636578).Length));
                        HasVersion = true;
                    }
                    else if (pair.StartsWith(StringTable.GetString(-121636607), StringComparison.OrdinalIgnoreCase))
                    {
                        Culture = pair.Substring(StringTable.GetString(-121636607).Length);
                        // A culture equal to this StringTable value is stored as null while
                        // HasCulture is still set; the public key token below is treated the same
                        // way.
                        if (Culture.Equals(StringTable.GetString(-121636560), StringComparison.OrdinalIgnoreCase))
                            Culture = null;
                        HasCulture = true;
                    }
                    else if (pair.StartsWith(StringTable.GetString(-121636574), StringComparison.OrdinalIgnoreCase))
                    {
                        PublicKeyToken = pair.Substring(StringTable.GetString(-121636574).Length);
                        if (PublicKeyToken.Equals(StringTable.GetString(-121636132), StringComparison.OrdinalIgnoreCase))
                            PublicKeyToken = null;
                        HasPublicKeyToken = true;
                    }
                    else
                    {
                        SimpleName = pair;
                    }
                }
            }

            /// <summary>
            /// Rebuilds a name from the parsed parts. A null Culture or PublicKeyToken is written
            /// out as a StringTable value, so the output always contains both parts, even when the
            /// input lacked them.
            /// </summary>
            public string ToDisplayName(bool includeVersion)
            {
                var sb = new StringBuilder();
                sb.Append(SimpleName);
                if (includeVersion)
                    sb.Append(StringTable.GetString(-121636157)).Append(RequiredVersion);
                sb.Append(StringTable.GetString(-121636112)).Append(Culture ?? StringTable.GetString(-121636127));
                sb.Append(StringTable.GetString(-121636205)).Append(PublicKeyToken ?? StringTable.GetString(-121636213));
                return sb.ToString();
            }
        }

        private static class EmbeddedResources
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static IEnumerable<ResourceEntry> ParseResourceList(string encodedName)
            {
                // The list is a flat comma-separated array read four items per entry: an encoded
                // simple name, the resource name with an optional flags prefix before '|', and an
                // encoded file name.
                var list = StringTable.GetString(-121636162).Split(',');
                // A null filter would yield every entry, so in that case only callers that pass
                // IsTrustedCaller get results. Because this is an iterator, the check runs on the
                // first MoveNext, not when the method is called.
                if (encodedName == null)
                    if (!IsTrustedCaller())
                        yield break;
                for (var i = 0; i < list.Length; i += 4)
                {
                    var name = list[i];
                    if (encodedName != null && !name.Equals(encodedName, StringComparison.Ordinal)) // strong name does not match
                        continue;
                    var candidate = new ResourceEntry();
                    candidate.EncodedSimpleName = name;
                    var file = list[i + 1];
                    var separator = file.IndexOf('|');
                    if (separator >= 0)
                    {
                        var flags = file.Substring(0, separator);
                        file = file.Substring(separator + 1);
                        // Flag 'a' marks the bytes as encrypted and 'c' forces extraction to disk.
                        // Without a '|', the whole item is the resource name and both flags stay
                        // false.
                        candidate.IsEncrypted = flags.IndexOf('a') != -1;
                        candidate.LoadsFromFile = flags.IndexOf('c') != -1;
                    }
                    candidate.ResourceName = file;
                    candidate.EncodedFileName = list[i + 2];
                    yield return candidate;
                }
            }

            internal static byte[] ReadResourceBytes(ResourceEntry candidate)
            {
                // Reads from the assembly that contains this code and returns null when no
                // resource has that name.
                var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(candidate.ResourceName);
                if (stream == null)
                    return null;

                var length = (int) stream.Length;
                var data = new byte[length];
                stream.Read(data, 0, length);
                stream.Dispose();

                // Decryption happens here, so callers always receive plain bytes for flagged
                // entries.
                if (candidate.IsEncrypted)
                    data = DecryptResource(data);

                return data;
            }

            internal static string ExtractResourceFile(ResourceEntry candidate, bool isTemporary, byte[] data)
            {
                // The folder is named after the resource under the user temp path. If it cannot be
                // created, a folder under LocalApplicationData is used, with a subfolder name from
                // StringTable, and a failure there propagates to the caller.
                var folder = Path.Combine(Path.GetTempPath(), candidate.ResourceName);
                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch
                {
                    var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    folder = Path.Combine(localAppData, StringTable.GetString(-121635846));
                    folder = Path.Combine(folder, candidate.ResourceName);
                    Directory.CreateDirectory(folder);
                }

                var fileName = Path.Combine(folder, candidate.GetFileName());

                // An existing file is reused as it is: it is neither rewritten nor scheduled for
                // deletion again.
                if (!File.Exists(fileName))
                {
                    // When no bytes were passed in, the resource is read, and decrypted if
                    // flagged, at this point.
                    if (data == null)
                        data = ReadResourceBytes(candidate);

                    File.WriteAllBytes(fileName, data);
                    // Temporary files are scheduled for deletion at restart, the file before its
                    // folder, since the folder can only be removed once it is empty.
                    if (isTemporary)
                        try
                        {
                            MoveFileEx(fileName, null, 4);
                            MoveFileEx(folder, null, 4);
                        }
                        catch
                        {
                        }
                }

                return fileName;
            }

            /// <summary>
            /// Deletes the file and then its folder. Non-recursive Directory.Delete throws on a
            /// non-empty folder, so the folder stays if other files remain. For temporary files,
            /// whatever could not be deleted now is scheduled for deletion at restart, and all
            /// errors are swallowed.
            /// </summary>
            internal static void CleanupExtractedFile(string fileName, bool isTemporary)
            {
                bool fileDeleted = false;

                try
                {
                    File.Delete(fileName);
                    fileDeleted = true;
                }
                catch
                {
                }

                var folder = Path.GetDirectoryName(fileName);
                var folderDeleted = false;
                try
                {
                    Directory.Delete(folder);
                    folderDeleted = true;
                }
                catch
                {
                }

                if (isTemporary)
                {
                    if (!fileDeleted)
                        try
                        {
                            MoveFileEx(fileName, null, 4);
                        }
                        catch
                        {
                        }

                    if (!folderDeleted)
                        try
                        {
                            MoveFileEx(folder, null, 4);
                        }
                        catch
                        {
                        }
                }
            }

            /// <summary>
            /// One parsed entry of the resource list. The simple name and file name are stored
            /// Base64-encoded and decoded on the first Get call, then cached in the private fields.
            /// </summary>
            internal sealed class ResourceEntry
            {
                public string EncodedSimpleName;
                private string simpleName;

                public string GetSimpleName()
                {
                    if (simpleName == null)
                    {
                        var bytes = Convert.FromBase64String(EncodedSimpleName);
                        simpleName = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                    }

                    return simpleName;
                }

                public string ResourceName;
                public bool IsEncrypted;
                public bool IsReserved;
                public bool LoadsFromFile;
                public bool HasExtraFlag;
                public bool HasLegacyFlag;
                public string EncodedFileName;
                private string fileName;

                public string GetFileName()
                {
                    if (fileName == null)
                    {
                        var bytes = Convert.FromBase64String(EncodedFileName);
                        fileName = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                    }

                    return fileName;
                }
            }
        }

        /// <summary>
        /// Shared by every resolve and accessed under a lock on the dictionary itself. Keys are
        /// compared ordinally, so resource names that differ only in case are separate entries.
        /// </summary>
        private static class AssemblyCache
        {
            internal static readonly Dictionary<string, Assembly> Cache =
                new Dictionary<string, Assembly>(StringComparer.Ordinal);
        }

        /// <summary>
        /// RC4 stream cipher. The constructor runs the key schedule over a 256-byte state, and each
        /// NextByte call advances x and y and yields one keystream byte, so the same key always
        /// produces the same sequence.
        /// </summary>
        private sealed class Rc4Cipher
        {
            private int x;
            private int y;
            private byte[] state = new byte[256];

            public Rc4Cipher(byte[] key)
            {
                // An empty key makes x % length divide by zero, so construction throws.
                var length = key.Length;
                x = 0;
                while (x < 256)
                {
                    state[x] = (byte) x;
                    x++;
                }

                x = y = 0;
                while (x < 256)
                {
                    y = (y + key[x % length] + state[x]) & 255;
                    Swap(x, y);
                    x++;
                }
            }

            private void Swap(int a, int b)
            {
                var temp = state[a];
                state[a] = state[b];
                state[b] = temp;
            }

            public byte NextByte()
            {
                x = (x + 1) & 255;
                y = (y + state[x]) & 255;
                Swap(x, y);
                // The byte cast wraps the sum of two state bytes; for example, 200 + 100 = 300
                // becomes index 44.
                return state[(byte) (state[x] + state[y])];
            }
        }

        #endregion
    }
}
