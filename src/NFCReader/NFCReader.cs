/*
 * Wraps the PC/SC library in one shared instance that holds one context and at most one card
 * handle, both guarded by a single lock. GetReadersList creates the context when it is needed and
 * drops it, together with the card handle, when listing fails. Connect lists the readers first,
 * which also creates the context, then replaces any old card connection with a new shared one.
 * Read and Write build page commands and send them through Transmit, which uses the current card
 * handle and accepts an answer only when it ends in 90 00.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace RalviVan.Wrapper.NFCReader
{
    /// <summary>
    /// Talks to the NFC reader through the PC/SC service (libpcsclite on Linux, where DWORD and LONG
    /// are as wide as a pointer). Read and Write return null when the card does not answer 90 00.
    /// </summary>
    public class NFCReader
    {
        #region Privates

        /// <summary>
        /// Created eagerly and returned by GetInstance, so every caller shares the same context,
        /// card handle and lock.
        /// </summary>
        private static readonly NFCReader instance = new NFCReader();

        private const string PCSC = "libpcsclite.so.1";
        private const uint SCARD_SCOPE_SYSTEM = 2;
        private const uint SCARD_SHARE_SHARED = 2;
        /// <summary>
        /// T=0 and T=1 as bit flags (1 | 2 = 3), so the card may choose either protocol; the chosen
        /// one comes back in _protocol.
        /// </summary>
        private const uint SCARD_PROTOCOL_T0_T1 = 3;
        /// <summary>
        /// Disconnect disposition that leaves the card as it is, without a reset or power-down.
        /// </summary>
        private const uint SCARD_LEAVE_CARD = 0;

        /// <summary>
        /// GetReadersList, Connect and Transmit each take this lock, so a transmit never runs while
        /// the handles are being replaced.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Zero means there is no context; GetReadersList creates one when needed and sets this
        /// back to zero on any failure.
        /// </summary>
        private IntPtr _context = IntPtr.Zero;
        /// <summary>
        /// Zero means there is no card, and Transmit then returns null; it is cleared when Connect
        /// fails or when the context is dropped.
        /// </summary>
        private IntPtr _card = IntPtr.Zero;
        /// <summary>
        /// The protocol agreed by SCardConnect, copied into the send header of each Transmit.
        /// </summary>
        private UIntPtr _protocol = UIntPtr.Zero;

        /// <summary>
        /// Both fields are pointer-sized to match the library's unsigned long; on a 64-bit process
        /// Marshal.SizeOf gives 16.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SCARD_IO_REQUEST
        {
            public UIntPtr dwProtocol;
            public UIntPtr cbPciLength;
        }

        /// <summary>
        /// Each import returns the pointer-wide result code, where zero means success; the callers
        /// compare it with IntPtr.Zero.
        /// </summary>
        [DllImport(PCSC)]
        private static extern IntPtr SCardEstablishContext(UIntPtr dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport(PCSC)]
        private static extern IntPtr SCardReleaseContext(IntPtr hContext);

        /// <summary>
        /// Called with a null buffer, this only writes the needed length to pcchReaders, which
        /// allows the two-call pattern below.
        /// </summary>
        [DllImport(PCSC)]
        private static extern IntPtr SCardListReaders(IntPtr hContext, string mszGroups, byte[] mszReaders, ref UIntPtr pcchReaders);

        [DllImport(PCSC)]
        private static extern IntPtr SCardConnect(IntPtr hContext, string szReader, UIntPtr dwShareMode, UIntPtr dwPreferredProtocols, out IntPtr phCard, out UIntPtr pdwActiveProtocol);

        [DllImport(PCSC)]
        private static extern IntPtr SCardDisconnect(IntPtr hCard, UIntPtr dwDisposition);

        /// <summary>
        /// Transmit passes IntPtr.Zero as pioRecvPci; pcbRecvLength goes in as the buffer size and
        /// comes back as the answer length.
        /// </summary>
        [DllImport(PCSC)]
        private static extern IntPtr SCardTransmit(IntPtr hCard, ref SCARD_IO_REQUEST pioSendPci, byte[] pbSendBuffer, UIntPtr cbSendLength, IntPtr pioRecvPci, byte[] pbRecvBuffer, ref UIntPtr pcbRecvLength);

        #endregion

        #region Constructors

        private NFCReader()
        {

        }

        // Metodo che ritorna l'istanza corrente
        public static NFCReader GetInstance()
        {
            return instance;
        }

        #endregion

        public List<string> GetReadersList()
        {
            lock (_sync)
            {
                // The context is created only when none exists; on a failing code the out value is
                // cleared so that the next call tries again.
                if (_context == IntPtr.Zero && SCardEstablishContext((UIntPtr)SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out _context) != IntPtr.Zero)
                {
                    _context = IntPtr.Zero;
                    return new List<string>();
                }
                // The first call asks for the size and the second fills a buffer of that size; if
                // either call fails, names stays null.
                UIntPtr length = UIntPtr.Zero;
                byte[] names = null;
                if (SCardListReaders(_context, null, null, ref length) == IntPtr.Zero)
                {
                    names = new byte[(int)length];
                    if (SCardListReaders(_context, null, names, ref length) != IntPtr.Zero)
                        names = null;
                }
                if (names == null)
                {
                    //No reader, or the PC/SC service went away: a new context is made at the next call
                    SCardReleaseContext(_context);
                    // The card handle belonged to the released context, so it is dropped as well;
                    // Transmit returns null until Connect runs again.
                    _context = IntPtr.Zero;
                    _card = IntPtr.Zero;
                    return new List<string>();
                }
                // The buffer holds names separated by NUL and ends with a double NUL;
                // RemoveEmptyEntries drops the trailing empties, so "A\0B\0\0" gives [A, B].
                return Encoding.UTF8.GetString(names).Split('\0', StringSplitOptions.RemoveEmptyEntries).ToList();
            }
        }

        public bool Connect(string readerName)
        {
            // The list is taken outside the lock, because GetReadersList takes _sync itself; an
            // unknown name returns false and leaves the current connection as it is.
            if (!GetReadersList().Contains(readerName))
                return false;
            lock (_sync)
            {
                // Any earlier card handle is closed first, so at most one connection is held.
                if (_card != IntPtr.Zero)
                    SCardDisconnect(_card, (UIntPtr)SCARD_LEAVE_CARD);
                if (SCardConnect(_context, readerName, (UIntPtr)SCARD_SHARE_SHARED, (UIntPtr)SCARD_PROTOCOL_T0_T1, out _card, out _protocol) != IntPtr.Zero)
                {
                    // A failed connect leaves no card, so later reads and writes get null.
                    _card = IntPtr.Zero;
                    return false;
                }
                return true;
            }
        }

        public byte[] Read(byte page)
        {
            // CLA FF, INS B0, P1 00, P2 = page, Le = 4; on success the two status bytes are
            // removed, leaving the page data, and a null answer stays null.
            byte[] answer = Transmit(new byte[] { 0xFF, 0xB0, 0x00, page, 0x04 });
            return answer?.Take(answer.Length - 2).ToArray();
        }

        public byte[] Write(byte page, byte[] value)
        {
            // Lc is always 4 and the value is appended as given; its length is not checked here.
            return Transmit(new byte[] { 0xFF, 0xD6, 0x00, page, 0x04 }.Concat(value).ToArray());
        }

        // Sends a command to the card; returns its answer, status word included, or null unless that is 90 00
        private byte[] Transmit(byte[] command)
        {
            lock (_sync)
            {
                if (_card == IntPtr.Zero)
                    return null;
                SCARD_IO_REQUEST sendPci = new SCARD_IO_REQUEST { dwProtocol = _protocol, cbPciLength = (UIntPtr)Marshal.SizeOf<SCARD_IO_REQUEST>() };
                // 256 data bytes plus two status bytes, the longest short-APDU answer.
                byte[] answer = new byte[258];
                UIntPtr length = (UIntPtr)answer.Length;
                if (SCardTransmit(_card, ref sendPci, command, (UIntPtr)command.Length, IntPtr.Zero, answer, ref length) != IntPtr.Zero)
                    return null;
                int size = (int)length;
                // Fewer than two bytes, or any other status word such as 69 82, gives null, which
                // the caller cannot tell apart from a missing card.
                if (size < 2 || answer[size - 2] != 0x90 || answer[size - 1] != 0x00)
                    return null;
                return answer.Take(size).ToArray();
            }
        }
    }
}
