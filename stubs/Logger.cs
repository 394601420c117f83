// Stand-in for the maker's Logger library (logging client); writes each line to the console.
using System;

namespace Logger
{
	public class LoggerClient
	{
		public static LoggerClient Log { get; } = new LoggerClient();
		
		public void LogInformation(string source, string message)
		{
			Console.WriteLine(source + ": " + message);
		}
	}
}
