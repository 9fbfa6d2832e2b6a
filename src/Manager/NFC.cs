/*
 * Drives an NFC reader through the NFCReader singleton to read and write a device's tag memory
 * page by page, and reports each outcome in a QueryCallback passed by reference. Most operations
 * first make sure a reader is chosen, falling back to the first one listed. They then retry
 * Connect every 200 ms until it succeeds or cancelNFCAction sets the shared cancel flag. Pages are
 * written as 4-byte arrays, and multi-byte values are packed big-endian from an offset within a
 * page.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using RalviVan.Wrapper.JsonClassSupport;
using System.Threading;
using RalviVan.Wrapper.Utils;

namespace RalviVan.Wrapper.Manager
{
    public class NFC
    {
        #region Privates

        private static NFC instance = null;

        /// <summary>
        /// Set from another thread by cancelNFCAction and checked by the polling loops. Each loop
        /// clears it when it stops, so one cancel ends one wait.
        /// </summary>
        private bool CancelNFCAction = false;
        private const int SLEEP_INTERVAL = 200;
        /// <summary>
        /// Name of the reader passed to Connect. It is null until SelectDefaultReader or
        /// SelectReader sets it.
        /// </summary>
        string _reader;
        #endregion

        #region Constructors

        private NFC()
        {

        }

        // Metodo che ritorna l'istanza corrente
        public static NFC GetInstance()
        {
            if (instance == null)
            {
                instance = new NFC();
            }
            return instance;
        }
        #endregion

        #region Properties
        public NFCReader.NFCReader NFCReaderInstance
        {
            get
            {
                return NFCReader.NFCReader.GetInstance();
            }
        }
        #endregion
        
        #region NFC Memory Address
        /// <summary>
        /// Page numbers in the tag memory, cast to byte for Read and Write.
        /// </summary>
        private enum NFC_ADDRESS
        {
            modelId =               0xDA,
            serialNumber_part1 =    0xDC,
            serialNumber_part2 =    0xDD,
            deviceLock =            0xFF
        }
        #endregion

        /// <summary>
        /// Blocks until a device answers and then returns "modelID;serial". A cancel at any polling
        /// step ends the wait with Success set to "999" instead.
        /// </summary>
        public void WaitForNFC(ref QueryCallback result)
        {
            // Cleared first, so a cancel issued before this call doesn't end it at once.
            CancelNFCAction = false;

            List<string> readers = NFCReaderInstance.GetReadersList();
            if (readers.Count == 0)
            {
                result.SetError(QueryCallback.CodeEnum.Zero, "No NFC reader attached");
                return;
            }
            //Select the default reader
            //Non ci sono letture in execuzioe quindi posso aggiornare nuovamente il reader
            if (GetCurrentReader() == null)
                SelectDefaultReader();

            bool isConnected = false;
            // The sleep and the cancel check follow every attempt, including the one that
            // succeeds, so a cancel that arrives meanwhile still wins.
            while (!isConnected)
            {
                //Attempt connection
                isConnected = NFCReaderInstance.Connect(GetCurrentReader());
                //Wait a little
                Thread.Sleep(SLEEP_INTERVAL);
                if (CancelNFCAction)
                {
                    CancelNFCAction = false;
                    result.Success = "999";
                    return;
                }
            }

            byte[] value = new byte[] { 0x00, 0x00, 0x00, 0x00 };
            // Polls the model page until any of its bytes is non-zero. A null read means the
            // device gave no answer, and it ends the wait with an error.
            while ((value.Where( x => x != 0x00 )).ToList().Count == 0)
            {
                value = NFCReaderInstance.Read((byte)NFC_ADDRESS.modelId);
                if (value == null)
                {
                    result.SetError(QueryCallback.CodeEnum.ReadCommand, "Device unpowered");
                    return;
                }
                Thread.Sleep(SLEEP_INTERVAL);
                if (CancelNFCAction)
                {
                    CancelNFCAction = false;
                    result.Success = "999";
                    return;
                }
            }
            // The first two bytes form the model number big-endian: 0x01, 0x2C gives 300.
            int modelID = (value[0] << 8) | value[1];
            String serialNumber = "";
            // The serial number is eight characters: the first four bytes of each serial page,
            // each taken as a char.
            value = NFCReaderInstance.Read((byte)NFC_ADDRESS.serialNumber_part1);
            for (int i = 0; i < 4; i++)
            {
                serialNumber += ((char) value[i]).ToString();
            }
            value = NFCReaderInstance.Read((byte)NFC_ADDRESS.serialNumber_part2);
            for (int i = 0; i < 4; i++)
            {
                serialNumber += ((char) value[i]).ToString();
            }
            result.Success = modelID.ToString() + ";" + serialNumber;

        }
        #region Reader Management
        internal List<string> GetReaders()
        {
            return NFCReaderInstance.GetReadersList();
        }
        internal string GetCurrentReader()
        {
            return _reader;
        }
        /// <summary>
        /// Replaces the current choice with the first listed reader, or with null when none is
        /// attached.
        /// </summary>
        internal bool SelectDefaultReader()
        {
            _reader = null;
            var readers = NFCReaderInstance.GetReadersList();
            if (readers.Count > 0)
            {
                _reader = readers[0];
            }

            return _reader != null;
        }

        internal void cancelNFCAction()
        {
            CancelNFCAction = true;
        }
        #endregion

        /// <summary>
        /// Does not connect; it reads through whatever connection NFCReader already holds, such as
        /// the one WaitForNFC made. An optional readCommand is sent first as the bytes command, 0,
        /// 0, offset, written to its page. The method then waits wait milliseconds, or 1000 when
        /// wait is zero, before reading.
        /// </summary>
        public void ReadNFC(ref QueryCallback result, ReadNFC data)
        {
            if (data.readCommand != null)
            {
                byte[] command = new byte[4];
                command[0] = (byte) data.readCommand.command;
                command[1] = 0x00;
                command[2] = 0x00;
                command[3] = (byte) data.readCommand.offset;

                try
                {
                    NFCReaderInstance.Write((byte) data.readCommand.page, command);
                    // The default is stored back into data, so the request echoed in the result
                    // shows 1000.
                    if (data.readCommand.wait == 0)
                        data.readCommand.wait = 1000;
                    Thread.Sleep(data.readCommand.wait);
                }
                catch (Exception)
                {
                    result.SetError(QueryCallback.CodeEnum.ReadCommand, "Unable to execute readCommand. Device may be unpowered");
                    return;
                }
            }

            Pages pages = new Pages();
            pages.pages = new Dictionary<string, PageValue>();
            foreach (var data_PagesToRead in data.pagesToRead)
            {
                PageValue pageValue = data_PagesToRead.Value.ToObject<PageValue>();
                
                byte[] value = NFCReaderInstance.Read((byte) pageValue.page);
                if (value == null)
                {
                    result.SetError(QueryCallback.CodeEnum.ReadCommand, "Device unpowered");
                    return;
                }
                int parValue = 0;
                // Packs size bytes from offset big-endian. Page bytes 0x10, 0x02, 0x03, 0x04 with
                // offset 1 and size 2 give 0x0203, which is 515.
                for (int i = 0; i < pageValue.size; i++)
                {
                    parValue = (parValue << 8) | value[pageValue.offset + i];
                }

                pageValue.value = parValue;
                // Only the first entry for a key is kept.
                if (!pages.pages.ContainsKey(data_PagesToRead.Key))
                {
                    pages.pages.Add(data_PagesToRead.Key, pageValue);
                }
            }
            // pagesToRead is replaced by the results, each entry now carrying its value, and the
            // whole request is returned as JSON.
            data.pagesToRead =
                Newtonsoft.Json.Linq.JObject.Parse(
                    Newtonsoft.Json.JsonConvert.SerializeObject(pages.pages));
            result.Success = Newtonsoft.Json.JsonConvert.SerializeObject(data);
        }

        /// <summary>
        /// Fails at once when no reader is attached. A cancel during connection returns with result
        /// left untouched.
        /// </summary>
        internal void UpdateDeviceLock(ref QueryCallback result, UpdateDeviceLock data)
        {
            List<string> readers = NFCReaderInstance.GetReadersList();
            if (readers.Count == 0)
            {
                result.SetError(QueryCallback.CodeEnum.Zero, "No NFC reader attached");
                return;
            }
            if (GetCurrentReader() == null)
                SelectDefaultReader();

            bool isConnected = false;
            while (!isConnected)
            {
                //Attempt connection
                isConnected = NFCReaderInstance.Connect(GetCurrentReader());
                //Wait a little
                Thread.Sleep(SLEEP_INTERVAL);
                if (CancelNFCAction)
                {
                    CancelNFCAction = false;
                    return;
                }
            }

            // CONSTRUCT LOCK CODE BASED ON INTENT
            int lockValue = data.intent == "lock" ? 0x0F : 0xFF;
            // The first byte is 0x0F when intent is exactly "lock", and 0xFF for anything else,
            // including null. The 16-bit password follows big-endian in the last two bytes, so
            // 0x1234 gives 0x12, 0x34.
            byte[] command = new byte[4];
            command[0] = (byte)lockValue;
            command[1] = 0x00;
            command[2] = (byte)((data.password >> 8) & 0xFF);
            command[3] = (byte)(data.password & 0xFF);

            try
            {
                // WRITE TO PAGE LOCK (0xFF)
                NFCReaderInstance.Write((byte)NFC_ADDRESS.deviceLock, command);
                // Gives the device one second to act on the command before its reply is read from
                // the same page.
                Thread.Sleep(1000);

                // READ FROM PAGE LOCK (0xFF)
                byte[] value = NFCReaderInstance.Read((byte)NFC_ADDRESS.deviceLock);

                // DEVICE UNPOWERED
                if (value == null)
                {
                    result.SetError(QueryCallback.CodeEnum.ReadCommand, "Device unpowered");
                }
                // CORRECT CODE
                else if (value[0] == 0xAA && value[1] == 0x0A)
                {
                    // Only the reply 0xAA, 0x0A in the first two bytes counts as success; any
                    // other reply is reported as a wrong code.
                    result.Success = "Writing successful";
                }
                // WRONG CODE - RESPONSE FROM DEVICE UNKNOWN
                else
                {
                    result.SetError(QueryCallback.CodeEnum.CodeError, "Wrong code!");
                }
            }
            catch (Exception)
            {
                // Any exception from Write or Read is reported the same way as a null read.
                result.SetError(QueryCallback.CodeEnum.ReadCommand, "Device unpowered");
            }
        }

        /// <summary>
        /// Reads the model page once, without WaitForNFC's polling. Its first two bytes, taken
        /// big-endian, are returned as GALSABEXVersion, the same number WaitForNFC reports as the
        /// model ID.
        /// </summary>
        internal void GetGALSABEXVersionReadNFC(ref QueryCallback result)
        {

            List<string> readers = NFCReaderInstance.GetReadersList();
            if (readers.Count == 0)
            {
                result.SetError(QueryCallback.CodeEnum.Zero, "No NFC reader attached");
                return;
            }
            //Select the default reader
            //Non ci sono letture in execuzioe quindi posso aggiornare nuovamente il reader
            if (GetCurrentReader() == null)
                SelectDefaultReader();

            bool isConnected = false;
            while (!isConnected)
            {
                //Attempt connection
                isConnected = NFCReaderInstance.Connect(GetCurrentReader());
                //Wait a little
                Thread.Sleep(SLEEP_INTERVAL);
                if (CancelNFCAction)
                {
                    CancelNFCAction = false;
                    return;
                }
            }


            byte[] value = NFCReaderInstance.Read((byte)NFC_ADDRESS.modelId);
            if (value == null)
            {
                result.SetError(QueryCallback.CodeEnum.ReadCommand, "Device unpowered");
                return;
            }
            int offset = 0;
            int size = 2;
            int parValue = 0;
            for (int j = 0; j < size; j++)
            {
                parValue = (parValue << 8) | value[offset + j];
            }

            
            result.Success = Newtonsoft.Json.JsonConvert.SerializeObject(new DeviceVersion() { GALSABEXVersion = parValue });
        }
        /// <summary>
        /// Unlike the other methods that connect, it does not check first that a reader is
        /// attached.
        /// </summary>
        internal void WriteNFC(ref QueryCallback result, WriteNFC data)
        {
            if (GetCurrentReader() == null)
                SelectDefaultReader();
            try
            {
                bool isConnected = false;
                while (!isConnected)
                {
                    //Attempt connection
                    isConnected = NFCReaderInstance.Connect(GetCurrentReader());
                    //Wait a little
                    Thread.Sleep(SLEEP_INTERVAL);
                    if (CancelNFCAction)
                    {
                        CancelNFCAction = false;
                        return;
                    }
                }

                // Entries are grouped by page and merged into one 4-byte buffer per page, so
                // several values can share a page, and bytes no entry covers are written as zero.
                // Example: value 0x0203 with offset 1 and size 2 gives 00 02 03 00. A null value
                // writes zeros, and an offset plus size past 4 throws, which is reported as a
                // generic error.
                Dictionary<int, byte[]> pages = new Dictionary<int, byte[]>();
                foreach (var data_PagesToWrite in data.pagesToWrite)
                {
                    PageValue pageValue = data_PagesToWrite.Value.ToObject<PageValue>();

                    if (!pages.ContainsKey(pageValue.page))
                    {
                        pages[pageValue.page] = new byte[4];
                    }

                    for (int i = 0; i < pageValue.size; i++)
                    {
                        // Byte i takes the value shifted right by 8 × (size − 1 − i), so the
                        // highest byte comes first.
                        pages[pageValue.page][pageValue.offset + i] = (byte)((pageValue.value.GetValueOrDefault() >> 8 * (pageValue.size-1-i)) & 0xFF);
                    }
                }

                foreach (var page in pages)
                {
                    // A null reply from Write is turned into a NullReferenceException, which the
                    // handler below reports as "Device is locked".
                    if (NFCReaderInstance.Write((byte)page.Key, page.Value) == null)
                    {
                        // DEVICE REQUESTS NFC CONNECTION DURING LOADING PARAMETERS, BUT CAN'T HANDLE IT PROPERLY
                        // DEVICE IS WRITTEN BUT RETURNS NULL EVERY TIME, SINCE IT REQUESTS NFC INSTEAD OF RF TO COMPLETE WRITE SUCCESSFULLY
                        throw new NullReferenceException();
                    }
                }

                try
                {
                    // After writing, a null or failing read of the lock page counts as success,
                    // and the transfer command below is skipped.
                    if (NFCReaderInstance.Read((byte)NFC_ADDRESS.deviceLock) == null)
                    {
                        // SOMETIMES READ DOESN'T RETURN, BUT WRITE IS SUCCESSFUL
                        result.Success = "Writing successful";
                        return;
                    }
                }
                catch (Exception)
                {
                    result.Success = "Writing successful";
                    return;
                }

                // Write 0xF0 to transfer parameters from NFC to RF
                // Data is written to tag but NFC is not able to transfer data to RF properly
                byte[] command = new byte[4];
                // Writing 0xF0 to the lock page starts the transfer. After two seconds, the first
                // two bytes of that page must read 0x00, 0x00 for success.
                command[0] = 0xF0;
                command[1] = 0x00;
                command[2] = 0x00;
                command[3] = 0x00;
                NFCReaderInstance.Write((byte)NFC_ADDRESS.deviceLock, command);
                Thread.Sleep(2000);

                byte[] lockValue = NFCReaderInstance.Read((byte)NFC_ADDRESS.deviceLock);
                if (lockValue != null && lockValue[0] == 0x00 && lockValue[1] == 0x00)
                {
                    result.Success = "Writing successful";
                }
                else
                {
                    result.SetError(QueryCallback.CodeEnum.GenericError, "Load parameters failed!");
                }
            }
            catch (NullReferenceException)
            {
                result.SetError(QueryCallback.CodeEnum.Locked, "Device is locked");
                return;

            }
            catch (Exception)
            {
                result.SetError(QueryCallback.CodeEnum.GenericError, "Error writing pages");
                return;
            }
        }
        /// <summary>
        /// Selects the reader only if the name exactly matches one currently listed, using an
        /// ordinal comparison; otherwise the current choice stays as it was.
        /// </summary>
        internal bool SelectReader(string readerName)
        {
            var filter = NFCReaderInstance.GetReadersList().Where(x => string.Equals(x, readerName)).ToList();
            if (filter.Count > 0)
            {
                _reader = readerName;
                return true;
            }
            else
            {
                return false;
            }
        }

        
    }
}
