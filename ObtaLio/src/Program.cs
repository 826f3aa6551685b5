/*
 * Command-line program that downloads a URL to a local file with a username and password through
 * the download library. It requires exactly four arguments, initialises the library, opens a
 * session and polls that session's status until it is no longer in progress. It then closes the
 * session and cleans up the library.
 */
namespace ObtaLio
{
    using System;
    using System.Text;
    using HsDownloadDllCs;

    class Program
    {
        /// <summary>
        /// Return codes: 0 means success and -1 means still in progress. The status loop treats any
        /// other value as failure.
        /// </summary>
        const int HSDW_RC_OK = 0;
        const int HSDW_RC_INPROG = -1;

        static void print_usage()
        {
            Console.Write(
                "HS Download Library Demo application\n" +
                "Developed by Braneto Software. http://www.braneto-software.example\n\n" +
                "Syntax:\n\n" +
                "download_cmd.exe <url> <local file path> <username> <password>\n\n" +
                "Example:\n" +
                "download_cmd.exe http://www.myweb.com/myfile.zip c:\\myfiles\\myfile.zip testuser testpass\n\n");
        }

        static void Main(string[] args)
        {
            int rc = 0;
            string rs;
            int session_id = 0;
            int download_finished = 0;

            Console.Write("C Sharp demo app for HsDownload Library\n");

            // With any count other than four, it prints usage and exits before touching the
            // library.
            if(args.Length != 4)
            {
                print_usage();
                return;
            }

            StringBuilder url = new StringBuilder(args[0]);
            StringBuilder local_path = new StringBuilder(args[1]);
            StringBuilder username = new StringBuilder(args[2]);
            StringBuilder password = new StringBuilder(args[3]);
            // Buffer with capacity 256 that is printed after each status call.
            StringBuilder status_str = new StringBuilder(256);

            Console.Write("URL: " + url.ToString() + "\n");
            Console.Write("Local path: " + local_path.ToString() + "\n");

            // Init download library
            rc = HsDownload.HsDownloadDllInitCs(0);
            if(rc != HSDW_RC_OK)
            {
                rs = string.Format("HsDownloadDllInitCs failed RC {0}", rc);
                Console.Write(rs);
                return;
            }

            Console.Write("HsDownloadDllInitCs OK\n");

            // Open download session
            session_id = HsDownload.HsDownloadDllOpenCs(url, local_path, 1, username, password);
            // The open call returns the session id, and negative values are error codes, so an id
            // of 0 counts as valid.
            if(session_id < HSDW_RC_OK)
            {
                rs = string.Format("HsDownloadDllOpenCs failed RC {0}\n", session_id);
                Console.Write(rs);
                // Init has already succeeded, so the library is cleaned up before this early exit.
                HsDownload.HsDownloadDllCleanupCs(0);
                return;
            }

            rs = string.Format("HsDownloadDllOpenCs OK session_id {0}\n", session_id);
            Console.Write(rs);

            // Polls back to back with no pause, until the status code leaves the in-progress
            // value.
            while(download_finished == 0)
            {
                // Check download status
                rc = HsDownload.HsDownloadDllStatusCs(session_id, status_str);
                // The leading carriage return rewrites the same console line, so each status
                // replaces the previous one.
                rs = string.Format("\rDownload status: {0}", status_str);
                Console.Write(rs);

                switch(rc)
                {
                    case HSDW_RC_INPROG: // Probably not there yet. Check again
                        break;
                    case HSDW_RC_OK:
                        Console.Write("\nDownload completed successfully\n");
                        download_finished = 1;
                        break;
                    default:
                        rs = string.Format("\nDownload failed, rc={0}\n", rc);
                        Console.Write(rs);
                        download_finished = 1;
                        break;
                }
            }

            // Close the download session
            HsDownload.HsDownloadDllCloseCs(session_id);

            // Cleanup the download library
            HsDownload.HsDownloadDllCleanupCs(0);
        }
    }
}
