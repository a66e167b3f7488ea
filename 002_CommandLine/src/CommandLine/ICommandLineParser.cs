/*
 * Declares parsing of an argument array into an options object, with an overload that also takes a
 * TextWriter.
 */
using System.IO;

using CommandLine.Text;


namespace CommandLine
{
	public interface ICommandLineParser
	{
		bool ParseArguments(string[] args, object options);
		bool ParseArguments(string[] args, object options, TextWriter helpWriter);
	}
}
