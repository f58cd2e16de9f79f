namespace EDNLibrary
{
    using System.ServiceModel;

    /// <summary>
    /// The EDN node's diagnostics service: a client connects to receive its log and connection events.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(ISemEDNDiagnosticServiceCallback), SessionMode = SessionMode.Required)]
    public interface ISemEDNDiagnosticService
    {
        [OperationContract]
        bool Connect();

        [OperationContract]
        bool Disconnect();
    }
}
