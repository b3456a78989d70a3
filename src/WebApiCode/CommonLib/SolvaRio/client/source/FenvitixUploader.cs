/*
 * Waits after a command has been sent over a connection until the device sends a LOAD ... OK reply
 * that echoes that command, and reports start, progress, finish or error through EventHasOcurred.
 * DoWaitAndHandshake first checks the bytes already received. It then subscribes OnReceivedEvent,
 * which sets the flags and progress counters that DoWaitAndHandshake's polling loop reads.
 * Progress replies restart a 20-minute inactivity timer. Until an ERR 6 reply is seen, the loop
 * reconnects and sends a bare # every few seconds.
 */
namespace SolvaRio
{
    using KComm.Connections;
    using System;
    using System.Diagnostics;
    using System.Text;
    using System.Threading;
    using System.Timers;
    using static SolvaRio;

    internal class FenvitixUploader
    {
        /// <summary>
        /// These flags are set to true only by OnReceivedEvent, on the connection's event, and are
        /// polled by the loop in DoWaitAndHandshake.
        /// </summary>
        private bool _receivedLoadOk = false;
        private bool _receivedErr6 = false;
        private bool _receivedError = false;
        private Connection _currentConnection;
        /// <summary>
        /// A LOAD OK reply must contain this command text, compared with all spaces removed and
        /// case ignored.
        /// </summary>
        private string _sendedCommand;
        private bool _finished = false;
        /// <summary>
        /// These fields hold the last progress triple parsed from a LOAD reply, and the wait loop
        /// keeps running while _index is below _total.
        /// </summary>
        private int _slotNum = 0;
        private int _index = 0;
        private int _total = 0;
        /// <summary>
        /// A new timer is created for each wait and restarted by ParseLoadProgress, so its interval
        /// counts from the last progress reply.
        /// </summary>
        private System.Timers.Timer _tmrTimeOut;

        public event eventHasOcurredHandler EventHasOcurred;

        public void DoWaitAndHandshake(Connection currentConnection, string sendedCommand, bool isLastFile)
        {
            this._currentConnection = currentConnection;
            this._sendedCommand = sendedCommand;
            // Gives the device a second to reply before the bytes it has already received are
            // checked for a matching LOAD OK.
            Thread.Sleep(TimeSpan.FromSeconds(1));
            if (!this.FinishIfReceivedLoadOk(currentConnection, isLastFile))
            {
                this.EventHasOcurred?.Invoke(EVENT_STATUS.FORMATING_FILE_SYSTEM_START, string.Empty);

                // Clears state left by an earlier wait. With _index 0 and _total 1, the loop below
                // keeps running until a progress reply or the timeout changes that.
                this._receivedLoadOk = false;
                this._receivedErr6 = false;
                this._receivedError = false;
                this._finished = false;
                this._slotNum = 0;
                this._index = 0;
                this._total = 1;

                // From here on OnReceivedEvent updates the flags and counters asynchronously, and
                // each exit path below unsubscribes it, either directly or through Finish.
                this._currentConnection.ReceivedEvent += new EventHandler(this.OnReceivedEvent);
                // Waits 20 seconds before polling, then checks the last received bytes once more.
                Thread.Sleep(TimeSpan.FromMilliseconds(20000));
                if (!this.FinishIfReceivedLoadOk(currentConnection, isLastFile))
                {
                    bool isTimout = false;
                    double tmrMinutesTimeout = 20.0;
                    this._tmrTimeOut = new System.Timers.Timer
                    {
                        Interval = TimeSpan.FromMinutes(tmrMinutesTimeout).TotalMilliseconds
                    };
                    // The elapsed handler only sets the local flag and stops the timer, and the
                    // loop notices the flag on its next check.
                    this._tmrTimeOut.Elapsed += delegate (object o, ElapsedEventArgs e) {
                        isTimout = true;
                        this._tmrTimeOut.Stop();
                    };
                    this._tmrTimeOut.Start();
                    // The outer loop ends on timeout or when progress reports _index reaching
                    // _total. Each inner pass checks the flags up to 25 times, with at least 5
                    // seconds between checks.
                    while ((this._index < this._total) && !isTimout)
                    {
                        for (int i = 0; i < 25; i++)
                        {
                            // Only Finish sets _finished, and it has already unsubscribed the
                            // handler and raised its events.
                            if (this._finished)
                            {
                                return;
                            }
                            if (isTimout)
                            {
                                break;
                            }
                            if (this._receivedError)
                            {
                                this.EventHasOcurred?.Invoke(EVENT_STATUS.UPLOAD_ERROR, string.Empty);
                                this._currentConnection.ReceivedEvent -= new EventHandler(this.OnReceivedEvent);
                                return;
                            }
                            if (this._receivedLoadOk)
                            {
                                this.Finish(isLastFile);
                                return;
                            }
                            try
                            {
                                // Until an ERR 6 reply arrives, each pass drops and reopens the
                                // connection and sends # to prompt a reply. Failures are swallowed
                                // so the retries continue. After ERR 6 the loop only waits.
                                if (!this._receivedErr6)
                                {
                                    this._currentConnection.Disconnect();
                                    Thread.Sleep(TimeSpan.FromMilliseconds(500));
                                    this._currentConnection.Connect();
                                    this._currentConnection.SendWaitResponse("#\r", 60);
                                }
                            }
                            catch (Exception)
                            {
                            }
                            Thread.Sleep(TimeSpan.FromSeconds(5));
                        }
                    }
                    // If the loop ends without a matching LOAD OK, either by timeout or by _index
                    // reaching _total, an upload error is reported.
                    if (!this._receivedLoadOk)
                    {
                        this.EventHasOcurred?.Invoke(EVENT_STATUS.UPLOAD_ERROR, string.Empty);
                    }
                    this._currentConnection.ReceivedEvent -= new EventHandler(this.OnReceivedEvent);
                }
            }
        }

