using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows.Threading;

namespace Cursors
{
	/// <summary>
	/// Keeps one instance of the program a user: the first instance owns a named mutex and listens
	/// on a named pipe; a later instance hands its arguments to it through the pipe.
	/// </summary>
	public sealed class SingleInstanceHost
	{
		private readonly string name;

		private Mutex mutex;

		private Dispatcher dispatcher;

		private EventHandler<PayloadEventArgs<string[]>> argumentsReceived;

		public SingleInstanceHost(string name)
		{
			this.name = name + "." + Environment.UserName;
		}

		/// <summary>
		/// Takes the instance's mutex: true when this is the first instance.
		/// </summary>
		public bool IsFirstInstance()
		{
			bool created;
			mutex = new Mutex(true, name, out created);
			return created;
		}

		/// <summary>
		/// Sets the dispatcher that raises the arguments of later instances.
		/// </summary>
		public void SetDispatcher(Dispatcher target)
		{
			dispatcher = target;
		}

		/// <summary>
		/// Adds a handler for the arguments of later instances.
		/// </summary>
		public void AddArgumentsReceivedHandler(EventHandler<PayloadEventArgs<string[]>> handler)
		{
			argumentsReceived += handler;
		}

		/// <summary>
		/// Starts listening for later instances.
		/// </summary>
		public void StartListening()
		{
			new Thread(Listen) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Hands arguments to the first instance; throws when there is none.
		/// </summary>
		public void SendArguments(string[] args)
		{
			using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", name, PipeDirection.Out))
			{
				pipe.Connect(5000);
				BinaryWriter writer = new BinaryWriter(pipe);
				writer.Write(args.Length);
				foreach (string arg in args)
				{
					writer.Write(arg);
				}

				writer.Flush();
			}
		}

		private void Listen()
		{
			while (true)
			{
				using (NamedPipeServerStream pipe = new NamedPipeServerStream(name, PipeDirection.In))
				{
					pipe.WaitForConnection();
					BinaryReader reader = new BinaryReader(pipe);
					string[] args = new string[reader.ReadInt32()];
					for (int index = 0; index < args.Length; index++)
					{
						args[index] = reader.ReadString();
					}

					EventHandler<PayloadEventArgs<string[]>> handler = argumentsReceived;
					if (handler != null)
					{
						dispatcher.BeginInvoke(handler, this, new PayloadEventArgs<string[]>(args));
					}
				}
			}
		}
	}
}
