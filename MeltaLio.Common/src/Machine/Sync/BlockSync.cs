/*
 * Synchronises a file by blocks through caller-supplied delegates. GenerateFile reads a basis file
 * and sends a header plus one weak and one strong checksum per block. MatchCheckSums collects
 * these via ProcessSumsHeader and ProcessSums, scans its own file with a rolling checksum, and
 * emits literal packages, block-index tokens and an MD5 of that file.
 * GenerateFile.ProcessTokenPackage rebuilds the file from those packages and ProcessFileMD5 checks
 * the result. An optional Archiver turns the recorded block reuse into an ArchiveHeader that
 * RestoreFile replays, and SyncCommon supplies block sizing, hashing and a sliding read window.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip;
using MeltaLio.Common.Logging;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Machine.Sync
{
    /// <summary>
    /// This is the side that owns the changed file. Calls go ProcessSumsHeader first, then exactly
    /// count ProcessSums calls. The last of those runs the whole scan synchronously, so every
    /// sendPackage and sendFileMD5 callback fires inside that final call; with count 0, the scan
    /// runs inside ProcessSumsHeader instead.
    /// </summary>
    public class MatchCheckSums
    {
        /// <summary>
        /// Delegates
        /// </summary>
        /// <param name="packageLen"></param>
        /// <param name="i"></param>
        /// <param name="package"></param>
        public delegate void SendPackageDelegate(int packageLen, Int64 i, Byte[] package);
        public delegate void SendFileMD5Delegate(Byte[] crc);
        public delegate Int64 GetFileLengthDelegate();
        public delegate void FileSkipDelegate(Int64 offset, string message);

        /// <summary>
        /// Delegates to handel the callbacks from the calling class
        /// </summary>
        ReadFromFileDelegate readFromFile;
        GetFileLengthDelegate getFileLength;
        SendPackageDelegate sendPackage;
        FileSkipDelegate fileSkip;
        SendFileMD5Delegate sendFileMD5;
        CheckAbortDelegate checkAbort;
        /// <summary>
        /// Optional. It receives the current file offset after each tested offset in the search and
        /// after each emitted match.
        /// </summary>
        public UpdateFileProgress UpdateProgress;

        /// <summary>
        /// Some Global Variables
        /// </summary>
        MD5 gMD5Hasher;
        /// <summary>
        /// Per-run counters reset by matchSums. gFalseAlarms counts weak hits whose strong sum
        /// differed, and gHashHits counts offsets whose hash bucket was non-empty.
        /// </summary>
        Int32 gFalseAlarms;
        Int32 gHashHits;
        /// <summary>
        /// File offset up to which data has already been sent and hashed; literal runs start here.
        /// </summary>
        Int64 gLastMatch;
        Int32 gMatches;

        FileSyncStructures.SumStruct s;
        /// <summary>
        /// Index of the last stored sum, which is -1 before the first. gOffset is the running basis
        /// offset of the next block while sums arrive, and it is reset once they are complete.
        /// </summary>
        Int64 gSumIndex;
        Int64 gOffset;

        /// <summary>
        /// Construct Match CheckSum Instance 
        /// </summary>
        /// <param name="fb">ReadFileByte Callback</param>
        /// <param name="fl">GetFileLength Callback</param>
        /// <param name="sp">SendPackage Callback</param>
        /// <param name="sc">SendFileMD5 Callback</param>
        /// <param name="fs">FileSkip Callback</param>
        /// <param name="ca">CheckAbort Callback</param>
        public MatchCheckSums(ReadFromFileDelegate fb, GetFileLengthDelegate fl, SendPackageDelegate sp, SendFileMD5Delegate sc,  FileSkipDelegate fs, CheckAbortDelegate ca)
        {
            readFromFile = fb;
            getFileLength = fl;
            sendPackage = sp;
            sendFileMD5 = sc;
            fileSkip = fs;
            checkAbort = ca;
        }

        /// <summary>
        /// HashHits Property
        /// </summary>
        public int HashHits
        {
            get
            {
                return gHashHits;
            }
        }

        /// <summary>
        /// FalseAlarms Property
        /// </summary>
        public int FalseAlarms
        {
            get
            {
                return gFalseAlarms;
            }
        }

        /// <summary>
        /// Matches Property
        /// </summary>
        public int Matches
        {
            get
            {
                return gMatches;
            }
        }

        public void ProcessSumsHeader(Int64 count, Int32 bLength, Int32 s2Length, Int32 remainder)
        {
            // count must fit in Int32 because the table is indexed with Int32. The remainder must
            // be shorter than a block, and 0 means every block is full.
            if (count < 0 || count > Int32.MaxValue)
            {
                throw new ArgumentOutOfRangeException("count");
            }
            if (count > 0 && bLength <= 0)
            {
                throw new ArgumentOutOfRangeException("bLength");
            }
            if (s2Length < 0)
            {
                throw new ArgumentOutOfRangeException("s2Length");
            }
            if (remainder < 0 || (count > 0 && remainder >= bLength))
            {
                throw new ArgumentOutOfRangeException("remainder");
            }

            s = new FileSyncStructures.SumStruct();
            s.count = count;
            s.blength = bLength;
            s.s2length = s2Length;
            s.remainder = remainder;
            // Starting at -1 makes the first ProcessSums store index 0. The initial capacity is
            // min(count, 1024), and ProcessSums grows it up to count.
            gSumIndex = -1;
            gOffset = 0;
            // The array grows as the sums arrive
            s.sums = new FileSyncStructures.SumBuf[Math.Min(s.count, 1024L)];

            //Rebase File?
            if (count == 0)
            {
                // With no blocks there is nothing to wait for, so the scan starts at once and the
                // whole file goes out as literal data.
                ProcessSums(0, null);
            }
        }

        public void ProcessSums(UInt32 sum1, Byte[] sum2)
        {
            // Each call stores the next block's sums; the block's offset and length are derived
            // here, not sent.
            gSumIndex++;

            // Only if rebase?
            if (s.count != 0)
            {
                // Sums beyond the announced count throw instead of overrunning the table.
                if (gSumIndex >= s.count)
                {
                    throw new InvalidOperationException("More checksums received than announced in the header");
                }
                if (gSumIndex >= s.sums.LongLength)
                {
                    // The capacity doubles but never exceeds count: count 3000 gives capacities
                    // 1024, 2048 and then 3000.
                    Array.Resize<FileSyncStructures.SumBuf>(ref s.sums, (Int32)Math.Min(s.count, Math.Max(1024L, s.sums.LongLength * 2)));
                }
                s.sums[gSumIndex] = new FileSyncStructures.SumBuf();
                s.sums[gSumIndex].sum1 = sum1;
                s.sums[gSumIndex].sum2 = sum2;
                s.sums[gSumIndex].offset = gOffset;
                s.sums[gSumIndex].flags = 0;
                // Only the final block can be short. With blength 1000 and remainder 500 over
                // three blocks, the blocks start at 0, 1000 and 2000, and the last has length 500.
                if (gSumIndex == (s.count - 1) && s.remainder != 0)
                {
                    s.sums[gSumIndex].len = s.remainder;
                }
                else
                {
                    s.sums[gSumIndex].len = s.blength;
                }
                gOffset += s.sums[gSumIndex].len;
            }
            else
            {
                // When count is 0, the index stays at -1 so that the completion test below matches
                // count - 1 = -1.
                gSumIndex = -1;
            }

            //Check to see if all sums are present
            if (gSumIndex == s.count - 1)
            {
                // All sums have arrived, so flength becomes the total basis length and the scan
                // runs inside this call.
                s.flength = gOffset;
                gOffset = 0;
                matchSums();
            }
        }

        /// <summary>
        /// Resets the counters and the MD5. It then either searches for block matches, or, when
        /// there are no sums or the file is empty, sends everything as literals. It returns false
        /// on abort or a failed read, and in that case no MD5 is sent.
        /// </summary>
        private bool matchSums()
        {
            //Reset Globals for this run
            gMD5Hasher = MD5.Create();
            gFalseAlarms = 0;
            gHashHits = 0;
            gLastMatch = 0;
            gMatches = 0;

            Int64 len = getFileLength();
            FileSyncStructures.MapStruct mbuf = null;

            if (len > 0)
            {   //mapped file
                // The read window is about 50 blocks, capped at MaxMapSize. MapFile rounds it up
                // to a multiple of blength, so blength 1000 gives 50001, which becomes 51000 when
                // the cap is larger.
                Int32 blockSize = (Int32)(Math.Min((Int64)s.blength * 50 + 1, FileSyncConstants.MaxMapSize));
                mbuf = SyncCommon.MapFile(len, blockSize, s.blength);
            }

            int[] hashTable = null;
            if (len > 0 && s.count > 0)
            {
                // hashSearch emits every token itself, including the final end token.
                hashTable = buildHashTable();
                if (!hashSearch(mbuf, hashTable, len))
                {
                    return false;
                }
            }
            else
            {
                // Without sums, literals are flushed in ChunkSize pieces with -2, which sends no
                // token, and then -1 sends the rest plus the end token. For an empty file mbuf
                // stays null, but the loop does not run and the last call has zero bytes to map.
                for (Int64 offset = gLastMatch + FileSyncConstants.ChunkSize; offset < len; offset += FileSyncConstants.ChunkSize)
                {
                    matched(mbuf, offset, -2);
                }
                matched(mbuf, len, -1);
            }

            // The hash has been fed every byte that passed through matched, literal or matched, in
            // file order, so it covers the whole file.
            gMD5Hasher.TransformFinalBlock(new Byte[0], 0, 0);
            sendFileMD5(gMD5Hasher.Hash);
            return true;
        }

        private void skipFile(Int64 offset, string buf)
        {
            fileSkip(offset, buf);
        }

        /// <summary>
        /// Each bucket holds the most recently added index, and each entry's chain points to the
        /// previous index with the same hash, with -1 ending the chain; chains therefore list
        /// indices in descending order. Sum2Hash yields 0 to 0xFFFF, so the table must cover that
        /// range.
        /// </summary>
        private int[] buildHashTable()
        {
            Int32[] hashTable = new Int32[FileSyncConstants.TableSize];

            for (Int32 h = 0; h < hashTable.Length; h++)
            {
                hashTable[h] = -1;
            }

            for (Int32 i = 0; i < s.count; i++)
            {
                UInt32 h = SyncCommon.Sum2Hash(s.sums[i].sum1);
                s.sums[i].chain = hashTable[h];
                hashTable[h] = i;
            }

            return hashTable;
        }

        /// <summary>
        /// Slides a window of k bytes over the file one byte at a time, updating the weak checksum
        /// halves s1 and s2 incrementally. At each offset the bucket for (s1, s2) is walked. A
        /// candidate must match the packed weak sum, the block length, and the first s2length bytes
        /// of the strong sum. On a match the block is emitted and the window jumps past it.
        /// </summary>
        private bool hashSearch(FileSyncStructures.MapStruct mbuf, int[] hashTable, Int64 len)
        {
            Int64 offset;
            Int64 end;
            Int32 k;
            Int32 backup;
            Byte[] sum2 = new Byte[FileSyncConstants.SumLength];
            UInt32 s1, s2, sum;
            SyncCommon.ByteWindow map;
            Int32 i;

            backup = 0;
            // The first window is one block long, or the whole file if the file is shorter.
            k = (Int32)(Math.Min(len, s.blength));

            map = SyncCommon.MapPtr(mbuf, 0, k, readFromFile);
            if (map == null)
            {
                return false;
            }

            sum = Checksum.GetChecksum1(map, k);
            s1 = sum & 0xFFFF;
            s2 = sum >> 16;

            offset = 0;
            // The last offset tested is len minus the final block's length: with len 2500 and a
            // final block of 500, end is 2001, so offsets 0 to 2000 are tried.
            end = len + 1 - s.sums[s.count - 1].len;
            do
            {
                if (checkAbort())
                {
                    return false;
                }
                
                // The strong checksum for this offset is computed at most once, however many chain
                // entries share the weak sum.
                Int32 done_csum2 = 0;
                UInt32 hash_entry = SyncCommon.Sum2Hash2(s1, s2);
                i = hashTable[hash_entry];

                // A non-negative head means some block shares this 16-bit hash. sum is then
                // repacked from the rolling halves, with s1 in the low half and s2 shifted high,
                // which is the same layout that was split apart after the first window.
                if (i >= 0)
                {
                    // we found a match for the 32 bit checksum, let's see if it's also a match
                    // for the 16 bit one
                    sum = (s1 & 0xFFFF) | (s2 << 16);
                    ++gHashHits;

                    do
                    {
                        if (sum == s.sums[i].sum1)
                        {
                            // also make sure the two blocks are the same length
                            Int32 l = (Int32)(Math.Min(s.blength, len - offset));
                            // A window shortened near the end may only match a block of equal
                            // length. A continue inside a do-while runs the loop condition, so it
                            // moves on to the next chain entry.
                            if (l != s.sums[i].len)
                            {
                                continue;
                            }

                            // in-place: compute md5 if not done already.
                            if (done_csum2 == 0)
                            {
                                map = SyncCommon.MapPtr(mbuf, offset, l, readFromFile);
                                if (map == null)
                                {
                                    return false;
                                }
                                sum2 = Checksum.GetChecksum2(map, l);
                                done_csum2 = 1;
                            }

                            if (!SyncCommon.ByteEquals(sum2, s.sums[i].sum2, s.s2length))
                            {
                                ++gFalseAlarms;
                                continue;
                            }

                            /* When updating in-place, the best possible match is one where the
                             * match index (i) is equal or less than the canonical match
                             * position as indicated by the block index (s.sums[i].offset).
                             * After finding a match, we have to look if a "better", i.e. lower
                             * indexed (and hence less overwritten) and identical match appears
                             * later in the hash chain. */
                            if (i != backup && backup < s.count)
                            {
                                // 1 = canonical match possible
                                // !(s.offset < offset) = canonical match is yet to come
                                if (s.sums[backup].offset >= offset || (s.sums[backup].flags & FileSyncConstants.SumFlgSameOffset) > 0)
                                {
                                    // This swaps in the block that directly follows the previous
                                    // match, but only when it is identical in both sums.
                                    if (sum == s.sums[backup].sum1 && SyncCommon.ByteEquals(sum2, s.sums[backup].sum2, s.s2length) && backup > 0)
                                    {
                                        i = backup;
                                    }
                                }
                            }

                            // backup becomes the block after this one, the preferred next match.
                            backup = i + 1;
                            matched(mbuf, offset, i);
                            // The minus one is there because the loop's ++offset follows. A
                            // 1000-byte match at 0 sets offset to 999, and the sum is recomputed
                            // for the window at 999. The roll below then drops byte 999 and adds
                            // byte 999+k, so the next test starts at 1000.
                            offset += s.sums[i].len - 1;

                            k = (Int32)(Math.Min(s.blength, len - offset));
                            map = SyncCommon.MapPtr(mbuf, offset, k, readFromFile);
                            if (map == null)
                            {
                                return false;
                            }
                            sum = Checksum.GetChecksum1(map, k);
                            s1 = sum & 0xFFFF;
                            s2 = sum >> 16;
                            ++gMatches;
                            break;
                        }
                    } while ((i = s.sums[i].chain) >= 0);
                }

                Int32 back;
                Int64 more;
                // The window is mapped from gLastMatch, so it spans the literal bytes not yet sent
                // as well as the k+1 bytes the roll needs; back is clamped at 0.
                back = (Int32)(offset - gLastMatch);
                if (back < 0)
                {
                    back = 0;
                }
                // more is 1 while a byte exists past the window; at the tail there is none, and
                // the window shrinks by one each step instead.
                more = (offset + k < len) ? 1 : 0;
                map = SyncCommon.MapPtr(mbuf, offset - back, (Int32)(k + more + back), readFromFile);
                if (map == null)
                {
                    return false;
                }

                UInt32 c;
                map.Offset += back;
                c = map.BaseData[map.Offset];
                // Removing byte c takes c+CharOffset from s1 and k times that from s2, since the
                // byte counted once per window position. Adding the next byte adds to s1, and s2
                // then gains the new s1.
                s1 -= c + FileSyncConstants.CharOffset;
                s2 -= (UInt32)(k * (c + FileSyncConstants.CharOffset));

                if (more > 0)
                {
                    c = map.BaseData[map.Offset + k];
                    s1 += c + FileSyncConstants.CharOffset;
                    s2 += s1;
                }
                else
                {
                    --k;
                }
                // This caps the literal backlog. Once it reaches one block plus ChunkSize and the
                // end is more than ChunkSize away, everything up to one block behind offset is
                // sent as literal with -2, which moves gLastMatch without sending a token.
                if (back >= (s.blength + FileSyncConstants.ChunkSize) && (end - offset) > FileSyncConstants.ChunkSize)
                {
                    matched(mbuf, offset - s.blength, -2);
                }

                if(UpdateProgress != null)
                    UpdateProgress(offset);

                ++offset;
            } while (offset < end);

            // Bytes after the last match go out as literal, followed by the end token.
            matched(mbuf, len, -1);
            SyncCommon.MapPtr(mbuf, len - 1, 1, readFromFile);

            if (UpdateProgress != null)
                UpdateProgress(len);
            
            return true;
        }

        /// <summary>
        /// Sends the literal run from gLastMatch to offset, then the token for i. It feeds the
        /// literal and the matched block to MD5 in ChunkSize pieces and moves gLastMatch past both.
        /// An i of 0 or more is a block index, -1 ends the stream, and -2 sends literal data only.
        /// </summary>
        private void matched(FileSyncStructures.MapStruct mbuf, Int64 offset, Int64 i)
        {
            Int64 n = offset - gLastMatch;
            /* n is the length of the literal data.  send the data first */

            sendToken(i, mbuf, gLastMatch, n);
            if (i >= 0)
            {
                n += s.sums[i].len;
            }
            // For example, gLastMatch 0, offset 300 and a 1000-byte block i give 300 literal bytes
            // sent, 1300 bytes hashed, and a gLastMatch of 1300.
            for (Int64 j = 0; j < n; j += FileSyncConstants.ChunkSize)
            {
                Int32 n1 = (Int32)(Math.Min(FileSyncConstants.ChunkSize, (n - j)));
                SyncCommon.ByteWindow map = SyncCommon.MapPtr(mbuf, (gLastMatch + j), n1, readFromFile);
                gMD5Hasher.TransformBlock(map.BaseData, map.Offset, n1, null, 0);
            }

            if (i >= 0)
            {
                gLastMatch = offset + s.sums[i].len;
            }
            else
            {
                gLastMatch = offset;
            }

            if (UpdateProgress != null)
                UpdateProgress(offset);
        }

        /// <summary>
        /// Literal packages carry the byte count as packageLen and 1 as the index. A token carries
        /// packageLen 0 and -(i+1): block 5 is sent as -6, and the end marker -1 is sent as 0.
        /// GenerateFile.ProcessTokenPackage reverses this encoding.
        /// </summary>
        private void sendToken(Int64 i, FileSyncStructures.MapStruct mbuf, Int64 offset, Int64 n)
        {
            if (n > 0)
            {
                Int64 l = 0;
                while (l < n)
                {
                    Int32 n1 = (Int32)(Math.Min(FileSyncConstants.MaxPackageSize, (n - l)));
                    SyncCommon.ByteWindow map = SyncCommon.MapPtr(mbuf, offset + l, n1, readFromFile);
                    // The bytes are copied out because the window buffer is shared and refilled by
                    // later MapPtr calls.
                    Byte[] p = new Byte[map.Length];
                    Buffer.BlockCopy(map.BaseData, map.Offset, p, 0, map.Length);
                    sendPackage(n1, 1, p);
                    l += n1;
                }
            }

            if (i != -2)
            {
                sendPackage(0, (-(i + 1)), null);
            }
        }
    }

    /// <summary>
    /// This is the side that owns the basis file. The constructor fixes the block size and count
    /// from the file length, and GenerateChecksums sends them. ProcessTokenPackage is then called
    /// once per received package, in order, and ProcessFileMD5 is called last because it finalises
    /// the hash.
    /// </summary>
    public class GenerateFile
    {
        /// <summary>
        /// Delegates
        /// </summary>
        public delegate void SendChecksumHeaderDelegate(FileSyncStructures.SumStruct sum);
        public delegate void SendChecksumsDelegate(UInt32 sum1, Byte[] sum2, Boolean last);
        public delegate void FileSkipDelegate(Int64 offset, string message);
        
        /// <summary>
        /// Delegates to handel the callbacks from the calling class
        /// </summary>
        WriteToFileDelegate writeToFile;
        FileSkipDelegate fileSkip;
        ReadFromFileDelegate readFromFile;
        SendChecksumHeaderDelegate sendChecksumHeader;
        SendChecksumsDelegate sendChecksums;
        CheckAbortDelegate checkAbort;

        /// <summary>
        /// Public Variables
        /// </summary>
        public UpdateFileProgress UpdateProgress;
        Archiver archiver;
       
        /// <summary>
        /// Some Global Variables
        /// </summary>
        MD5 gMD5Hasher;
        /// <summary>
        /// gOffset is the number of bytes written to the rebuilt file so far, and gOffset2 is the
        /// basis offset of the block being copied.
        /// </summary>
        Int64 gOffset;
        Int64 gOffset2;
        FileSyncStructures.SumStruct gSum;
        FileSyncStructures.MapStruct gMap;
        /// <summary>
        /// These count the rebuilt bytes that came from basis blocks and from literal packages.
        /// </summary>
        Int64 bytesFromFile;
        Int64 bytesFromPatches;

        public Int64 BytesFromFile
        {
            get
            {
                return bytesFromFile;
            }
        }

        public Int64 BytesFromPatches
        {
            get
            {
                return bytesFromPatches;
            }
        }

        public Archiver Archiver
        {
            get { return archiver; }
            set { archiver = value; }
        }

        /// <summary>
        /// FileSum Construction
        /// </summary>
        /// <param name="fileLength"></param>
        /// <param name="wf">WriteFileByte Callback</param>
        /// <param name="fb">ReadFileByte Callback</param>
        /// <param name="fs">FileSkip Callback</param>
        /// <param name="arc">Archiver</param>
        /// <param name="sh">SendChecksumHeader Callback</param>
        /// <param name="sc">SendChecksums Callback</param>
        /// <param name="ca">CheckAbort Callback</param>
        public GenerateFile(Int64 fileLength, WriteToFileDelegate wf, ReadFromFileDelegate fb, FileSkipDelegate fs, Archiver arc, SendChecksumHeaderDelegate sh, SendChecksumsDelegate sc, CheckAbortDelegate ca)
        {
            writeToFile = wf;
            readFromFile = fb;
            fileSkip = fs;
            gOffset = 0;
            gOffset2 = 0;
            archiver = arc;
            sendChecksumHeader = sh;
            sendChecksums = sc;
            checkAbort = ca;    

            gSum = SyncCommon.SumSizesSqroot(fileLength);
            // A read size of 1048576 is rounded up to a block multiple, so blength 1000 gives
            // 1049000.
            gMap = SyncCommon.MapFile(fileLength, 1048576, gSum.blength);
            gMD5Hasher = MD5.Create();

            // The archiver gets the basis length, block count and block size here, before any
            // AddIndex call.
            if(archiver != null)
                archiver.InitArchive(gSum.flength, gSum.count, gSum.blength);
        }

        public void GenerateChecksums()
        {
            Int64 offset = 0;
            Int64 length = gSum.flength;
            Int32 l;
            
            // The header goes first so the receiver can size its table. Then there is one call per
            // block, with last set on the final one.
            sendChecksumHeader(gSum); 
            for (Int64 i = 0; i < gSum.count; i++)
            {
                // Abort, or a failed read below, stops after a partial set of sums, and the
                // receiver then never reaches its announced count.
                if (checkAbort())
                {
                    return;
                }
               
                // Blocks are read in order, and only the last may be shorter, holding the
                // remainder.
                l = (Int32)Math.Min(length, gSum.blength);
                SyncCommon.ByteWindow m = SyncCommon.MapPtr(gMap, offset, l, readFromFile);
                if (m == null)
                    return;

                length = length - l;
                offset = offset + l;

                UInt32 sum1 = Checksum.GetChecksum1(m, l);
                Byte[] sum2 = Checksum.GetChecksum2(m, l);

                sendChecksums(sum1, sum2, i == (gSum.count - 1));
            }
        }

        public void ProcessTokenPackage(Int32 packagesize, Int64 i, Byte[] data)
        {
            SyncCommon.ByteWindow map = null;

            // A positive packagesize marks literal data; otherwise i holds a token.
            if (packagesize > 0)
            {
                if (data == null || packagesize > data.Length)
                {
                    fileSkip(gOffset, "Invalid patch package size");
                    return;
                }
                // i is reused as the byte count, and any data beyond packagesize is ignored.
                i = Math.Min(FileSyncConstants.MaxPackageSize, packagesize);
                gMD5Hasher.TransformBlock(data, 0, (Int32)i, data, 0);

                // A failed write is reported through fileSkip, but the offset still advances.
                if (!writeToFile(data, 0, (Int32)i))
                {
                    fileSkip(gOffset, "Error writing patch to temp file");
                }
                gOffset = gOffset + i;
                bytesFromPatches = bytesFromPatches + i;
            }
            else
            {
                // Decodes -(i+1). A received -6 gives block 5, and the end marker 0 gives -1,
                // which the i > -1 test skips.
                i = -(i + 1);
                if (i >= gSum.count)
                {
                    fileSkip(gOffset, "Invalid block index");
                    return;
                }
                if (i > -1)
                {
                    // Block i starts at i * blength in the basis, and the last block takes the
                    // remainder when it is non-zero.
                    gOffset2 = i * gSum.blength;
                    Int32 l = gSum.blength;
                    if ((i == gSum.count - 1) && gSum.remainder != 0)
                    {
                        l = gSum.remainder;
                    }
                    map = SyncCommon.MapPtr(gMap, gOffset2, l, readFromFile);
                    if (map == null)
                    {
                        return;
                    }
                    gMD5Hasher.TransformBlock(map.BaseData, map.Offset, l, map.BaseData, map.Offset);
                    if (map != null && !writeToFile(map.BaseData, map.Offset, l))
                    {
                        fileSkip(gOffset, "Error writing non-patch to temp file");
                    }
                    bytesFromFile += l;

                    // Records that basis block i now sits at gOffset in the rebuilt file.
                    if (archiver != null)
                        archiver.AddIndex(i, gOffset);

                    gOffset = gOffset + l;
                }
            }

            if(UpdateProgress != null)
                UpdateProgress(gOffset);
        }

        public Boolean ProcessFileMD5(Byte[] crc)
        {
            // Finalises the hash over every byte written, then compares crc.Length bytes; a crc
            // longer than the 16-byte MD5 hash fails.
            gMD5Hasher.TransformFinalBlock(new Byte[0], 0, 0);
            
            if (!SyncCommon.ByteEquals(gMD5Hasher.Hash, crc, crc.Length))
            {
                return false;
            }

            return true;
        }

    }

    /// <summary>
    /// Collects, for each basis block index, the positions in the rebuilt file where GenerateFile
    /// copied that block. RunArchive then emits sections in block order: FromFile ranges of the
    /// rebuilt file and FromPatch ranges of the basis that were not reused. RunArchive needs the
    /// WriteToArchiveDelegate constructor and FileDelete needs the other, because each constructor
    /// leaves the other delegate unset.
    /// </summary>
    public class Archiver
    {
        public delegate bool WriteToArchiveDelegate(ArchiveHeader header);
        public delegate bool WriteToArchive2Delegate(long id, long modified, string ex, byte[] checksum, ArchiveHeader header);
        private WriteToArchiveDelegate writeToArchive;
        private WriteToArchive2Delegate writeToArchive2;

        /// <summary>
        /// gIndexs maps a block index to its distinct rebuilt-file offsets. gPatchOffset and
        /// gPatchSize hold the pending FromFile run not yet added to the header, and a size of 0
        /// means nothing is pending.
        /// </summary>
        Dictionary<long, List<long>> gIndexs;
        int gBLength;
        Int64 gFileSize;
        Int64 gIndexCount;
        Int64 gPatchSize;
        Int64 gPatchOffset;
        ArchiveHeader gHeader;

        public Archiver(WriteToArchiveDelegate wf)
        {
            gPatchSize = 0;
            gPatchOffset = 0;
            gIndexs = new Dictionary<long, List<long>>();
            this.writeToArchive = wf;
        }

        public Archiver(WriteToArchive2Delegate wf)
        {
            gPatchSize = 0;
            gPatchOffset = 0;
            gIndexs = new Dictionary<long, List<long>>();
            this.writeToArchive2 = wf;
        }

        public void InitArchive(Int64 fileLength, Int64 indexCount, Int32 bLen)
        {
            gHeader = new ArchiveHeader(fileLength, bLen);

            gFileSize = fileLength;
            gBLength = bLen;
            gIndexCount = indexCount;
        }

        public bool FileDelete(long id, long fileLength, long modified, string ex, byte[] checksum)
        {
            // Describes the whole file as one FromPatch section, using block size 0.
            InitArchive(fileLength, 0, 0);
            addPatchSection(0, fileLength);

            return writeToArchive2(id, modified, ex, checksum, gHeader);
        }

        public void AddIndex(Int64 index, Int64 offset)
        {
            List<Int64> offData = null;

            if (!gIndexs.TryGetValue(index, out offData))
            {
                offData = new List<Int64>();
                gIndexs.Add(index, offData);
            }

            // Duplicates are dropped, so each offset appears once per block.
            if (!offData.Exists(delegate(Int64 o) { return o == offset; }))
            {
                offData.Add(offset);
            }
        }

        public bool RunArchive()
        {
            for (Int64 i = 0; i < gIndexCount; i++)
            {
                Int64 len = gBLength;
                if (i == gIndexCount - 1)
                {
                    // The last block's length: 2500 bytes with blocks of 1000 gives 500, and an
                    // exact multiple gives a full block.
                    len = gFileSize % gBLength;
                    if (len == 0)
                    {
                        len = gBLength;
                    }
                }

                List<Int64> offData = null;
                if (!gIndexs.TryGetValue(i, out offData))
                {
                    // For a block that was not reused, the pending run is closed first so sections
                    // stay in block order; then the basis range is recorded as patch.
                    closeFromFileSection();
                    addPatchSection(i * gBLength, len);
                }
                else if (offData.Count > 1)
                {
                    // With several copies, the one closest to the end of the pending run is chosen
                    // so it can extend that run; with nothing pending, the block's own basis
                    // position is the target. For a pending run 0..2000 with candidates 5000 and
                    // 2000, 2000 is picked and the run grows.
                    Int64 currentOffset = gPatchOffset + gPatchSize;
                    if (currentOffset == 0)
                        currentOffset = i * gBLength;

                    Int64 diff;
                    Int32 indexOfClosest = 0;
                    Int32 closestCurrent = 0;
                    for (Int32 j = 0; j < offData.Count; j++)
                    {
                        diff = offData[j] - currentOffset;

                        if (diff < 0)
                            diff = diff * -1;

                        if (j == 0)
                        {
                            closestCurrent = (int)diff;
                        }
                        else if (closestCurrent > diff)
                        {
                            closestCurrent = (int)diff;
                            indexOfClosest = j;
                        }
                    }

                    fromFileSection(offData[indexOfClosest], len);
                }
                else
                {
                    fromFileSection(offData[0], len);
                }
            }

            closeFromFileSection();
            return writeToArchive(gHeader);
        }

        private void addPatchSection(Int64 offset, Int64 length)
        {
            gHeader.AddPatch(ArchiveHeader.EnumPatchType.FromPatch, offset, length);
        }

        private void fromFileSection(Int64 offset, Int64 size)
        {
            // Extends the pending run when the new range starts exactly at its end; otherwise it
            // emits the run and starts a new one. So (0,1000) then (1000,1000) merge into
            // (0,2000), and a following (8000,500) closes that run.
            if (gPatchSize == 0)
            {
                gPatchOffset = offset;
                gPatchSize = size;
            }
            else if (gPatchOffset + gPatchSize == offset)
            {
                gPatchSize += size;
            }
            else
            {
                closeFromFileSection();

                gPatchOffset = offset;
                gPatchSize = size;
            }
        }

        private void closeFromFileSection()
        {
            // Both fields are reset after emitting, so the next fromFileSection starts a fresh
            // run.
            if (gPatchSize > 0)
            {
                gHeader.AddPatch(ArchiveHeader.EnumPatchType.FromFile, gPatchOffset, gPatchSize);
                gPatchOffset = 0;
                gPatchSize = 0;
            }
        }

    }

    /// <summary>
    /// The serialised form is an Int64 file size, an Int32 block length and an Int32 patch count,
    /// then for each patch an Int32 type, an Int64 offset and an Int64 size. Deserialize reads the
    /// fields in the same order.
    /// </summary>
    public class ArchiveHeader
    {
        public enum EnumPatchType
        {
            FromFile = 0,
            FromPatch = 1,
        }

        public class PatchDetails
        {
            public EnumPatchType PatchType;
            public Int64 Offset;
            public Int64 Size;
        }

        public Int64 FileSize;
        public Int32 BLength;
        public List<PatchDetails> Patches;

        public ArchiveHeader(byte [] serilized)
        {
            // The list must exist before Deserialize runs, because Deserialize appends to it.
            this.Patches = new List<PatchDetails>();
            this.Deserialize(serilized);
        }

        public ArchiveHeader(Int64 fSize, Int32 blen)
        {
            this.FileSize = fSize;
            this.BLength = blen;
            this.Patches = new List<PatchDetails>();
        }

        public void AddPatch(EnumPatchType t, Int64 offset, Int64 size)
        {
            // Sections of zero or negative size are dropped.
            if (size > 0)
            {
                PatchDetails pd = new PatchDetails();
                pd.PatchType = t;
                pd.Offset = offset;
                pd.Size = size;
                this.Patches.Add(pd);
            }
        }

        public byte[] Serialize()
        {
            iStream iFile = new iStream();
            iFile.Add(this.FileSize);
            iFile.Add(this.BLength);
            iFile.Add(this.Patches.Count);
            foreach (PatchDetails p in Patches)
            {
                iFile.Add((Int32)p.PatchType);
                iFile.Add(p.Offset);
                iFile.Add(p.Size);
            }
            // The cast requires that the parameterless iStream writes to a MemoryStream.
            return ((MemoryStream)(iFile.BaseStream)).ToArray();
        }

        public void Deserialize(byte[] data)
        {
            iStream iFile = new iStream(new MemoryStream(data));
            this.FileSize = iFile.ToInt64();
            this.BLength = iFile.ToInt32();
            Int32 count = iFile.ToInt32();

            for (Int32 i = 0; i < count; i++)
            {
                PatchDetails p = new PatchDetails();
                p.PatchType = (EnumPatchType)iFile.ToInt32();
                p.Offset = iFile.ToInt64();
                p.Size = iFile.ToInt64();
                this.Patches.Add(p);
            }
        }

    }
    
    public class ArchiveRegenPatch
    {
        public Int64 Offset;
        public Int64 PatchFileOffset;
        public Int64 Size;
        public Int64 PatchId;
        public bool Original;

        public ArchiveRegenPatch(Int64 offset, Int64 pOffset, Int64 size, Int64 patchId, bool orig)
        {
            Offset = offset;
            PatchFileOffset = pOffset;
            Size = size;
            PatchId = patchId;
            Original = orig;
        }
    }

    /// <summary>
    /// Rebuilds a file by writing an ArchiveHeader's sections in order. FromFile sections are read
    /// at their offsets through readOrginalFile, and FromPatch sections are read consecutively from
    /// the patch identified by patchId.
    /// </summary>
    public class RestoreFile
    {
        public delegate Byte[] ReadFromPatchDelegate(long patchId, Int64 offset, Int32 len);

        WriteToFileDelegate writeToFile;
        ReadFromFileDelegate readOrginalFile;
        ReadFromPatchDelegate readPatchFile;

        public RestoreFile(ReadFromFileDelegate ro, ReadFromPatchDelegate rp, WriteToFileDelegate w)
        {
            readOrginalFile = ro;
            readPatchFile = rp;
            writeToFile = w;
        }

        public bool Restore(Int64 patchId, ArchiveHeader arc, Int64 orgFileLength)
        {
            Int64 offsetPatchFile = 0;
            // The window covers the reference file up to MaxMapSize, and because the block size is
            // equal, MapFile does no rounding.
            Int32 blockSize = (int)Math.Min(orgFileLength, FileSyncConstants.MaxMapSize);
            FileSyncStructures.MapStruct mapStructOrg = SyncCommon.MapFile(orgFileLength, blockSize, blockSize);

            foreach (ArchiveHeader.PatchDetails p in arc.Patches)
            {
                if (p.PatchType == ArchiveHeader.EnumPatchType.FromFile)
                {
                    Int64 offItteration = p.Offset;
                    // Copies in BLength pieces. Size 2500 with BLength 1000 gives pieces of 1000,
                    // 1000 and 500; Size 2000 gives 1000, 1000 and a zero piece that is skipped.
                    Int64 sizesItteration = p.Size / arc.BLength;
                    Int32 orgSize;

                    for (Int64 i = 0; i <= sizesItteration; i++)
                    {
                        orgSize = arc.BLength;
                        if (i == sizesItteration)
                        {
                            orgSize = (Int32)(p.Size - (orgSize * i));
                        }

                        if (orgSize > 0)
                        {
                            SyncCommon.ByteWindow orginalSection = SyncCommon.MapPtr(mapStructOrg, offItteration, orgSize, readOrginalFile);
                            if (orginalSection == null)
                            {
                                return false;
                            }

                            if (!writeToFile(orginalSection.BaseData, orginalSection.Offset, orgSize))
                            {
                                return false;
                            }
                        }
                        offItteration = offItteration + orgSize;
                    }
                }
                else
                {
                    // Patch data is consumed sequentially, and offsetPatchFile carries over
                    // between FromPatch sections, so patch bytes must be stored in section order.
                    Int64 patchFileSize = p.Size;

                    while (patchFileSize > 0)
                    {
                        // Reads are at most 8000 bytes. A shorter result is accepted and the loop
                        // asks for the rest, but an empty or null read aborts the restore.
                        Int32 size = (int)Math.Min(patchFileSize, 8000L);
                        Byte[] patchData = readPatchFile(patchId, offsetPatchFile, size);
                        if (patchData == null || patchData.Length == 0)
                        {
                            return false;
                        }
                        Int32 numRead = patchData.Length;

                        if (!writeToFile(patchData, 0, numRead))
                        {
                            return false;
                        }

                        offsetPatchFile += numRead;
                        patchFileSize -= numRead;
                    }
                }
            }

            return true;
        }
    }

    public class SyncCommon
    {
        /// <summary>
        /// A view into a shared buffer whose valid bytes start at Offset. It holds only until the
        /// next MapPtr call on the same map, which may shift or refill the buffer.
        /// </summary>
        public class ByteWindow
        {
            public Byte[] BaseData;
            public Int32 Offset;
            public Int32 Length;
        }

        /// <summary>
        /// Creates an empty window description, and nothing is read until MapPtr. read_size is
        /// rounded up to a multiple of blk_size, so 50001 with blocks of 1000 becomes 51000; a
        /// blk_size of 0 skips the rounding.
        /// </summary>
        public static FileSyncStructures.MapStruct MapFile(Int64 len, Int32 read_size, Int32 blk_size)
        {
            FileSyncStructures.MapStruct map = new FileSyncStructures.MapStruct();

            if (blk_size != 0 && (read_size % blk_size) != 0)
            {
                read_size += (blk_size - (read_size % blk_size));
            }

            map.file_size = len;
            map.def_window_size = read_size;
            map.p = null;
            map.p_size = 0;
            map.p_offset = 0;
            map.p_fd_offset = 0;
            map.p_len = 0;
            map.status = 0;

            return map;
        }

        public static ByteWindow MapPtr(FileSyncStructures.MapStruct map, Int64 offset, Int32 len, ReadFromFileDelegate getFileBytes)
        {
            Int32 window_remain;
            Int32 numRead;
            // Zero-length requests return null, which the callers treat as a read failure.
            if (len == 0)
            {
                return null;
            }

            //See if the current window has the offset and len in cache
            if (offset >= map.p_offset && (offset + len) <= (map.p_offset + map.p_len))
            {
                // On a cache hit the requested range already lies in the loaded data, so no read
                // happens.
                return new ByteWindow { BaseData = map.p, Offset = (Int32)(offset - map.p_offset), Length = len };
            }

            Int64 window_start;
            Int64 align;
            Int64 window_size;

            // Find a mapping window that contains the requested offset
            // and performs the transfer with as little IO as possible. */

            window_start = offset;
            // A new window starts exactly at offset with the default size, is clipped at end of
            // file, and is grown if the request is larger.
            window_size = map.def_window_size;

            // Make sure we don't read past EOF */

            if ((window_start + window_size) > map.file_size)
            {
                window_size = (Int32)(map.file_size - window_start);
            }

            // Make sure the window has enough data for the request */

            if (len > window_size)
            {
                window_size = len;
            }

            // Resize the current window if necessary */

            if (window_size > map.p_size)
            {
                // The buffer only grows, so a later smaller window reuses the larger array.
                Array.Resize<Byte>(ref map.p, (Int32)window_size);
                map.p_size = (Int32)window_size;
            }

            // Slide and/or grow the window.
            //
            // We know that the input file offset for the portion of the window
            // that is already loaded is currently stored in p_offset, and that
            // the offset in the file we need should be stored in window_start
            //
            // The three cases are:
            // 1. window_start > p_offset.  Data can be recycled from
            //    the end of the old window into the beginning of the
            //    new window
            // 2. window_start <= p_offset.  Data can be recycled from
            //    the start of the old window into the end of the new
            //    window, if there is any overlap
            // 3. If window_start > (p_offset + p_len) or
            //    (window_start + window_size) < p_offset, then there
            //    isn't any overlap at all

            if ((window_start >= map.p_offset) && (window_start < (map.p_offset + map.p_len)) && ((window_start + window_size) >= (map.p_offset + map.p_len)))
            {
                // In the overlap case, the bytes already loaded from window_start onward move to
                // the front, and reading resumes at align, the end of the old data. For example,
                // with 0..51000 loaded, a new window at 50500 keeps 500 bytes and reads the rest
                // from 51000.
                align = (map.p_offset + map.p_len);   // end of loaded data
                window_remain = (Int32)(align - window_start);    // amount of loaded data
                window_size = window_size - window_remain;  // remaining size

                //Simply shift the window over */
                Buffer.BlockCopy(map.p, map.p_len - window_remain, map.p, 0, window_remain);
            }
            else
            {
                align = window_start;
                window_remain = 0;
            }

            // Map in the area at the end of the window that is
            // either new data not recycled from the previous window,
            // or an entirely new window */

            if (window_size <= 0)
            {
                throw new Exception("invalid read_size in map_ptr");
            }

            map.p_fd_offset = align;

            map.p_offset = window_start;
            map.p_len = (Int32)window_size;

            while (window_size > 0)
            {
                // The delegate may return fewer bytes than asked, and the loop continues from the
                // new position. A null result makes MapPtr return null, and an empty array throws,
                // since no progress is possible.
                Byte[] bytes = getFileBytes(map.p_fd_offset, (Int32)window_size);

                if (bytes == null)
                {
                    return null;
                }

                numRead = bytes.Length;

                Buffer.BlockCopy(bytes, 0, map.p, window_remain, numRead);

                if (numRead <= 0)
                {
                    throw new Exception("File changed mid-transfer");
                }

                map.p_fd_offset += numRead;
                window_remain += numRead;
                window_size -= numRead;
            }

            // The window starts at offset, so the caller's data begins at index 0. Length is the
            // whole buffer, which can exceed both the request and the loaded bytes.
            return new ByteWindow { BaseData = map.p, Offset = 0, Length = map.p.Length };
        }

        /// <summary>
        /// The block length is about the square root of the length, rounded down to a multiple of
        /// 8, with 700 as the floor and 2^29 as the ceiling. For len 1,000,000, the loop leaves c
        /// at 512, and bits from 512 down to 8 are kept while blength squared stays within len,
        /// giving 1000, so count is 1000 and remainder is 0. len 1500 gives 700, remainder 100 and
        /// count 3, and len 0 gives count 0.
        /// </summary>
        public static FileSyncStructures.SumStruct SumSizesSqroot(Int64 len)
        {
            FileSyncStructures.SumStruct sum = new FileSyncStructures.SumStruct();
            Int32 old_blength = 700;
            Int32 blength;
            Int32 s2length = 16;
            Int32 c;

            if (len <= old_blength * old_blength)
            {
                blength = old_blength;
            }
            else
            {
                c = 1;
                long l;
                Int64 loops;
                for (l = len, loops = 0; (l >>= 2) != 0; loops++)
                {
                    c <<= 1;
                }
                if (loops >= 31 || c >= (1 << 29))
                {
                    blength = 1 << 29;
                }
                else
                {
                    blength = 0;
                    do
                    {
                        blength |= c;
                        if (len < (Int64)blength * blength)
                        {
                            blength &= ~c;
                        }
                        c >>= 1;
                    } while (c >= 8);
                    blength = Math.Max(blength, old_blength);
                }
            }

            sum.flength = len;
            sum.blength = blength;
            sum.s2length = s2length;
            sum.remainder = (Int32)(len % blength);
            Int32 increase;
            if (sum.remainder != 0)
                increase = 1;
            else
                increase = 0;
            sum.count = (len / blength) + increase;

            return sum;
        }

        /// <summary>
        /// Adds the low 16 bits of each half and keeps 16 bits, since + binds tighter than &amp;:
        /// 0x1234 and 0xF000 give 0x10234, masked to 0x0234. Taking each half modulo 65536 lets the
        /// rolling values, which can exceed 16 bits, hash the same as a stored packed sum.
        /// </summary>
        public static UInt32 Sum2Hash2(UInt32 s1, UInt32 s2)
        {
            UInt32 sum1 = s1 % 65536;
            UInt32 sum2 = s2 % 65536;
            return sum1 + sum2 & 0xFFFF;

        }

        /// <summary>
        /// Splits a packed weak sum, low half first, so that buildHashTable's buckets agree with
        /// lookups through Sum2Hash2 on the rolling halves.
        /// </summary>
        public static UInt32 Sum2Hash(UInt32 sum)
        {
            UInt32 sum1 = (sum & 0xFFFF);
            UInt32 sum2 = (sum >> 16);

            return Sum2Hash2(sum1, sum2);

        }

        /// <summary>
        /// Compares only the first length bytes, which lets a strong sum be checked on its first
        /// s2length bytes. It returns false if either array is shorter and true for length 0.
        /// </summary>
        public static Boolean ByteEquals(Byte[] byteArray1, Byte[] byteArray2, int length)
        {
            if (byteArray1.Length < length || byteArray2.Length < length)
            {
                return false;
            }

            for (int i = 0; i < length; i++)
            {
                if (byteArray1[i] != byteArray2[i])
                {
                    return false;
                }
            }

            return true;

        }
    }
}
