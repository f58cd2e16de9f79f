namespace EDNLibrary
{
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization.Json;

    /// <summary>
    /// The Bluetooth sensors configured for the node: EDNBTConnections.json in the EDN
    /// configuration folder, a JSON array of sensors.
    /// </summary>
    public class BluetoothServices
    {
        private static readonly string SensorFilePath = Path.Combine(EDNController.DefaultConfigurationPath, "EDNBTConnections.json");

        private IList<LanratiaBluetoothSensorInfo> sensors;

        /// <summary>
        /// Reads the configured sensors.
        /// </summary>
        /// <param name="reload">True to read the file again; false gives the sensors last read</param>
        /// <returns>The sensors, empty when the file is missing</returns>
        public IList<LanratiaBluetoothSensorInfo> ReadSensorInformation(bool reload)
        {
            if (this.sensors == null || reload)
            {
                string path = SensorFilePath;
                if (!File.Exists(path))
                {
                    this.sensors = new List<LanratiaBluetoothSensorInfo>();
                }
                else
                {
                    using (FileStream stream = File.OpenRead(path))
                    {
                        this.sensors = (List<LanratiaBluetoothSensorInfo>)new DataContractJsonSerializer(typeof(List<LanratiaBluetoothSensorInfo>)).ReadObject(stream);
                    }
                }
            }

            return this.sensors;
        }

        /// <summary>
        /// Writes the configured sensors.
        /// </summary>
        public void WriteSensorInformation(IList<LanratiaBluetoothSensorInfo> sensors)
        {
            using (FileStream stream = File.Create(SensorFilePath))
            {
                new DataContractJsonSerializer(typeof(List<LanratiaBluetoothSensorInfo>)).WriteObject(stream, new List<LanratiaBluetoothSensorInfo>(sensors));
            }

            this.sensors = sensors;
        }
    }
}
