// Plays the CTI host's part: loads the provider, shows its lines, reports what it sends and places a
// call to each number given on the command line.
using System;
using PowerPhoneCti;

namespace LyncProviderExample
{
    /// <summary>
    /// Plays the CTI host for the provider: it lists the provider's lines, prints every call log,
    /// state change and trace text it raises, and places a call to each number given on the command
    /// line.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                // Construction fails with an exception when Lync is not running, and the catch
                // below turns that into exit code 1.
                ICtiProvider provider = new LyncProvider.LyncProvider();
                foreach (Line line in provider.AvailableLines)
                    Console.WriteLine("Line " + line.Id + ": " + line.Name);

                provider.NewCallLog += (sender, e) => Console.WriteLine("Call log: " + e.CallLog.CallId + ", name '" + e.CallLog.CallName + "', " + e.CallLog.Type + ", " + e.CallLog.TimeStamp);
                provider.NewCallStateChanged += (sender, e) => Console.WriteLine("Call state: " + e.CallId + ", " + e.CallState + ", " + (e.IsIncoming ? "incoming" : "not incoming") + ", " + e.TimeStamp);
                provider.NewCallTrace += (sender, e) => Console.WriteLine(e.Text);
                // Calls are reported and placed only on the active line, and AvailableLines holds
                // one line, for the signed-in user; with no line, index 0 throws and ends in the
                // catch.
                provider.ActiveLine = provider.AvailableLines[0];

                foreach (string number in args)
                    provider.MakeCall(number);
                provider.ShutDown();
                return 0;
            }
            catch (Exception ex)
            {
                // A wrapped Lync error, such as ClientNotFoundException from construction, carries
                // its own text in InnerException, so both messages are printed.
                Console.Error.WriteLine(ex.InnerException == null ? ex.Message : ex.Message + ex.InnerException.Message);
                return 1;
            }
        }
    }
}
