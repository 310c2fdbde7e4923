using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// Reads a CSV file one record at a time: fields split at commas, a field in double quotes may hold commas,
    /// line breaks and doubled quotes (""). The text is read as UTF-8 unless a byte order mark says otherwise.
    /// </summary>
    public class CSVReader : IDisposable
    {
        private readonly StreamReader _Reader;

        public CSVReader(Stream stream)
        {
            _Reader = new StreamReader(stream, Encoding.UTF8, true);
        }

        /// <summary>The fields of the next record; null at the end of the file.</summary>
        public string[] GetCSVLine()
        {
            string line = _Reader.ReadLine();
            if (line == null)
            {
                return null;
            }
            var fields = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; ; i++)
            {
                if (i == line.Length)
                {
                    if (!quoted)
                    {
                        break;
                    }
                    // a quoted field goes on over the line break
                    string next = _Reader.ReadLine();
                    if (next == null)
                    {
                        break;
                    }
                    field.Append('\n');
                    line = next;
                    i = -1;
                    continue;
                }
                char c = line[i];
                if (quoted)
                {
                    if (c != '"')
                    {
                        field.Append(c);
                    }
                    else if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        quoted = false;
                    }
                }
                else if (c == '"')
                {
                    quoted = true;
                }
                else if (c == ',')
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }
            fields.Add(field.ToString());
            return fields.ToArray();
        }

        public void Dispose()
        {
            _Reader.Dispose();
        }
    }
}
