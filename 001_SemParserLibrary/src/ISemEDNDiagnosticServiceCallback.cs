namespace EDNLibrary
{
    using System;
    using System.ServiceModel;
    using SemParserLibrary;

    /// <summary>
    /// What an EDN node calls on its diagnostics clients.
    /// </summary>
    public interface ISemEDNDiagnosticServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void DiagnosticLogOutputReceived(DateTime time, string message);

        [OperationContract(IsOneWay = true)]
        void ConnectionManagerEventReceived(SemConnectionDiagnosticsEventArgs args);
    }
}
