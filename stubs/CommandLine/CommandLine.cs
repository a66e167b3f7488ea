// Stand-in for the CommandLine parser library (the 1.9-style API the CLI was written against;
// NuGet serves only 2.x, whose API differs). It holds only what 002_CommandLine calls and is
// built together with the library's own internal files in 002_CommandLine/src/CommandLine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CommandLine
{
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public class OptionAttribute : Attribute
	{
		public string ShortName { get; private set; }
		public string LongName { get; private set; }
		public object DefaultValue { get; set; }

		public OptionAttribute(string shortName, string longName)
		{
			ShortName = shortName;
			LongName = longName;
		}
	}

	/// <summary>
	/// The value is split at Separator into the list.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public class OptionListAttribute : OptionAttribute
	{
		public char Separator { get; set; }

		public OptionListAttribute(string shortName, string longName) : base(shortName, longName)
		{
		}
	}

	/// <summary>
	/// Marks the method that returns the usage text shown for -h/--help.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
	public class HelpOptionAttribute : Attribute
	{
		public string ShortName { get; private set; }
		public string LongName { get; private set; }

		public HelpOptionAttribute()
		{
			ShortName = "h";
			LongName = "help";
		}
	}

	internal sealed class StringArrayEnumerator : IArgumentEnumerator
	{
		private readonly string[] _data;
		private int _index = -1;

		public StringArrayEnumerator(string[] value)
		{
			_data = value;
		}

		public string Current { get { return _data[_index]; } }
		public string Next { get { return IsLast ? null : _data[_index + 1]; } }
		public bool IsLast { get { return _index >= _data.Length - 1; } }

		public bool MoveNext()
		{
			if (_index >= _data.Length - 1) return false;
			_index++;
			return true;
		}

		public bool MovePrevious()
		{
			if (_index <= 0) return false;
			_index--;
			return true;
		}

		public string GetRemainingFromNext()
		{
			return String.Join(" ", _data.Skip(_index + 1));
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// Fills the [Option] properties of an options object from "-s value" and "--long value"
	/// arguments; a bool option is a flag. Returns false on an unknown option, a
	/// missing or invalid value, or help (which writes the usage to the help writer).
	/// </summary>
	public class CommandLineParser : ICommandLineParser
	{
		public bool ParseArguments(string[] args, object options)
		{
			return ParseArguments(args, options, Console.Out);
		}

		public bool ParseArguments(string[] args, object options, TextWriter helpWriter)
		{
			var properties = options.GetType().GetProperties()
				.Select(p => new { Property = p, Option = (OptionAttribute)Attribute.GetCustomAttribute(p, typeof(OptionAttribute)) })
				.Where(p => p.Option != null).ToList();
			foreach (var p in properties.Where(p => p.Option.DefaultValue != null))
			{
				p.Property.SetValue(options, p.Option.DefaultValue, null);
			}
			MethodInfo help = options.GetType().GetMethods().FirstOrDefault(m => Attribute.IsDefined(m, typeof(HelpOptionAttribute)));
			var helpOption = help == null ? null : (HelpOptionAttribute)Attribute.GetCustomAttribute(help, typeof(HelpOptionAttribute));

			ParserState state = ParserState.Success;
			using (IArgumentEnumerator arguments = new StringArrayEnumerator(args))
			{
				while (arguments.MoveNext() && (state & ParserState.Failure) == 0)
				{
					string arg = arguments.Current, name;
					// Only "--name value" and "-name value" are recognized here; the CommandLine
					// library also accepts "--name=value" and grouped short flags such as "-ab",
					// which fail in this stub.
					if (arg.StartsWith("--"))
					{
						name = arg.Substring(2);
					}
					else if (arg.StartsWith("-") && arg.Length > 1)
					{
						name = arg.Substring(1);
					}
					else
					{
						state = ParserState.Failure;
						break;
					}
					if (helpOption != null && (name == helpOption.ShortName || name == helpOption.LongName))
					{
						if (helpWriter != null)
						{
							helpWriter.WriteLine(help.Invoke(options, help.GetParameters().Select(p => p.DefaultValue).ToArray()));
						}
						return false;
					}
					var target = properties.FirstOrDefault(p => name == p.Option.ShortName || name == p.Option.LongName);
					state = target == null ? ParserState.Failure : SetValue(target.Property, target.Option, options, arguments);
				}
			}
			return (state & ParserState.Failure) == 0;
		}

		private static ParserState SetValue(PropertyInfo property, OptionAttribute option, object options, IArgumentEnumerator arguments)
		{
			if (property.PropertyType == typeof(bool))
			{
				property.SetValue(options, true, null);
				return ParserState.Success;
			}
			if (arguments.IsLast) return ParserState.Failure;
			arguments.MoveNext();
			string value = arguments.Current;
			try
			{
				var list = option as OptionListAttribute;
				if (list != null)
				{
					property.SetValue(options, new List<string>(value.Split(list.Separator)), null);
				}
				else
				{
					property.SetValue(options, Convert.ChangeType(value, property.PropertyType), null);
				}
				return ParserState.Success | ParserState.MoveOnNextElement;
			}
			catch (FormatException)
			{
				return ParserState.Failure;
			}
		}
	}
}

namespace CommandLine.Text
{
	public class HeadingInfo
	{
		private readonly string _programName;

		public HeadingInfo(string programName)
		{
			_programName = programName;
		}

		public override string ToString()
		{
			return _programName;
		}
	}

	public class CopyrightInfo
	{
		private readonly string _author;
		private readonly int[] _years;

		public CopyrightInfo(string author, params int[] years)
		{
			_author = author;
			_years = years;
		}

		public override string ToString()
		{
			return String.Format("Copyright (C) {0} {1}", String.Join(", ", _years), _author);
		}
	}

	public class HelpText
	{
		private readonly HeadingInfo _heading;
		private readonly CopyrightInfo _copyright;

		public HelpText(HeadingInfo heading, CopyrightInfo copyright)
		{
			_heading = heading;
			_copyright = copyright;
		}

		public override string ToString()
		{
			return _heading + Environment.NewLine + _copyright;
		}
	}
}
