/*
 * Launches the built phone program with dotnet and talks to it over standard input and output,
 * passing the server URL, the data file and any extra settings as environment variables. Output
 * arrives on a background event and is appended to a shared buffer under a lock. Do writes the
 * commands, then waits on the same lock until a complete topics line appears after the read
 * position; that line ends every printed screen. Dispose asks the phone to quit and kills it if it
 * does not exit in time.
 */
using System.Diagnostics;
using System.Text;

namespace IxleTec.Tests;

/// <summary>
/// The phone stand-in run as the README runs it, fed the user's commands on its input.
/// </summary>
public sealed class PhoneProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();
    /// <summary>
    /// Offset in _output of the first character that Do has not yet returned.
    /// </summary>
    private int _read;

    /// <summary>
    /// The phone as its own project builds it, in the same configuration as these tests.
    /// </summary>
    private static string PhoneProgram
    {
        get
        {
            // Walks up from the test output folder to the folder holding the tests' project file.
            // It then reuses the same relative output path under the phone's folder, so a Debug
            // test run starts a Debug phone build.
            var project = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(project.FullName, "IxleTec.Tests.csproj")))
            {
                project = project.Parent!;
            }
            var output = Path.GetRelativePath(project.FullName, AppContext.BaseDirectory);
            return Path.Combine(project.FullName, "..", "..", "stubs", "Phone", output, "IxleTec.Phone.dll");
        }
    }

    public PhoneProcess(string serverUrl, string dataFile, params string[] settings)
    {
        var start = new ProcessStartInfo("dotnet", [PhoneProgram])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        start.Environment["IXLETEC_SERVER_URL"] = serverUrl;
        start.Environment["IXLETEC_PHONE_DATA"] = dataFile;
        foreach (var setting in settings)
        {
            // Splits at the first '=' only, so values may contain '='. A setting with no '='
            // throws.
            var pair = setting.Split('=', 2);
            start.Environment[pair[0]] = pair[1];
        }
        _process = Process.Start(start)!;
        // The handler is attached before BeginOutputReadLine, so no line is missed. PulseAll wakes
        // any Do call that is waiting for more output.
        _process.OutputDataReceived += (s, e) =>
        {
            lock (_output)
            {
                _output.AppendLine(e.Data);
                Monitor.PulseAll(_output);
            }
        };
        _process.BeginOutputReadLine();
    }

    /// <summary>
    /// Sends the commands and then show; returns what the phone printed up to the end of the screen.
    /// </summary>
    public string Do(params string[] commands)
    {
        // show is always sent last, so the phone prints a screen ending with its topics line.
        foreach (var command in commands.Append("show"))
        {
            _process.StandardInput.WriteLine(command);
        }
        _process.StandardInput.Flush();

        var deadline = DateTime.UtcNow.AddSeconds(90);
        lock (_output)
        {
            while (true)
            {
                var text = _output.ToString();
                // Searching from _read - 1 lets a topics line at the very start of new output
                // match through the newline before it. The previous screen's topics line stays
                // behind that start.
                var topics = text.IndexOf("\ntopics:", Math.Max(_read - 1, 0), StringComparison.Ordinal);
                // The screen counts as complete only once the topics line's own newline has
                // arrived.
                var end = topics < 0 ? -1 : text.IndexOf('\n', topics + 1);
                if (end >= 0)
                {
                    var result = text[_read..(end + 1)];
                    _read = end + 1;
                    return result;
                }
                // Wait releases the lock until output arrives. It returns false when the 90-second
                // deadline passes, which throws with the unread output.
                if (DateTime.UtcNow > deadline || !Monitor.Wait(_output, deadline - DateTime.UtcNow))
                {
                    throw new TimeoutException("The phone did not show its screen:\n" + text[_read..]);
                }
            }
        }
    }

    public void Dispose()
    {
        try
        {
            _process.StandardInput.WriteLine("quit");
            _process.StandardInput.Close();
            // Waits up to 20 seconds for the exit, then kills the process and its children.
            if (!_process.WaitForExit(20000))
            {
                _process.Kill(true);
            }
        }
        finally
        {
            _process.Dispose();
        }
    }
}
