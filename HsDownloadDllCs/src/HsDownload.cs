/*
 * Declares P/Invoke bindings into HsDownloadDll.dll so C# code can open, query and close download
 * sessions identified by an integer id; the class holds no state and each call goes straight to
 * the native library.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

/*==============================================================================
 *=
 *=  This program provides example load/invoke calls to the hsdownload dll from
 *=  C# code.
 *=
 *============================================================================*/

namespace HsDownloadDllCs
{
    public class HsDownload
    {

        [DllImport("HsDownloadDll.dll")]
        public static extern Int32 HsDownloadDllInitCs(int reserved);

        [DllImport("HsDownloadDll.dll")]
        public static extern Int32 HsDownloadDllCleanupCs(int reserved);

        /// <summary>
        /// No CharSet is given, so each StringBuilder argument marshals as an ANSI character
        /// buffer.
        /// </summary>
        [DllImport("HsDownloadDll.dll")]
        public static extern Int32 HsDownloadDllOpenCs(StringBuilder Url, StringBuilder LocalPath, int flags, StringBuilder auth_user, StringBuilder auth_pass);

        [DllImport("HsDownloadDll.dll")]
        public static extern Int32 HsDownloadDllCloseCs(int session_id);

        /// <summary>
        /// A StringBuilder marshals as a writable buffer sized by its capacity, so the caller must
        /// allocate enough capacity before the call.
        /// </summary>
        [DllImport("HsDownloadDll.dll")]
        public static extern int HsDownloadDllStatusCs(int session_id, StringBuilder status_str);

    }
}
