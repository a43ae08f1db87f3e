using System;
using System.IO;

namespace Ixvera.Proglibs.Ipc2.Example
{
	/// <summary>
	/// serve NAME: serves the "Text" interface under NAME until a line or the end of standard input.
	/// call NAME WORD...: prints each word, its reversal (method 0) and its count (method 1).
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			var connector = new TextConnector();
			if(args.Length >= 2 && args[0] == "serve")
			{
				connector.Serve(args[1]);
				Console.In.ReadLine();
				connector.StopServing();
				return 0;
			}
			if(args.Length >= 2 && args[0] == "call")
			{
				TextProxy proxy = connector.Connect(args[1]);
				try
				{
					for(int i = 2; i < args.Length; i++)
					{
						Console.WriteLine(args[i] + " " + proxy.Reverse(args[i]) + " " + proxy.Count(args[i]).Result);
					}
				}
				catch(IOException ex)
				{
					Console.WriteLine(args[1] + ": " + ex.Message);
					return 1;
				}
				proxy.ReleaseReferences();
				return 0;
			}
			Console.Error.WriteLine("usage: serve NAME | call NAME WORD...");
			return 2;
		}
	}
}
