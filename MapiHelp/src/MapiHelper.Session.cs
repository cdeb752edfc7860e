/*
 * Holds one MAPI session and reaches MAPI objects through hand-built vtable calls on pointer
 * structs. Init logs on once and keeps the session pointer. OpenMsgStore uses that pointer to find
 * a store by matching its binary entry ID in the message store table, and CanUseUnicode and
 * GetWasteBasketID open a store that way to read one property. FixPost and GetHtmlBody instead
 * take the IMessage behind an Outlook item's MAPIOBJECT, to write sender, dates and read state or
 * to read the body. COM pointers and MAPI buffers that a method does not return are released in
 * finally blocks, and UnInit ends the session.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace MapiHelp
{
    /// <summary>
    /// _SBinary: MAPI's counted binary value (an entry ID here).
    /// </summary>
    public unsafe struct _SBinary
    {
        /// <summary>
        /// The number of bytes at lpb; for an ID from CreateMsgStoreID, half the hex string's
        /// length.
        /// </summary>
        public uint cb;
        /// <summary>
        /// Unmanaged bytes. CreateMsgStoreID's come from GetBytes and go back through
        /// FreeMsgStoreID, while those inside a property value belong to MAPI's buffer.
        /// </summary>
        public byte* lpb;
    }

    public partial class MapiHelper
    {
        #region MAPI Constants

        /// <summary>
        /// MAPI_EXTENDED and MAPI_USE_DEFAULT are combined for MAPILogonEx in Init, so the logon
        /// takes the default profile.
        /// </summary>
        const uint MAPI_EXTENDED = 0x00000020;
        const uint MAPI_USE_DEFAULT = 0x00000040;
        /// <summary>
        /// OpenMsgStore passes these two together: no dialog, and the highest access the store
        /// allows.
        /// </summary>
        const uint MDB_NO_DIALOG = 0x00000001;
        const uint MAPI_BEST_ACCESS = 0x00000010;
        /// <summary>
        /// SaveChanges flag in FixPost: the message stays open for read and write after saving.
        /// </summary>
        const uint KEEP_OPEN_READWRITE = 0x00000002;
        /// <summary>
        /// SetReadFlag choices in FixPost: SUPPRESS_RECEIPT marks the item read without a read
        /// receipt, and CLEAR_READ_FLAG marks it unread.
        /// </summary>
        const uint SUPPRESS_RECEIPT = 0x00000001;
        const uint CLEAR_READ_FLAG = 0x00000004;
        /// <summary>
        /// Bit that CanUseUnicode tests in the store's PR_STORE_SUPPORT_MASK.
        /// </summary>
        const uint STORE_UNICODE_OK = 0x00040000;

        /// <summary>
        /// Property types, the low 16 bits of a tag. SetString checks them to choose between ANSI
        /// and UTF-16 strings.
        /// </summary>
        const uint PT_STRING8 = 0x001E;
        const uint PT_UNICODE = 0x001F;

        /// <summary>
        /// Full tags carry the property ID in the high 16 bits and the type in the low 16, for
        /// example 0x0102 binary, 0x0003 long and 0x001F Unicode string.
        /// </summary>
        const uint PR_ENTRYID = 0x0FFF0102;
        const uint PR_STORE_SUPPORT_MASK = 0x340D0003;
        const uint PR_IPM_WASTEBASKET_ENTRYID = 0x35E30102;
        const uint PR_HTML = 0x10130102;
        const uint PR_INTERNET_CPID = 0x3FDE0003;
        const uint PR_BODY_W = 0x1000001F;
        // string properties: the type (PT_UNICODE or PT_STRING8) is added for the store
        const uint PROP_SENDER_NAME = 0x0C1A0000;
        /// <summary>
        /// For example, PROP_SENDER_EMAIL_ADDRESS | PT_UNICODE gives 0x0C1F001F, and with
        /// PT_STRING8 it gives 0x0C1F001E.
        /// </summary>
        const uint PROP_SENDER_EMAIL_ADDRESS = 0x0C1F0000;
        const uint PROP_SENT_REPRESENTING_NAME = 0x00420000;
        const uint PROP_SENT_REPRESENTING_EMAIL_ADDRESS = 0x00650000;
        const uint PROP_CONVERSATION_TOPIC = 0x00700000;
        /// <summary>
        /// Time tags of type 0x0040. FixPost writes one FILETIME value to all three.
        /// </summary>
        const uint PR_MESSAGE_DELIVERY_TIME = 0x0E060040;
        const uint PR_CLIENT_SUBMIT_TIME = 0x00390040;
        const uint PR_CREATION_TIME = 0x30070040;

        /// <summary>
        /// unchecked turns the high bit into a negative int, so this value also counts as a failure
        /// in hr &lt; 0 tests. GetHtmlBody therefore checks for it first.
        /// </summary>
        const int MAPI_E_NOT_FOUND = unchecked((int)0x8004010F);

        /// <summary>
        /// Interface IDs for Marshal.QueryInterface and OpenProperty: FixPost asks for IMessage,
        /// and GetHtmlBody asks for IMAPIProp and opens PR_HTML as an IStream.
        /// </summary>
        static Guid IID_IMessage = new Guid("00020307-0000-0000-C000-000000000046");
        static Guid IID_IMAPIProp = new Guid("00020303-0000-0000-C000-000000000046");
        static Guid IID_IStream = new Guid("0000000C-0000-0000-C000-000000000046");

        #endregion

        #region Session

        /// <summary>
        /// Init: Starts MAPI and logs on to the default profile's shared session,
        ///       kept in m_spSession. Returns false when MAPI is not available.
        /// </summary>
        unsafe public bool Init()
        {
            // A second Init while logged on returns true without initializing MAPI again, so a
            // single UnInit ends it.
            if (m_spSession != IntPtr.Zero)
                return true;
            // MAPI calls return HRESULTs, and a negative value is a failure.
            if (Module.MAPIInitialize(null) < 0)
                return false;
            IMAPISession* session = null;
            // On success, session receives a pointer whose reference this object owns until
            // UnInit.
            if (Module.MAPILogonEx(0, null, null, MAPI_EXTENDED | MAPI_USE_DEFAULT, &session) < 0)
            {
                // Logon failed after MAPIInitialize succeeded, so MAPI is shut down again to keep
                // the two calls paired.
                Module.MAPIUninitialize();
                return false;
            }
            m_spSession = (IntPtr)session;
            return true;
        }

        /// <summary>
        /// UnInit: Releases the session and shuts MAPI down.
        /// </summary>
        public void UnInit()
        {
            if (m_spSession == IntPtr.Zero)
                return;
            // The session is released before MAPIUninitialize. The field is cleared so that a
            // later Init logs on again.
            Marshal.Release(m_spSession);
            m_spSession = IntPtr.Zero;
            Module.MAPIUninitialize();
        }

        #endregion

        #region Message Stores

        /// <summary>
        /// CreateMsgStoreID: Returns the binary store entry ID of a hex store ID
        ///                   (the buffer comes from GetBytes; free it with FreeMsgStoreID).
        /// </summary>
        unsafe public _SBinary CreateMsgStoreID(string storeID)
        {
            // Example: a 48-character hex ID gives cb 24. Null is treated as the empty string,
            // giving cb 0.
            _SBinary id = new _SBinary();
            // GetBytes is handed an ANSI copy of the string, and that copy is freed here once the
            // bytes are made.
            IntPtr ansi = Marshal.StringToHGlobalAnsi(storeID ?? "");
            try
            {
                id.lpb = GetBytes((sbyte*)ansi);
                id.cb = (uint)((storeID ?? "").Length / 2);
            }
            finally
            {
                Marshal.FreeHGlobal(ansi);
            }
            return id;
        }

        unsafe void FreeMsgStoreID(_SBinary id)
        {
            free(id.lpb);
        }

        /// <summary>
        /// CanUseUnicode: Checks the store's support mask for STORE_UNICODE_OK.
        /// </summary>
        unsafe public bool CanUseUnicode(_SBinary storeID)
        {
            // The store pointer from OpenMsgStore is owned here and released in finally, on the
            // early return too.
            IMAPIProp* store = OpenMsgStore(storeID);
            if (store == null)
                return false;
            _SPropValue* mask = null;
            try
            {
                // mask starts null and is passed to MAPIFreeBuffer in finally whether or not this
                // call filled it.
                if (Module.HrGetOneProp(store, PR_STORE_SUPPORT_MASK, &mask) < 0)
                    return false;
                // Value.l is the mask as a long. Example: a mask of 0x00040001 has the bit set and
                // gives true.
                return (mask->Value.l & STORE_UNICODE_OK) != 0;
            }
            finally
            {
                Module.MAPIFreeBuffer(mask);
                Marshal.Release((IntPtr)store);
            }
        }

        /// <summary>
        /// GetWasteBasketID: Returns the Deleted Items folder's entry ID of the given
        ///                   store as a hex string, or "" when it is not known.
        /// </summary>
        unsafe public string GetWasteBasketID(string storeID)
        {
            // The binary ID is only needed to find and open the store, so it is freed right after
            // OpenMsgStore and before the early return.
            _SBinary id = CreateMsgStoreID(storeID);
            IMAPIProp* store = OpenMsgStore(id);
            FreeMsgStoreID(id);
            if (store == null)
                return "";
            _SPropValue* wasteBasket = null;
            try
            {
                if (Module.HrGetOneProp(store, PR_IPM_WASTEBASKET_ENTRYID, &wasteBasket) < 0)
                    return "";
                // Each byte becomes two uppercase hex digits, so bytes 0x0A 0xFF give "0AFF";
                // hence the capacity of twice cb.
                StringBuilder hex = new StringBuilder((int)wasteBasket->Value.bin.cb * 2);
                for (uint i = 0; i < wasteBasket->Value.bin.cb; i++)
                    hex.Append(wasteBasket->Value.bin.lpb[i].ToString("X2"));
                return hex.ToString();
            }
            finally
            {
                // The hex string is complete before this free, so the result does not point into
                // the freed buffer.
                Module.MAPIFreeBuffer(wasteBasket);
                Marshal.Release((IntPtr)store);
            }
        }

        /// <summary>
        /// OpenMsgStore: Finds the store in the session's message store table and
        ///               opens it; null when the session does not know it.
        /// </summary>
        unsafe IMAPIProp* OpenMsgStore(_SBinary storeID)
        {
            // Without a session or ID bytes there is nothing to search. Null means not found to
            // every caller.
            if (m_spSession == IntPtr.Zero || storeID.lpb == null)
                return null;
            IMAPISession* session = (IMAPISession*)m_spSession;
            IMAPITable* table = null;
            _SRowSet* rows = null;
            IMAPIProp* store = null;
            try
            {
                if (session->GetMsgStoresTable(0, &table) < 0)
                    return null;
                // A _SPropTagArray built on the stack: count 1 followed by PR_ENTRYID, so each row
                // holds just the entry ID column.
                uint* columns = stackalloc uint[2];
                columns[0] = 1;
                columns[1] = PR_ENTRYID;
                // HrQueryAllRows fetches every row of the table at once. MAPI allocates rows, and
                // FreeProws releases it below.
                if (Module.HrQueryAllRows(table, (_SPropTagArray*)columns, null, null, 0, &rows) < 0)
                    return null;
                for (uint i = 0; i < rows->cRows; i++)
                {
                    // aRow is the first of cRows rows laid out in sequence, so indexing from its
                    // address reaches row i. lpProps[0] is the only column.
                    _SPropValue* entryID = (&rows->aRow)[i].lpProps;
                    // A column MAPI could not fill comes back with another tag, so the tag is
                    // checked before bin is read.
                    if (entryID->ulPropTag != PR_ENTRYID || !SameBytes(entryID->Value.bin, storeID))
                        continue;
                    // The row's own ID bytes are passed, and a null interface asks for the store's
                    // default interface. On failure, store is reset so null is returned.
                    if (session->OpenMsgStore(UIntPtr.Zero, entryID->Value.bin.cb, entryID->Value.bin.lpb,
                        null, MDB_NO_DIALOG | MAPI_BEST_ACCESS, &store) < 0)
                        store = null;
                    // The search ends at the first matching row, whether or not the open worked.
                    break;
                }
            }
            finally
            {
                // rows and table are freed on every path, including the early returns. The opened
                // store is not freed here, since the caller receives it.
                if (rows != null)
                    Module.FreeProws(rows);
                if (table != null)
                    Marshal.Release((IntPtr)table);
            }
            // The caller owns the store's reference and must Release it.
            return store;
        }

        /// <summary>
        /// Lengths are compared first, so IDs of 20 and 24 bytes differ without reading any byte,
        /// and two zero-length IDs are equal.
        /// </summary>
        unsafe static bool SameBytes(_SBinary a, _SBinary b)
        {
            if (a.cb != b.cb)
                return false;
            for (uint i = 0; i < a.cb; i++)
            {
                if (a.lpb[i] != b.lpb[i])
                    return false;
            }
            return true;
        }

        #endregion

        #region Messages

        /// <summary>
        /// FixPost: Writes what the Outlook object model cannot set on a post:
        ///          sender name and address, the dates, the conversation topic
        ///          and the read state, on the IMessage behind the item's MAPIOBJECT.
        /// </summary>
        unsafe public void FixPost(object mapiObject, string author, string fromAddr, DateTime pubDate,
            string conversation, bool isRead, string storeId)
        {
            IMAPIProp* message = QueryMessage(mapiObject, IID_IMessage);
            // One string type, chosen by the store, is OR-ed into every PROP_ tag below.
            uint stringType = IsMsgStoreUnicodeEnabled(storeId) ? PT_UNICODE : PT_STRING8;
            // Room for the most FixPost writes: five strings and three dates make eight. count is
            // the next free slot.
            _SPropValue* props = stackalloc _SPropValue[8];
            // Each unmanaged string is kept at the same index as its property so finally can free
            // it. Slots never filled stay IntPtr.Zero and are skipped.
            IntPtr[] strings = new IntPtr[6];
            uint count = 0;
            try
            {
                // The author is written to both the sender and the sent-representing name; the
                // addresses below follow the same pairing.
                SetString(props, ref count, strings, PROP_SENDER_NAME | stringType, author);
                SetString(props, ref count, strings, PROP_SENT_REPRESENTING_NAME | stringType, author);
                // A null or empty address leaves the address properties unwritten. The names are
                // always written, as an empty string when author is null.
                if (fromAddr != null && fromAddr.Length > 0)
                {
                    SetString(props, ref count, strings, PROP_SENDER_EMAIL_ADDRESS | stringType, fromAddr);
                    SetString(props, ref count, strings, PROP_SENT_REPRESENTING_EMAIL_ADDRESS | stringType, fromAddr);
                }
                if (conversation != null && conversation.Length > 0)
                    SetString(props, ref count, strings, PROP_CONVERSATION_TOPIC | stringType, conversation);
                // A date before 1601 has no FILETIME, so the item keeps its own dates.
                if (pubDate.Year > 1601)
                {
                    // The same FILETIME value goes to the delivery, submit and creation times.
                    long fileTime = pubDate.ToFileTimeUtc();
                    foreach (uint tag in new uint[] { PR_MESSAGE_DELIVERY_TIME, PR_CLIENT_SUBMIT_TIME, PR_CREATION_TIME })
                    {
                        props[count].ulPropTag = tag;
                        props[count].Value.ft = fileTime;
                        count++;
                    }
                }

                // problems may receive a MAPI-allocated array of per-property errors. It is freed
                // whether or not SetProps succeeded, and only the returned HRESULT decides
                // failure.
                IntPtr problems = IntPtr.Zero;
                int hr = message->SetProps(count, props, &problems);
                if (problems != IntPtr.Zero)
                    Module.MAPIFreeBuffer((void*)problems);
                if (hr < 0)
                    throw new COMException("SetProps failed", hr);
                // The read state is set after the properties and before SaveChanges, so one save
                // stores both.
                hr = message->SetReadFlag(isRead ? SUPPRESS_RECEIPT : CLEAR_READ_FLAG);
                if (hr < 0)
                    throw new COMException("SetReadFlag failed", hr);
                // Each failing step throws a COMException carrying its HRESULT, so a caller sees
                // which step failed.
                hr = message->SaveChanges(KEEP_OPEN_READWRITE);
                if (hr < 0)
                    throw new COMException("SaveChanges failed", hr);
            }
            finally
            {
                // The strings are freed only after SaveChanges, since props pointed into them
                // until then.
                foreach (IntPtr s in strings)
                {
                    if (s != IntPtr.Zero)
                        Marshal.FreeHGlobal(s);
                }
                Marshal.Release((IntPtr)message);
            }
        }

        unsafe static void SetString(_SPropValue* props, ref uint count, IntPtr[] strings, uint tag, string value)
        {
            // The type in the low 16 bits picks the encoding: UTF-16 for PT_UNICODE, ANSI
            // otherwise. Null becomes an empty string.
            IntPtr s = (tag & 0xFFFF) == PT_UNICODE ? Marshal.StringToHGlobalUni(value ?? "") : Marshal.StringToHGlobalAnsi(value ?? "");
            strings[count] = s;
            props[count].ulPropTag = tag;
            // lpszA shares offset 0 with lpszW in _PV, so the same pointer serves either string
            // type.
            props[count].Value.lpszA = (sbyte*)s;
            // count moves on only after both arrays are filled, keeping strings[i] paired with
            // props[i].
            count++;
        }

        /// <summary>
        /// GetHtmlBody: Returns the HTML body (PR_HTML, read as a stream in the
        ///              message's Internet code page), or the plain text body
        ///              when the message has no HTML.
        /// </summary>
        unsafe public string GetHtmlBody(object mapiObject)
        {
            // Only IMAPIProp is needed, since OpenProperty and HrGetOneProp are IMAPIProp calls.
            IMAPIProp* message = QueryMessage(mapiObject, IID_IMAPIProp);
            IStream* stream = null;
            _SPropValue* prop = null;
            try
            {
                Guid iid = IID_IStream;
                // Opened as an IStream with no flags, which makes it read-only, so the whole HTML
                // body can be read in chunks below.
                int hr = message->OpenProperty(PR_HTML, &iid, 0, 0, &stream);
                // Only a missing HTML property falls back to the text body; other failures throw
                // below.
                if (hr == MAPI_E_NOT_FOUND)
                {
                    // If there is no plain text body either, the result is the empty string.
                    if (Module.HrGetOneProp(message, PR_BODY_W, &prop) < 0)
                        return "";
                    // lpszW is null-terminated UTF-16. It is copied into a managed string before
                    // finally frees prop.
                    return new string(prop->Value.lpszW);
                }
                if (hr < 0)
                    throw new COMException("OpenProperty failed", hr);

                // The bytes are gathered first and decoded once, so a multibyte character split
                // across two reads still decodes correctly.
                System.IO.MemoryStream html = new System.IO.MemoryStream();
                byte[] buffer = new byte[4096];
                // buffer stays pinned for the whole loop so the native Read can write into it.
                fixed (byte* p = buffer)
                {
                    uint read;
                    // The loop stops when Read fails or returns zero bytes. For example, 10,000
                    // bytes arrive as 4096, 4096 and 1808, followed by a read of 0.
                    while ((hr = stream->Read(p, (uint)buffer.Length, &read)) >= 0 && read > 0)
                        html.Write(buffer, 0, (int)read);
                }
                if (hr < 0)
                    throw new COMException("Read failed", hr);

                // UTF-8 is kept when the message has no code page or GetEncoding rejects it.
                Encoding encoding = Encoding.UTF8;
                if (Module.HrGetOneProp(message, PR_INTERNET_CPID, &prop) >= 0)
                {
                    try
                    {
                        // Value.l is the code page number. The ArgumentException that GetEncoding
                        // throws for an unknown number is caught, leaving UTF-8.
                        encoding = Encoding.GetEncoding(prop->Value.l);
                    }
                    catch (ArgumentException)
                    {
                    }
                }
                // GetBuffer returns the stream's underlying array, which can be longer than the
                // data, so only Length bytes are decoded.
                return encoding.GetString(html.GetBuffer(), 0, (int)html.Length);
            }
            finally
            {
                // prop holds at most one MAPI buffer: the text body on the fallback path or the
                // code page on the HTML path.
                Module.MAPIFreeBuffer(prop);
                if (stream != null)
                    Marshal.Release((IntPtr)stream);
                Marshal.Release((IntPtr)message);
            }
        }

        /// <summary>
        /// QueryMessage: Gets the given interface of the MAPI object behind an
        ///               Outlook item's MAPIOBJECT (released by the caller).
        /// </summary>
        unsafe static IMAPIProp* QueryMessage(object mapiObject, Guid iid)
        {
            // GetIUnknownForObject adds a reference that finally releases. QueryInterface adds its
            // own reference for the returned pointer.
            IntPtr unknown = Marshal.GetIUnknownForObject(mapiObject);
            try
            {
                IntPtr message;
                // iid is a local copy passed by ref as QueryInterface requires. A failing HRESULT
                // throws instead of returning null.
                int hr = Marshal.QueryInterface(unknown, ref iid, out message);
                if (hr < 0)
                    throw new COMException("QueryInterface for the MAPI message failed", hr);
                return (IMAPIProp*)message;
            }
            finally
            {
                Marshal.Release(unknown);
            }
        }

        #endregion

        // The C runtime's free, for the buffers GetBytes allocates with its malloc.
        [DllImport("MSVCRT.DLL", CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        unsafe static extern void free(void* p);
    }
}

#region MAPI Structures

/// <summary>
/// _PV: the value union of a MAPI property (the members used here).
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public unsafe struct _PV
{
    /// <summary>
    /// All members overlay offset 0. Which member is valid follows from the type in the owning
    /// _SPropValue's tag.
    /// </summary>
    [FieldOffset(0)] public int l;
    [FieldOffset(0)] public ushort b;
    /// <summary>
    /// A FILETIME held as one 64-bit number, as FixPost writes it.
    /// </summary>
    [FieldOffset(0)] public long ft;
    [FieldOffset(0)] public sbyte* lpszA;
    [FieldOffset(0)] public char* lpszW;
    [FieldOffset(0)] public MapiHelp._SBinary bin;
    [FieldOffset(0)] public int err;
}

public unsafe struct _SPropValue
{
    public uint ulPropTag;
    /// <summary>
    /// Pads the struct so that Value starts at offset 8, as in the native SPropValue layout.
    /// </summary>
    public uint dwAlignPad;
    public _PV Value;
}

/// <summary>
/// _SPropTagArray: a count followed by that many property tags.
/// </summary>
public struct _SPropTagArray
{
    /// <summary>
    /// OpenMsgStore fills this on the stack with one tag. aulPropTag is the first of cValues tags
    /// laid out in sequence.
    /// </summary>
    public uint cValues;
    public uint aulPropTag;
}

public unsafe struct _SRow
{
    /// <summary>
    /// Field order follows the native SRow: a pad, the column count, then the array of column
    /// values.
    /// </summary>
    public uint ulAdrEntryPad;
    public uint cValues;
    public _SPropValue* lpProps;
}

/// <summary>
/// _SRowSet: a count followed by that many rows.
/// </summary>
public struct _SRowSet
{
    public uint cRows;
    /// <summary>
    /// Only the first row is declared; OpenMsgStore reaches row i by indexing from its address.
    /// </summary>
    public _SRow aRow;
}

/// <summary>
/// _SRestriction: the restriction type followed by its union; none is built here.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 32)]
public struct _SRestriction
{
    /// <summary>
    /// Size 32 reserves room for the union after rt, which is the only named field.
    /// </summary>
    public uint rt;
}

public struct _SSortOrder
{
    public uint ulPropTag;
    public uint ulOrder;
}

public struct _SSortOrderSet
{
    public uint cSorts;
    public uint cCategories;
    public uint cExpanded;
    public _SSortOrder aSort;
}

#endregion

#region MAPI Interfaces

// A COM interface pointer points to the object, whose first field is its vtable.
// The vtable slots follow the MAPI interface declarations (IUnknown's three first).

public unsafe struct IMAPISession
{
    /// <summary>
    /// The first field of every COM object: a pointer to its table of method addresses.
    /// </summary>
    public IntPtr* lpVtbl;

    /// <summary>
    /// Delegate types with the native signatures. The self pointer comes first, as COM methods
    /// expect.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int GetMsgStoresTableFn(IMAPISession* self, uint ulFlags, IMAPITable** lppTable);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int OpenMsgStoreFn(IMAPISession* self, UIntPtr ulUIParam, uint cbEntryID, byte* lpEntryID,
        Guid* lpInterface, uint ulFlags, IMAPIProp** lppMDB);

    /// <summary>
    /// Slot 4 follows IUnknown's three methods and GetLastError.
    /// </summary>
    public int GetMsgStoresTable(uint ulFlags, IMAPITable** lppTable)
    {
        // These structs are only reached through native interface pointers, so the address of this
        // is the COM object pointer itself.
        fixed (IMAPISession* self = &this)
            return Marshal.GetDelegateForFunctionPointer<GetMsgStoresTableFn>(lpVtbl[4])(self, ulFlags, lppTable);
    }

    /// <summary>
    /// Slot 5, right after GetMsgStoresTable.
    /// </summary>
    public int OpenMsgStore(UIntPtr ulUIParam, uint cbEntryID, byte* lpEntryID, Guid* lpInterface, uint ulFlags, IMAPIProp** lppMDB)
    {
        fixed (IMAPISession* self = &this)
            return Marshal.GetDelegateForFunctionPointer<OpenMsgStoreFn>(lpVtbl[5])(self, ulUIParam, cbEntryID, lpEntryID, lpInterface, ulFlags, lppMDB);
    }
}

/// <summary>
/// IMAPITable: only handed to HrQueryAllRows.
/// </summary>
public unsafe struct IMAPITable
{
    public IntPtr* lpVtbl;
}

/// <summary>
/// IMAPIProp, and IMessage's SetReadFlag (slot 21) for the messages.
/// </summary>
public unsafe struct IMAPIProp
{
    public IntPtr* lpVtbl;

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int SaveChangesFn(IMAPIProp* self, uint ulFlags);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int OpenPropertyFn(IMAPIProp* self, uint ulPropTag, Guid* lpiid, uint ulInterfaceOptions, uint ulFlags, IStream** lppUnk);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int SetPropsFn(IMAPIProp* self, uint cValues, _SPropValue* lpPropArray, IntPtr* lppProblems);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int SetReadFlagFn(IMAPIProp* self, uint ulFlags);

    /// <summary>
    /// In IMAPIProp's order, SaveChanges is slot 4 after IUnknown and GetLastError, OpenProperty is
    /// slot 7 and SetProps is slot 8.
    /// </summary>
    public int SaveChanges(uint ulFlags)
    {
        fixed (IMAPIProp* self = &this)
            return Marshal.GetDelegateForFunctionPointer<SaveChangesFn>(lpVtbl[4])(self, ulFlags);
    }

    public int OpenProperty(uint ulPropTag, Guid* lpiid, uint ulInterfaceOptions, uint ulFlags, IStream** lppUnk)
    {
        fixed (IMAPIProp* self = &this)
            return Marshal.GetDelegateForFunctionPointer<OpenPropertyFn>(lpVtbl[7])(self, ulPropTag, lpiid, ulInterfaceOptions, ulFlags, lppUnk);
    }

    public int SetProps(uint cValues, _SPropValue* lpPropArray, IntPtr* lppProblems)
    {
        fixed (IMAPIProp* self = &this)
            return Marshal.GetDelegateForFunctionPointer<SetPropsFn>(lpVtbl[8])(self, cValues, lpPropArray, lppProblems);
    }

    /// <summary>
    /// Slot 21 exists only on IMessage, so this may only be called on a pointer obtained for
    /// IID_IMessage, as FixPost does.
    /// </summary>
    public int SetReadFlag(uint ulFlags)
    {
        fixed (IMAPIProp* self = &this)
            return Marshal.GetDelegateForFunctionPointer<SetReadFlagFn>(lpVtbl[21])(self, ulFlags);
    }
}

public unsafe struct IStream
{
    public IntPtr* lpVtbl;

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int ReadFn(IStream* self, byte* pv, uint cb, uint* pcbRead);

    /// <summary>
    /// Read is slot 3, the first method after IUnknown in ISequentialStream, which IStream extends.
    /// </summary>
    public int Read(byte* pv, uint cb, uint* pcbRead)
    {
        fixed (IStream* self = &this)
            return Marshal.GetDelegateForFunctionPointer<ReadFn>(lpVtbl[3])(self, pv, cb, pcbRead);
    }
}

#endregion
