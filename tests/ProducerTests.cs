using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

// Each test starts the built program as its consumer does: this process's PID as the consumer,
// frame ids and "stop" written to its stdin, one JSON line a frame read from its stdout.
public class ProducerTests
{
    // Two attached outputs side by side, then one that is not attached to the desktop.
    private const string SideBySide = "0,0,1920,1080,1,87;1920,0,3200,1024,1,87;3200,0,4000,600,0,87";
    private const int WaitMs = 5000;

    private sealed class Producer : IDisposable
    {
        private readonly Process process;
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        private readonly Task<string> errors;

        public Producer(string outputs, string arguments)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DxgiTextureProducer.dll"));
            foreach (string argument in arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                start.ArgumentList.Add(argument.Replace("{pid}", Environment.ProcessId.ToString()));
            start.Environment.Remove("DXGI_STUB_OUTPUTS");
            if (outputs != null) start.Environment["DXGI_STUB_OUTPUTS"] = outputs;
            process = Process.Start(start);
            process.OutputDataReceived += (sender, line) => { if (line.Data != null) lines.Add(line.Data); };
            process.BeginOutputReadLine();
            errors = process.StandardError.ReadToEndAsync();
        }

        public JsonElement Frame()
        {
            Assert.True(lines.TryTake(out string line, WaitMs), "no frame came");
            return JsonDocument.Parse(line).RootElement;
        }

        // True when no frame line comes within the given time.
        public bool Quiet(int milliseconds) => !lines.TryTake(out _, milliseconds);

        public void Send(string line) => process.StandardInput.WriteLine(line);

        public void CloseInput() => process.StandardInput.Close();

        public (int Code, string Errors) Exit()
        {
            Assert.True(process.WaitForExit(WaitMs), "the program did not exit");
            return (process.ExitCode, errors.Result);
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }
    }

    [Fact]
    public void LendsTwoFramesTakesOneBackAndStops()
    {
        using var producer = new Producer(null, "{pid}");
        JsonElement first = producer.Frame(), second = producer.Frame();
        Assert.Equal(1, first.GetProperty("id").GetInt32());
        Assert.Equal(2, second.GetProperty("id").GetInt32());
        Assert.Equal(1920, first.GetProperty("width").GetInt32());
        Assert.Equal(1080, first.GetProperty("height").GetInt32());
        Assert.True(second.GetProperty("timestamp").GetInt64() > first.GetProperty("timestamp").GetInt64());
        Assert.True(producer.Quiet(300), "a third frame came while two were lent");
        // Unknown, malformed and repeated ids return nothing: only the first "1" frees a frame.
        foreach (string command in new[] { "x", "99", "1", "1" }) producer.Send(command);
        JsonElement third = producer.Frame();
        Assert.Equal(3, third.GetProperty("id").GetInt32());
        Assert.Equal(first.GetProperty("handle").GetString(), third.GetProperty("handle").GetString());
        Assert.True(producer.Quiet(300), "a fourth frame came with only one returned");
        producer.Send("stop");
        Assert.Equal(0, producer.Exit().Code);
    }

    [Theory]
    [InlineData("1920 0", 1280)] // left and top edges belong to the second output; the first's right edge does not
    [InlineData("100 1080", 0)] // the first output's bottom edge is not its own, and the second does not reach it
    [InlineData("3300 100", 0)] // only the detached output holds it
    public void PicksTheOutputThatHoldsThePoint(string point, int width)
    {
        using var producer = new Producer(SideBySide, "{pid} " + point);
        if (width > 0)
        {
            Assert.Equal(width, producer.Frame().GetProperty("width").GetInt32());
            return;
        }
        var (code, errors) = producer.Exit();
        Assert.Equal(1, code);
        Assert.Contains("não conseguiu duplicar", errors);
    }

    [Fact]
    public void EndOfInputStops()
    {
        using var producer = new Producer(null, "{pid}");
        producer.Frame();
        producer.CloseInput();
        Assert.Equal(0, producer.Exit().Code);
    }

    [Theory]
    [InlineData("", null, "Expected consumer PID")]
    [InlineData("{pid} 5", null, "Expected consumer PID")]
    [InlineData("abc", null, "Expected consumer PID")]
    [InlineData("2147483647", null, "No such process")] // above any Linux pid_max, so no process has it
    [InlineData("{pid}", "0,0,1920,1080,1,10", "Only BGRA")]
    public void Refuses(string arguments, string outputs, string reason)
    {
        using var producer = new Producer(outputs, arguments);
        var (code, errors) = producer.Exit();
        Assert.Equal(1, code);
        Assert.Contains(reason, errors);
    }
}
