using System;

namespace Cursors
{
	/// <summary>
	/// An event that carries one value.
	/// </summary>
	public sealed class PayloadEventArgs<T> : EventArgs
	{
		private readonly T payload;

		public PayloadEventArgs(T payload)
		{
			this.payload = payload;
		}

		public T GetPayload()
		{
			return payload;
		}
	}
}
