/*
 * A caller's part: starts the licensing library for an application id and a number, prints what
 * each query returns for a key, then releases the library.
 */
using System;

namespace NativeBridge.Example
{
	internal static class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.WriteLine("usage: Example <appId> <number> <key>");
				return 1;
			}
			
			ModuleClient client = new ModuleClient();
			
			try
			{
				client.Initialize(args[0], int.Parse(args[1]));
			}
			catch (Exception ex)
			{
				Console.WriteLine("The licensing library could not be started: " + ex.GetType().Name + ": " + ex.Message);
				return 1;
			}
			
			Console.WriteLine("License text: " + client.GetLicenseText());
			Console.WriteLine("Value: " + client.GetValue());
			Console.WriteLine("Limit: " + client.GetLimit());
			Console.WriteLine("Key E: " + client.QueryKeyE(args[2]));
			Console.WriteLine("Key G: " + client.QueryKeyG(args[2]));
			Console.WriteLine("Key D: " + client.QueryKeyD(args[2]));
			
			client.Release();
			return 0;
		}
	}
}
