/*
 * Acts as the script's Console so that another thread can poll progress while the script runs. A
 * single lock guards both the partial-line buffer and the stored lines, and ToString returns
 * FullOutput, so RoslynRunner can read the text back the same way it reads a StringWriter.
 */
using System.Text;

namespace SELTERO.Addin.Services;

// TextWriter that keeps the most recent lines the script writes (timestamped, at most 200) and
// exposes the last one for live display. A line is flushed when the writer sees '\n'.
public class ScriptConsole : TextWriter
{
    public override Encoding Encoding => Encoding.UTF8;

    private readonly object _lock = new();
    private readonly StringBuilder _buf = new();
    private readonly List<Tuple<DateTime, string>> _lines = new();   // cap 200

    public override void Write(char value)
    {
        lock (_lock)
        {
            _buf.Append(value);
            if (value == '\n') FlushLineLocked();
        }
    }

    public override void Write(string? value)
    {
        if (string.IsNullOrEmpty(value)) return;
        lock (_lock)
        {
            // The lock is reentrant, so holding it across the loop keeps a whole string together
            // even though Write(char) takes it again for each character.
            foreach (char c in value) Write(c);
        }
    }

    private void FlushLineLocked()
    {
        // Trimming '\r' handles Windows line endings; blank lines are dropped, and once there are
        // more than 200 lines the oldest is removed.
        string line = _buf.ToString().TrimEnd('\r', '\n');
        _buf.Clear();
        if (line.Length == 0) return;
        _lines.Add(Tuple.Create(DateTime.Now, line));
        if (_lines.Count > 200) _lines.RemoveAt(0);
    }

    // Number of recorded lines.
    public int LineCount { get { lock (_lock) return _lines.Count; } }

    // "[HH:mm:ss] line" of the most recent line, or a placeholder if nothing's been written yet.
    public string LastLine
    {
        get
        {
            lock (_lock)
            {
                if (_lines.Count == 0) return "(no output yet)";
                var t = _lines[_lines.Count - 1];
                return $"[{t.Item1:HH:mm:ss}] {t.Item2}";
            }
        }
    }

    // The retained lines plus any in-flight partial line.
    public string FullOutput()
    {
        lock (_lock)
        {
            string completed = string.Join("\n", _lines.Select(l => l.Item2));
            string pending = _buf.ToString();
            // A separating newline is added before the partial line only when completed lines come
            // before it.
            if (string.IsNullOrEmpty(pending)) return completed;
            return completed + (completed.Length > 0 ? "\n" : "") + pending;
        }
    }

    public override string ToString() => FullOutput();
}
