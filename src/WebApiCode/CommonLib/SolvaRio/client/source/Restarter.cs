/*
 * Restarts a device over an existing connection and waits for it to come back.
 * IsNeedUploadFWAndRestart asks the device with a MEM-ARCH query whether a restart is needed.
 * IfNeedRestartAndConnect sends #RESET only when its flag is set and fileToSend is 0, then
 * reconnects and raises start and finish events around the restart.
 */
namespace SolvaRio
{
    using KComm.Connections;
    using System;
    using System.Threading;
    using static SolvaRio;

    internal class Restarter
    {
        public event eventHasOcurredHandler EventHasOcurred;

        public void IfNeedRestartAndConnect(Connection currentConnection, bool isUploadFWAndRestart, int fileToSend)
        {
            if (isUploadFWAndRestart && (fileToSend == 0))
            {
                this.EventHasOcurred?.Invoke(EVENT_STATUS.SAVING_FILE_SYSTEM_START, string.Empty);

                currentConnection.SendWaitResponse("#RESET\r");
                // The reconnect result is ignored, so SAVING_FILE_SYSTEM_FINISH is raised even if
                // every attempt failed.
                this.TryConnectAfterRestart(currentConnection);
                this.EventHasOcurred?.Invoke(EVENT_STATUS.SAVING_FILE_SYSTEM_FINISH, string.Empty);
            }
        }

        public bool IsNeedUploadFWAndRestart(Connection currentConnection)
        {
            bool result = false;
            try
            {
                string response = currentConnection.SendWaitResponse("#MEM-ARCH?\r", "0", 60);
                // An empty reply, or one containing ERR, counts as needing a restart. Otherwise
                // only a reply containing MEM-ARCH 0 does. An exception leaves the result false.
                result = (!string.IsNullOrWhiteSpace(response) && !response.ToUpper().Contains("ERR")) ? response.ToUpper().Contains("MEM-ARCH 0") : true;
            }
            catch (Exception)
            {
            }
            return result;
        }

        private bool TryConnectAfterRestart(Connection currentConnection)
        {
            bool connected = false;
            currentConnection.Disconnect();
            // Makes up to 21 attempts, 2 seconds apart, which is about 42 seconds plus connect
            // time before giving up.
            for (int i = 0; i <= 20; i++)
            {
                Thread.Sleep(2000);
                try
                {
                    currentConnection.Connect();
                    if (currentConnection.ping())
                    {
                        // A secure connection that has login parameters also needs a LOGIN reply
                        // containing OK before it counts as connected.
                        if (currentConnection.isSecure() && (currentConnection.LoginParam != null))
                        {
                            string loginResponse = currentConnection.SendCommandWaitResponse("LOGIN", currentConnection.LoginParam, false, false);
                            if (!string.IsNullOrWhiteSpace(loginResponse) && loginResponse.Contains("OK"))
                            {
                                connected = true;
                            }
                        }
                        else
                        {
                            connected = true;
                        }
                    }
                }
                catch (Exception)
                {
                }
                if (connected)
                {
                    break;
                }
                // Disconnects after a failed attempt so that the next Connect starts from a closed
                // connection.
                currentConnection.Disconnect();
            }
            return connected;
        }
    }
}
