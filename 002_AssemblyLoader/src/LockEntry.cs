using System;
using EDNLibrary;

namespace AssemblyLoader {
    /// <summary>
    /// A client's write lock on a sensor: the key it was given and the client's channel.
    /// </summary>
    internal sealed class LockEntry {
        public Guid LockKey { get; set; }

        public ISemEDNConnectionServiceCallback Owner { get; set; }
    }
}
