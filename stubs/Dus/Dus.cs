// Stand-in for the maker's Ixvera.Proglibs.Dus diagnostics: only the members Ixvera.Proglibs.Ipc2 calls.
using System;

namespace Ixvera.Proglibs.Dus
{
	public static class Dus
	{
		/// <summary>
		/// Throws an exception that carries the message when the condition is false.
		/// </summary>
		public static void Assert(bool condition, string message)
		{
			if(!condition)
			{
				throw new InvalidOperationException(message);
			}
		}

		/// <summary>
		/// Writes module and message to standard error and ends the process with exit code 1.
		/// </summary>
		public static void Fatal(string message, string module)
		{
			Console.Error.WriteLine(module + ": " + message);
			Environment.Exit(1);
		}
	}
}
