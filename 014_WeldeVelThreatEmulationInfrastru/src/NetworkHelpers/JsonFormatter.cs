namespace WeldeVel.ThreatEmulation.Infrastructure.NetworkHelpers
{
    /// <summary>
    /// Lays JSON text out one member a line, indented by depth, for the log.
    /// </summary>
    public class JsonFormatter
    {
        public string Format(string json)
        {
            var walker = new StringWalker(json);
            var writer = new IndentWriter();
            var line = new System.Text.StringBuilder();
            bool inString = false;

            while (walker.MoveNext())
            {
                char c = walker.CurrentChar;
                if (c == '"' && !walker.IsEscaped)
                    inString = !inString;

                if (inString)
                {
                    line.Append(c);
                    continue;
                }

                switch (c)
                {
                    case '{':
                    case '[':
                        writer.WriteLine(line.Append(c).ToString());
                        line.Clear();
                        writer.Indent();
                        break;
                    case '}':
                    case ']':
                        if (line.Length > 0)
                            writer.WriteLine(line.ToString());
                        line.Clear().Append(c);
                        writer.UnIndent();
                        break;
                    case ',':
                        writer.WriteLine(line.Append(c).ToString());
                        line.Clear();
                        break;
                    case ':':
                        line.Append(": ");
                        break;
                    default:
                        if (!char.IsWhiteSpace(c))
                            line.Append(c);
                        break;
                }
            }
            if (line.Length > 0)
                writer.WriteLine(line.ToString());
            return writer.ToString();
        }
    }
}
