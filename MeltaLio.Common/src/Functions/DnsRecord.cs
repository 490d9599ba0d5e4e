/*
 * Holds one DNS record and writes or reads its fields in a fixed order through an iStream. Every
 * assignment to Content, including the one in Deserialize, runs the virtual updateContentFields
 * hook, so a subclass can parse the text into typed fields. SoaDnsRecord does this by splitting
 * Content on spaces. Each of its property setters rebuilds Content from all seven fields, which
 * runs the parse again. ChangeDate is a view over IntChangeDate, which counts seconds from
 * 1970-01-01 00:00.
 */
using System;

namespace MeltaLio.Common.Functions
{

    /// <summary>
    /// Used for printing / storing the definition
    /// that defines how a DNS record works.  Allows for type casting / inspection
    /// without having to figure out what this record is.
    /// </summary>
    public class DnsRecord
    {
        /// <summary>
        /// Backing field for Content; write it only through the property so the parse hook runs.
        /// </summary>
        private string gContent;
        public int Id;
        public int DomainId;
        public string Name;
        public EnumDnsRecordType RType;
        public int Ttl;
        public int Priority;
        /// <summary>
        /// Seconds counted from 1970-01-01 00:00; for example, 86400 reads back through ChangeDate
        /// as 1970-01-02.
        /// </summary>
        public int IntChangeDate;

        public string Content
        {
            get { return gContent; }
            set
            {
                gContent = value;
                updateContentFields();
            }
        }
        public DateTime ChangeDate
        {
            get
            {
                var epoch = new DateTime(1970, 1, 1);
                epoch = epoch.AddSeconds(IntChangeDate);
                return epoch;
            }
            set
            {
                var epoch = new DateTime(1970, 1, 1);
                var delta = value - epoch;
                // The cast drops the fractional part, so a delta of 90.7 seconds is stored as 90.
                IntChangeDate = (int)delta.TotalSeconds;
            }
        }

        /// <summary>
        /// Empty in the base class; it runs after every Content assignment, with gContent already
        /// updated.
        /// </summary>
        protected virtual void updateContentFields()
        {

        }

        public void Serialize(iStream payload)
        {
            // The write order must match Deserialize exactly. RType goes out as a ushort, which
            // holds every EnumDnsRecordType value, including 32769.
            payload.Add(Id);
            payload.Add(DomainId);
            payload.Add(Name);
            payload.Add((ushort)RType);
            payload.Add(Content);
            payload.Add(Ttl);
            payload.Add(Priority);
            payload.Add(IntChangeDate);
        }

        public void Deserialize(iStream payload)
        {
            Id = payload.ToInt32();
            DomainId = payload.ToInt32();
            Name = payload.ToString();
            RType = (EnumDnsRecordType) payload.ToUInt16();
            // Assigned through the property so that a subclass's parse runs here, before Ttl and
            // the later fields are read.
            Content = payload.ToString();
            Ttl = payload.ToInt32();
            Priority = payload.ToInt32();
            IntChangeDate = payload.ToInt32();
        }

    }

    public class SoaDnsRecord : DnsRecord
    {
        /// <summary>
        /// Backing fields written directly by the parse, because going through the setters would
        /// rebuild Content and start the parse again without end.
        /// </summary>
        private string gPrimary;
        private string gHostMaster;
        private Int32 gSerial;

        private TimeSpan gRefresh;
        private TimeSpan gRetry;
        private TimeSpan gExpire;
        private TimeSpan gDefaultTtl;

        public SoaDnsRecord()
        {
        }

        /// <summary>
        /// Copies the public properties and the public fields, such as Id and Name, of the base
        /// record through reflection.
        /// </summary>
        public SoaDnsRecord(DnsRecord baseRec)
        {
            // Copying the Content property runs the overridden parse, so the SOA fields are filled
            // from the base record's text; the field loop then copies Id, Name, IntChangeDate and
            // the other public fields.
            foreach (var propertyInfo in typeof(DnsRecord).GetProperties())
            {
                GetType().GetProperty(propertyInfo.Name).SetValue(this, propertyInfo.GetValue(baseRec, null), null);
            }
            foreach (var fieldInfo in typeof(DnsRecord).GetFields())
            {
                fieldInfo.SetValue(this, fieldInfo.GetValue(baseRec));
            }
        }

        public string Primary
        {
            get { return gPrimary; }
            set 
            { 
                gPrimary = value;
                updateContent();
            }
        }

        public string HostMaster
        {
            get { return gHostMaster; }
            set 
            { 
                gHostMaster = value;
                updateContent();
            }
        }

        public Int32 Serial 
        {
            get { return gSerial; }
            set 
            { 
                gSerial = value;
                updateContent();
            }
        }

        public TimeSpan Refresh
        {
            get { return gRefresh; }
            set
            {
                gRefresh = value;
                updateContent();
            }
        }

        public TimeSpan Retry
        {
            get { return gRetry; }
            set
            {
                gRetry = value;
                updateContent();
            }
        }

        public TimeSpan Expire
        {
            get { return gExpire; }
            set
            {
                gExpire = value;
                updateContent();
            }
        }

        public TimeSpan DefaultTtl
        {
            get { return gDefaultTtl; }
            set
            {
                gDefaultTtl = value;
                updateContent();
            }
        }

        protected override void updateContentFields()
        {
            // Fields missing from a short Content keep their previous values. For example, "ns1
            // admin 5 3600 600 86400 300" gives Serial 5, Refresh 1 hour, Retry 10 minutes, Expire
            // 1 day and DefaultTtl 5 minutes.
            if (Content != null)
            {
                var fields = Content.Split(' ');
                gPrimary = fields[0];
                if (fields.Length > 1)
                {
                    gHostMaster = fields[1];
                }
                if (fields.Length > 2)
                {
                    gSerial = Generic.ToInt32(fields[2]);
                }
                if (fields.Length > 3)
                {
                    gRefresh = TimeSpan.FromSeconds(Generic.ToDouble(fields[3]));
                }
                if (fields.Length > 4)
                {
                    gRetry = TimeSpan.FromSeconds(Generic.ToDouble(fields[4]));
                }
                if (fields.Length > 5)
                {
                    gExpire = TimeSpan.FromSeconds(Generic.ToDouble(fields[5]));
                }
                if (fields.Length > 6)
                {
                    gDefaultTtl = TimeSpan.FromSeconds(Generic.ToDouble(fields[6]));
                }
            }
        }

        private void updateContent()
        {

            // Writes all seven fields in the order the parse reads them. A null HostMaster formats
            // as empty, so "ns1  0 0 0 0 0" parses back with HostMaster "".
            Content = string.Format("{0} {1} {2} {3} {4} {5} {6}", gPrimary, gHostMaster, gSerial, 
                gRefresh.TotalSeconds, gRetry.TotalSeconds, gExpire.TotalSeconds, gDefaultTtl.TotalSeconds);
        }
    }
}
