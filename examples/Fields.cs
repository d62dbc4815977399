// The field splitting of the text files the host examples and the stand-in viewer read (models,
// drawings, projects, edits): compiled into each of them.
using System.Collections.Generic;

internal static class Fields
{
    /// <summary>
    /// Splits a line into whitespace-separated fields; "..." keeps spaces, '#' ends the line.
    /// </summary>
    internal static string[] Split(string line)
    {
        List<string> fields = new List<string>();
        int i = 0;
        while (i < line.Length)
        {
            if (char.IsWhiteSpace(line[i]))
            {
                ++i;
            }
            else if (line[i] == '#')
            {
                break;
            }
            else if (line[i] == '"')
            {
                int end = line.IndexOf('"', i + 1);
                fields.Add(line.Substring(i + 1, end - i - 1));
                i = end + 1;
            }
            else
            {
                int start = i;
                while (i < line.Length && !char.IsWhiteSpace(line[i]))
                {
                    ++i;
                }
                fields.Add(line.Substring(start, i - start));
            }
        }
        return fields.ToArray();
    }
}
