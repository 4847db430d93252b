using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    public partial class Timeline
    {
        /// <summary>
        /// Helpers for binding paths of the DataBinding form: segments separated by dots outside
        /// brackets and quotes, element segments written "[3]" or "[\"Key\"]".
        /// </summary>
        private static class Paths
        {
            public static List<string> Split(string path)
            {
                List<string> segments = new List<string>();
                if (string.IsNullOrEmpty(path))
                {
                    return segments;
                }

                int depth = 0;
                bool quoted = false;
                int start = 0;
                for (int i = 0; i < path.Length; i++)
                {
                    char c = path[i];
                    if (c == '"')
                    {
                        quoted = !quoted;
                    }
                    else if (!quoted && c == '[')
                    {
                        depth++;
                    }
                    else if (!quoted && c == ']')
                    {
                        depth--;
                    }
                    else if (!quoted && depth == 0 && c == '.')
                    {
                        segments.Add(path.Substring(start, i - start));
                        start = i + 1;
                    }
                }
                segments.Add(path.Substring(start));
                return segments;
            }

            /// <summary>
            /// The first count segments joined again.
            /// </summary>
            public static string Join(List<string> segments, int count)
            {
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < count; i++)
                {
                    if (i > 0)
                    {
                        builder.Append('.');
                    }
                    builder.Append(segments[i]);
                }
                return builder.ToString();
            }

            public static bool IsElement(string segment)
            {
                return segment.Length >= 2 && segment[0] == '[' && segment[segment.Length - 1] == ']';
            }

            public static bool EndsWithElement(string path)
            {
                List<string> segments = Split(path);
                return segments.Count > 0 && IsElement(segments[segments.Count - 1]);
            }

            /// <summary>
            /// The integer of an element segment such as "[3]".
            /// </summary>
            public static bool TryGetIndex(string segment, out int index)
            {
                index = 0;
                return IsElement(segment)
                    && int.TryParse(segment.Substring(1, segment.Length - 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out index);
            }

            public static string IndexSegment(int index)
            {
                return "[" + index.ToString(CultureInfo.InvariantCulture) + "]";
            }

            /// <summary>
            /// True when path is basePath itself or lies below it.
            /// </summary>
            public static bool IsAtOrUnder(string path, string basePath)
            {
                return path == basePath || path.StartsWith(basePath + ".", System.StringComparison.Ordinal);
            }

            /// <summary>
            /// When path continues listPath with an integer element ("listPath.[n]" alone or followed
            /// by ".more"), gives n and the position in path just after the element's ']'.
            /// </summary>
            public static bool TryMatchElement(string path, string listPath, out int index, out int end)
            {
                index = 0;
                end = 0;
                string prefix = listPath + ".[";
                if (!path.StartsWith(prefix, System.StringComparison.Ordinal))
                {
                    return false;
                }
                int close = path.IndexOf(']', prefix.Length);
                if (close < 0 || (close + 1 < path.Length && path[close + 1] != '.'))
                {
                    return false;
                }
                end = close + 1;
                return int.TryParse(path.Substring(prefix.Length, close - prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out index);
            }

            /// <summary>
            /// path with the element after listPath (as found by TryMatchElement) set to index.
            /// </summary>
            public static string ReplaceElement(string path, string listPath, int index, int end)
            {
                return listPath + "." + IndexSegment(index) + path.Substring(end);
            }

            /// <summary>
            /// Splits "list.[n]" into "list" and n.
            /// </summary>
            public static bool TrySplitElementPath(string path, out string listPath, out int index)
            {
                listPath = null;
                index = 0;
                List<string> segments = Split(path);
                if (segments.Count < 2 || !TryGetIndex(segments[segments.Count - 1], out index))
                {
                    return false;
                }
                listPath = Join(segments, segments.Count - 1);
                return true;
            }
        }
    }
}
