namespace SemParserLibrary.Example
{
    using System;
    using System.Text;

    /// <summary>
    /// Reaches the sensors of the EDN nodes on this network: starts the manager, prints the nodes
    /// and every connection and data event, and stops on Enter.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            SemEDNConnectionManager manager = SemEDNConnectionManager.Instance;
            manager.ApplicationName = "SemParserLibrary example";
            manager.ConnectionAdded += (sender, e) =>
            {
                SemEDNConnection connection = (SemEDNConnection)e.Connection;
                Console.WriteLine("Connection added: " + connection.Address);
                connection.DataReceived += (source, data) => Console.WriteLine("Data: " + Encoding.ASCII.GetString(data.Data, data.Offset, data.Count));
                connection.DataStreamSubscribe();
            };
            manager.ConnectionRemoved += (sender, e) => Console.WriteLine("Connection removed: " + e.Connection.Address);

            manager.Start();
            Console.WriteLine("Nodes:");
            Console.Write(manager.ConnectedNodes);
            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
            manager.Terminate();
        }
    }
}
