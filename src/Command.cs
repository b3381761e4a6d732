namespace AnalyticsHelper
{
    /// <summary>
    /// Base command parsed from a pipe line; m_sData defaults to empty and is not set by any parser.
    /// </summary>
    internal class Command (EventCommands eCommand, string sData = "")
    {
        public EventCommands m_Command = eCommand;
        public string m_sData = sData;
    }
    /// <summary>
    /// Carries the credentials and target bucket that the Start command delivers over the pipe.
    /// </summary>
    internal class StartCommand() : Command(EventCommands.START, "")
    {
        public string m_sAccessID = "";
        public string m_sSecretKey = "";
        public string m_sRegionEndpoint = "";
        public string m_sBucketName = "";
    }
}
