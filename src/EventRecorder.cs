using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AnalyticsHelper
{
    /// <summary>
    /// Writes one JSON object per spool file, optionally AES-encrypted with the IV stored as the
    /// file's first bytes.
    /// </summary>
    internal class EventRecorder
    {
        public string GetFileName()
        {
            if (m_sFileName is null) return "";
            return m_sFileName;
        }
        public string GetFileNameUUID()
        {
            return m_FileNameUUID.ToString();
        }
        public void LoadUserGUID(string sUserGUID)
        {
            m_sUserGUID = sUserGUID;
        }
        /// <summary>
        /// Expects the layout OpenFile writes: IV first, then ciphertext; with encryption off the
        /// stream is returned unchanged.
        /// </summary>
        public Stream? DecryptStream(Stream inputStream)
        {
            if (Settings.Instance.m_bDisableEnc)
                return inputStream;

            // Rewinds because the spool stream is left positioned at its end after writing.
            inputStream.Position = 0;

            Aes aes = Aes.Create();
            aes.Key = m_Key;
            aes.Padding = PaddingMode.PKCS7;

            byte[] iv = new byte[aes.IV.Length];

            // Read IV from Stream:
            int cb = aes.IV.Length;
            int pos = 0;
            // Reads may return fewer bytes than asked; loop until the full IV is read or the
            // stream ends.
            while (cb > 0)
            {
                int nBytesRead = inputStream.Read(iv, pos, cb);
                if (nBytesRead == 0)
                    break;

                pos += nBytesRead;
                cb -= nBytesRead;
            }

            var cryptoStream = new CryptoStream(inputStream, aes.CreateDecryptor(m_Key, iv), CryptoStreamMode.Read);
            MemoryStream decryptedStream = new();

            // The whole payload is buffered in memory; size is bounded by the 1 MB send trigger
            // plus one poll of data.
            cryptoStream.CopyTo(decryptedStream);

            if (decryptedStream.Length == 0)
                return null;

            decryptedStream.Position = 0;
            return decryptedStream;
        }

        public Stream? GetStream()
        {
            return m_SpoolFile;
        }
        public void EndStream()
        {
            if (m_JsonWriter is null)
                return;

            m_JsonWriter.WriteEndObject();
            m_JsonWriter.Flush();

            if (Settings.Instance.m_bDisableEnc) return;
            if (m_CryptoStream is null) return;

            // Writes the final padded block; without it the last partial block is lost and
            // decryption fails.
            m_CryptoStream.FlushFinalBlock();
        }
        public long GetStreamLength()
        {
            if (m_JsonWriter is null)
                return 0;

            // Counts plaintext JSON bytes, both flushed and buffered, not the file size on disk.
            return m_JsonWriter.BytesPending + m_JsonWriter.BytesCommitted;
        }
        public void StartSession()
        {
            if (m_JsonWriter is null)
                return;

            // The session ID changes only when a session starts, so every spool file in one run
            // shares it.
            m_SessionID = Guid.NewGuid();

            // Session Information:
            m_dtSessionBegun = DateTime.Now;
            m_JsonWriter.WriteString("session-start", GetDateTimeAsString(m_dtSessionBegun));

            m_bSessionActive = true;
        }
        public void EndSession(bool bForced)
        {
            if (m_JsonWriter is null)
                return;

            // Stop passes true, which records false; a pipe that closes without Stop records true.
            m_JsonWriter.WriteBoolean("unexpected-termination", !bForced);
            m_JsonWriter.WriteString("session-end", GetCurrentDateTimeString());

            // NOTE:
            // Implementation imposed limitation of 2^53 digit accuracy for 
            // double values is beyond the accuracy that is needed for this data
            // collection.
            string sValueString = FormatNumberValue(DateTime.Now.Subtract(m_dtSessionBegun).TotalHours, true);
            m_JsonWriter.WritePropertyName("session-duration");
            m_JsonWriter.WriteRawValue(sValueString, true);

            m_bSessionActive = false;
        }
        public bool OpenFile(string sDataPath)
        {
            // The GUID is both the file name on disk and the S3 object key.
            m_FileNameUUID = Guid.NewGuid();
            m_sFileName = $"{sDataPath}{m_FileNameUUID}";

            m_SpoolFile = File.Create(m_sFileName);

            if (!Settings.Instance.m_bDisableEnc)
            {
                // Start off with an AES stream if encryption is enabled:
                Aes aes = Aes.Create();
                aes.Key = m_Key;
                aes.Padding = PaddingMode.PKCS7;

                // Write IV for decryption
                byte[] aesIV = aes.IV;
                // The IV is written in plain before the encrypted stream is attached, so it sits
                // unencrypted at offset 0.
                m_SpoolFile.Write(aesIV, 0, aesIV.Length);

                m_CryptoStream = new CryptoStream(m_SpoolFile, aes.CreateEncryptor(), CryptoStreamMode.Write);
                m_JsonWriter = new Utf8JsonWriter(m_CryptoStream, m_JsonOptions);
            }
            else
                m_JsonWriter = new Utf8JsonWriter(m_SpoolFile, m_JsonOptions);

            m_JsonWriter.WriteStartObject();

            // Session start is written only into the first file of a run; later files carry just
            // the session ID.
            if (!m_bSessionActive)
                StartSession();

            //// Store SessionID:
            m_JsonWriter.WriteString("session-id", m_SessionID.ToString());

            //// Store UserID:
            m_JsonWriter.WriteString("user-id", m_sUserGUID);

            //// Store Recording Time:
            m_dtRecordingBegun = DateTime.Now;
            m_JsonWriter.WriteString("recorded", GetDateTimeAsString(m_dtRecordingBegun));

            return true;
        }
        public void CloseFile()
        {
            if (m_SpoolFile is null)
                return;

            // Closing the file first means the CryptoStream close then hits a closed stream; this
            // order relies on EndStream having already flushed the final block.
            m_SpoolFile.Close();

            if (m_CryptoStream is null)
                return;

            m_CryptoStream.Close();
            m_SpoolFile.Dispose();
            m_CryptoStream.Dispose();
        }
        public void DeleteFile()
        {
            if (m_sFileName is null)
                return;

            File.Delete(m_sFileName);
            Settings.Log("Deleted File " + m_sFileName);
        }
        #region JSON Parsing Functions
        /// <summary>
        /// Returns a command for lines with a Command key; other JSON objects are copied into the
        /// spool file and return null.
        /// </summary>
        public Command? ProcessPipeMessages(string sJsonString, ref bool bParseSuccess)
        {
            JsonNode? jsonData;
            try
            {
                // A JSON array or scalar parses successfully but fails in AsObject inside
                // OutputJSONNode.
                jsonData = JsonNode.Parse(sJsonString);
            }
            catch (Exception)
            {
                // A simple cheap check to see if we (accidentally) send invalid
                // json data, in debug builds only; a released helper logs and drops the line.
#if DEBUG
                System.Diagnostics.Debugger.Launch();
                System.Diagnostics.Debugger.Break();
#endif
                Settings.Log("ERROR: Failed to parse JSON.");

                bParseSuccess = true;
                return null;
            }

            if (jsonData is null)
            {
                Settings.Log("ERROR: Failed to parse JSON.");
                bParseSuccess = true;
                return null;
            }

            bParseSuccess = false;

            // See if we are a command:
            if (jsonData["Command"] is not null)
                return ProcessPipeCommand(jsonData);
            
            OutputJSONNode(jsonData);
            bParseSuccess = true;
            return null;
        }
        public Command? ProcessPipeCommand(JsonNode node)
        {
            if (node["Command"] == null)
                return null;

            // A non-string Command value throws here, uncaught by the caller.
            string sCommand = node["Command"].GetValue<string>();
            Settings.Log("\nReceived Command: " + sCommand);

            if (sCommand == "Start")
                return GenerateStartCommand(node);
            else if (sCommand == "Stop")
                return new Command(EventCommands.STOP);
            else if (sCommand == "Send")
                return new Command(EventCommands.SEND);
            else
                Settings.Log("ERROR: Unknown Command: " + sCommand);

            return null;
        }

        public Command GenerateStartCommand(JsonNode node)
        {
            // Any missing key throws on the null node, so Start must carry all four fields.
            return new StartCommand
            {
                m_sAccessID = node["AccessID"].GetValue<string>(),
                m_sSecretKey = node["SecretKey"].GetValue<string>(),
                m_sRegionEndpoint = node["RegionEndpoint"].GetValue<string>(),
                m_sBucketName = node["BucketName"].GetValue<string>(),
            };
        }
        /// <summary>
        /// Flattens nested objects into dotted keys, e.g. {"a":{"b":1}} is written as "a.b": 1.
        /// </summary>
        public void OutputJSONNode(JsonNode node, string sAppend = "")
        {
            if (node is null)
                return;

            foreach (var (Key, Value) in node.AsObject())
            {
                if (Value is null)
                    continue;

                if (Value.GetType().IsEquivalentTo(typeof(JsonObject)))
                {
                    string sPrefix = sAppend + Key + ".";
                    OutputJSONNode(Value, sPrefix);
                }
                else if (Value.GetType().IsEquivalentTo(typeof(JsonArray)))
                {
                    OutputJSONArray(sAppend + Key, (JsonArray)Value);
                }
                else
                    OutputJSONElement(sAppend + Key, Value);
            }
        }
        public void OutputJSONArray(string sKey, JsonArray arrNode)
        {
            int i = 0;
            foreach (var Value in arrNode)
            {
                if (Value is null) 
                    continue;

                // A nested array takes the current index as its prefix, e.g. "n.1.0", and the next
                // element takes the index after it.
                if (Value.GetType().IsEquivalentTo(typeof(JsonArray)))
                {
                    // I hope we dont get here. That's not a fan option
                    string sArraySub = $"{sKey}.{i}";
                    OutputJSONArray(sArraySub, (JsonArray)Value);
                    i++;
                    continue;
                }

                // Array items become keys with an index suffix, e.g. "list.0", "list.1"; a null
                // item is skipped and takes no index. An object item is flattened under its index,
                // e.g. "list.0.id".
                if (Value.GetType().IsEquivalentTo(typeof(JsonObject)))
                    OutputJSONNode(Value, $"{sKey}.{i}.");
                else
                    OutputJSONElement($"{sKey}.{i}", Value);
                i++;
            }
        }
        public void OutputJSONElement(string sKey, JsonNode oNode)
        {
            if (oNode is null)
                return;

            JsonValueKind eKind = oNode.GetValue<JsonElement>().ValueKind;

            // String:
            if (eKind == JsonValueKind.String)
            {
                m_JsonWriter.WriteString(sKey, oNode.GetValue<string>());
                return;
            }
            // Number:
            // This is a bitch: decmials can have at most 17 significant digits (value rounded to nearest even: 123456789012345680)
            // I made some attempt to deal with it, but... the library is fundamentally broken.
            else if (eKind == JsonValueKind.Number)
            {
                m_JsonWriter.WritePropertyName(sKey);

                // JSON object rounds integers to exponent when serialized, (unspecified behavior) which is against the spec.
                // To get around this issue we stream as a raw string paired with a decimal.

                // 1. Check if oNode has a decimal by converting it to string and checking:
                string sNodeJson = oNode.ToJsonString();
                bool bNodeIsDecimal = sNodeJson.IndexOf('.') != -1;

                // 2. Check if we are comparing a whole number, if so write it as given, so no digits are lost, otherwise apply
                //decimals in a specific format:
                string sValueString = bNodeIsDecimal ? FormatNumberValue(oNode.GetValue<double>(), true) : sNodeJson;
                m_JsonWriter.WriteRawValue(sValueString, true);

                return;
            }
            // Booleans:
            else if (eKind == JsonValueKind.True || eKind == JsonValueKind.False)
            {
                m_JsonWriter.WriteBoolean(sKey, oNode.GetValue<bool>());
                return;
            }
            // Null Values:
            else if (eKind == JsonValueKind.Null || eKind == JsonValueKind.Undefined)
            {
                m_JsonWriter.WriteNull(sKey);
                return;
            }
        }
        #endregion

        /// <summary>
        /// Integers are rounded to long; decimals get ".0" appended when whole, e.g. 3.0 becomes
        /// "3.0" and 2.25 stays "2.25".
        /// </summary>
        private static string FormatNumberValue(double flValue, bool bDecimal)
        {
            // Culture must be fixed in this context as the output string needs to be sent to the
            // host as DOT ('.') separated.
            //
            // The current culture supports multiple languages / culture types.
            //
            // If a customer is local to a country, which uses ',' instead of '.'
            // in numbers such as 1.0 we need to ensure it is converted so the
            // downstream parser understands the number.

            if (!bDecimal)
            {
                // Convert.ToInt64 rounds to even and throws on values outside the long range.
                long llValue = Convert.ToInt64(flValue);
                return llValue.ToString(m_enUS);
            }

            if (flValue != Math.Truncate(flValue))
            {
                return flValue.ToString(m_enUS);
            }

            // Fixed-point, so very large whole doubles keep their digits instead of exponent
            // notation, to which ".0" could not be appended.
            return flValue.ToString("F1", m_enUS);
        }
        public double GetFileSpoolingTime()
        {
            // Before any file is opened the start time is MaxValue, giving a large negative age
            // that never triggers a send.
            return DateTime.Now.Subtract(m_dtRecordingBegun).TotalHours;
        }

        private string GetDateTimeAsString(DateTime dTime)
        {
            // Converted to UTC to match the Z suffix; the culture is fixed so the calendar and
            // separators are the same on every machine.
            return dTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", m_enUS);
        }
        private string GetCurrentDateTimeString()
        {
            return GetDateTimeAsString(DateTime.Now);
        }

        private byte[] m_Key = [0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00];

        private FileStream? m_SpoolFile;
        private CryptoStream? m_CryptoStream;
        private Utf8JsonWriter? m_JsonWriter;
        private JsonWriterOptions m_JsonOptions = new() { Indented = true };
        private string? m_sFileName;
        private Guid m_FileNameUUID;

        private Guid m_SessionID;
        private bool m_bSessionActive = false;
        private string m_sUserGUID = "";

        /// <summary>
        /// MaxValue keeps age checks negative until recording actually starts.
        /// </summary>
        private DateTime m_dtRecordingBegun = DateTime.MaxValue;
        private DateTime m_dtSessionBegun = DateTime.MaxValue;

        private static CultureInfo m_enUS = new("en-US");
    }
}
