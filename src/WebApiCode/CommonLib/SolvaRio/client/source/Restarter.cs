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
            bool flag = false;
            try
            {
                string str = "#MEM-ARCH?\r";
                string expected = "0";
                int waitSec = 60;
                string str2 = currentConnection.SendWaitResponse(str, expected, (long) waitSec);
                flag = (!string.IsNullOrWhiteSpace(str2) && !str2.ToUpper().Contains("ERR")) ? str2.ToUpper().Contains("MEM-ARCH 0") : true;
            }
            catch (Exception)
            {
            }
            return flag;
        }

        private bool TryConnectAfterRestart(Connection currentConnection)
        {
            bool flag = false;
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
                            string str2 = currentConnection.SendCommandWaitResponse("LOGIN", currentConnection.LoginParam, false, false);
                            if (!string.IsNullOrWhiteSpace(str2) && str2.Contains("OK"))
                            {
                                flag = true;
                            }
                        }
                        else
                        {
                            flag = true;
                        }
                    }
                }
                catch (Exception)
                {
                }
                if (flag)
                {
                    break;
                }
                currentConnection.Disconnect();
            }
            return flag;
        }
    }
}
