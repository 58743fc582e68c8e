/*
 * Checks two binary formats and throws InvalidDataException at the first structural fault; a
 * method that returns normally has accepted its input. ValidateStream walks a little-endian stream
 * of optional table, reference groups, an offset index and segments through a bounds-checked
 * ByteReader, and checks each reference against IndexBounds. DecompressImage walks PNG chunks,
 * checks chunk order, CRCs and header limits, then inflates the concatenated data chunks and
 * checks the scanline layout. Both methods build no output.
 */
namespace Updates {
    using System;
    using System.Buffers.Binary;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Text;
    using App.Resources;

    internal static class PngChunkValidator {
        /// <summary>
        /// A 256-entry lookup table, built once by shifting each byte value right eight times and
        /// XOR-ing the constant whenever the low bit is set; ComputeCrc reads from it.
        /// </summary>
        private static readonly uint[] crcTable = Enumerable.Range(0, 256).Select(value => { var crc = (uint)value; for (var bit = 0; bit < 8; bit++) { crc = (crc >> 1) ^ (((crc & 1u) != 0u) ? 0xEDB88320u : 0u); } return crc; }).ToArray();

        public static void ValidateStream(byte[] data) {
            var bounds = new IndexBounds();
            var reader = new ByteReader(data);
            var count = reader.ReadByte();

            var tableSize = 0;
            // A leading 0xFF marks an optional table of two-byte entries. The real group count
            // then follows the table.
            if(count == 0xFF) {
                tableSize = reader.ReadByte();

                // A stored size of 0 stands for 256, so the table spans 2 to 512 bytes. A
                // tableSize left at 0 later means there is no table.
                if(tableSize == 0) { tableSize = 256; }
                reader.Skip(tableSize * 2);
                count = reader.ReadByte();
            }

            if(count == 0) { throw CreateError(StringTable.CachedString424()); }

            var references = new List<int>();
            for(var group = 0; group < count; group++) {
                reader.Skip(12);
                var entries = reader.ReadInt32();
                // Each entry takes 7 bytes (3 skipped plus a 4-byte reference), so this bound
                // rejects a count the remaining data cannot hold before looping over it.
                if(entries < 0 || entries > 65536 || entries > reader.Remaining / 7) { throw CreateError(StringTable.CachedString425()); }

                for(var entry = 0; entry < entries; entry++) {
                    reader.Skip(3); references.Add(reader.ReadInt32());
                }
            }

            bounds.MaxIndex = reader.ReadInt32();
            // MaxIndex + 1 offsets of 4 bytes each must fit in what is left. MaxIndex counts
            // segments, and reference values run from 0 to MaxIndex - 1.
            if(bounds.MaxIndex < 0 || bounds.MaxIndex > 65536 || bounds.MaxIndex >= reader.Remaining / 4) { throw CreateError(StringTable.CachedString426()); }

            var offsets = new int[bounds.MaxIndex + 1];
            for(var index = 0; index <= bounds.MaxIndex; index++) { offsets[index] = reader.ReadInt32(); }

            var start = reader.Position;
            // Offsets are relative to start and must run from 0 to exactly the remaining length.
            // For example, 100 remaining bytes need offsets[0] = 0 and a last offset of 100.
            if(offsets[0] != 0 || offsets[offsets.Length - 1] != reader.Remaining || references.Any(bounds.IsIndexOutOfRange) == true) { throw CreateError(StringTable.CachedString427()); }

            for(var index = 0; index < bounds.MaxIndex; index++) {
                // Offsets must not decrease and must stay inside the data, so that segment index
                // has the byte range start + offsets[index] to start + offsets[index + 1].
                if(offsets[index] < 0 || offsets[index + 1] < offsets[index] || offsets[index + 1] > data.Length - start) { throw CreateError(StringTable.CachedString428()); }
                reader.Position = start + offsets[index];
                var end = start + offsets[index + 1]; reader.Skip(3);
                for(var runs = reader.ReadByte(); runs > 0; runs--) {
                    var total = 0;
                    for(var spans = reader.ReadByte(); spans > 0; spans--) {
                        // The header must be even; half of it plus the span length is added to the
                        // run total, which is capped at 65536. For example, header 10 and length 3
                        // add 8.
                        var header = reader.ReadByte(); var length = reader.ReadByte(); total += (header / 2) + length;
                        if((header & 1) != 0 || total > 65536) { throw CreateError(StringTable.CachedString429()); }

                        // Without a table each span item is 2 bytes skipped unread. With a table
                        // each item is one byte that must be below tableSize.
                        if(tableSize == 0) { reader.Skip(length * 2); }

                        else
                            for(var remaining = length; remaining > 0; remaining--) { if(reader.ReadByte() >= tableSize) { throw CreateError(StringTable.CachedString430()); } }

                        // A span that reads past its segment's end fails here. The check at the
                        // end of the segment then demands that its runs end exactly on the
                        // boundary.
                        if(reader.Position > end) { throw CreateError(StringTable.CachedString431()); }
                    }
                }

                if(reader.Position != end) { throw CreateError(StringTable.CachedString432()); }
            }
        }

