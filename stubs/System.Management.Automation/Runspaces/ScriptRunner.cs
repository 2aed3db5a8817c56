// Stand-in for PowerShell (System.Management.Automation): PowerShell has no runtime for net48 on Mono.
// Runs the plainest scripts; Runspace.cs says which statements and expressions it knows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace System.Management.Automation.Runspaces
{
    internal sealed class ScriptRunner
    {
        private static readonly HashSet<string> s_silentCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Write-Host", "Write-Verbose", "Write-Debug", "Write-Warning", "Write-Information"
        };

        private readonly SessionStateProxy m_variables;
        private readonly List<object> m_output;

        public ScriptRunner(SessionStateProxy variables, List<object> output)
        {
            m_variables = variables;
            m_output = output;
        }

        public void Run(Command command)
        {
            if (command.IsScript)
            {
                RunScript(command.CommandText);
                return;
            }
            string name = command.CommandText.Trim();
            if (string.Equals(name, "Write-Output", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "echo", StringComparison.OrdinalIgnoreCase))
            {
                foreach (CommandParameter parameter in command.Parameters)
                {
                    // Every parameter's value is written, named ones such as NoEnumerate included,
                    // and an array is written as one object. PowerShell's Write-Output enumerates
                    // a collection and treats NoEnumerate as a switch.
                    m_output.Add(parameter.Value);
                }
                return;
            }
            if (s_silentCommands.Contains(name))
            {
                return;
            }
            throw NotFound(name);
        }

        private void RunScript(string script)
        {
            foreach (string statement in SplitStatements(script))
            {
                if (!RunStatement(statement.Trim()))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Runs one statement; false when it was a return.
        /// </summary>
        private bool RunStatement(string statement)
        {
            if (statement.Length == 0 || statement.StartsWith("#", StringComparison.Ordinal))
            {
                return true;
            }
            if (statement.StartsWith("$", StringComparison.Ordinal))
            {
                // A compound assignment such as $a += 1 is not found here. It falls through to
                // Evaluate, which reads a variable named "a += 1", gets null and writes nothing,
                // so $a stays unchanged where PowerShell would add to it.
                int equals = FindAssignment(statement);
                if (equals > 0)
                {
                    string name = statement.Substring(1, equals - 1).Trim().Trim('{', '}');
                    m_variables.SetVariable(name, Evaluate(statement.Substring(equals + 1).Trim()));
                    return true;
                }
            }
            string word = FirstWord(statement);
            string rest = statement.Substring(word.Length).Trim();
            if (string.Equals(word, "return", StringComparison.OrdinalIgnoreCase))
            {
                if (rest.Length > 0)
                {
                    m_output.Add(Evaluate(rest));
                }
                return false;
            }
            if (string.Equals(word, "Write-Output", StringComparison.OrdinalIgnoreCase) || string.Equals(word, "echo", StringComparison.OrdinalIgnoreCase))
            {
                foreach (string argument in SplitArguments(rest))
                {
                    m_output.Add(Evaluate(argument));
                }
                return true;
            }
            if (s_silentCommands.Contains(word))
            {
                return true;
            }
            object value = Evaluate(statement);
            if (value != null)
            {
                m_output.Add(value);
            }
            return true;
        }

        private object Evaluate(string expression)
        {
            string text = expression.Trim();
            if (text.Length == 0)
            {
                return null;
            }
            if (text[0] == '\'' && text.Length > 1 && text[text.Length - 1] == '\'')
            {
                return text.Substring(1, text.Length - 2).Replace("''", "'");
            }
            if (text[0] == '"' && text.Length > 1 && text[text.Length - 1] == '"')
            {
                return Expand(text.Substring(1, text.Length - 2));
            }
            if (text[0] == '(' && text[text.Length - 1] == ')')
            {
                return Evaluate(text.Substring(1, text.Length - 2));
            }
            if (text[0] == '$')
            {
                return EvaluateVariable(text.Substring(1));
            }
            int integer;
            // Hex such as 0x10 and suffixed numbers such as 1kb fail every parse here and end in
            // CommandNotFoundException, whereas PowerShell reads them as numbers.
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out integer))
            {
                return integer;
            }
            long longValue;
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out longValue))
            {
                return longValue;
            }
            double number;
            if (char.IsDigit(text[0]) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return number;
            }
            throw NotFound(FirstWord(text));
        }

        private object EvaluateVariable(string path)
        {
            string[] steps = path.Split('.');
            string name = steps[0].Trim('{', '}');
            object value;
            if (string.Equals(name, "true", StringComparison.OrdinalIgnoreCase))
            {
                value = true;
            }
            else if (string.Equals(name, "false", StringComparison.OrdinalIgnoreCase))
            {
                value = false;
            }
            else if (string.Equals(name, "null", StringComparison.OrdinalIgnoreCase))
            {
                value = null;
            }
            else
            {
                // A variable that was never set is $null, as in PowerShell.
                value = m_variables.GetVariable(name);
            }
            for (int i = 1; i < steps.Length && value != null; i++)
            {
                value = GetMember(value, steps[i].Trim());
            }
            return value;
        }

        private static object GetMember(object target, string name)
        {
            Type type = target.GetType();
            PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (property != null && property.GetIndexParameters().Length == 0)
            {
                return property.GetValue(target, null);
            }
            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (field != null)
            {
                return field.GetValue(target);
            }
            // A member the object does not have is $null, as in PowerShell.
            return null;
        }

        /// <summary>
        /// Puts the values of $name, ${name} and $(expression) into a double-quoted string; `$ and `" are escapes.
        /// </summary>
        private string Expand(string text)
        {
            StringBuilder result = new StringBuilder();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (c == '`' && i + 1 < text.Length)
                {
                    char next = text[i + 1];
                    // Only `n, `t and `r are translated, and any other escaped character comes out
                    // as itself, so `0 gives '0' here where PowerShell gives the null character.
                    result.Append(next == 'n' ? '\n' : next == 't' ? '\t' : next == 'r' ? '\r' : next);
                    i += 2;
                    continue;
                }
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                {
                    result.Append('"');
                    i += 2;
                    continue;
                }
                if (c == '$' && i + 1 < text.Length && text[i + 1] == '(')
                {
                    // A subexpression $( … ) up to its closing parenthesis.
                    int end = i + 2;
                    int depth = 1;
                    while (end < text.Length && (text[end] != ')' || --depth > 0))
                    {
                        depth += text[end] == '(' ? 1 : 0;
                        end++;
                    }
                    object value = Evaluate(text.Substring(i + 2, end - i - 2));
                    result.Append(value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture));
                    i = end + 1;
                    continue;
                }
                if (c == '$' && i + 1 < text.Length && (text[i + 1] == '{' || char.IsLetter(text[i + 1]) || text[i + 1] == '_'))
                {
                    int start = i + 1;
                    int end;
                    string name;
                    if (text[start] == '{')
                    {
                        end = text.IndexOf('}', start);
                        if (end < 0)
                        {
                            end = text.Length - 1;
                        }
                        name = text.Substring(start + 1, end - start - 1);
                        end++;
                    }
                    else
                    {
                        end = start;
                        // A name stops at the first character that is not a letter, digit or '_'.
                        // So $env:Path expands the variable env and leaves ':Path' as text, where
                        // PowerShell reads the environment variable.
                        while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_'))
                        {
                            end++;
                        }
                        name = text.Substring(start, end - start);
                    }
                    object value = EvaluateVariable(name);
                    result.Append(value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture));
                    i = end;
                    continue;
                }
                result.Append(c);
                i++;
            }
            return result.ToString();
        }

        private static CommandNotFoundException NotFound(string name)
        {
            return new CommandNotFoundException("The term '" + name + "' is not recognized as the name of a cmdlet, function, script file, or operable program. (The PowerShell stand-in runs only the plainest scripts.)");
        }

        private static string FirstWord(string statement)
        {
            int end = 0;
            while (end < statement.Length && !char.IsWhiteSpace(statement[end]))
            {
                end++;
            }
            return statement.Substring(0, end);
        }

        /// <summary>
        /// The position of the '=' of "$name = …", or -1.
        /// </summary>
        private static int FindAssignment(string statement)
        {
            for (int i = 1; i < statement.Length; i++)
            {
                char c = statement[i];
                if (c == '=')
                {
                    return i + 1 < statement.Length && statement[i + 1] == '=' ? -1 : i;
                }
                if (!(char.IsLetterOrDigit(c) || c == '_' || c == '{' || c == '}' || char.IsWhiteSpace(c)))
                {
                    return -1;
                }
            }
            return -1;
        }

        /// <summary>
        /// Splits a script into statements at line ends and ';' outside quotes.
        /// </summary>
        private static IEnumerable<string> SplitStatements(string script)
        {
            return Split(script ?? "", c => c == '\n' || c == '\r' || c == ';');
        }

        /// <summary>
        /// Splits the arguments of a command at blanks and ',' outside quotes.
        /// </summary>
        private static IEnumerable<string> SplitArguments(string text)
        {
            foreach (string part in Split(text, c => char.IsWhiteSpace(c) || c == ','))
            {
                if (part.Trim().Length > 0)
                {
                    yield return part.Trim();
                }
            }
        }

        private static List<string> Split(string text, Func<char, bool> isSeparator)
        {
            List<string> parts = new List<string>();
            StringBuilder current = new StringBuilder();
            char quote = '\0';
            bool inComment = false;
            foreach (char c in text)
            {
                if (inComment)
                {
                    // A comment runs to the end of the line.
                    if (c == '\n')
                    {
                        inComment = false;
                        parts.Add(current.ToString());
                        current.Clear();
                    }
                    continue;
                }
                if (quote != '\0')
                {
                    current.Append(c);
                    if (c == quote)
                    {
                        quote = '\0';
                    }
                    continue;
                }
                if (c == '\'' || c == '"')
                {
                    quote = c;
                    current.Append(c);
                    continue;
                }
                // '#' starts a comment only at the start of a statement. A trailing comment, as in
                // $a = 1 # note, stays in the statement and makes Evaluate throw on "1 # note",
                // where PowerShell ignores it; <# … #> blocks are not known either.
                if (c == '#' && current.ToString().Trim().Length == 0 && isSeparator('\n'))
                {
                    inComment = true;
                    continue;
                }
                if (isSeparator(c))
                {
                    parts.Add(current.ToString());
                    current.Clear();
                    continue;
                }
                current.Append(c);
            }
            parts.Add(current.ToString());
            return parts;
        }
    }
}
