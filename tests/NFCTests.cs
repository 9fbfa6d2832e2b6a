/*
 * Checks the NFC actions against the virtual PC/SC reader, with the card played by the stub
 * process that Device starts and kills. Each test starts the program, inserts a card when one is
 * needed, and asserts on Success or ErrorMessage. Some tests send a command and read its answer
 * later, because that answer depends on something done in between, such as removing the card or
 * sending a cancel. Field values are big-endian bytes cut from 4-byte pages: bytes 1 and 2 of 11
 * 22 33 44 read as 0x2233.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RalviVan.Wrapper.Tests
{
    // The tests of this class share the one virtual reader, so they run one after the other
    public class NFCTests
    {
        /// <summary>
        /// The lock password given to the card process; UpdateDeviceLock succeeds with this value
        /// and answers Wrong code! to any other.
        /// </summary>
        private const int Password = 4660;

        // The device stand-in of stubs/NfcDevice on the reader: model ID 42 (page DA), serial number SN123456
        private sealed class Device : IDisposable
        {
            private readonly Process process;

            /// <summary>
            /// The model page can be overridden; "00000000" gives a card that has no model yet.
            /// </summary>
            public Device(string modelPage = "002A0000")
            {
                // Runs the stub with dotnet from the test output folder; any page not listed
                // starts as zeros.
                process = Process.Start("dotnet", new[] {
                    Path.Combine(AppContext.BaseDirectory, "NfcDevice.dll"), Password.ToString(), "DA=" + modelPage, "DC=534E3132", "DD=33343536", "10=11223344" });
            }

            public void Dispose()
            {
                // Killing the process closes its connection to the virtual reader, which removes
                // the card.
                process.Kill();
                process.WaitForExit();
                // pcscd sees that the card is gone at its next poll of the reader
                Thread.Sleep(1500);
            }
        }

        private static string Success(JToken answer)
        {
            return (string)answer["Success"];
        }

        private static JToken Read(Wrapper wrapper, object pagesToRead, object readCommand = null)
        {
            // ReadNFC's Success is JSON text whose pagesToRead holds each named field with its
            // read value.
            return JObject.Parse(Success(wrapper.Ask("ReadNFC", new { pagesToRead, readCommand })))["pagesToRead"];
        }

        [Fact]
        public void ReadersAreListedAndSelected()
        {
            using var wrapper = new Wrapper();
            // Both slots of the virtual reader are listed, and the first one is the default.
            Assert.Equal("[\"Virtual PCD 00 00\",\"Virtual PCD 00 01\"]", Success(wrapper.Ask("GetReaders")));
            Assert.Equal("true", Success(wrapper.Ask("SelectReader", new { readerName = "Virtual PCD 00 01" })));
            // An unknown name answers false and keeps slot 01 selected, as the next assertion
            // shows.
            Assert.Equal("false", Success(wrapper.Ask("SelectReader", new { readerName = "No such reader" })));
            Assert.Equal("Virtual PCD 00 01", Success(wrapper.Ask("GetCurrentReader")));
            // SelectDefaultReader goes back to the first listed reader.
            Assert.Equal("true", Success(wrapper.Ask("SelectDefaultReader")));
            Assert.Equal("Virtual PCD 00 00", Success(wrapper.Ask("GetCurrentReader")));
        }

        [Fact]
        public void WaitForNFCAnswersModelAndSerialNumber()
        {
            using var wrapper = new Wrapper();
            using (new Device())
                Assert.Equal("42;SN123456", Success(wrapper.Ask("WaitForNFC")));

            // A device with no model yet goes away while it is awaited
            using (new Device("00000000"))
            {
                // The wait is sent while a card without a model is present; leaving the using
                // block removes the card, and the pending wait must then end with Device unpowered
                // within five seconds.
                wrapper.Send("WaitForNFC");
                Thread.Sleep(1000);
            }
            Assert.Equal("Device unpowered", (string)wrapper.Next("WaitForNFC", 5)["ErrorMessage"]);
        }

        [Fact]
        public void CancelEndsAWaitWithoutDevice()
        {
            using var wrapper = new Wrapper();
            wrapper.Ask("GetReaders");
            wrapper.Send("WaitForNFC");
            Thread.Sleep(1000);
            // The cancel runs on its own thread while the wait is still running, and the waiting
            // command then answers 999.
            wrapper.Send("cancelNFCAction");
            Assert.Equal("999", Success(wrapper.Next("WaitForNFC", 5)));
        }

        [Fact]
        public void ReadNFCWritesItsCommandThenReadsThePages()
        {
            using var wrapper = new Wrapper();
            using (new Device())
            {
                wrapper.Ask("WaitForNFC");
                // Fields a and b take bytes 1 and 2 and byte 3 of page 10 (11 22 33 44), giving
                // 0x2233 and 0x44; the readCommand is written first, so page 20 then reads
                // 0x0C000005.
                JToken pages = Read(wrapper, new { a = new { page = 0x10, offset = 1, size = 2 }, b = new { page = 0x10, offset = 3, size = 1 } },
                    new { page = 0x20, offset = 5, command = 0x0C, wait = 100 });
                Assert.Equal(0x2233, (int)pages["a"]["value"]);
                Assert.Equal(0x44, (int)pages["b"]["value"]);
                Assert.Equal(0x0C000005, (int)Read(wrapper, new { c = new { page = 0x20, offset = 0, size = 4 } })["c"]["value"]);
            }
            // Once the card is gone, a read answers Device unpowered.
            Assert.Equal("Device unpowered", (string)wrapper.Ask("ReadNFC", new { pagesToRead = new { a = new { page = 0x10, offset = 0, size = 1 } } })["ErrorMessage"]);
        }

        [Fact]
        public void WriteNFCWritesPagesUnlessTheDeviceIsLocked()
        {
            // Declared before the wrapper, so it is disposed after it and stays present for every
            // command.
            using var device = new Device();
            using var wrapper = new Wrapper();
            wrapper.Ask("WaitForNFC");
            // Two 2-byte fields fill page 30 together, so the whole page reads back as 0x1234ABCD.
            var pagesToWrite = new { x = new { page = 0x30, offset = 0, size = 2, value = 0x1234 }, y = new { page = 0x30, offset = 2, size = 2, value = 0xABCD } };
            Assert.Equal("Writing successful", Success(wrapper.Ask("WriteNFC", new { pagesToWrite })));
            Assert.Equal(0x1234ABCD, (int)Read(wrapper, new { p = new { page = 0x30, offset = 0, size = 4 } })["p"]["value"]);

            // A locked card answers 69 82 to writes, and the program reports Device is locked; the
            // page keeps 0x1234.
            wrapper.Ask("UpdateDeviceLock", new { intent = "lock", password = Password });
            JToken locked = wrapper.Ask("WriteNFC", new { pagesToWrite = new { x = new { page = 0x30, offset = 0, size = 2, value = 1 } } });
            Assert.Equal("Device is locked", (string)locked["ErrorMessage"]);
            Assert.Equal(0x1234, (int)Read(wrapper, new { p = new { page = 0x30, offset = 0, size = 2 } })["p"]["value"]);
        }

        [Fact]
        public void UpdateDeviceLockTakesOnlyTheRightPassword()
        {
            using var device = new Device();
            using var wrapper = new Wrapper();
            // A wrong password leaves the lock state unchanged, for both lock and unlock.
            Assert.Equal("Wrong code!", (string)wrapper.Ask("UpdateDeviceLock", new { intent = "lock", password = 1 })["ErrorMessage"]);
            Assert.Equal("Writing successful", Success(wrapper.Ask("UpdateDeviceLock", new { intent = "lock", password = Password })));
            Assert.Equal("Wrong code!", (string)wrapper.Ask("UpdateDeviceLock", new { intent = "unlock", password = 1 })["ErrorMessage"]);
            Assert.Equal("Writing successful", Success(wrapper.Ask("UpdateDeviceLock", new { intent = "unlock", password = Password })));
            var pagesToWrite = new { x = new { page = 0x30, offset = 0, size = 4, value = 7 } };
            // This write succeeds only because the correct unlock really cleared the lock.
            Assert.Equal("Writing successful", Success(wrapper.Ask("WriteNFC", new { pagesToWrite })));
        }

        [Fact]
        public void GetGALSABEXVersionReadNFCAnswersTheModelPage()
        {
            using var device = new Device();
            using var wrapper = new Wrapper();
            // The answer is the model value from page DA.
            Assert.Equal("{\"GALSABEXVersion\":42}", Success(wrapper.Ask("GetGALSABEXVersionReadNFC")));
        }
    }
}
