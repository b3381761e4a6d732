namespace AnalyticsHelper
{
    internal class Program
    {
        /// <summary>
        /// The first argument is the pipe name; without it the helper exits silently.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length == 0)
                return;

            // Starup the Data Manager
            DataManager oDataManager = new();

            // Attempt to connect to the data pipe:
            if (!oDataManager.InitializePipe(args[0]))
            {
                Settings.Log("\nERROR: Failed to connect to the pipe.");
                return;
            }

            // If we have successfully connected to the pipe, begin writing data to file.
            if (!oDataManager.BeginEventRecording())
            {
                Settings.Log("\nERROR: Failed to open the file.");
                return;
            }

            // The main loop that handles the data processing for the applicaiton:
            // Recieved Commands to Start, Send, Stop from the game pipe.
            oDataManager.Run();
        }
    }
}
