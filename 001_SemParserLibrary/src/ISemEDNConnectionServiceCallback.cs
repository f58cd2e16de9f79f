/*
 * Every operation is one-way, so the node never waits for a client to handle an event. Data and
 * control buffers come with an offset and length, read like Data, Offset and Count in
 * EDNSensorDataReceivedEventArgs.
 */
namespace EDNLibrary
{
    using System.ServiceModel;

    /// <summary>
    /// What an EDN node calls on its connected clients.
    /// </summary>
    public interface ISemEDNConnectionServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void SensorConnected(SensorInfo sensor);

        [OperationContract(IsOneWay = true)]
        void SensorDisconnected(SensorInfo sensor);

        [OperationContract(IsOneWay = true)]
        void DataFrameReceived(SensorInfo sensor, byte[] buffer, int offset, int length);

        [OperationContract(IsOneWay = true)]
        void ControlDataReceived(SensorInfo sensor, byte[] buffer, int offset, int length);

        [OperationContract(IsOneWay = true)]
        void InquiryResponse(SensorInfo sensor, object userdata);

        [OperationContract(IsOneWay = true)]
        void InquiryCompleted(object userdata);
    }
}
