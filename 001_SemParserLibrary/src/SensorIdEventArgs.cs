namespace SemParserLibrary
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A sensor told its serial number, in these messages.
    /// </summary>
    public class SensorIdEventArgs : EventArgs
    {
        public IList<SemMessage> MessageInfo { get; internal set; }
    }
}
