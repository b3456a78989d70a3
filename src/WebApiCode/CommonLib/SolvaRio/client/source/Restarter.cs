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

                string str = currentConnection.SendWaitResponse("#RESET\r");
                this.TryConnectAfterRestart(currentConnection);
                this.EventHasOcurred?.Invoke(EVENT_STATUS.SAVING_FILE_SYSTEM_FINISH, string.Empty);
            }
        }

        public bool IsNeedUploadFWAndRestart(Connection currentConnection)
        {
            bool result = false;
            try
            {
                string str = "#MEM-ARCH?\r";
                string expected = "0";
                int waitSec = 60;
                string response = currentConnection.SendWaitResponse(str, expected, (long) waitSec);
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
            for (int i = 0; i <= 20; i++)
            {
                Thread.Sleep(2000);
                string str = string.Empty;
                try
                {
                    currentConnection.Connect();
                    if (currentConnection.ping())
                    {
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
                currentConnection.Disconnect();
            }
            return connected;
        }
    }
}
