using System;
using System.Threading;

namespace JetLoginTool.Engine
{
    /// <summary> Starts the engine on the user's settings and reports what it does on the console. </summary>
    public static class Program
    {
        /// <summary> Logs in and keeps logged in until Enter or the end of input, then logs out. </summary>
        /// <param name="args"> USERNAME PASSWORD [LOCATION], or none to use the saved settings. </param>
        public static void Main(string[] args)
        {
            JetSettings settings = JetSettings.loadSettings();
            settings.SuppressSaving = false;
            if (args.Length >= 2)
            {
                settings.Username = args[0];
                settings.PlainPassword = args[1];
            }
            if (args.Length >= 3)
            {
                settings.LocationName = args[2];
            }
            Console.WriteLine("Location: {0}", settings.CurrentLocation.Name);

            ManualResetEvent halted = new ManualResetEvent(false);
            JetEngine engine = new JetEngine(settings);
            engine.ResponseCodeChanged += (sender, e) =>
            {
                Console.WriteLine("Response: {0}", engine.ResponseCode);
                if (engine.ResponseCode == JetResponseCodes.Success)
                {
                    Console.WriteLine("Used this session: {0}, this month: {1}, remaining: {2}", engine.UsageSession, engine.UsageMonth, engine.UsageRemains);
                }
            };
            engine.JetEngineHalted += (sender, e) =>
            {
                Console.WriteLine("Engine stopped");
                halted.Set();
            };

            bool started = settings.LoginOnStart && engine.startAutoLogin();
            Console.ReadLine();
            engine.stopAutoLogin();
            if (started)
            {
                halted.WaitOne();
            }
            ((IDisposable)engine).Dispose();
        }
    }
}
