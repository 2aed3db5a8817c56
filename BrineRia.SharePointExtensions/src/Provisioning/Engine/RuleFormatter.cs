/*
 * Renders a setup definition as indented text. The output starts with a header line holding the
 * name and version, followed by the action tree. Each action is one line: its name, a space, then
 * its properties. Composite actions enclose their children in braces, one tab deeper. ToText
 * creates a private formatter and calls Format, which gathers everything through a StringWriter.
 */
using System.IO;
using System.Text;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Actions;
using BrineRia.SharePointExtensions.Provisioning.Conditions;

namespace BrineRia.SharePointExtensions.Provisioning.Engine
{
	internal sealed class RuleFormatter
	{
		public static string ToText(SetupDefinition def)
		{
			RuleFormatter formatter = new RuleFormatter();
			return formatter.Format(def);
		}

		private RuleFormatter ()
		{
		}

		public string Format(SetupDefinition def)
		{
			StringBuilder output = new StringBuilder();
			using (StringWriter writer = new StringWriter(output))
			{
				Write(writer, def);
			}
			return output.ToString();
		}

		private void Write(TextWriter writer, SetupDefinition def)
		{
			writer.WriteLine("Setup {0} [Version={1}]", def.Name, def.Version);
			if (!def.IsEmpty)
			{
				// The root action list is written at level 0; an empty definition prints only the
				// header.
				Write(writer, def.Actions, 0);
			}
		}

		private void Write(TextWriter writer, ISetupAction setupAction, int level)
		{

			WriteIndent(writer, level);

			Write(writer, setupAction);


			if (setupAction is CompositeSetupAction)
			{
				// An empty composite prints just its own line, with no braces.
				if (!((CompositeSetupAction)setupAction).IsEmpty)
				{
					WriteIndent(writer, level);
					writer.WriteLine("{");
					foreach (ISetupAction action in ((CompositeSetupAction)setupAction).Actions)
					{
						Write(writer, action, level + 1);
					}
					WriteIndent(writer, level);
					writer.WriteLine("}");
				}
			}
		}

		private void Write(TextWriter writer, ISetupAction action)
		{
			if (action == null)
			{
				return;
			}

			string actionName = null;
			if (action is Actions.SetupAction)
			{
				actionName = ((Actions.SetupAction)action).ActionName;
			}
			// Actions that are not SetupAction, or whose ActionName is null or empty, fall back to
			// the CLR type name.
			if (string.IsNullOrEmpty (actionName))
			{
				actionName = action.GetType().Name;
			}
			writer.Write(actionName);

			writer.Write(" ");

			RuleAttributeHelper.WriteProperties(writer, action);

			writer.WriteLine();
		}

		private void WriteIndent(TextWriter writer, int level)
		{
			// Each level adds one tab, so a grandchild of the root at level 2 gets two tabs.
			if (level > 0)
			{
				writer.Write(StringUtility.RepeatAsString('\t', level));
			}
		}
	}
}
