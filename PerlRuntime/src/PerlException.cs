using System;

namespace PerlRuntime
{
	/// <summary>
	/// A Perl error: its message, and the place Perl named as its stack.
	/// </summary>
	public class PerlException: Exception
	{
		string stack;

		public PerlException(string message, string stack): base(message)
		{
			this.stack = stack;
		}

		public override string StackTrace {
			get { return stack; }
		}
	}

	/// <summary>
	/// Marks the constructor of a proxy class that takes over a Perl object.
	/// </summary>
	public sealed class __PureProxy
	{
	}
}
