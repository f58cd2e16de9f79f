namespace SMLibrary
{
    /// <summary>
    /// The service's settings (SystemConfig.xml).
    /// </summary>
    public class ConfigurationInfo
    {
        public string Name { get; set; }

        public string ServerId { get; set; }

        /// <summary>
        /// Gets or sets the HTTP address of the REST endpoint; none when blank
        /// </summary>
        public string ServiceAddress { get; set; }

        public bool PipeChannelEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether names, gender and date of birth are stored scrambled
        /// </summary>
        public bool EncryptData { get; set; }

        public bool MemoryCache { get; set; }

        public bool Logging { get; set; }
    }
}
