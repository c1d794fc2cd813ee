/*
 * Scans a byte stream for the reply to one CAT command, which it identifies by the command's first
 * two characters. Feed returns a token when a ';' completes text that contains that prefix.
 */
using System.Text;

namespace qrvCAT.Radio;

/// <summary>
/// Reads ';'-terminated ASCII tokens out of a byte stream. A byte that is
/// not printable discards the partial token.
/// </summary>
internal sealed class CatResponseParser
{
    private readonly string _prefix;
    private readonly StringBuilder _buffer = new();

    public CatResponseParser(string command)
    {
        _prefix = command[..2];
    }

    /// <returns>The completed token, or null if one is not in yet.</returns>
    public string? Feed(byte value)
    {
        if (value < 32 || value > 126)
        {
            _buffer.Clear();
            return null;
        }

        _buffer.Append((char)value);

        if (value == (byte)';')
        {
            var text = _buffer.ToString();
            _buffer.Clear();

            // Text before the last occurrence of the prefix is dropped. With prefix "FA",
            // "xxFA123;" yields "FA123;", and a token without the prefix yields null.
            var start = text.LastIndexOf(_prefix, StringComparison.Ordinal);
            return start < 0 ? null : text[start..];
        }

        // Keep only the last two chars of an overlong buffer.
        if (_buffer.Length > 128)
            _buffer.Remove(0, _buffer.Length - 2);

        return null;
    }
}
