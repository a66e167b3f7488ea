using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace dranotra
{
	/// <summary>
	/// A tree of commands. A group (registered by name only) just holds children; a command has a
	/// handler that gets the tokens after its path. A command registered with a null handler is
	/// passed to the service through the root's "*" child, which also takes every unknown first
	/// word.
	/// </summary>
	class Command
	{
		private static Command _root;

		private readonly string _name;
		private readonly string _description;
		private readonly string _argsDescription;
		private readonly Func<string[], string> _handler;
		private readonly bool _isGroup;
		private readonly Command _parent;
		private readonly List<Command> _children = new List<Command>();

		private Command(Command parent, string name, string description, string argsDescription, Func<string[], string> handler, bool isGroup)
		{
			_parent = parent;
			_name = name;
			_description = description;
			_argsDescription = argsDescription;
			_handler = handler;
			_isGroup = isGroup;
		}

		public static Command GetRootCommand()
		{
			if (_root == null)
			{
				_root = new Command(null, "", "", "", null, true);
			}
			return _root;
		}

		public Command RegisterChild(string name)
		{
			return Add(new Command(this, name, "", "", null, true));
		}

		public Command RegisterChild(string name, string description, Func<string[], string> handler)
		{
			return RegisterChild(name, description, "", handler);
		}

		public Command RegisterChild(string name, string description, string argsDescription, Func<string[], string> handler)
		{
			return Add(new Command(this, name, description, argsDescription, handler, false));
		}

		private Command Add(Command child)
		{
			_children.Add(child);
			return child;
		}

		private Command Child(string name)
		{
			return _children.FirstOrDefault(c => c._name == name);
		}

		private string Path
		{
			get { return _parent == null || _parent._parent == null ? _name : _parent.Path + " " + _name; }
		}

		private Command Root
		{
			get { return _parent == null ? this : _parent.Root; }
		}

		/// <summary>
		/// Takes the whole split line, walks down while the next token names a child and calls that
		/// command with the remaining tokens. A group or too few arguments throw with the usage.
		/// </summary>
		public string Invoke(string[] tokens)
		{
			Command cmd = this;
			int used = 0;
			while (used < tokens.Length && cmd.Child(tokens[used]) != null && tokens[used] != "*")
			{
				cmd = cmd.Child(tokens[used++]);
			}
			Command passOn = Root.Child("*");
			if (cmd == this)
			{
				if (tokens.Length == 0 || passOn == null)
				{
					throw new ApplicationException("Unknown command, see help");
				}
				return passOn._handler(tokens);
			}
			if (cmd._isGroup)
			{
				var sb = new StringBuilder("Usage:\n");
				cmd.OutputHelp(sb, cmd.Path + " ");
				throw new ApplicationException(sb.ToString().TrimEnd());
			}
			string[] args = tokens.Skip(used).ToArray();
			if (cmd._handler == null)
			{
				return passOn._handler(new[] { cmd._name }.Concat(args).ToArray());
			}
			if (args.Length < cmd.ArgumentCount)
			{
				throw new ApplicationException("Usage: " + cmd.Usage);
			}
			return cmd._handler(args);
		}

		private int ArgumentCount
		{
			get { return _argsDescription.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length; }
		}

		private string Usage
		{
			get { return String.IsNullOrEmpty(_argsDescription) ? Path : Path + " " + _argsDescription; }
		}

		/// <summary>
		/// One line per command below this one: full path, arguments, description.
		/// </summary>
		public void OutputHelp(StringBuilder sb, string prefix)
		{
			foreach (Command child in _children.Where(c => c._name != "*"))
			{
				string line = prefix + child._name + (String.IsNullOrEmpty(child._argsDescription) ? "" : " " + child._argsDescription);
				if (!child._isGroup)
				{
					sb.AppendLine(String.Format("  {0,-32} {1}", line, child._description));
				}
				child.OutputHelp(sb, prefix + child._name + " ");
			}
		}

		/// <summary>
		/// Whole command lines that complete the typed words; a word that already names a command
		/// with children offers those children.
		/// </summary>
		public List<string> GetCompletionOffers(string[] words)
		{
			Command cmd = this;
			for (int i = 0; i < words.Length - 1; i++)
			{
				cmd = cmd.Child(words[i]);
				if (cmd == null)
				{
					return null;
				}
			}
			string head = String.Join(" ", words.Take(words.Length - 1));
			string last = words.Length == 0 ? "" : words[words.Length - 1];
			var matches = cmd._children.Where(c => c._name != "*" && c._name.StartsWith(last)).OrderBy(c => c._name).ToList();
			if (matches.Count == 1 && matches[0]._name == last && matches[0]._children.Any())
			{
				head = (head + " " + last).Trim();
				matches = matches[0]._children.OrderBy(c => c._name).ToList();
			}
			return matches.Select(c => (head + " " + c._name).Trim()).ToList();
		}
	}
}
