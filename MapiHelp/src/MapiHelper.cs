/*
 * Turns hex entry-ID strings into raw bytes and asks whether a message store can use Unicode, over
 * MAPI and the C runtime called through P/Invoke. GetBytes reads a NUL-terminated character string
 * with strlen, allocates a native buffer with malloc and fills it one byte per character pair.
 * IsMsgStoreUnicodeEnabled passes the result of CreateMsgStoreID straight into CanUseUnicode.
 * Module gathers the native entry points from MAPI32, MSVCRT and EDKMAPI.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace MapiHelp
{    
    public partial class MapiHelper
    {
        #region Public Static Variables

        // Session object
        public static IntPtr m_spSession;

        #endregion

        #region Constructor

        /// <summary>
        /// MapiHelper: Class Constructor
        /// </summary>
        public MapiHelper()
        {
        }

        #endregion
        
        #region Public Methods

        /// <summary>
        /// GetBytes: Returns the byte array from the
        ///           given character string.
        /// </summary>
        unsafe public byte* GetBytes(sbyte* entryID)
        {
            // i indexes characters; pEntryID points at the output byte for the current pair.
            int i;
            int intByte;
            byte* pEntryID;
            int length = (int)Module.strlen(entryID);
            // The buffer comes from the C runtime heap, not the managed heap. An empty string
            // gives malloc(0), and the loop never runs.
            byte* result = (byte*)Module.malloc((uint)(length/2));

            // Each pass reads two characters and writes one byte at index i/2; an odd length
            // leaves the last character out, as the length/2 byte count does.
            for (i = 0; i + 1 < length; i += 2)
            {                
                pEntryID = result + i/2;
                // isalpha returns zero for a non-letter, so the character is read as a digit ('0'
                // is 48). Otherwise 55 is subtracted, so 'A' (65) becomes 10.
                if (Module.isalpha(entryID[i+1]) == 0)
                    intByte = entryID[i+1] - 48;
                else
                    intByte = entryID[i+1] - 55;
                // The first character of the pair is the high nibble. For "1F", 'F' gives 15 and
                // '1' gives 1, so 1*16+15 = 31.
                if (Module.isalpha(entryID[i]) == 0)
                    intByte = ((entryID[i] - 48) * 16) + intByte;
                else
                    intByte = ((entryID[i] - 55) * 16) + intByte;
                *pEntryID = (byte)intByte;
            }
            // The caller owns this malloc buffer. It has no terminator, and its length is half the
            // string length.
            return result;
        }

        /// <summary>
        /// IsMsgStoreUnicodeEnabled: Checks to see 
        ///                           if it is possible to use unicode
        ///                           with a given message store
        /// </summary>
        public bool IsMsgStoreUnicodeEnabled(string NGStoreID)
        {
            // The store ID built from the string feeds directly into the Unicode check.
            return CanUseUnicode(CreateMsgStoreID(NGStoreID));
        }

        #endregion
    }
}

#region External Declarations

/// <summary>
/// Module Class for External MAPI Function Declarations
/// </summary>
class Module
{

// External Function Declarations using PInvoke

#region MAPISession Functions
    
[DllImport("MAPI32.DLL", CallingConvention = CallingConvention.StdCall)]
[SuppressUnmanagedCodeSecurity]
unsafe public static extern int MAPILogonEx(uint ulUIParam, sbyte* lpszProfileName,
sbyte* lpszPassword,uint flFlags,IMAPISession **lpSession);

/// <summary>
/// MAPI32 functions are declared stdcall, while the MSVCRT ones below are cdecl.
/// </summary>
[DllImport("MAPI32.DLL", CallingConvention = CallingConvention.StdCall)]
[SuppressUnmanagedCodeSecurity]
unsafe public static extern int MAPIInitialize(void* lpMapiInit);

/// <summary>
/// Ends the MAPI use begun by MAPIInitialize.
/// </summary>
[DllImport("MAPI32.DLL", CallingConvention = CallingConvention.StdCall)]
[SuppressUnmanagedCodeSecurity]
unsafe public static extern void MAPIUninitialize();
    
#endregion

#region CType Functions

/// <summary>
/// Gives a nonzero result for letters; GetBytes relies on this to tell digits from letters.
/// </summary>
[DllImport("MSVCRT.DLL", CallingConvention = CallingConvention.Cdecl)]
[SuppressUnmanagedCodeSecurity]
public static extern int isalpha(int c);

#endregion

#region Memory Functions

/// <summary>
/// Memory from here lives outside the garbage collector.
/// </summary>
[DllImport("MSVCRT.DLL", CallingConvention = CallingConvention.Cdecl)]
[SuppressUnmanagedCodeSecurity]
unsafe public static extern void * malloc(uint size);

#endregion

#region String Functions

/// <summary>
/// Counts characters up to the terminating NUL, not including it.
/// </summary>
[DllImport("MSVCRT.DLL", CallingConvention = CallingConvention.Cdecl)]
[SuppressUnmanagedCodeSecurity]
unsafe public static extern uint strlen(sbyte * str);

/// <summary>
/// Compares at most count characters of the two strings.
/// </summary>
[DllImport("MSVCRT.DLL", CallingConvention = CallingConvention.Cdecl)]
[SuppressUnmanagedCodeSecurity]
unsafe public static extern int strncmp(sbyte * str1, sbyte * str2, uint count);

#endregion

#region MAPIProp Functions

/// <summary>
/// Returns one property value in a buffer that MAPI allocates.
/// </summary>
[DllImport("MAPI32.DLL", CallingConvention = CallingConvention.StdCall)]
[SuppressUnmanagedCodeSecurity]
unsafe public static extern int HrGetOneProp(IMAPIProp* lpMapiProp, uint ulPropTag, _SPropValue **lppProp);

/// <summary>
/// Releases MAPI-allocated buffers such as the property value from HrGetOneProp.
/// </summary>
[DllImport("MAPI32.DLL", CallingConvention = CallingConvention.StdCall)]
[SuppressUnmanagedCodeSecurity]
unsafe public static extern uint MAPIFreeBuffer(void *lpBuffer);

#endregion

#region MAPITable Functions
    
/// <summary>
/// Frees a row set and the rows inside it, such as those from HrQueryAllRows.
/// </summary>
[DllImport("MAPI32.DLL", CallingConvention = CallingConvention.StdCall)]
[SuppressUnmanagedCodeSecurity]
unsafe public static extern void FreeProws(_SRowSet *prows);

/// <summary>
/// Reads rows of the table into one row set, up to max_rows.
/// </summary>
[DllImport("MAPI32.DLL", CallingConvention = CallingConvention.StdCall)]
[SuppressUnmanagedCodeSecurity]
unsafe public static extern int HrQueryAllRows(IMAPITable *table, _SPropTagArray *columns, 
_SRestriction *restriction, _SSortOrderSet *sort_order, int max_rows, _SRowSet **rows);

#endregion

#region RTF Functions

[DllImport("EDKMAPI.DLL", CallingConvention = CallingConvention.Cdecl)]
[SuppressUnmanagedCodeSecurity]
unsafe public static extern int ProcessBuffer(void * lpvData, uint ulSize, void * lpResult);

/// <summary>
/// Wraps a compressed RTF stream and hands back a stream of uncompressed data.
/// </summary>
[DllImport("MAPI32.DLL", CallingConvention = CallingConvention.StdCall)]
[SuppressUnmanagedCodeSecurity]
unsafe public static extern int WrapCompressedRTFStream(IStream* lpsstrmCompressed, uint ulFlags, IStream * * lpsstrmUncompressed);

#endregion

#region Allocation Functions

/// <summary>
/// The @ lets the C# keyword new serve as the method name, and that name is the entry point looked
/// up.
/// </summary>
[DllImport("EDKMAPI.DLL", CallingConvention = CallingConvention.Cdecl)]
[SuppressUnmanagedCodeSecurity]
unsafe public static extern void * @new(uint size);

[DllImport("EDKMAPI.DLL", CallingConvention = CallingConvention.Cdecl)]
[SuppressUnmanagedCodeSecurity]
unsafe public static extern void delete(void * pObj);

#endregion

}
#endregion
