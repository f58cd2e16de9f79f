/*
 * A duplex WCF contract with required sessions: the session carries the
 * ISemEDNConnectionServiceCallback channel on which the node raises sensor events. One-way
 * operations return before the service acts, so anything they produce reaches the client only
 * through that callback.
 */
namespace EDNLibrary
{
    using System;
    using System.ServiceModel;

    /// <summary>
    /// The EDN node's stream service: clients register, then lock, write to and subscribe to its sensors.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(ISemEDNConnectionServiceCallback), SessionMode = SessionMode.Required)]
    public interface ISemEDNConnectionService
    {
        [OperationContract]
        string ConnectApplication(string key, string friendlyName);

        [OperationContract]
        string Connect(string key);

        [OperationContract]
        bool Disconnect();

        [OperationContract(IsOneWay = true)]
        void SyncSensor(string sensorId);

        [OperationContract(IsOneWay = true)]
        void EnumerateConnectedSensors();

        [OperationContract]
        void WriteControlData(string sensorId, Guid lockKey, byte[] buffer);

        /// <summary>
        /// The nullable Guid it returns has the type that WriteControlData and Unlock take as
        /// lockKey.
        /// </summary>
        [OperationContract]
        Guid? Lock(string sensorId);

        [OperationContract]
        bool IsLocked(string sensorId);

        [OperationContract]
        bool Unlock(string sensorId, Guid lockKey);

        [OperationContract]
        bool ExclusiveLock(string sensorId, bool force);

        [OperationContract]
        bool ExclusiveUnlock(string sensorId);

        [OperationContract]
        bool IsExclusiveLocked(string sensorId);

        [OperationContract]
        byte[] GetSummaryInformation(string sensorId);

        [OperationContract]
        void TelemetrySubscribe(string sensorId);

        [OperationContract]
        void TelemetryUnsubscribe(string sensorId);

        /// <summary>
        /// Because userdata is an object, WCF can only send it if its runtime type is known to the
        /// serializer. InquiryResponse and InquiryCompleted each carry a userdata back.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void BeginInquiry(object userdata, bool probeUSB);
    }
}
