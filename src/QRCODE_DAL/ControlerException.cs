/*
 * Exception type whose constructors that take a message also write that message, plus any inner
 * message, to the error trace.
 */
using System;
using System.Diagnostics;

namespace QRCODE_DAL
{
	[Serializable]
	public class ControlerException : Exception
	{
		public ControlerException() : base() { }
		public ControlerException(string message) : base(message)
		{
			Trace.TraceError(message);
		}
		public ControlerException(string message, Exception innerException) : base(message, innerException)
		{
			Trace.TraceError($"{message} : {innerException?.Message}");
		}
	}
}
