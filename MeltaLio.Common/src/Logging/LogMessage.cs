/*
 * Carries one log entry (time, type, module, subject, text) and writes it to or reads it from an
 * iStream; the timestamp is taken in UTC when the object is created.
 */
using System;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Logging
{
    [Serializable]
    public class LogMessage
    {
        public DateTime Timestamp;
        public EnumLogType Type;
        public string Module = "";
        public string Subject = "";
        public string Message = "";

        public LogMessage()
        {
            Timestamp = DateTime.UtcNow;
        }

        /// <summary>
        /// Deserialize must read the fields in exactly this order, with Type sent as an int.
        /// </summary>
        public void Serialize(iStream stream)
        {
            stream.Add(Timestamp);
            stream.Add((int)Type);
            stream.Add(Module);
            stream.Add(Subject);
            stream.Add(Message);
        }

        public void Deserialize(iStream stream)
        {
            Timestamp = stream.ToDateTime();
            Type = (EnumLogType)stream.ToInt32();
            Module = stream.ToString();
            Subject = stream.ToString();
            Message = stream.ToString();
        }
    }
}
