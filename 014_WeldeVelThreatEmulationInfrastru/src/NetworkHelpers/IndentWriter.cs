/*
 * Builds multi-line text where each line is prefixed by one tab per indent level. Indent and
 * UnIndent change the level for later lines, never below zero.
 */
using System.Text;

namespace WeldeVel.ThreatEmulation.Infrastructure.NetworkHelpers
{
    public class IndentWriter
    {
        int indentLevel = 0;
        readonly StringBuilder result = new StringBuilder();

        public void Indent() { indentLevel++; }
        public void UnIndent() { if (indentLevel > 0) indentLevel--; }

        /// <summary>
        /// After two Indent calls, WriteLine("x") appends "\t\tx" and a newline.
        /// </summary>
        public void WriteLine(string line) { result.AppendLine(CreateIndent() + line); }

        string CreateIndent()
        {
            var indent = new StringBuilder();
            for (int i = 0; i < indentLevel; i++)
                indent.Append("\t");
            return indent.ToString();
        }
        public override string ToString() { return result.ToString(); }
    }
}
