/*
 * Holds process-wide switches read from config.xml beside the executable, through a singleton
 * created lazily under a lock. LoadConfig must run before the flags are relied on. With no file,
 * or with a tag missing, each flag stays false and the user ID keeps its preset value. Log writes
 * to the console only when ConsoleLogging is true, so messages logged before the config loads are
 * dropped. The file also defines the command kinds.
 */
using System.Xml;

namespace AnalyticsHelper
{
    public enum EventCommands
    {
        START,
        STOP,
        SEND
    }
    public sealed class Settings
    {
        private Settings()
        {
        }

        private static Settings? instance = null;
        private static readonly object threadlock = new();

        public static Settings Instance
        {
            get
            {
                lock (threadlock)
                {
                    // The instance is created inside the lock, so concurrent first calls produce
                    // only one instance.
                    instance ??= new Settings();
                    return instance;
                }
            }
        }
        public static void LoadConfig()
        {
            Instance._LoadConfig();
        }
        public static void Log(string sMessage)
        {
            if (!Instance.m_bConsoleLogging)
                return;

            Console.WriteLine(sMessage);
        }

        private void _LoadConfig()
        {
            string? startupPath = Path.GetDirectoryName(AppContext.BaseDirectory);
            if (startupPath is null) return;

            string sFilePath = Path.Combine(startupPath, "config.xml");
            if (!File.Exists(sFilePath)) return;

            XmlDocument oDataDoc = new();
            // Malformed XML throws here, and nothing in this method catches it.
            oDataDoc.Load(sFilePath);

            if (oDataDoc.DocumentElement is null)
                return;

            m_bConsoleLogging = GetTagBoolValue(oDataDoc, "ConsoleLogging");
            // This line is logged after the flag is set, so it appears only when logging was just
            // turned on.
            Log($"Console Logging: {m_bConsoleLogging}");

            m_bHoldFiles = GetTagBoolValue(oDataDoc, "HoldFiles");
            Log($"Hold Files: {m_bHoldFiles}");

            m_bDisconnectAWS = GetTagBoolValue(oDataDoc, "DisconnectAWS");
            Log($"DisconnectAWS: {m_bDisconnectAWS}");

            m_bDisableEnc = GetTagBoolValue(oDataDoc, "DisableEnc");
            Log($"DisableEnc: {m_bDisableEnc}");

            m_sOverrideUserID = GetTagStringValue(oDataDoc, "OverrideUserID");
            // The override applies only above one character, so "ab" enables it and "a" does not.
            // An empty tag still replaces the preset ID with an empty string.
            m_bOverrideUserID = m_sOverrideUserID.Length > 1;

            Log($"OverrideUserID: {m_bOverrideUserID}");
            Log("OverideUserID: " + m_sOverrideUserID);
        }

        bool GetTagBoolValue(XmlDocument xmlRef, string sTagName, bool bDefault = false)
        {
            // The absolute path requires the root element to be Settings; the same tag anywhere
            // else returns the default.
            XmlNode? xmlNode = xmlRef.DocumentElement?.SelectSingleNode("/Settings/" + sTagName);
            if (xmlNode is null)
                return bDefault;

            // Only "true" or "false" in any letter case, with surrounding whitespace allowed,
            // parse. A value such as "1" throws FormatException out of LoadConfig.
            return bool.Parse(xmlNode.InnerText);
        }
        string GetTagStringValue(XmlDocument xmlRef, string sTagName, string sDefault = "")
        {
            XmlNode? xmlNode = xmlRef.DocumentElement?.SelectSingleNode("/Settings/" + sTagName);
            if (xmlNode is null)
                return sDefault;

            return xmlNode.InnerText;
        }

        public bool m_bConsoleLogging = false;
        public bool m_bDisconnectAWS = false;
        public bool m_bHoldFiles = false;
        public bool m_bDisableEnc = false;
        public bool m_bOverrideUserID = false;
        public string m_sOverrideUserID = "00000000-0000-0000-0000-000000000000";
    }
}
