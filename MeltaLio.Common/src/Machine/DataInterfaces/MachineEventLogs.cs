using System;
using System.Collections.Generic;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Machine.DataInterfaces
{
    public abstract class MachineEventLogs
    {


        /// <summary>
        /// One event log entry as sent between processes through an iStream.
        /// </summary>
        public class EventLogItem
        {
            public int Index;
            public string Category;
            public short CategoryNumber;
            public int EntryType;
            public string Message;
            public string Source;
            public DateTime TimeGenerated;
            public string UserName;


            /// <summary>
            /// Field order here is the wire format; Deserialize must read the same fields in the
            /// same order and types.
            /// </summary>
            public void Serialize(iStream payload)
            {
                payload.Add(Index);
                payload.Add(Category);
                payload.Add(CategoryNumber);
                payload.Add(EntryType);
                payload.Add(Message);
                payload.Add(Source);
                payload.Add(TimeGenerated);
                payload.Add(UserName);
            }

            /// <summary>
            /// Reads in exactly the order Serialize writes; changing one without the other shifts
            /// every later field.
            /// </summary>
            public void Deserialize(iStream payload)
            {
                Index = payload.ToInt32();
                Category = payload.ToString();
                CategoryNumber = payload.ToInt16();
                EntryType = payload.ToInt32();
                Message = payload.ToString();
                Source = payload.ToString();
                TimeGenerated = payload.ToDateTime();
                UserName = payload.ToString();
            }
        }


        /// <summary>
        /// The function reads a list log entries from the log 'name'. The read starts with index 
        /// and will return a max of limit entries. The function returns a list of entries and sets the total found number in totalCount. 
        /// Log entries are ordered oldest first. If index=-1 start with the first entry
        /// </summary>
        /// <param name="logName"></param>
        /// <param name="index"></param>
        /// <param name="limit"></param>
        /// <param name="totalCount"></param>
        /// <returns></returns>
        public abstract List<EventLogItem> ReadLogs(string logName, int index, int limit, out int totalCount);

    }
}
