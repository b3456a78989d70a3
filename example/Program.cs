/*
 * Configures a SolvaRio instance from the command-line arguments, starts an upload and blocks
 * until the event handler reports a terminal status. The handler records that status and sets a
 * ManualResetEvent, and Main then closes the connection and turns the status into an exit code.
 */
namespace Example
{
    using System;
    using System.Threading;
    using static SolvaRio.SolvaRio;

    /// <summary>
    /// Uploads a file to a device, as a host program does.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Usage: Example IP PORT MODEL FILE
        /// </summary>
        public static int Main(string[] args)
        {
            // With fewer than four arguments, print usage and exit with code 2 before anything is
            // connected.
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: Example IP PORT MODEL FILE");
                return 2;
            }

            string model = args[2];
            EVENT_STATUS last = EVENT_STATUS.UPLOAD_START;
            ManualResetEvent finished = new ManualResetEvent(false);

            SolvaRio.SolvaRio solvaRio = new SolvaRio.SolvaRio();
            // Subscribed before Upload is called so that events raised during it reach the
            // handler; statuses not listed are only printed.
            solvaRio.e_eventHasOcurred += (status, message) =>
            {
                Console.WriteLine(status + " " + message);
                switch (status)
                {
                    case EVENT_STATUS.UPLOAD_OK:
                    case EVENT_STATUS.UPLOAD_OK_NO_RESET:
                    case EVENT_STATUS.UPLOAD_ERROR:
                    case EVENT_STATUS.UPLOAD_CANCEL:
                    case EVENT_STATUS.CONNECTION_LOST:
                    case EVENT_STATUS.NO_CONNECTION:
                    case EVENT_STATUS.GENERAL_ERROR:
                        last = status;
                        finished.Set();
                        break;
                }
            };
            solvaRio.WaitAndHandshakeAfterUploadingByModel = SolvaRio.Utl.IsWaitAndHandshakeAfterUploadingDevice(model);
            solvaRio.WaitToUpgradeOKAfterUploading = SolvaRio.Utl.IsWaitToUpgradeOKAfterUploadingDevice(model);
            solvaRio.connectedModelName = model;
            solvaRio.SetNewConnection(args[0], int.Parse(args[1]));
            solvaRio.FileName = args[3];
            solvaRio.Upload();

            // Blocks indefinitely if no listed status is ever raised.
            finished.WaitOne();
            solvaRio.CloseConnection(last == EVENT_STATUS.UPLOAD_OK);
            // Both OK statuses give 0, and any other terminal status, such as CONNECTION_LOST,
            // gives 1.
            return last == EVENT_STATUS.UPLOAD_OK || last == EVENT_STATUS.UPLOAD_OK_NO_RESET ? 0 : 1;
        }
    }
}
