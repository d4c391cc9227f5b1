using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cinder.Tests
{
    // Starts the built player as a user does (`player [flags]`), with its own config folder, types lines on its standard
    // input and reads what it prints.
    public sealed class PlayerRun : IDisposable
    {
        readonly Process _process;
        readonly StringBuilder _output = new StringBuilder();
        public readonly string ConfigHome;

        PlayerRun(string configHome, string[] args, string playerDir = null)
        {
            playerDir ??= AppContext.BaseDirectory;
            ConfigHome = configHome ?? Directory.CreateTempSubdirectory("cinder-test-").FullName;
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = playerDir,
            };
            info.ArgumentList.Add(Path.Combine(playerDir, "player.dll"));
            foreach (var a in args) info.ArgumentList.Add(a);
            info.Environment["XDG_CONFIG_HOME"] = ConfigHome;
            _process = new Process { StartInfo = info };
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public static PlayerRun Start(params string[] args) => new PlayerRun(null, args);

        // A second start of the player on the same saved data.
        public static PlayerRun StartAgain(PlayerRun earlier, params string[] args) => new PlayerRun(earlier.ConfigHome, args);

        // The player built in another folder (e.g. a review build), on its own saved data or on an earlier run's.
        public static PlayerRun StartFrom(string playerDir, PlayerRun earlier, params string[] args) => new PlayerRun(earlier?.ConfigHome, args, playerDir);

        // A first launch (trailer, then menu, then `quit`): it writes the player's own save, as a user's machine has one.
        public static PlayerRun FirstLaunch()
        {
            var run = Start("-batchmode");
            if (!run.WaitFor("[Flow] Trailer -> Menu", 60) || run.Quit() != 0) throw new InvalidOperationException("first launch failed:\n" + run.Tail());
            return run;
        }

        public string SavePath => Path.Combine(ConfigHome, "CINDER", "CINDER", "cinder-save.json");

        public string Output { get { lock (_output) return _output.ToString(); } }

        public void Send(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        // Waits until the output holds the text; false on timeout or when the player ended without it.
        public bool WaitFor(string text, int seconds = 120)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                if (Output.Contains(text)) return true;
                if (_process.HasExited) { _process.WaitForExit(); return Output.Contains(text); }
                Thread.Sleep(50);
            }
            return false;
        }

        public int WaitExit(int seconds = 300)
        {
            if (!_process.WaitForExit(seconds * 1000)) { _process.Kill(true); throw new TimeoutException("player still running:\n" + Tail()); }
            _process.WaitForExit();
            return _process.ExitCode;
        }

        public int Quit()
        {
            Send("quit");
            return WaitExit();
        }

        public string Tail(int chars = 4000)
        {
            var o = Output;
            return o.Length <= chars ? o : o.Substring(o.Length - chars);
        }

        public void Dispose()
        {
            try { if (!_process.HasExited) _process.Kill(true); } catch (InvalidOperationException) { }
            _process.Dispose();
        }
    }
}
