using System;

namespace AssemblyLoader
{
	internal sealed partial class HostService
	{
		/// <summary>
		/// The input mode flags of a Windows console.
		/// </summary>
		[Flags]
		private enum ConsoleMode : uint
		{
			EchoInput = 0x0004
		}
	}
}
