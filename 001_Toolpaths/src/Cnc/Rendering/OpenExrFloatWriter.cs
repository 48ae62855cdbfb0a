/*
 * Writes a single-channel, uncompressed scanline OpenEXR image whose pixel rows come from a caller
 * callback, so the whole image is never held as bytes. Write lays down the header, then a table of
 * per-row block offsets computed up front from the fixed block size, then one block per row.
 * Everything goes into a temporary file that replaces the target only after the stream closes
 * without cancellation. Header attributes go through WriteAttribute, which buffers each payload so
 * its size can be written first.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Toolpaths.Cnc.Rendering
{
    /// <summary>
    /// Writes minimal scanline OpenEXR files with one 32-bit floating-point channel named Y.
    /// No OpenEXR package and no external imaging runtime are required.
    /// </summary>
    internal static class OpenExrFloatWriter
    {
        private const int OpenExrMagic = 20000630;
        private const int OpenExrVersion = 2;

        public static void Write(string filePath, int width, int height, Action<int, float[]> fillScanline, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("An EXR file path is required.", nameof(filePath));
            if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
            if (fillScanline == null) throw new ArgumentNullException(nameof(fillScanline));

            // Rows are written to a sibling .tmp path, so a failure while writing rows leaves the
            // target untouched; the temp file is deleted on any exception.
            string temporaryPath = filePath + ".tmp";
            try
            {
                using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024))
                using (var writer = new BinaryWriter(stream, Encoding.ASCII, true))
                {
                    WriteHeader(writer, width, height);

                    int scanlineBytes = checked(width * sizeof(float));
                    // Each block holds a 4-byte row number, a 4-byte size and the row's floats, so
                    // every offset is known before any pixel is produced: width 1001 gives
                    // 4004-byte rows and 4012-byte blocks.
                    long blockBytes = 8L + scanlineBytes;
                    long offsetTableLocation = stream.Position;
                    // The table holds one 8-byte offset per row, and the first block follows it
                    // directly; row r starts r block sizes after that.
                    long firstBlockOffset = checked(offsetTableLocation + (long)height * 8L);

                    for (int row = 0; row < height; row++)
                        writer.Write(checked(firstBlockOffset + row * blockBytes));

                    var scanline = new float[width];
                    var bytes = new byte[scanlineBytes];
                    for (int row = 0; row < height; row++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        fillScanline(row, scanline);
                        Buffer.BlockCopy(scanline, 0, bytes, 0, scanlineBytes);
                        // BinaryWriter writes integers little-endian and EXR data is
                        // little-endian, so float bytes copied in machine order are swapped on
                        // big-endian hosts.
                        if (!BitConverter.IsLittleEndian) ReverseFloatByteOrder(bytes);

                        writer.Write(row);
                        writer.Write(scanlineBytes);
                        writer.Write(bytes);
                    }
                }

                // A cancellation after the last row still discards the output before it replaces
                // anything.
                cancellationToken.ThrowIfCancellationRequested();
                // An existing target is removed first because File.Move does not overwrite.
                if (File.Exists(filePath)) File.Delete(filePath);
                File.Move(temporaryPath, filePath);
            }
            catch
            {
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
                throw;
            }
        }

        /// <summary>
        /// Writes the magic number and version, then the attributes: one float channel named Y, no
        /// compression, data and display windows covering the image, and default aspect and screen
        /// values, ended by a zero byte.
        /// </summary>
        private static void WriteHeader(BinaryWriter writer, int width, int height)
        {
            writer.Write(OpenExrMagic);
            writer.Write(OpenExrVersion);

            WriteAttribute(writer, "channels", "chlist", payload =>
            {
                WriteNullTerminatedAscii(payload, "Y");
                payload.Write(2); // pixel type FLOAT (32-bit)
                payload.Write((byte)0); // pLinear
                payload.Write(new byte[3]);
                payload.Write(1);
                payload.Write(1);
                payload.Write((byte)0); // terminates the channel list.
            });

            WriteAttribute(writer, "compression", "compression", payload => payload.Write((byte)0)); // no compression
            WriteBox2iAttribute(writer, "dataWindow", width, height);
            WriteBox2iAttribute(writer, "displayWindow", width, height);
            WriteAttribute(writer, "lineOrder", "lineOrder", payload => payload.Write((byte)0)); // increasing Y
            WriteAttribute(writer, "pixelAspectRatio", "float", payload => payload.Write(1.0f));
            WriteAttribute(writer, "screenWindowCenter", "v2f", payload => { payload.Write(0.0f); payload.Write(0.0f); });
            WriteAttribute(writer, "screenWindowWidth", "float", payload => payload.Write(1.0f));

            writer.Write((byte)0); // end of header
        }

        private static void WriteBox2iAttribute(BinaryWriter writer, string name, int width, int height)
        {
            WriteAttribute(writer, name, "box2i", payload =>
            {
                payload.Write(0);
                payload.Write(0);
                payload.Write(width - 1);
                payload.Write(height - 1);
            });
        }

        private static void WriteAttribute(BinaryWriter writer, string name, string type, Action<BinaryWriter> writePayload)
        {
            WriteNullTerminatedAscii(writer, name);
            WriteNullTerminatedAscii(writer, type);

            // Each attribute stores its byte size before the data; GetBuffer can be longer than
            // the stream, so only Length bytes are copied.
            using (var payloadStream = new MemoryStream())
            using (var payload = new BinaryWriter(payloadStream, Encoding.ASCII, true))
            {
                writePayload(payload);
                payload.Flush();
                writer.Write(checked((int)payloadStream.Length));
                writer.Write(payloadStream.GetBuffer(), 0, checked((int)payloadStream.Length));
            }
        }

        private static void WriteNullTerminatedAscii(BinaryWriter writer, string value)
        {
            writer.Write(Encoding.ASCII.GetBytes(value));
            writer.Write((byte)0);
        }

        /// <summary>
        /// Reverses each 4-byte group in place; the length is always a multiple of 4 here.
        /// </summary>
        private static void ReverseFloatByteOrder(byte[] bytes)
        {
            for (int offset = 0; offset < bytes.Length; offset += sizeof(float))
            {
                byte first = bytes[offset];
                byte second = bytes[offset + 1];
                bytes[offset] = bytes[offset + 3];
                bytes[offset + 1] = bytes[offset + 2];
                bytes[offset + 2] = second;
                bytes[offset + 3] = first;
            }
        }
    }
}
