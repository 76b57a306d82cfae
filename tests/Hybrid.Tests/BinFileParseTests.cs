/*
 * Checks FileProcess.Bin_file_parse against synthetic images that are written to a temp file and
 * parsed under a target name. Image builds a body followed by a trailer whose word sum matches the
 * body, and Parse runs the parser on it. The tests then read back the fields of an accepted image,
 * or flip a single bit or change the start, length or target to get a refused one.
 */
using System;
using System.IO;
using stream;
using Xunit;

namespace Hybrid.Tests
{
    /// <summary>
    /// The 485 upgrade (UART_Upgrade.Start_Upgrade) checks the chosen .bin with
    /// FileProcess.Bin_file_parse before it sends a frame.
    /// </summary>
    public class BinFileParseTests
    {
        /// <summary>
        /// A body, then the 64-byte trailer: start address, body length, marker 0xD00DFEED and
        /// the word sum of the body. The trailer's flash address sits at 0x400 and is summed too.
        /// </summary>
        private static byte[] Image(uint start, int bodyLength)
        {
            // bodyLength should be a multiple of 4 and at least 0x404, so that the word at 0x400
            // lies inside the body and the summing loop reads no trailer bytes; 2048 and 0x33000
            // both qualify.
            var image = new byte[bodyLength + 64];
            for (int i = 0; i < bodyLength; i++)
            {
                // The pattern wraps at a byte, so i = 37 gives 259, which stores 3.
                image[i] = (byte)(i * 7);
            }
            BitConverter.GetBytes(start + (uint)bodyLength).CopyTo(image, 0x400);
            uint sum = 0;
            // The sum runs after the write at 0x400, so that word is counted too; it wraps modulo
            // 2^32 because arithmetic is unchecked.
            for (int i = 0; i < bodyLength; i += 4)
            {
                sum += BitConverter.ToUInt32(image, i);
            }
            BitConverter.GetBytes(start).CopyTo(image, bodyLength);
            BitConverter.GetBytes((uint)bodyLength).CopyTo(image, bodyLength + 4);
            // The word at bodyLength + 12 is left zero.
            BitConverter.GetBytes(0xD00DFEEDu).CopyTo(image, bodyLength + 8);
            BitConverter.GetBytes(sum).CopyTo(image, bodyLength + 16);
            return image;
        }

        private static FileProcess Parse(string target, byte[] image)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");
            File.WriteAllBytes(path, image);
            var file = new FileProcess { ElfFilePath = path };
            file.Bin_file_parse(target);
            return file;
        }

        [Fact]
        public void ArmImageWithRightTrailerIsAccepted()
        {
            var image = Image(0x8040000, 2048);

            var file = Parse("ARM", image);

            // 0x12 is IAP_TARGET_SOURCE_IAP_APP1_ARM, and BinCount covers the trailer too, 2048 +
            // 64 = 2112 here.
            Assert.Equal(0x12, file.IAP_Target);
            Assert.Equal(0x8040000u, file.MemoryOffsetOfBin);
            Assert.Equal((uint)image.Length, file.BinCount);
        }

        [Theory]
        [InlineData("ARM", 0x8040000u, 2048, 2048 + 16, "File verification error")]
        [InlineData("ARM", 0x8040000u, 2048, 0x400, "The address of the verification information is incorrect")]
        [InlineData("DSP", 0x80000u, 2048, -1, "Flash burning start address verification failed")]
        [InlineData("BAT", 0x80000u, 2048, -1, "Suspected burning ARM or DSP files")]
        [InlineData("BAT", 0x8040000u, 2048, -1, "Suspected burning ARM or DSP files")]
        [InlineData("ARM", 0x8040000u, 0x33000, -1, "Target File too large!")]
        [InlineData("Lcd", 0x8040000u, 2048, -1, "Upgrade target error!")]
        public void ImageThatBreaksARuleIsRefused(string target, uint start, int bodyLength, int spoiledByte, string message)
        {
            var image = Image(start, bodyLength);
            // -1 leaves the image intact, so the refusal comes from the start, length or target
            // alone; 2048 + 16 flips the stored sum and 0x400 flips the summed address word.
            if (spoiledByte >= 0)
            {
                image[spoiledByte] ^= 1;
            }

            // xUnit's Throws demands exactly Exception, so a derived exception type fails the
            // test; StartsWith lets the message carry more text after the prefix.
            var error = Assert.Throws<Exception>(() => Parse(target, image));

            Assert.StartsWith(message, error.Message);
        }
    }
}