        /// <summary>
        /// Marks the wait as done, detaches the receive handler and reports the finish.
        /// UPLOAD_OK_NO_RESET is raised only for the last file.
        /// </summary>
        private void Finish(bool isLastFile)
        {
            this._finished = true;
            this._currentConnection.ReceivedEvent -= new EventHandler(this.OnReceivedEvent);
            this.EventHasOcurred?.Invoke(EVENT_STATUS.FORMATING_FILE_SYSTEM_FINISH, string.Empty);

            if (isLastFile)
            {
                this.EventHasOcurred?.Invoke(EVENT_STATUS.UPLOAD_OK_NO_RESET, string.Empty);
            }
        }

        /// <summary>
        /// Runs on each receive event. It decodes the connection's received bytes as ASCII and
        /// raises the matching flags. Any exception is swallowed, so none leaves this handler.
        /// </summary>
        private void OnReceivedEvent(object sender, EventArgs e)
        {
            try
            {
                string receivedMsg = Encoding.ASCII.GetString(this._currentConnection.ReceivedBytes);
                Debug.Print("receivedMsg = " + receivedMsg);
                if (this.ReceivedLoadOk(receivedMsg))
                {
                    this._receivedLoadOk = true;
                }
                if (this.ReceivedErr6(receivedMsg))
                {
                    this._receivedErr6 = true;
                }
                if (this.ReceivedError(receivedMsg))
                {
                    this._receivedError = true;
                }
                this.ParseLoadProgress(receivedMsg);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A message counts as the final LOAD OK only if it contains "LOAD " and " OK" and also,
        /// with spaces removed and case ignored, contains the sent command. For example, command
        /// "LOAD 1" matches the reply "LOAD 1  OK".
        /// </summary>
        private bool ReceivedLoadOk(string receivedMsg)
        {
            try
            {
                // Collapses double spaces so that " OK" is still found in replies like "LOAD 1
                // OK". The try absorbs a null message, which then fails the check below.
                receivedMsg = receivedMsg.Replace("  ", " ");
            }
            catch (Exception)
            {
            }
            return (!string.IsNullOrWhiteSpace(receivedMsg) && (receivedMsg.ToUpper().Contains("LOAD ") && (!string.IsNullOrWhiteSpace(this._sendedCommand) && (receivedMsg.ToUpper().Contains(" OK") && receivedMsg.Replace(" ", "").ToUpper().Contains(this._sendedCommand.Replace(" ", "").ToUpper().Trim())))));
        }

        /// <summary>
        /// ERR 6 is matched loosely: any message containing "ERR " together with " 6" or "06". So
        /// both "ERR 6" and "ERR 06" match.
        /// </summary>
        private bool ReceivedErr6(string receivedMsg) => 
            (!string.IsNullOrWhiteSpace(receivedMsg) && (receivedMsg.ToUpper().Contains("ERR ") && (receivedMsg.ToUpper().Contains(" 6") || receivedMsg.ToUpper().Contains("06"))));

        /// <summary>
        /// Any other ERR or ERROR message ends the wait with an upload error. ERR 6 is excluded
        /// because the loop only uses it to stop reconnecting.
        /// </summary>
        private bool ReceivedError(string receivedMsg) => 
            ((this.ReceivedErr6(receivedMsg) || string.IsNullOrWhiteSpace(receivedMsg)) ? false : (receivedMsg.ToUpper().Contains("ERR ") || receivedMsg.ToUpper().Contains("ERROR")));

        /// <summary>
        /// Treats LOAD ... OK replies that don't match the sent command as progress of the form
        /// slot,index,total. For example, "LOAD 2,3,10 OK" splits to "2,3,10", sets _slotNum 2,
        /// _index 3 and _total 10, and reports "3/10". Malformed replies throw, and the exception
        /// is ignored.
        /// </summary>
        private void ParseLoadProgress(string receivedMsg)
        {
            try
            {
                if (!this.ReceivedLoadOk(receivedMsg) && (!string.IsNullOrWhiteSpace(receivedMsg) && (receivedMsg.ToUpper().Contains("LOAD ") && receivedMsg.ToUpper().Contains(" OK"))))
                {
                    string[] loadProgress = receivedMsg.Split(new string[] { "LOAD " }, StringSplitOptions.None)[1].Replace("OK", string.Empty).Trim().Split(new char[] { ',' });
                    this._slotNum = int.Parse(loadProgress[0]);
                    this._index = int.Parse(loadProgress[1]);
                    this._total = int.Parse(loadProgress[2]);
                    this.EventHasOcurred?.Invoke(EVENT_STATUS.FORMATING_FILE_SYSTEM_PROGRESS, this._index + "/" + this._total);

                    // Stopping and then starting the timer restarts its interval, so the 20-minute
                    // limit applies between progress replies rather than to the whole wait.
                    this._tmrTimeOut.Stop();
                    this._tmrTimeOut.Start();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Checks the bytes the connection last received, without waiting for an event, and calls
        /// Finish if they hold the matching LOAD OK reply.
        /// </summary>
        private bool FinishIfReceivedLoadOk(Connection currentConnection, bool isLastFile)
        {
            bool finished = false;
            string receivedMsg = Encoding.ASCII.GetString(currentConnection.ReceivedBytes);
            if (this.ReceivedLoadOk(receivedMsg))
            {
                this._receivedLoadOk = true;
                this.Finish(isLastFile);
                finished = true;
            }
            return finished;
        }
    }
}
