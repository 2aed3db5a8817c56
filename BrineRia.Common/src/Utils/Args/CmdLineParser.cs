using System;
using System.Collections.Generic;

namespace BrineRia.Common.Utils.Args
{
    /// <summary>
    /// Parses command line arguments into registered options.
    /// </summary>
    /// <remarks>
    /// An option is written "-name" or "--name" with its short or long name; a value follows as the next
    /// argument or after '=' ("--url=http://server"). A switch (<see cref="BooleanOption"/>) takes no value.
    /// </remarks>
    public sealed class CmdLineParser
    {
        private readonly List<Option> m_options = new List<Option>();

        /// <summary>
        /// Registers <paramref name="option"/> and returns it.
        /// </summary>
        public T AddOption<T>(T option) where T : Option
        {
            // Duplicate names are not checked. Find returns the first registered match.
            m_options.Add(option);
            return option;
        }

        /// <summary>
        /// Registers a <see cref="StringOption"/>.
        /// </summary>
        public StringOption AddStringOption(string shortForm, string longForm)
        {
            return AddOption(new StringOption(shortForm, longForm));
        }

        /// <summary>
        /// Registers a <see cref="BooleanOption"/>.
        /// </summary>
        public BooleanOption AddBooleanOption(string shortForm, string longForm)
        {
            return AddOption(new BooleanOption(shortForm, longForm));
        }

        /// <summary>
        /// Sets the registered options from <paramref name="args"/>; throws <see cref="ArgumentException"/>
        /// for an unknown option, a missing value or an argument that is no option.
        /// </summary>
        public void Parse(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // A lone "-" and every argument that is not an option, such as a file name, are
                // rejected. There are no positional arguments.
                if (!arg.StartsWith("-") || arg.Length < 2)
                {
                    throw new ArgumentException(string.Format("Unexpected argument '{0}'.", arg));
                }
                // Either prefix matches either name, so "-url" and "--u" work too.
                string name = arg.StartsWith("--") ? arg.Substring(2) : arg.Substring(1);
                string value = null;
                // Splits at the first '=', so "--url=a=b" gives "a=b". "--url=" gives an empty
                // value, not a missing one.
                int equals = name.IndexOf('=');
                if (equals >= 0)
                {
                    value = name.Substring(equals + 1);
                    name = name.Substring(0, equals);
                }
                Option option = Find(name);
                if (option == null)
                {
                    throw new ArgumentException(string.Format("Unknown option '{0}'.", arg));
                }
                // Only options that want a value take the next argument, even one that starts with
                // '-'. A switch still gets a value written after '='.
                if (option.WantsValue && value == null)
                {
                    if (i + 1 >= args.Length)
                    {
                        throw new ArgumentException(string.Format("Missing value for option '{0}'.", arg));
                    }
                    value = args[++i];
                }
                option.SetValue(value);
            }
        }

        private Option Find(string name)
        {
            foreach (Option option in m_options)
            {
                if (option.ShortForm == name || option.LongForm == name)
                {
                    return option;
                }
            }
            return null;
        }
    }
}
