/*
 * Builds Intel hex text and firmware images and checks how the hex reader and the simulated
 * monitor's bootloader handle them. Record produces each hex line with a valid checksum. The first
 * test writes a file whose type 4 records switch among four upper address regions, then checks
 * which PIC buffer each data byte lands in. The second test moves the monitor into its bootloader,
 * writes and verifies an image, and then returns to normal mode. The monitor can only be reopened
 * once the bootloader has exited.
 */
using System;
using System.ComponentModel;
using System.IO;
using HexFileReader;
using usb_api;
using Xunit;

namespace PowerTool.Tests
{
    /// <summary>
    /// Firmware images: the hex reader, and the bootloader of the simulated monitor 20001.
    /// </summary>
    public class FlashTests
    {
        /// <summary>
        /// An Intel hex data record, or another record type, with its checksum.
        /// </summary>
        private static string Record(int address, int type, params byte[] data)
        {
            // The checksum covers the length, both address bytes, the type and every data byte;
            // the byte casts drop carries above 8 bits.
            byte sum = (byte)(data.Length + (address >> 8) + address + type);
            string text = ":" + data.Length.ToString("X2") + address.ToString("X4") + type.ToString("X2");
            foreach (byte b in data)
            {
                text += b.ToString("X2");
                sum += b;
            }
            // The two's complement makes the whole line sum to zero: for Record(0, 4, 0x00, 0xF0)
            // the sum is 0xF6, so the checksum is 0x0A.
            return text + ((byte)-sum).ToString("X2");
        }

        [Fact]
        public void HexImageFillsTheRegionsOfItsExtendedAddresses()
        {
            string file = Path.Combine(Path.GetTempPath(), "FlashTests.hex");
            // Each type 4 record sets the upper 16 address bits for the data records that follow
            // it, here 0x0000, 0x00F0, 0x0020 and 0x0030.
            File.WriteAllLines(file, new[]
            {
                Record(0, 4, 0x00, 0x00),
                Record(0x0800, 0, 0x12, 0x34, 0x56),
                Record(0x0812, 0, 0xAB),
                Record(0, 4, 0x00, 0xF0),
                Record(0x0004, 0, 0x01, 0x02),
                Record(0, 4, 0x00, 0x20),
                Record(0x0000, 0, 0x11, 0x22),
                Record(0, 4, 0x00, 0x30),
                Record(0x0002, 0, 0x1E),
                Record(0, 1),
            });
            HexInterpreter reader = new HexInterpreter(file);
            PIC pic = new PIC(PIC.ChipType.PIC18F4550);
            Assert.Equal(1u, reader.ReadHex(pic, 0));
            File.Delete(file);

            Assert.True(reader.isValid);
            // Flash is cut after its last programmed byte, rounded up to 16 bytes.
            Assert.Equal(0x0820, pic.Flash.Length);
            // Unprogrammed flash bytes read back as 0xFF.
            Assert.Equal(new byte[] { 0xFF, 0x12, 0x34, 0x56, 0xFF }, new ArraySegment<byte>(pic.Flash, 0x07FF, 5));
            Assert.Equal(0xAB, pic.Flash[0x0812]);
            Assert.Equal(256, pic.EEPROM.Length);
            Assert.Equal(new byte[] { 0xFF, 0x01, 0x02, 0xFF }, new ArraySegment<byte>(pic.EEPROM, 3, 4));
            Assert.Equal(new byte[] { 0x11, 0x22, 0, 0, 0, 0, 0, 0 }, pic.ID);
            Assert.Equal(14, pic.Config.Length);
            Assert.Equal(0x1E, pic.Config[2]);
        }

        [Fact]
        public void BootloaderWritesAndVerifiesAnImageAndStartsTheMonitorAgain()
        {
            Device device = Fresh.Monitor();
            Assert.True(pmapi.PM_USBResetToBootloader(device));
            device.CloseDevice();

            Bootloader_Interface bootloader = new Bootloader_Interface();
            Assert.Equal(1u, bootloader.GetDeviceCount(bootloader.vid_pid_newboot));
            bootloader.vid_pid_boot = bootloader.vid_pid_newboot;
            byte[] program = new byte[4096];
            // The fixed seed gives the same image on every run.
            new Random(7).NextBytes(program);
            PIC image = new PIC(PIC.ChipType.PIC18F4550, program, new byte[] { 1, 2, 3 }, new byte[] { 9, 8 }, new byte[] { 0x20, 0x1E });
            BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };

            Assert.Equal(1u, bootloader.Write(worker, ref image));
            Assert.Equal(1u, bootloader.Verify(worker, ref image));
            image.Flash[5000] ^= 0x01;
            // Changing a single bit makes Verify return 2 instead of 1.
            Assert.Equal(2u, bootloader.Verify(worker, ref image));

            bootloader.exitBootloader();
            bootloader.ClosePipes();
            // Once the bootloader has exited, it no longer appears under the boot ID.
            Assert.Equal(0u, bootloader.GetDeviceCount(bootloader.vid_pid_newboot));
            device.Refresh();
            Assert.True(device.OpenDevice("20001"));
        }
    }
}