        /// <summary>
        /// The first 8 bytes must match a fixed signature, and 33 bytes is the minimum length
        /// accepted. Chunks are read with big-endian lengths, unlike ValidateStream.
        /// </summary>
        public static void DecompressImage(byte[] data) {
            if(data.Length < 33 || data.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) == false) { throw CreateError(StringTable.CachedString433()); }

            var offset = 8;
            var width = 0; var height = 0; var bitDepth = 0; var colorType = 0;
            var hasHeader = false; var hasPalette = false; var hasData = false; var dataEnded = false; var hasEnd = false;
            using var compressed = new MemoryStream();
            for(; offset < data.Length; offset += 12 + checked((int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset, 4)))) {
                if(data.Length - offset < 12) { throw CreateError(StringTable.CachedString434()); }

                var chunkLength = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset, 4));
                if(chunkLength > (ulong)data.Length - (ulong)offset - 12) { throw CreateError(StringTable.CachedString435()); }

                var length = (int)chunkLength;
                var type = Encoding.ASCII.GetString(data, offset + 4, 4);
                // The type must be four ASCII letters, and bit 5 of its third byte must be clear.
                if(type.Any(static c => ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')) == false) || (data[offset + 6] & 0x20) != 0) { throw CreateError(StringTable.CachedString436()); }

                // The CRC covers the type and body, but not the length field.
                var crc = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset + 8 + length, 4));
                if(ComputeCrc(data.AsSpan(offset + 4, length + 4)) != crc) { throw CreateError(StringTable.CachedString437()); }

                var body = data.AsSpan(offset + 8, length);
                // The first chunk must be the header chunk. Once data has been seen, any other
                // chunk type marks the data as ended, so data chunks must be consecutive.
                if(hasHeader == false && type != StringTable.CachedString438()) { throw CreateError(StringTable.CachedString439()); } if(hasData == true && type != StringTable.CachedString440()) { dataEnded = true; }

                if(type == StringTable.CachedString438()) {
                    if(hasHeader == true || length != 13) { throw CreateError(StringTable.CachedString443()); }
                    width = BinaryPrimitives.ReadInt32BigEndian(body);
                    height = BinaryPrimitives.ReadInt32BigEndian(body[4..]);
                    bitDepth = body[8];
                    colorType = body[9];
                    // Allowed bit depths for each color type follow PNG; any other color type
                    // fails.
                    var validDepth = colorType switch { 0 => bitDepth is 1 or 2 or 4 or 8 or 16, 2 or 4 or 6 => bitDepth is 8 or 16, 3 => bitDepth is 1 or 2 or 4 or 8, _ => false };
                    if(width < 1 || width > 4096 || height < 1 || height > 4096 || (long)width * height > 16777216L || validDepth == false || body[10] != 0 || body[11] != 0 || body[12] != 0) { throw CreateError(StringTable.CachedString444()); }
                    hasHeader = true;
                }

                else if(type == StringTable.CachedString441()) {
                    // A palette holds 1 to 256 three-byte entries, comes before data and is
                    // refused for color types 0 and 4. For color type 3 it also holds at most
                    // 2^bitDepth entries, so depth 4 allows up to 48 bytes.
                    if((hasPalette || hasData) || (colorType == 0 || colorType == 4) || length < 3 || length > 768 || (length % 3) != 0 || (colorType == 3 && (length / 3) > (1 << bitDepth))) { throw CreateError(StringTable.CachedString445()); }
                    hasPalette = true;
                }

                else if(type == StringTable.CachedString440()) {
                    if(dataEnded || (colorType == 3 && !hasPalette)) { throw CreateError(StringTable.CachedString446()); }
                    compressed.Write(body);
                    hasData = true;
                }

                else if(type == StringTable.CachedString442()) {
                    // The end chunk must be empty, follow data and finish exactly at the end of
                    // the array.
                    if(!hasData || length != 0 || (offset + 12) != data.Length) { throw CreateError(StringTable.CachedString447()); }
                    hasEnd = true;
                }

                else if((data[offset + 4] & 0x20) == 0) { throw CreateError(StringTable.CachedString448()); }
            }

            if(hasEnd == false) { throw CreateError(StringTable.CachedString449()); }

            // Channels come from the color type: 0 and 3 give 1, 2 gives 3, 4 gives 2 and 6 gives
            // 4.
            var channels = colorType is 0 or 3 ? 1 : colorType == 2 ? 3 : colorType == 4 ? 2 : 4;
            // Row bytes are the pixel bits rounded up to whole bytes. Width 3 with one 1-bit
            // channel gives (3 + 7) / 8 = 1 byte; the header limits cap a row at 4096 × 4 × 16 / 8
            // = 32768 bytes.
            var row = new byte[checked((((width * channels) * bitDepth) + 7) / 8)];
            compressed.Position = 0;
            using var inflater = new ZLibStream(compressed, CompressionMode.Decompress);
            // Each scanline must inflate to one filter byte from 0 to 4 followed by a full row. A
            // short stream is rethrown as InvalidDataException.
            for(var line = 0; line < height; line++) {
                int filter;
                if((filter = inflater.ReadByte()) < 0 || filter > 4) { throw CreateError(StringTable.CachedString450()); }
                try { inflater.ReadExactly(row); } catch(EndOfStreamException ex) { throw new InvalidDataException(StringTable.CachedString451(), ex); }
            }

            // Any byte left after the last scanline is rejected.
            if(inflater.ReadByte() != -1) { throw CreateError(StringTable.CachedString452()); }
        }

        /// <summary>
        /// Starts from all ones and inverts the result, for comparison with the stored chunk CRC.
        /// </summary>
        private static uint ComputeCrc(ReadOnlySpan<byte> bytes) {
            var crc = uint.MaxValue;
            foreach(var value in bytes) { crc = crcTable[(int)(crc ^ value) & 0xFF] ^ (crc >> 8); }

            return ~crc;
        }

        private static InvalidDataException CreateError(string message) => new InvalidDataException(message);

        /// <summary>
        /// Every read and skip checks Remaining first and throws InvalidDataException instead of
        /// running past the buffer. Setting Position is not checked, so callers must range-check it
        /// first.
        /// </summary>
        private sealed class ByteReader {
            private byte[] buffer;
            private int position;

            public ByteReader(byte[] bytes) { this.buffer = bytes; }

            public int Position { get => this.position; set => this.position = value; }

            public int Remaining => this.buffer.Length - this.Position;

            public void Skip(int count) {
                if(count < 0 || count > this.Remaining) { throw CreateError(StringTable.CachedString710()); }

                this.Position += count;
            }

            public byte ReadByte() {
                if(this.Remaining < 1) { throw CreateError(StringTable.CachedString710()); }

                return this.buffer[this.Position++];
            }

            public int ReadInt32() {
                if(this.Remaining < 4) { throw CreateError(StringTable.CachedString710()); }

                var value = BinaryPrimitives.ReadInt32LittleEndian(this.buffer.AsSpan(this.Position, 4));
                this.Position += 4;
                return value;
            }
        }

        /// <summary>
        /// A reference is in range when it is at least 0 and below MaxIndex, which matches the
        /// MaxIndex segments the offset table defines.
        /// </summary>
        private sealed class IndexBounds {
            public int MaxIndex;

            public bool IsIndexOutOfRange(int index) => index < 0 || index >= this.MaxIndex;
        }
    }
}
