using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// MainForm as Program builds it, with the WebView2 stand-in reading the page's lines from a
// queue instead of standard input and printing to a buffer instead of standard output.
// The user's folders are kept out of the way: LocalApplicationData is a temporary folder.
sealed class App : IDisposable
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "ixlavo-tests-" + Guid.NewGuid().ToString("N"));
    public static string DataDir { get { return Path.Combine(Home, "IxlaVo"); } }

    public readonly MainForm Form;
    readonly Lines input = new Lines();
    readonly StringWriter output = new StringWriter();
    readonly TextWriter stdout = Console.Out;

    static App()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
    }

    public App()
    {
        Console.SetIn(input);
        Console.SetOut(output);     // written on the form's thread, which is the test's
        Form = new MainForm();
        Form.Show();
        WaitFor("navigate ");
    }

    public string Output { get { return output.ToString(); } }

    public void Send(string line) { input.Queue.Add(line); }

    // Runs the form's messages until the output holds text (after from, when given).
    public string WaitFor(string text, int from = 0, int ms = 10000)
    {
        return Pump(() => Output.IndexOf(text, Math.Min(from, Output.Length), StringComparison.Ordinal) >= 0, ms, "no \"" + text + "\" in:\n" + Output);
    }

    public string Pump(Func<bool> done, int ms, string why)
    {
        DateTime end = DateTime.Now.AddMilliseconds(ms);
        while (!done())
        {
            if (DateTime.Now > end) throw new TimeoutException(why);
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return Output;
    }

    public void Dispose()
    {
        Form.Close();
        Form.Dispose();
        input.Queue.Add(null);
        Console.SetOut(stdout);
    }

    sealed class Lines : TextReader
    {
        public readonly BlockingCollection<string> Queue = new BlockingCollection<string>();
        public override string ReadLine() { return Queue.Take(); }
    }
}
