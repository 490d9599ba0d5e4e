/*
 * Unit tests for the shared messaging, logging, parsing, sync, security, licence and scheduling
 * code, each building values in memory and checking them after a round trip or a single call. The
 * message tests serialize a message, wrap the bytes in the matching transport type to read or
 * rewrite header fields, then deserialize the payload into a fresh message. Only the config test
 * touches the disk, through a temporary file it deletes. The logging test attaches to the shared
 * Log instance only for the call it checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Logging;
using MeltaLio.Common.Machine;
using MeltaLio.Common.Machine.DataInterfaces.MsExchange;
using MeltaLio.Common.Machine.Licence;
using MeltaLio.Common.Machine.Sync;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Info.General;
using MeltaLio.Common.Messaging.Sync;
using MeltaLio.Common.Security;
using Xunit;

namespace Tests.Common
{
    public class MessagingTests
    {
        [Fact]
        public void IMessageTravelsThroughIMsgTransportWithItsHeaderAndChecksum()
        {
            var sent = new SessionCode { Code = new byte[] { 1, 2, 3 }, MsgVersion = 9 };
            // The transport reads type, version and id from the serialized bytes without
            // deserializing the body, so MsgVersion 9 set on the message must appear unchanged
            // here.
            var transport = new IMsgTransport(sent.Serialize());
            Assert.Equal(EnumMsgType.SessionCode, transport.MsgType);
            Assert.Equal(9, transport.MsgVersion);
            Assert.Equal(sent.MsgId, transport.MsgId);

            transport.MsgId = 4242; // rewrites the id and the checksum trailer
            // Deserializing the rewritten payload succeeds only if the MsgId setter also refreshed
            // the checksum, while the body Code stays as sent.
            var read = new SessionCode();
            read.Deserialize(transport.Payload);
            Assert.Equal(4242, read.MsgId);
            Assert.Equal(new byte[] { 1, 2, 3 }, read.Code);
        }

        [Fact]
        public void DamagedMessageIsRefused()
        {
            byte[] data = new SessionCode { Code = new byte[] { 1, 2, 3 } }.Serialize().ToArray();
            // XOR with 0xFF flips all eight bits of byte 14, so the bytes no longer agree with
            // their checksum and reading must throw IOException rather than return a damaged
            // message.
            data[14] ^= 0xFF;
            Assert.Throws<IOException>(() => new SessionCode().Deserialize(new MemoryStream(data)));
        }

        [Fact]
        public void SMessageTargetIdIsReadBySMsgTransport()
        {
            var done = new SyncDone { TargetId = 77, SyncId = 5, BasePath = "/data" };
            // SMsgTransport reads TargetId, 77 here, from the SMessage header without knowing the
            // SyncDone body.
            var transport = new SMsgTransport(done.Serialize());
            Assert.Equal(77, transport.TargetId);
            // SyncDone is expected to travel as message type 211.
            Assert.Equal(211, transport.MsgType);
            var read = new SyncDone();
            read.Deserialize(transport.Payload);
            Assert.Equal("/data", read.BasePath);
        }

        [Fact]
        public void RMsgTransportKeepsTheMessageIdWhenTheStoreIdIsSet()
        {
            var transport = new RMsgTransport(new RMessage { MsgType = 3, MsgId = 5, StoreId = 7 }.Serialize());
            // Setting StoreId rewrites that header field in place; the asserts show MsgId 5
            // survives the rewrite and the store id reads back as 9.
            transport.StoreId = 9;
            var read = new RMessage(transport.Payload);
            Assert.Equal(5, read.MsgId);
            Assert.Equal(9, read.StoreId);
        }

        [Fact]
        public void CompressionTakesAStreamOverAnArray()
        {
            byte[] data = Encoding.ASCII.GetBytes("hello hello hello");
            // Compress takes a Stream and Decompress's result is turned back into bytes with
            // ToArray; the repeated text must come back byte for byte.
            Assert.Equal(data, Compression.Decompress(Compression.Compress(new MemoryStream(data))).ToArray());
        }

        [Fact]
        public void InfoFullFillsInItsArguments()
        {
            string got = null;
            // Only events with this test's subject are kept, since Log.Instance is shared and
            // other log calls may raise LogCreated meanwhile.
            Log.Logger.LogEventHanadler h = m => { if (m.Subject == "InfoFullTest") got = m.Message; };
            Log.Instance.LogCreated += h;
            // Removing the handler in finally keeps the shared logger from holding it after the
            // test, even if InfoFull throws.
            try { Log.InfoFull("Tests", "InfoFullTest", "{0} of {1} files", 2, 3); }
            finally { Log.Instance.LogCreated -= h; }
            // InfoFull fills its message in the manner of string.Format: {0} becomes 2 and {1}
            // becomes 3.
            Assert.Equal("2 of 3 files", got);
        }

        [Fact]
        public void IdsRecordsAndConfigValuesKeepTheirContent()
        {
            // HashSet.Contains needs the ExId built from the hex text 1aff and the one built from
            // bytes 0x1a, 0xff to be equal and hash alike.
            Assert.Contains(new ExId("1aff"), new HashSet<ExId> { new ExId(new byte[] { 0x1a, 0xff }) });

            var soa = new SoaDnsRecord(new DnsRecord { Id = 4, Name = "example.org", RType = EnumDnsRecordType.SOA, Content = "ns1 host 7" });
            Assert.Equal(4, soa.Id);
            Assert.Equal("example.org", soa.Name);
            Assert.Equal(EnumDnsRecordType.SOA, soa.RType);
            // Id, Name and RType are copied from the DnsRecord, and Primary is expected to be ns1,
            // the first word of Content.
            Assert.Equal("ns1", soa.Primary);

            string file = Path.GetTempFileName();
            // The value holds '=' characters of its own, so only the first one may split key from
            // value: conn = Server=x;Key=ab== must give Server=x;Key=ab==.
            File.WriteAllText(file, "[db]\nconn = Server=x;Key=ab==\n");
            // The one item under [db] is found in ItemGroups[1].
            Assert.Equal("Server=x;Key=ab==", UnixConfigFile.ReadUnixConfigFile(file).ItemGroups[1].Items[0].Value);
            File.Delete(file);
        }

        [Fact]
        public void BlockSyncTakesShortReadsAndFailsOnFailedCallbacks()
        {
            // A read callback may return fewer bytes than asked for.
            byte[] file = { 1, 2, 3, 4, 5, 6 };
            // The callback hands back at most four bytes per call, so for the six-byte window
            // MapPtr must ask again from offset 4 for the last two; BaseData equal to all six
            // bytes shows it does.
            var window = SyncCommon.MapPtr(SyncCommon.MapFile(6, 6, 6), 0, 6, (off, len) => file.Skip((int)off).Take(Math.Min(len, 4)).ToArray());
            Assert.Equal(file, window.BaseData);

            var archiver = new Archiver(h => false);
            archiver.InitArchive(0, 0, 700);
            // An archive callback that returns false makes RunArchive report failure.
            Assert.False(archiver.RunArchive());

            // A patch store that returns nothing fails the restore rather than being asked again.
            int reads = 0;
            var header = new ArchiveHeader(10, 700);
            header.AddPatch(ArchiveHeader.EnumPatchType.FromPatch, 0, 10);
            // The read callback returns an empty array on its first call and, as reads counts up,
            // would do so twice more; the write callback always succeeds.
            var restore = new RestoreFile(null, (id, off, len) => reads++ < 3 ? new byte[0] : null, (d, off, len) => true);
            Assert.False(restore.Restore(1, header, 10));
            // One read shows the empty reply ended the restore at once.
            Assert.Equal(1, reads);
        }

        [Fact]
        public void AesRefusesAnotherKeyOrSession()
        {
            byte[] key = AES.GenerateKey(32), session = { 9, 9 };
            byte[] enc = AES.Encrypt(key, session, new byte[] { 5, 6, 7 });
            Assert.Equal(new byte[] { 5, 6, 7 }, AES.Decrypt(key, session, enc));
            // A wrong key here, and a wrong session on the next line, make Decrypt return null
            // rather than throw or return other bytes.
            Assert.Null(AES.Decrypt(AES.GenerateKey(32), session, enc));
            Assert.Null(AES.Decrypt(key, new byte[] { 1 }, enc));
        }

        [Fact]
        public void LicenceCodeValidateChecksItsShape()
        {
            Assert.Equal(LicenceCode.EnumValidateCode.Pass, LicenceCode.Validate(new LicenceCode(1234).ToString()));
            // Machine id 12 fails the check while 1234 passes.
            Assert.Equal(LicenceCode.EnumValidateCode.MachineIdErr, LicenceCode.Validate(new LicenceCode(12).ToString()));
            Assert.Equal(LicenceCode.EnumValidateCode.EmptyErr, LicenceCode.Validate(""));
            Assert.Equal(LicenceCode.EnumValidateCode.FormatErr, LicenceCode.Validate("not base64!"));
            // Passing a 16-byte key gives a code of another length, refused with LengthErr.
            Assert.Equal(LicenceCode.EnumValidateCode.LengthErr, LicenceCode.Validate(new LicenceCode(1234, new byte[16]).ToString()));
        }

        [Fact]
        public void NextSyncTimeFollowsEachScheduleType()
        {
            var start = new DateTime(2026, 1, 5, 10, 0, 0); // a Monday, local time
            var offset = TimeSpan.FromHours(2);
            // One scheduler serves every case below by switching ScheduleType; the expectations
            // rely on RecurDays 2 for Daily and TimeupPeriod 15 minutes for Continuous.
            var s = new BaseScheduler { Start = start, RecurDays = 2, RecurWeeks = 1, TimeupPeriod = 15 };
            // Start is local time while GetNextSyncTime takes and returns UTC, so Utc subtracts
            // the two-hour offset: local 10:00 becomes 08:00 UTC.
            DateTime Utc(DateTime local) => local - offset;

            s.ScheduleType = EnumScheduleType.OneTime;
            Assert.Equal(Utc(start), s.GetNextSyncTime(null, offset));
            // Once the single run has happened at start, the next time is a zero DateTime, meaning
            // no further sync.
            Assert.Equal(0, s.GetNextSyncTime(Utc(start), offset).Ticks);

            s.ScheduleType = EnumScheduleType.Daily;
            // Last sync one hour after start, recurring every two days: the next run falls at
            // start's time of day two days after start.
            Assert.Equal(Utc(start.AddDays(2)), s.GetNextSyncTime(Utc(start.AddHours(1)), offset));

            s.ScheduleType = EnumScheduleType.Weekly;
            s.DaysOfWeek = (byte)((1 << (int)DayOfWeek.Monday) | (1 << (int)DayOfWeek.Thursday));
            // From the Monday start the next chosen weekday is Thursday, three days on; the start
            // itself does not count as next.
            Assert.Equal(Utc(start.AddDays(3)), s.GetNextSyncTime(Utc(start), offset));

            s.ScheduleType = EnumScheduleType.Monthly;
            // From the Thursday sync the monthly schedule moves to start's day and hour one month
            // later.
            Assert.Equal(Utc(start.AddMonths(1)), s.GetNextSyncTime(Utc(start.AddDays(3)), offset));

            s.ScheduleType = EnumScheduleType.Continuous;
            // Continuous adds TimeupPeriod, 15 minutes, to the last sync time.
            Assert.Equal(Utc(start).AddMinutes(15), s.GetNextSyncTime(Utc(start), offset));
        }
    }
}
