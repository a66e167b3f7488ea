/*
 * Defines the command-line switches the CommandLine library fills from attributes: a list of
 * commands, a login name, a password, and test and debug flags. GetUsage builds help text from a
 * heading, fixed usage lines and, when given, the command tree's help.
 */
using System.Collections.Generic;
using System.Text;

using CommandLine;
using CommandLine.Text;

namespace dranotra
{
	class Options
	{
		/// <summary>
		/// Split on ';', so "-c a;b" yields two commands.
		/// </summary>
		[OptionList("c", "cmd", Separator = ';')]
		public IList<string> Cmd {get; set;}

		[Option("l", "loginname", DefaultValue = "")]
		public string Loginname { get; set; }

		[Option("p", "password", DefaultValue = "")]
		public string Password { get; set; }

		[Option("t", "test")]
		public bool IsTest { get; set; }

		[Option("d", "debug")]
		public bool IsDebug { get; set; }

		[HelpOption]
		public string GetUsage(Command rootCmd=null)
		{
			var sb = new StringBuilder();
			var heading = new HeadingInfo("veltanex-CLI");
			var copyright = new CopyrightInfo("elvolia",2012,2013,2014,2015);
			var help = new HelpText(heading, copyright);
			sb.AppendLine(help.ToString());
			sb.AppendLine(@"
Usage: veltanex-cli [-d|--debug ] [-t|--test] [-p|--password pass]
                    [-l|--loginname login] [-c|--cmd command]");

			// Without a root command, only the heading and usage lines are returned.
			if (rootCmd == null) return sb.ToString();

			sb.AppendLine("\nKnown Commands:");
			rootCmd.OutputHelp(sb, "");
			return  sb.ToString();

		}
	}
}
