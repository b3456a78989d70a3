/*
 * Uploads a single file, or the files listed in a multi-file package, to a connected unit over a
 * KComm connection, and reports each stage through one status-and-message event. Upload pings the
 * unit and reads its protocol version. It then builds the parallel fileList and fileTypes arrays,
 * sets packet size and timeouts from the connection type and the package's advanced parameters,
 * optionally formats the unit, and calls SendFile for index zero. SendFile sends a load command
 * and, if the unit accepts it, streams the bytes on a new BackgroundWorker. That worker's
 * completion handler sends any upgrade command and calls sendNextFile, which advances fileToSend
 * and repeats until the last file. Because of this chain, fileToSend, filetype, ans and the error
 * flags are shared between the calling thread and worker threads, and SetConnection or
 * SetNewConnection must run before Upload.
 */
using KComm;
using KComm.Connections;
using KComm.Parameters;
using KComm.Protocols;
using kPacketRead;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace SolvaRio
{
    /// <summary>
    /// Thi class is for upgrade devices.
    /// </summary>
    public class SolvaRio
    {
        #region Public Constants

        /// <summary>
        /// This firmware is not supported.
        /// </summary>
        public const string FILE_NOT_SUPPORTED = "This file is not supported";

        #endregion Public Constants

        #region Private Constants

        /// <summary>
        /// Packet size in serial mode.
        /// </summary>
        private const int SERIAL_PACKET_SIZE = 150;

        /// <summary>
        /// Packet size in USB mode; SetPacketSize uses it for USB connections unless the package's
        /// USB advanced parameters give a positive size.
        /// </summary>
        private const int USB_PACKET_SIZE = 54;

        /// <summary>
        /// Packet size in UDP mode.
        /// </summary>
        private const int UDP_PACKET_SIZE = 150;

        /// <summary>
        /// Packet size in TCP mode; it is the starting value before the special-size, package and
        /// advanced-parameter overrides in SetPacketSize.
        /// </summary>
        private const int TCP_PACKET_SIZE = 150;

        #endregion Private Constants;

        #region Objects

        /// <summary>
        /// Full paths of the files to send, indexed by fileToSend. It is kept in step with
        /// fileTypes, so any reordering (as in SetFwFileFirst) must swap both arrays together.
        /// </summary>
        private string[] fileList;
        /// <summary>
        /// Type of each fileList entry at the same index; SendFile passes it to SendFile(name,
        /// type), which copies it into filetype.
        /// </summary>
        private kPacketReader.FileType[] fileTypes;

        /// <summary>
        /// Per-file parameters from a multi-file package; the first entry that applies to a file
        /// supplies the ARM9 erase and load arguments. It is only assigned in the multi-file branch
        /// of Upload.
        /// </summary>
        private List<PacketFileParam> _packetFileParamList;
        /// <summary>
        /// Delay setting read from the package. Upload sets -1 before reading any package, and -1
        /// selects the built-in waits: 1 s before the worker starts, 3 s at the start of bw_DoWork
        /// and 1 s after the transfer. A value N of 0 or more gives an N-second wait at the start
        /// of bw_DoWork and drops both 1 s waits.
        /// </summary>
        private int sleepBetweenFilesTimeSec;

        /// <summary>
        /// Worker for the current file's transfer. SendFile replaces it with a new instance for
        /// each file. Within this class the next SendFile is only reached from the previous
        /// worker's completion handler, or before any worker has started, so one transfer runs at a
        /// time.
        /// </summary>
        private BackgroundWorker _bw;
        /// <summary>
        /// Arguments of the running DoWork call, kept so bw_ProgressChanged can mark the work as
        /// cancelled.
        /// </summary>
        private DoWorkEventArgs doWorkEventArgs;
        /// <summary>
        /// Whole contents of the file being sent. SendFile fills it on the chain's thread and
        /// bw_DoWork reads it on the worker thread.
        /// </summary>
        private byte[] fileArray;
        /// <summary>
        /// Set by OnReceivedEvent when an incoming message passes ReceivedLoadOk;
        /// DoWaitToLoadOkMessage polls it once per second.
        /// </summary>
        private bool _receivedLoadOK;
        /// <summary>
        /// Taken from the package; when true, sendNextFile sends #LOAD-DONE after the last file.
        /// </summary>
        private bool _isLoadDoneSend;
        /// <summary>
        /// Handshake mode chosen by ApplyAdvancedParams. When true, needToReset starts false,
        /// CheckUnitResponse skips its second ping, the post-transfer pauses are skipped, and each
        /// file is followed by _fenvitixUploader.DoWaitAndHandshake.
        /// </summary>
        private bool _isWaitAndHandshakeAfterUploading;
        /// <summary>
        /// True when the package asks for upload-and-restart and _restarter reports it is needed.
        /// In that case the first RPKG file is moved to the front, and
        /// _restarter.IfNeedRestartAndConnect receives this flag after each file.
        /// </summary>
        private bool _isUploadFWAndRestart;

        /// <summary>
        /// Called from DoWaitAndHandshake with the connection, the last load command word and
        /// whether the file was the last one.
        /// </summary>
        private FenvitixUploader _fenvitixUploader;
        /// <summary>
        /// Consulted by ApplyAdvancedParams through IsNeedUploadFWAndRestart, and called after each
        /// transferred file through IfNeedRestartAndConnect.
        /// </summary>
        private Restarter _restarter;

        #endregion Objects

        #region Enums

        /// <summary>
        /// Define the states in the upload proccess.
        /// </summary>
        public enum EVENT_STATUS
        {
            /// <summary>
            /// Upload finished correctly and unit already reseted.
            /// </summary>
            UPLOAD_OK,

            /// <summary>
            /// Upload finished correctly but reset is not required.
            /// </summary>
            UPLOAD_OK_NO_RESET,

            /// <summary>
            /// Upload finished with error.
            /// </summary>
            UPLOAD_ERROR,

            /// <summary>
            /// The process has been cancelled.
            /// </summary>
            UPLOAD_CANCEL,

            /// <summary>
            /// In progress message state.
            /// </summary>
            UPLOAD_PROGRESS,

            /// <summary>
            /// In progress message state.
            /// </summary>
            UPLOAD_FILE_PROGRESS,

            /// <summary>
            /// Formatting UNIT file system.
            /// </summary>
            FORMATING_FILE_SYSTEM_START,

            /// <summary>
            /// Formatting UNIT file system.
            /// </summary>
            FORMATING_FILE_SYSTEM_FINISH,

            /// <summary>
            /// No Communications.
            /// </summary>
            CONNECTION_LOST,

            /// <summary>
            /// Indicate the LIB not have opened the communication channel.
            /// </summary>
            NO_CONNECTION,

            /// <summary>
            /// Indicate the knetdempendent device needs to be restarted to stay ok.
            /// </summary>
            NEED_TO_RESTART,

            /// <summary>
            /// Indicate a general error.
            /// </summary>
            GENERAL_ERROR,

            /// <summary>
            /// Indicate maximun value for progress bar.
            /// </summary>
            PROGRESS_BAR_MAX,

            /// <summary>
            /// Indicate the progress.
            /// </summary>
            PROGRESS_BAR_PROGRESS,

            /// <summary>
            /// The process has been started.
            /// </summary>
            UPLOAD_START,

            /// <summary>
            /// The process has been finished.
            /// </summary>
            UPLOAD_FINISHED,

            /// <summary>
            /// Erasing ARM9.
            /// </summary>
            ERASING_START,

            /// <summary>
            /// Erasing ARM9.
            /// </summary>
            ERASING_FINISH,

            /// <summary>
            /// Saving to file system the previous uploaded file.
            /// </summary>
            SAVING_FILE_SYSTEM_START,

            /// <summary>
            /// Finish saving to file system the previous uploaded file.
            /// </summary>
            SAVING_FILE_SYSTEM_FINISH,

            /// <summary>
            /// Send formatting progress information to progress bar.
            /// </summary>
            FORMATING_FILE_SYSTEM_PROGRESS,

            /// <summary>
            /// Uploading file name.
            /// Message parameter: File name OR empty string if upload has finished.
            /// </summary>
            UPLOADING_FILE_NAME,
        }

        #endregion Enums

        #region Delegate

        /// <summary>
        /// Define a delegate to implement in event_HasOcurred
        /// </summary>
        /// <param name="status">State of the function.</param>
        /// <param name="message">Message associated to status.</param>
        public delegate void eventHasOcurredHandler(EVENT_STATUS status, string message);

        #endregion Delegate

        #region Events

        /// <summary>
        /// Raises the event with an empty message.
        /// </summary>
        /// <param name="ev">Event status.</param>
        public void eventHasOcurred(EVENT_STATUS ev)
        {
            // Passes an empty message, so handlers of this overload never receive null.
            eventHasOcurred(ev, "");
        }

        /// <summary>
        /// Raises the event with the given message.
        /// </summary>
        /// <param name="ev">Event status.</param>
        /// <param name="message">Message associated to status.</param>
        public void eventHasOcurred(EVENT_STATUS ev, string message)
        {
            // Nothing is raised when no handler is attached. Handlers run on whichever thread
            // raises the status, and that includes the BackgroundWorker thread during bw_DoWork.
            if (e_eventHasOcurred != null)
                e_eventHasOcurred(ev, message);
        }

        /// <summary>
        /// Occurs when a new result is required or a upload error ocours.
        /// </summary>
        [System.ComponentModel.Category("SolvaRio")]
        [System.ComponentModel.Description("Fires when a event has ocurred.")]
        public event eventHasOcurredHandler e_eventHasOcurred;

        #endregion Events

        #region Public Properties

        /// <summary>
        /// Gets a boolean indicating if an update process has started.
        /// </summary>
        public bool UpdateProcesStarted
        {
            get { return updateProcessStarted; }
        }

        /// <summary>
        /// Get or set a boolean parameter that indicates to the firmware
        /// if it must ignore the CRC verification.
        /// </summary>
        public bool Force
        {
            get { return force; }
            set { force = value; }
        }

        /// <summary>
        /// Gets or sets the name of the file to be uploaded. It can be a firmware ('fwh'), Linux (*.bin) or Karaf (*.tar.gz) file.
        /// </summary>
        public string FileName
        {
            get { return fileName; }
            set
            {
                fileName = value;
                // Recomputes filetype on each assignment, so setting FileName decides whether
                // Upload takes the multi-file package branch.
                filetype = kPacketReader.GetFileType(fileName);
            }
        }

        /// <summary>
        /// DEPRECATED. Gets the size in bytes for each packet in the connection.
        /// </summary>
        public int PacketSize { get { return packetSize; } }

        /// <summary>
        /// Gets or sets the given KNET Uploader working directory
        /// in which temporarily uploaded packages and files are stored.
        /// </summary>
        public string WorkDirectory { get; set; }

        /// <summary>
        /// Gets or sets the milliseconds interval of waiting before sending a file when uploading a universal driver.
        /// </summary>
        public int WaitBeforeSendFileMlsInterval { get; set; }

        /// <summary>
        /// Gets or sets the boolean indicating if the handshake is waiting after uploading a universal driver.
        /// </summary>
        public bool WaitAndHandshakeAfterUploadingByModel { get; set; }

        /// <summary>
        /// Gets or sets the boolean indicating if it must waith for OK response after uploading a Wing PRO driver.
        /// </summary>
        public bool WaitToUpgradeOKAfterUploading { get; set; }

        /// <summary>
        /// Gets the boolean indicating if it is in upgrading process.
        /// </summary>
        public bool IsUpgrading { get; private set; }

        /// <summary>
        /// Get or set a boolean parameter that indicates to the firmware if it must ignore format the file system.
        /// </summary>
        public bool ForceFormat { get; set; }

        /// <summary>
        /// True only while a connection exists and its flag is set. CheckUnitResponse sets that
        /// flag from the handshake mode and again during its retry.
        /// </summary>
        public bool AvoidSwitchToP2KInPing
        {
            get { return currentConnection != null && currentConnection.AvoidSwitchToP2KInPing; }
        }

        #endregion Public Properties

        #region Contructor

        /// <summary>
        /// Default SolvaRio constructor.
        /// </summary>
        public SolvaRio()
        {
            // With Force true, SendFile passes 0 as the force value in the FPGA, RPKGS, KARF and
            // KARFS commands; with false it passes 1.
            Force = true;
            _fenvitixUploader = new FenvitixUploader();
            // Status events from both helpers reach this class's subscribers unchanged.
            _fenvitixUploader.EventHasOcurred += (o, e) => eventHasOcurred(o, e);
            _restarter = new Restarter();
            _restarter.EventHasOcurred += (o, e) => eventHasOcurred(o, e);
        }

        #endregion Contructor

        #region Objects

        private string workingDirectory = System.IO.Directory.GetCurrentDirectory();

        /// <summary>
        /// Active connection. It is null until SetConnection or SetNewConnection runs, and
        /// CloseConnection sets it back to null; Upload needs it set.
        /// </summary>
        private Connection currentConnection = null;
        /// <summary>
        /// Checked first by Upload: false makes Upload raise NO_CONNECTION and stop. The class
        /// itself never changes this value.
        /// </summary>
        public bool unitConnected = true;

        /// <summary>
        /// Index into fileList of the file being sent; Upload resets it to 0 and sendNextFile
        /// advances it.
        /// </summary>
        private int fileToSend = 0;
        /// <summary>
        /// Number of files in the current upload: 1 for a single file, or the package's count.
        /// </summary>
        private int fileCount = 1;

        /// <summary>
        /// Last size computed by SetPacketSize; PacketSize and GetCalculatedPacketSize return it.
        /// </summary>
        private int packetSize = SERIAL_PACKET_SIZE;

        /// <summary>
        /// Model name supplied by the caller. It is used for the package model check and for the
        /// file-name check on single RPKG, FPGA and KEYBOARD files.
        /// </summary>
        public String connectedModelName = "";
        /// <summary>
        /// Last error text reported with UPLOAD_ERROR.
        /// </summary>
        public string errorMessage = "";
        /// <summary>
        /// Set by a failed format, a rejected load command or a failed MKDIR. While set, it stops
        /// Upload from calling SendFile and stops bw_RunWorkerCompleted from continuing; it is
        /// cleared when a load command is accepted.
        /// </summary>
        public bool errorOcurred = false;
        /// <summary>
        /// Set from the package; together with ForceFormat, it decides whether FormatFileSystem
        /// sends #format.
        /// </summary>
        public bool fsformat = false;
        /// <summary>
        /// When true, commands are addressed as "#0" + knetId + "@...", so knetId 1 gives
        /// "#01@UPGRADE\r". The transfer reply also gets an extra LOAD/OK check in bw_DoWork.
        /// </summary>
        public bool knetDependent = false;
        /// <summary>
        /// Address used by the knetDependent commands. Values above 1 cap the UDP and TCP packet
        /// size at 100 before the package overrides apply.
        /// </summary>
        public int knetId = 1;

        /// <summary>
        /// Set when a packet reports an error, when a dependent unit's reply has no OK after LOAD,
        /// or when the transfer reply contains TIME OUT. bw_RunWorkerCompleted turns it into
        /// CONNECTION_LOST.
        /// </summary>
        private bool _errorWasOcurred = false;
        /// <summary>
        /// Read by bw_RunWorkerCompleted to report UPLOAD_CANCEL; SetConnection clears it.
        /// </summary>
        private bool _UserCancel = false;

        /// <summary>
        /// Type of the current file. FileName sets it first, then SendFile overwrites it with each
        /// file's type, and IfNeedSendUpgradeCommand reads it to pick the upgrade command.
        /// </summary>
        private kPacketReader.FileType filetype = kPacketReader.FileType.UNKNOWN;
        /// <summary>
        /// Last reply from the unit; it is written on both the calling thread and the worker
        /// thread.
        /// </summary>
        private string ans = "";

        /// <summary>
        /// CRC calculator reused across files; SendFile reinitialises it before each checksum.
        /// </summary>
        private KCRC crc = new KCRC(0);
        /// <summary>
        /// Chooses between UPLOAD_OK and the no-reset or handshake endings after the last file.
        /// SendFile sets it to the inverse of the handshake mode, and CreateLoadFileParam clears it
        /// for RPKGS, KARF and KARFS.
        /// </summary>
        private bool needToReset = false;

        /// <summary>
        /// When true, an errorOcurred state found after a transfer is reported as a CRC error.
        /// </summary>
        public bool showCRCError = false;
        /// <summary>
        /// CreateLoadFileParam sets it to 30 for RPKGS and to 90 for KARF; it is not reset between
        /// uploads.
        /// </summary>
        public int timeToWaitOnFinalize = 60;

        /// <summary>
        /// Command word of the last load command; ReceivedLoadOk matches against it and the
        /// handshake helper receives it.
        /// </summary>
        private string sendedCommand = "";

        /// <summary>
        /// Seconds DoWaitToLoadOkMessage waits for a load OK. ApplyAdvancedParams resets it to 10
        /// and may take a value from the package.
        /// </summary>
        private int _loadOkTimeOutInSec = 10;
        /// <summary>
        /// Upgrade reply timeout from the package; 0 makes IfNeedSendUpgradeCommand use the
        /// connection's default SendWaitResponse wait.
        /// </summary>
        private int _forceUpgradeOkTimeOutInSec = 0;
        /// <summary>
        /// Acknowledgment timeout and retry count, copied onto the connection before each transfer;
        /// both are 0 when no advanced parameter sets them.
        /// </summary>
        private int _forceAcknowledgmentTimeOutInSec = 0;
        private int _forceRetryNum = 0;

        private bool updateProcessStarted = false;
        /// <summary>
        /// Backs Force; the constructor replaces this false with true.
        /// </summary>
        private bool force = false;
        private string fileName = "";

        #endregion Objects

        #region Public Method

        /// <summary>
        /// Main method to call, to upload the selected file.
        /// </summary>
        public void Upload()
        {
            // Stops before any traffic when the caller has marked the unit as disconnected.
            if (!unitConnected)
            {
                eventHasOcurred(EVENT_STATUS.NO_CONNECTION);
                return;
            }

            // If the ping fails, CheckUnitResponse has already raised CONNECTION_LOST where its
            // retry applies, so Upload just returns.
            if (!CheckUnitResponse())
            {
                return;
            }

            try
            {
                // The protocol version is read before SetPacketSize because a 150-byte serial
                // packet needs major version 2 or higher. The text after the first colon is split
                // on '.', so "3.5" gives major 3 and minor 5.
                string protVersionResponse = currentConnection.SendWaitResponse("#PROT-VER?\r", "PROT", 3);
                string protVer = protVersionResponse.Split(':')[1];
                int versionMayor = int.Parse(protVer.Split('.')[0]);
                int versionMinor = int.Parse(protVer.Split('.')[1]);
                currentConnection.protocol.protocol_ver_mayor = versionMayor;
                currentConnection.protocol.protocol_ver_minor = versionMinor;
                Utils.writeToLogFile("Protocol Version " + versionMayor + "." + versionMinor);
            }
            catch
            {
                // Any failure (no reply, no colon, a non-numeric part) falls back to version 0.0,
                // which keeps serial connections at 50-byte packets.
                currentConnection.protocol.protocol_ver_mayor = 0;
                currentConnection.protocol.protocol_ver_minor = 0;
            }

            try
            {
                bool bSendFile = true;
                // Per-upload state is reset here; sleepBetweenFilesTimeSec -1 selects the built-in
                // waits unless a package replaces it.
                fileToSend = 0;
                _isLoadDoneSend = false;
                fsformat = false;
                errorOcurred = false;
                _isUploadFWAndRestart = false;
                sleepBetweenFilesTimeSec = -1;

                // A multi-file package is unpacked into WorkDirectory or, when that is empty, into
                // the system temp path with a backslash appended.
                if (filetype == kPacketReader.FileType.MULTIPLE)
                {
                    String AppDataDir = string.IsNullOrEmpty(WorkDirectory) ?
                                        System.IO.Path.GetTempPath() + "\\" :
                                        WorkDirectory;

                    kPacketReader reader = new kPacketReader(fileName, AppDataDir);

                    // The package settings are copied before the model and connection checks, so
                    // they stay set even when those checks stop the upload.
                    fileCount = reader.fileCount;
                    fsformat = reader.fsformat;
                    _isLoadDoneSend = reader.IsLoadDoneSend;
                    sleepBetweenFilesTimeSec = reader.SleepBetweenFilesTimeSec;

                    // The package must accept connectedModelName; otherwise the upload stops with
                    // GENERAL_ERROR before anything is sent.
                    if (!reader.checkModel(connectedModelName))
                    {
                        eventHasOcurred(EVENT_STATUS.GENERAL_ERROR, "This driver is not a valid\r\ndriver for this unit");
                        return;
                    }

                    // The package can forbid uploading over the current connection type through
                    // that type's AvoidUploading flag.
                    if (IsAvoidUploudingByConnection(reader.AdvancedParamSet))
                    {
                        eventHasOcurred(EVENT_STATUS.GENERAL_ERROR, "This Firmware cannot be uploaded with this type of Connection");
                        return;
                    }

                    PopulateFileList(reader);
                    _packetFileParamList = reader.PacketFileParamList;

                    // A missing or non-numeric package packet size becomes 0, which SetPacketSize
                    // treats as no override.
                    int readerPacketSize;
                    if (!int.TryParse(reader.packet_size, out readerPacketSize))
                    {
                        readerPacketSize = 0;
                    }

                    // Size and advanced parameters are applied again, this time with the package,
                    // replacing the package-less values set by SetConnection. Passing isUploading
                    // true lets ApplyAdvancedParams ask _restarter about upload-and-restart.
                    SetPacketSize(readerPacketSize, reader.AdvancedParamSet);
                    ApplyAdvancedParams(reader, true);
                    // The RPKG file is moved to index 0 so it is sent first when a restart follows
                    // it.
                    if (_isUploadFWAndRestart)
                    {
                        SetFwFileFirst();
                    }
                }
                else
                {
                    // Without a package, size and parameters come only from the connection type
                    // and WaitAndHandshakeAfterUploadingByModel.
                    SetPacketSize();
                    ApplyAdvancedParams();
                    // Hyphens become underscores in both names, so that difference does not affect
                    // the check. For example, model "AB-12" and file "fw_AB-12.rpkg" compare as
                    // "AB_12" inside "fw_AB_12.rpkg".
                    string uploadFileName = System.IO.Path.GetFileName(fileName).Replace('-', '_');
                    string connectedModelArray = connectedModelName.Replace('-', '_');
                    // Any model name containing RC_6 is reduced to exactly "RC_6", so the file
                    // name only needs that part.
                    if (connectedModelArray.Contains("RC_6"))
                        connectedModelArray = "RC_6"; //workarround to a fix in RC_6 board

                    // A single file becomes a one-entry list, so the same index-driven SendFile
                    // chain handles both cases.
                    fileList = new string[1];
                    fileTypes = new kPacketReader.FileType[1];
                    fileList[0] = fileName;
                    fileTypes[0] = filetype;
                    fileCount = 1;
                    // Only RPKG, FPGA and KEYBOARD files are checked against the model name; other
                    // single files are sent without a model check.
                    if (filetype == kPacketReader.FileType.RPKG || filetype == kPacketReader.FileType.FPGA ||
                        filetype == kPacketReader.FileType.KEYBOARD)
                    {
                        if (!uploadFileName.Contains(connectedModelArray))
                        {
                            eventHasOcurred(EVENT_STATUS.GENERAL_ERROR, "This driver is not a valid\r\ndriver for this unit");
                            return;
                        }
                    }
                }

                // Runs after the file list is built and before the format and load commands are
                // sent.
                IfNeedSetIsCheckOnlyDataReceivedWithId();
                //Formmating file system if needs.

                FormatFileSystem();

                // Upload returns once the first load command has been handled; the transfer and
                // any later files continue from the worker's completion handler.
                if (bSendFile && !errorOcurred)
                {
                    SendFile();
                }
            }
            catch (Exception e)
            {
                // Catches exceptions from package reading, the model checks and formatting.
                // Exceptions inside SendFile are caught there and reported as UPLOAD_ERROR.
                eventHasOcurred(EVENT_STATUS.GENERAL_ERROR, "Unspecific error was ocurred" + "\r\n" + e.Message);
            }
        }

        /// <summary>
        /// Set a new KComm connection object
        /// </summary>
        /// <param name="ipAddr">Device IP address.</param>
        /// <param name="port">Port where to send packets.</param>
        /// <param name="stop">If true force the device to shut down Java.</param>
        public void SetNewConnection(string ipAddr, int port, bool stop = false)
        {
            // Builds a UDP connection with a receive thread and Protocol3000 in string mode,
            // preset to major version 3 until Upload queries the real version.
            Connection newConn = new ConnectionUDP();
            Protocol prot = new Protocol3000(false);

            prot.data_type = Protocol.DATA_TYPE.STRING;
            prot.protocol_ver_mayor = 3;

            ConnectionParamsUDP newConn_params = new ConnectionParamsUDP();
            // IPAddress.Parse throws for a malformed address, before anything is connected.
            newConn_params.ipAddress = System.Net.IPAddress.Parse(ipAddr);
            newConn_params.port = port;
            newConn_params.connection_type = CONNECTION_TYPE.UDP;
            newConn_params.hasReceiveThread = true;

            newConn.addConnectionParams(newConn_params);
            newConn.protocol = prot;
            newConn.Connect();

            System.Diagnostics.Debug.WriteLine("#### ConnectionManager : Connecting :  IP : " + ipAddr);
            // Waits half a second after Connect before the connection is installed and, if
            // requested, sent #STOP.
            System.Threading.Thread.Sleep(500);

            // SetConnection applies packet size and parameters and hooks packet progress for the
            // new connection.
            SetConnection(newConn);

            if (stop)
                currentConnection.SendWaitResponse("#STOP\r");
        }

        /// <summary>
        /// Close current connection.
        /// </summary>
        /// <param name="reset">Reset unit option.</param>
        /// <param name="upgrade">Upgrade form new firmware.</param>
        public void CloseConnection(bool reset = false, bool upgrade = false)
        {
            // Does nothing, not even the 5-second wait, when there is no open connection.
            if (currentConnection != null && currentConnection.isConnected())
            {
                // UPGRADE is sent before RESET when both are requested, and a dependent unit gets
                // the addressed form.
                if (upgrade)
                    if (knetDependent)
                        currentConnection.SendWaitResponse("#0" + knetId.ToString() + "@UPGRADE\r");
                    else
                        currentConnection.SendWaitResponse("#UPGRADE\r");

                if (reset)
                    if (knetDependent)
                    {
                        // A dependent unit is reset by address, and then the directly connected
                        // unit is reset too.
                        currentConnection.SendWaitResponse("#0" + knetId.ToString() + "@RESET\r");
                        currentConnection.SendWaitResponse("#RESET\r");
                    }
                    else
                        currentConnection.SendWaitResponse("#RESET\r");

                currentConnection.Disconnect();
                // Because the field is cleared, SetConnection or SetNewConnection must run again
                // before the next Upload.
                currentConnection = null;

                // Blocks the calling thread for 5 s after disconnecting.
                System.Threading.Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Set a new KComm connection object
        /// </summary>
        /// <param name="connection">KComm Connection object.</param>

        public void SetConnection(Connection connection)
        {
            // Packet size and advanced parameters are computed here without a package; Upload
            // recomputes them once the package is read.
            currentConnection = connection;
            SetPacketSize();
            ApplyAdvancedParams();
            // Each call adds a handler, so passing the same connection twice makes each packet
            // report twice.
            currentConnection.FilePacketWasSend += connect_FilePacketWasSend;
            // The error and cancel flags start clear for the new connection.
            _errorWasOcurred = false;
            _UserCancel = false;
        }

        /// <summary>
        /// Computes the packet size Upload would use, without sending any command: first from the
        /// connection alone, then from a multi-file package's size and advanced parameters. A
        /// failure in the package step is swallowed and the connection-only size is returned; with
        /// no connection the result is 50. As a side effect it updates the connection's packet size
        /// and the timeout fields.
        /// </summary>
        public int GetCalculatedPacketSize()
        {
            SetPacketSize();
            ApplyAdvancedParams();
            try
            {
                if (filetype == kPacketReader.FileType.MULTIPLE)
                {
                    var AppDataDir = string.IsNullOrEmpty(WorkDirectory) ?
                                        System.IO.Path.GetTempPath() + "\\" :
                                        WorkDirectory;
                    kPacketReader reader = new kPacketReader(fileName, AppDataDir);

                    int readerPacketSize;
                    if (!int.TryParse(reader.packet_size, out readerPacketSize))
                    {
                        readerPacketSize = 0;
                    }

                    SetPacketSize(readerPacketSize, reader.AdvancedParamSet);
                    ApplyAdvancedParams(reader);
                }
            }
            catch
            {

            }
            return packetSize;
        }

        /// <summary>
        /// Opens the package named by FileName and checks it against connectedModelName; any
        /// exception returns false.
        /// </summary>
        public bool IsValidFwByModel()
        {
            bool result = false;
            try
            {
                var AppDataDir = string.IsNullOrEmpty(WorkDirectory) ?
                                    System.IO.Path.GetTempPath() + "\\" :
                                    WorkDirectory;
                kPacketReader reader = new kPacketReader(fileName, AppDataDir);
                result = reader.checkModel(connectedModelName);
            }
            catch (Exception)
            {

            }
            return result;
        }

        /// <summary>
        /// This method updates the progress to the callBack function.
        /// </summary>
        /// <param name="progress">The progress of the update.</param>
        public void setProgress(String progress)
        {
            // Text such as "Progress (2/3)" reaches subscribers as UPLOAD_FILE_PROGRESS.
            eventHasOcurred(EVENT_STATUS.UPLOAD_FILE_PROGRESS, progress);
        }

        /// <summary>
        /// Send next file on the list. This method can be override.
        /// </summary>
        public void sendNextFile()
        {
            // The file is the last one when fileToSend equals fileCount - 1, for example index 2
            // of 3 files. The ending then depends on needToReset as the last file's load command
            // left it.
            if (fileToSend == fileCount - 1)
            {
                if (_isLoadDoneSend)
                {
                    // Sent before the final status, so the final event only follows the unit's
                    // reply to #LOAD-DONE.
                    SendLoadDoneMessage();
                }

                if (needToReset)
                {
                    eventHasOcurred(EVENT_STATUS.UPLOAD_OK);
                }
                else
                {
                    // In handshake mode no final OK status is raised here; the handshake helper
                    // runs with isLastFile true instead.
                    if (_isWaitAndHandshakeAfterUploading)
                    {
                        DoWaitAndHandshake();
                    }
                    else
                    {
                        eventHasOcurred(EVENT_STATUS.UPLOAD_OK_NO_RESET);
                    }
                }
            }
            else
            {
                // Intermediate files wait for the handshake before the index advances, so the
                // helper sees the index and sendedCommand of the file just sent.
                if (_isWaitAndHandshakeAfterUploading)
                {
                    DoWaitAndHandshake();
                }

                fileToSend++;
                // Each file's completion handler calls back here, so the chain runs one file at a
                // time until the last index.
                SendFile();
            }
        }

        #endregion Public Method

        #region Private Method

        /// <summary>
        /// Sets the connection's AvoidSwitchToP2KInPing from the current handshake mode, which
        /// comes from the last ApplyAdvancedParams call, and then pings. If that ping fails while
        /// the flag is false on a UDP, serial or USB connection, the connection is marked
        /// connected, the flag is set, and a second ping decides. CONNECTION_LOST is raised only
        /// when that second ping fails; a failed TCP ping, or one with the flag already set,
        /// returns false with no event.
        /// </summary>
        private bool CheckUnitResponse()
        {
            bool pingOK = true;

            currentConnection.AvoidSwitchToP2KInPing = _isWaitAndHandshakeAfterUploading;
            pingOK = currentConnection.ping();

            if (!pingOK && !currentConnection.AvoidSwitchToP2KInPing)
            {
                if (currentConnection.getConnectionParams().connection_type == CONNECTION_TYPE.UDP ||
                    currentConnection.getConnectionParams().connection_type == CONNECTION_TYPE.SERIAL ||
                    currentConnection.getConnectionParams().connection_type == CONNECTION_TYPE.USB)
                {
                    currentConnection.SetIsConnected(true);
                    currentConnection.AvoidSwitchToP2KInPing = true;
                    pingOK = currentConnection.ping();

                    if (!pingOK)
                    {
                        eventHasOcurred(EVENT_STATUS.CONNECTION_LOST);
                    }
                }
            }
            return pingOK;
        }

        /// <summary>
        /// For one model-name match, and only on a ConnectionSerial, turns on
        /// IsCheckOnlyDataReceivedWithId. Other connections and models are left unchanged, and this
        /// method never turns the flag off.
        /// </summary>
        private void IfNeedSetIsCheckOnlyDataReceivedWithId()
        {
            if (!string.IsNullOrEmpty(connectedModelName) &&
                connectedModelName.Contains("KADS-100"))
            {
                var connectionSerial = this.currentConnection as ConnectionSerial;
                if (connectionSerial != null)
                {
                    connectionSerial.IsCheckOnlyDataReceivedWithId = true;
                }
            }
        }

        /// <summary>
        /// Send current file.
        /// This private method is for internal use only.
        /// </summary>
        private void SendFile()
        {
            // Optional caller-set pause before each file, taken on whichever thread is running the
            // chain at that point.
            if (WaitBeforeSendFileMlsInterval > 0)
            {
                Thread.Sleep(WaitBeforeSendFileMlsInterval);
            }

            try
            {
                // Any exception from reading the file or from the load exchange is reported as
                // UPLOAD_ERROR with the full exception text, and the chain ends there.
                SendFile(fileList[fileToSend], fileTypes[fileToSend]);
            }
            catch (Exception e)
            {
                errorMessage = e.ToString();
                eventHasOcurred(EVENT_STATUS.UPLOAD_ERROR, errorMessage);
            }
        }

        /// <summary>
        /// Send a file to the selected device.
        /// </summary>
        /// <param name="uploadFileName">Firmware file to Upload.</param>
        /// <param name="type">File type.</param>
        private void SendFile(String uploadFileName, kPacketReader.FileType type)
        {
            Utils.writeToLogFile("Send file : " + uploadFileName);
            // Progress counts from 1, so fileToSend 1 of 3 files gives "Progress (2/3)".
            setProgress("Progress (" + (fileToSend + 1) + "/" + fileCount + ")");

            // With no connection nothing is sent and no event follows.
            if (currentConnection != null)
            {
                filetype = type;
                // A new worker is made for each file, so handlers on an earlier worker do not fire
                // for this file.
                _bw = new System.ComponentModel.BackgroundWorker();
                _bw.WorkerReportsProgress = true;
                _bw.WorkerSupportsCancellation = true;
                _bw.DoWork += new DoWorkEventHandler(bw_DoWork);
                _bw.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
                _bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);

                System.IO.FileStream fileReader = new System.IO.FileStream(uploadFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);

                // fileArray is sized from the stream length; that size and the CRC of these bytes
                // go into the load command.
                int fileSize = (int)fileReader.Length;
                fileArray = new Byte[fileSize];

                // Reading the whole file at once
                fileReader.Read(fileArray, 0, fileSize);
                fileReader.Close();
                crc.initCrc();   //Initialize again the vector.
                int icrc = crc.ComputeChecksum(fileArray);

                // Default ending for this file; CreateLoadFileParam may clear it for some types.
                needToReset = !_isWaitAndHandshakeAfterUploading;
                string loadCmd = "";
                int bForce;

                // ARM9 files are erased before their load command, with ERASING_START and
                // ERASING_FINISH raised around the erase.
                if (type == kPacketReader.FileType.ARM9)
                {
                    string param = "";

                    // The first package entry that applies erase to this file supplies start
                    // block, block count and device number, so 0, 16 and 1 give "#FCT-ARM9-ERASE
                    // 0,16,1\r". With no such entry the command has an empty argument.
                    if (_packetFileParamList != null && _packetFileParamList.Count > 0 &&
                        _packetFileParamList.Any(x => x.IsApplyEraseToFile(uploadFileName)))
                    {
                        var pFileParams = _packetFileParamList.FirstOrDefault(x => x.IsApplyEraseToFile(uploadFileName));
                        string eraseCmd = pFileParams.EraseStartBlock + "," + pFileParams.EraseNumberOfBlocks + "," + pFileParams.EraseMemoryDeviceNumber;
                        loadCmd = "#FCT-ARM9-ERASE " + eraseCmd + "\r";
                    }
                    else
                    {
                        loadCmd = "#FCT-ARM9-ERASE " + param + "\r";
                    }
                    eventHasOcurred(EVENT_STATUS.ERASING_START);
                    Utils.writeToLogFile("Erasing ARM9...");
                    currentConnection.SendWaitResponse(loadCmd, 600);
                    eventHasOcurred(EVENT_STATUS.ERASING_FINISH);
                }

                // Device subdirectories are created before the load command. On failure
                // IfNeedMakeDirs has already raised UPLOAD_ERROR, and the chain stops here.
                if (!IfNeedMakeDirs(uploadFileName))
                {
                    return;
                }

                bForce = (Force == true) ? 0 : 1;
                loadCmd = CreateLoadFileParam(uploadFileName, type, fileSize, icrc, bForce);
                System.Diagnostics.Debug.WriteLine(loadCmd);
                Utils.writeToLogFile("Send Command :" + loadCmd);
                // Waits for the reply to the load command, with "READY\r" as the expected text; a
                // reply containing ERR counts as a rejection.
                ans = currentConnection.SendWaitResponse(loadCmd, "READY\r", 60);

                if (ans.Contains("ERR"))
                {
                    errorOcurred = true;
                    // A reply containing "09" skips this file without a transfer and calls
                    // sendNextFile directly.
                    if (ans.Contains("09"))
                    {
                        /* Same CRC - File not loaded */
                        eventHasOcurred(EVENT_STATUS.GENERAL_ERROR, "Same CRC - File not loaded");
                        sendNextFile();
                    }
                    else
                    {
                        errorMessage = ans;

                        // A reply containing "02" is reported with the FILE_NOT_SUPPORTED text;
                        // other rejections report the raw reply. In both cases the chain stops.
                        if (ans.Contains("02"))
                        {
                            errorMessage = SolvaRio.FILE_NOT_SUPPORTED;
                        }

                        Utils.writeToLogFile(errorMessage);

                        System.Diagnostics.Debug.WriteLine("Error " + ans);
                        eventHasOcurred(EVENT_STATUS.UPLOAD_ERROR, errorMessage);
                    }
                }
                else
                {
                    try
                    {
                        // Exceptions from the file-name event or its handlers are swallowed, so
                        // they cannot stop the transfer.
                        eventHasOcurred(EVENT_STATUS.UPLOADING_FILE_NAME, System.IO.Path.GetFileName(uploadFileName));
                    }
                    catch (Exception)
                    {
                    }

                    System.Threading.Thread.Sleep(sleepBetweenFilesTimeSec == -1 ? 1000 : 0);  //For give the unit time to process the LOAD command.
                    // Cleared just before the worker starts, so bw_RunWorkerCompleted only sees
                    // errors set after this point.
                    errorOcurred = false;
                    // The transfer runs on the worker thread, and SendFile returns right away.
                    _bw.RunWorkerAsync("Start Send file");
                }
            }
        }

        /// <summary>
        /// Event for file packet send to device. Report event on actual packet, packet count and error.
        /// </summary>
        /// <param name="currentPacket">Actual Packet sended.</param>
        /// <param name="totalPackets">Total packets in the file.</param>
        /// <param name="error">Null if none error was encountered, string otherwise.</param>
        private void connect_FilePacketWasSend(int currentPacket, int totalPackets, String error)
        {
            if (error == null)
            {
                eventHasOcurred(EVENT_STATUS.PROGRESS_BAR_MAX, "" + totalPackets);

                // A packet number past totalPackets is reported as totalPackets, so the bar never
                // exceeds its maximum.
                if (currentPacket <= totalPackets)
                    eventHasOcurred(EVENT_STATUS.PROGRESS_BAR_PROGRESS, "" + currentPacket);
                else
                    eventHasOcurred(EVENT_STATUS.PROGRESS_BAR_PROGRESS, "" + totalPackets);

                try
                {
                    // A good packet clears the flag, so an earlier packet error no longer leads to
                    // CONNECTION_LOST if later packets succeed.
                    _errorWasOcurred = false;
                    // Uses integer division, so packet 37 of 120 gives 30. Above 100 the text
                    // switches to the updating message. A totalPackets of 0 throws here, the catch
                    // swallows it, and no text progress is raised.
                    int porcentage = (currentPacket * 100 / (totalPackets));
                    if (porcentage > 100)
                    {
                        eventHasOcurred(EVENT_STATUS.UPLOAD_PROGRESS, "Updating. Please wait ...");
                    }
                    else
                    {
                        eventHasOcurred(EVENT_STATUS.UPLOAD_PROGRESS, "Sending (" + porcentage + "%)...");
                    }
                }
                catch
                {
                }
            }
            else
            {
                // The flag makes bw_RunWorkerCompleted report CONNECTION_LOST. CancelAsync only
                // sets CancellationPending, which bw_DoWork checks before the transfer and
                // bw_ProgressChanged also checks.
                _errorWasOcurred = true;

                eventHasOcurred(EVENT_STATUS.UPLOAD_ERROR, error);
                _bw.CancelAsync();
            }
        }

        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            // -1 waits 3 s; any N of 0 or more waits N seconds, so 2 gives 2000 ms and 0 gives no
            // wait.
            System.Threading.Thread.Sleep(sleepBetweenFilesTimeSec > -1 ? sleepBetweenFilesTimeSec * 1000 : 3000);  //For give the unit time to process the command before the next command.
            doWorkEventArgs = e;
            // Cancellation is only checked here, before the transfer; a later cancel does not
            // interrupt SendFileWaitResponse.
            if (_bw.CancellationPending)
            {
                e.Cancel = true;
            }
            else
            {
                // The package timeout and retry values are pushed to the connection before each
                // file's transfer.
                currentConnection.ForceAcknowledgmentTimeOutInSec = _forceAcknowledgmentTimeOutInSec;
                currentConnection.ForceRetryNum = _forceRetryNum;
                // Blocks this worker thread until the connection returns its reply text for the
                // whole file.
                ans = currentConnection.SendFileWaitResponse(fileArray);
                System.Diagnostics.Debug.WriteLine("uploading finish message: " + ans);

                // Clean uploading file name.
                eventHasOcurred(EVENT_STATUS.UPLOADING_FILE_NAME, string.Empty);

                if (knetDependent)
                {
                    // For a dependent unit the reply must hold an OK after the first LOAD: "LOAD
                    // OK" gives 0 and 5 and passes. With no OK, LastIndexOf returns -1 and the
                    // check fails, even when LOAD is also missing (-1 >= -1).
                    int idIndex = ans.IndexOf("LOAD");
                    int okIndex = ans.LastIndexOf("OK");
                    if (idIndex >= okIndex)
                    {
                        _errorWasOcurred = true;
                        eventHasOcurred(EVENT_STATUS.UPLOAD_ERROR, "");
                        _bw.CancelAsync();
                    }
                }

                // A separate load OK is awaited when handshake and upgrade-OK modes are both off
                // and the reply is non-blank, has no TIME OUT and is not itself a load OK; in
                // upgrade-OK mode it is awaited whenever the reply contains OK. A TIME OUT reply
                // otherwise sets the error flag. Any other case only adds the 1 s pause, and only
                // when the built-in delays apply and handshake mode is off.
                if ((!_isWaitAndHandshakeAfterUploading &&
                     !WaitToUpgradeOKAfterUploading &&
                     !string.IsNullOrWhiteSpace(ans) &&
                     !ans.ToUpper().Contains("TIME OUT") &&
                     !ReceivedLoadOk(ans)) ||
                    (WaitToUpgradeOKAfterUploading && !string.IsNullOrWhiteSpace(ans) && ans.ToUpper().Contains("OK")))
                {
                    DoWaitToLoadOkMessage();
                }
                else if (!string.IsNullOrWhiteSpace(ans) && ans.ToUpper().Contains("TIME OUT"))
                {
                    _errorWasOcurred = true;
                }
                else
                {
                    if (!_isWaitAndHandshakeAfterUploading)
                    {
                        System.Threading.Thread.Sleep(sleepBetweenFilesTimeSec == -1 ? 1000 : 0);  //For give the unit time to process the LOAD command.
                    }
                }
            }
        }

        /// <summary>
        /// When a cancellation is pending, marks the stored DoWork arguments as cancelled; if this
        /// happens before DoWork returns, the completion event reports Cancelled.
        /// </summary>
        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (_bw.CancellationPending == true)
            {
                if (doWorkEventArgs != null)
                    doWorkEventArgs.Cancel = true;
            }
        }

        /// <summary>
        /// Runs after each file's transfer and checks, in order: cancel, worker exception, transfer
        /// error flag, user cancel, then success. The chain continues only on success with
        /// errorOcurred clear: upgrade command, restarter step, a 200 ms pause outside handshake
        /// mode, then sendNextFile.
        /// </summary>
        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled == true)
            {
                eventHasOcurred(EVENT_STATUS.UPLOAD_CANCEL);
            }
            else if (e.Error != null)
            {
                // An exception thrown inside bw_DoWork arrives here as e.Error and ends the chain
                // with a fixed text.
                eventHasOcurred(EVENT_STATUS.GENERAL_ERROR, "WORKER ERROR");
            }
            else
            {
                if (_errorWasOcurred)
                {
                    eventHasOcurred(EVENT_STATUS.CONNECTION_LOST, "Unit is not responding");
                }
                else if (_UserCancel)
                {
                    eventHasOcurred(EVENT_STATUS.UPLOAD_CANCEL);
                }
                else
                {
                    if (!this.errorOcurred)
                    {
                        // Reads filetype, which SendFile set to this file's type, so only RPKG,
                        // KEYBOARD and RPKGS files get an upgrade command.
                        IfNeedSendUpgradeCommand();
                        _restarter.IfNeedRestartAndConnect(currentConnection, _isUploadFWAndRestart, fileToSend);
                        if (!_isWaitAndHandshakeAfterUploading)
                        {
                            System.Threading.Thread.Sleep(200);  //For give the unit time to process the UPGRADE command.
                        }
                        sendNextFile();
                    }
                    else
                    {
                        // With showCRCError false, this path ends the chain without any event.
                        if (showCRCError) eventHasOcurred(EVENT_STATUS.GENERAL_ERROR, "CRC is not valid.");
                    }
                }
            }
        }

        /// <summary>
        /// Create the LOAD command.
        /// </summary>
        /// <param name="uploadFileName">File Name.</param>
        /// <param name="type">File type.</param>
        /// <param name="fileSize">File size.</param>
        /// <param name="icrc">File CRC.</param>
        /// <param name="bForce">Force flag.</param>
        /// <returns>LOAD command.</returns>
        private string CreateLoadFileParam(string uploadFileName, kPacketReader.FileType type, int fileSize, int icrc, int bForce)
        {
            // Each branch also stores its command word in sendedCommand for ReceivedLoadOk and the
            // handshake helper. With size 2048, CRC 4660 and bForce 0: FPGA gives "#LDFPGA
            // 2048,4660,1,0\r", RPKG gives "#LDFW 2048\r" (or "#01@LDFW 2048\r" for a dependent
            // unit with knetId 1), and KARF gives "#LDMF 2048,4660,0\r".
            string loadCmd = "";
            switch (type)
            {
                case kPacketReader.FileType.FPGA:
                    sendedCommand = "LDFPGA";
                    loadCmd = "#LDFPGA " + fileSize + "," + icrc + ",1," + bForce + "\r";
                    break;

                case kPacketReader.FileType.DANTE:
                    sendedCommand = "LDDANTE";
                    loadCmd = "#" + sendedCommand + " " + fileSize + "\r";
                    break;

                case kPacketReader.FileType.RPKG:
                    sendedCommand = "LDFW";
                    loadCmd = "#LDFW " + fileSize + "\r";
                    if (knetDependent)
                    {
                        loadCmd = "#0" + knetId.ToString() + "@LDFW " + fileSize + "\r";
                    }
                    break;

                case kPacketReader.FileType.KEYBOARD:
                    string keyboardFileName = Utl.GetFileNameWithDeviceSubderictory(uploadFileName);
                    sendedCommand = "LDKB";
                    loadCmd = "#LDKB " + keyboardFileName + "," + fileSize + "\r";
                    if (knetDependent)
                    {
                        loadCmd = "#0" + knetId.ToString() + "@LDKB " + keyboardFileName + "," + fileSize + "\r";
                    }
                    break;

                case kPacketReader.FileType.RPKGS:
                    sendedCommand = "LDFWS";
                    loadCmd = "#LDFWS " + fileSize + "," + icrc + "," + bForce + "\r";
                    // RPKGS, KARF and KARFS clear needToReset, so after the last file these types
                    // never end with UPLOAD_OK.
                    needToReset = false;
                    timeToWaitOnFinalize = 30;
                    break;

                case kPacketReader.FileType.ARM9:
                    sendedCommand = "FCT-ARM9-LOAD";

                    if (_packetFileParamList != null && _packetFileParamList.Count > 0 &&
                        _packetFileParamList.Any(x => x.IsApplyLoadToFile(uploadFileName)))
                    {
                        // The first applicable package entry gives size, start address and device
                        // number in that order; without one, only the file size is sent.
                        var pFileParams = _packetFileParamList.FirstOrDefault(x => x.IsApplyLoadToFile(uploadFileName));
                        string loadFileParam = pFileParams.LoadSize + "," + pFileParams.LoadStartAddress + "," + pFileParams.LoadMemoryDeviceNumber;
                        loadCmd = "#FCT-ARM9-LOAD " + loadFileParam + "\r";
                    }
                    else
                    {
                        loadCmd = "#FCT-ARM9-LOAD " + fileSize + "\r";
                    }
                    break;

                case kPacketReader.FileType.KARF:
                    sendedCommand = "LDMF";
                    loadCmd = "#LDMF " + fileSize + "," + icrc + "," + bForce + "\r";
                    needToReset = false;
                    timeToWaitOnFinalize = 90;
                    break;

                case kPacketReader.FileType.KARFS:

                    sendedCommand = "LDMFS";
                    loadCmd = "#LDMFS " + fileSize + "," + icrc + "," + bForce + "\r";
                    needToReset = false;
                    break;

                default:
                    // Other types use the device-side path, so a file under sdcard/HTTP is sent as
                    // "#LOAD HTTP/program.txt,2048\r".
                    string justNameFile = Utl.GetFileNameWithDeviceSubderictory(uploadFileName);
                    sendedCommand = "LOAD";
                    loadCmd = "#LOAD " + justNameFile + "," + fileSize + "\r";

                    // In handshake mode sendedCommand becomes the whole command without its '#',
                    // trailing carriage return included, instead of just LOAD.
                    if (_isWaitAndHandshakeAfterUploading)
                    {
                        // #LOAD xyz.zip,100
                        sendedCommand = loadCmd.Substring(1);
                    }

                    break;
            }

            return loadCmd;
        }

        /// <summary>
        /// Sends the upgrade command for the file type just transferred: UPGRADE (addressed for a
        /// dependent unit) after RPKG and KEYBOARD, UPGRADES after RPKGS, and nothing for other
        /// types. IsUpgrading is true only while the command waits for its reply.
        /// </summary>
        private void IfNeedSendUpgradeCommand()
        {
            // Upgrade.
            string upgradeCmd = string.Empty;
            if ((filetype == kPacketReader.FileType.RPKG || filetype == kPacketReader.FileType.KEYBOARD))
            {
                upgradeCmd = knetDependent ? "#0" + knetId.ToString() + "@UPGRADE\r" : "#UPGRADE\r";
            }
            //Only wing lite pro needed.
            else if (filetype == kPacketReader.FileType.RPKGS)
            {
                upgradeCmd = "#UPGRADES\r";
            }

            if (!string.IsNullOrWhiteSpace(upgradeCmd))
            {
                IsUpgrading = true;

                // A package upgrade timeout above 0 replaces the connection's default wait.
                if (_forceUpgradeOkTimeOutInSec > 0)
                {
                    ans = currentConnection.SendWaitResponse(upgradeCmd, _forceUpgradeOkTimeOutInSec);
                }
                else
                {
                    ans = currentConnection.SendWaitResponse(upgradeCmd);
                }

                IsUpgrading = false;

                // An error is reported only when the reply has " ERR" and no " OK"; either way the
                // chain goes on to the next file.
                if (!string.IsNullOrWhiteSpace(ans) && ans.ToUpper().Contains(" ERR") && !(ans.ToUpper().Contains(" OK")))
                {
                    eventHasOcurred(EVENT_STATUS.GENERAL_ERROR, "Upgrade response: " + ans);
                }
            }
        }

        /// <summary>
        /// Runs on the worker thread and waits up to _loadOkTimeOutInSec seconds for a load OK from
        /// the receive event, checking once per second, so 10 gives at most 10 checks. With 0 or
        /// less the loop is skipped. A timeout raises no error: SAVING_FILE_SYSTEM_FINISH follows
        /// either way and the transfer counts as done.
        /// </summary>
        private void DoWaitToLoadOkMessage()
        {
            eventHasOcurred(EVENT_STATUS.SAVING_FILE_SYSTEM_START);
            _receivedLoadOK = false;
            currentConnection.ReceivedEvent += OnReceivedEvent;

            for (int i = 0; i < _loadOkTimeOutInSec; i++)
            {
                if (_receivedLoadOK)
                {
                    // The handler is detached once the OK has been seen.
                    currentConnection.ReceivedEvent -= OnReceivedEvent;
                    break;
                }
                Thread.Sleep(1000);
            }

            eventHasOcurred(EVENT_STATUS.SAVING_FILE_SYSTEM_FINISH);
        }

        /// <summary>
        /// isLastFile is true when fileToSend is fileCount - 1; this runs before sendNextFile
        /// advances the index.
        /// </summary>
        private void DoWaitAndHandshake()
        {
            bool isLastFile = fileToSend == (fileCount - 1);
            _fenvitixUploader.DoWaitAndHandshake(currentConnection, sendedCommand, isLastFile);
        }

        /// <summary>
        /// Decodes the connection's latest received bytes as ASCII and sets the flag on a load OK;
        /// any exception is ignored and leaves the flag unchanged.
        /// </summary>
        private void OnReceivedEvent(object sender, EventArgs e)
        {
            try
            {
                string receivedMsg = System.Text.Encoding.ASCII.GetString(currentConnection.ReceivedBytes);

                if (ReceivedLoadOk(receivedMsg))
                {
                    _receivedLoadOK = true;
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Case-insensitive check: true when the message holds " OK" and either sendedCommand or
        /// "LOAD ". With sendedCommand LDFW, "LDFW 2048 ok" is true, while "LDFW ERR" and a blank
        /// message are false.
        /// </summary>
        private bool ReceivedLoadOk(string receivedMsg)
        {
            bool result = string.IsNullOrWhiteSpace(receivedMsg) ? false :
                ((!string.IsNullOrWhiteSpace(sendedCommand) && receivedMsg.ToUpper().Contains(sendedCommand.ToUpper()) && receivedMsg.ToUpper().Contains(" OK")) ||
                (receivedMsg.ToUpper().Contains("LOAD ") && receivedMsg.ToUpper().Contains(" OK")));

            return result;
        }

        /// <summary>
        /// Sets the packet size for the current Connection.
        /// </summary>
        private void SetPacketSize(int readerPacketSize = 0, AdvancedParamSet advancedParamSet = null)
        {
            // Priority from highest to lowest: the advanced size for the connection type, the
            // package size (UDP and TCP only), the special cases, the type's base size, and
            // finally the starting value 50. For UDP with a dependent unit at knetId 2 and package
            // size 0, the result is min(100, 150) = 100; a package size of 200 then gives 200.
            try
            {
                packetSize = 50;
                CONNECTION_TYPE conType = GetCurrentConnectionType();
                // The size is also written to the connection through a cast to its concrete class.
                // A connection of another class throws, and the outer catch swallows it, leaving
                // packetSize set but the connection unchanged; with no connection the result stays
                // 50.
                if (conType == CONNECTION_TYPE.SERIAL || conType == CONNECTION_TYPE.USB)
                {
                    if (conType == CONNECTION_TYPE.SERIAL)
                    {
                        // Serial stays at 50 unless the protocol major version is 2 or more.
                        if (currentConnection.protocol.protocol_ver_mayor >= 2)
                        {
                            packetSize = SERIAL_PACKET_SIZE;
                        }

                        if (advancedParamSet != null &&
                            advancedParamSet.SerialParam != null &&
                            advancedParamSet.SerialParam.PacketSize > 0)
                        {
                            packetSize = advancedParamSet.SerialParam.PacketSize;
                        }
                    }
                    else if (conType == CONNECTION_TYPE.USB)
                    {
                        // USB ignores the package size; only a positive USB advanced size replaces
                        // 54.
                        packetSize = USB_PACKET_SIZE;

                        if (advancedParamSet != null &&
                            advancedParamSet.UsbParam != null &&
                            advancedParamSet.UsbParam.PacketSize > 0)
                        {
                            packetSize = advancedParamSet.UsbParam.PacketSize;
                        }
                    }

                    ((ConnectionSerial)currentConnection).PacketSize = packetSize;
                }
                else if (conType == CONNECTION_TYPE.UDP)   //For UDP Use always an allow value.
                {
                    packetSize = UDP_PACKET_SIZE;
                    IfNeedSetSpecialPacketSize();

                    if (readerPacketSize > 0)
                        packetSize = readerPacketSize;

                    if (advancedParamSet != null &&
                        advancedParamSet.UdpParam != null &&
                        advancedParamSet.UdpParam.PacketSize > 0)
                    {
                        packetSize = advancedParamSet.UdpParam.PacketSize;
                    }

                    ((ConnectionUDP)currentConnection).PacketSize = packetSize;
                }
                else if (conType == CONNECTION_TYPE.TCP)
                {
                    packetSize = TCP_PACKET_SIZE;
                    IfNeedSetSpecialPacketSize();

                    if (readerPacketSize > 0)
                        packetSize = readerPacketSize;

                    if (advancedParamSet != null &&
                        advancedParamSet.TcpParam != null &&
                        advancedParamSet.TcpParam.PacketSize > 0)
                    {
                        packetSize = advancedParamSet.TcpParam.PacketSize;
                    }

                    ((ConnectionTCP)currentConnection).PacketSize = packetSize;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the connection params when present. Otherwise the class name decides, and any class
        /// other than ConnectionUDP or ConnectionTCP counts as serial. Throws when there is no
        /// connection.
        /// </summary>
        private CONNECTION_TYPE GetCurrentConnectionType()
        {
            CONNECTION_TYPE conType = CONNECTION_TYPE.USB;

            if (currentConnection.getConnectionParams() != null)
            {
                conType = currentConnection.getConnectionParams().connection_type;
            }
            else // Fallback when the connection has no params.
            {
                string typeCon = currentConnection.GetType().FullName;

                if (typeCon == "KComm.Connections.ConnectionUDP")
                {
                    conType = CONNECTION_TYPE.UDP;
                }
                else if (typeCon == "KComm.Connections.ConnectionTCP")
                {
                    conType = CONNECTION_TYPE.TCP;
                }
                else
                {
                    conType = CONNECTION_TYPE.SERIAL;
                }
            }

            return conType;
        }

        /// <summary>
        /// A dependent unit with knetId above 1 is capped at 100, so 150 becomes 100; otherwise
        /// upgrade-OK mode sets 512. A positive package or advanced size still overrides both.
        /// </summary>
        private void IfNeedSetSpecialPacketSize()
        {
            if (knetDependent && knetId > 1)
            {
                packetSize = Math.Min(100, packetSize);
            }
            else if (WaitToUpgradeOKAfterUploading)
            {
                packetSize = 512;
            }
        }

        /// <summary>
        /// Formats only when ForceFormat or the package asks for it and no error is set. A reply
        /// containing ERR sets errorOcurred, which stops Upload from calling SendFile, and also
        /// skips the #STOP below.
        /// </summary>
        private void FormatFileSystem()
        {
            //Unit must format the file system

            if ((ForceFormat == true || fsformat == true) && !errorOcurred)
            {
                eventHasOcurred(EVENT_STATUS.FORMATING_FILE_SYSTEM_START);
                string respFs = currentConnection.SendWaitResponse("#format\r", 60);
                if (respFs.Contains("ERR"))
                {
                    errorOcurred = true;
                    eventHasOcurred(EVENT_STATUS.GENERAL_ERROR, "Error formatting file system.");
                    return;
                }

                eventHasOcurred(EVENT_STATUS.FORMATING_FILE_SYSTEM_FINISH);
            }

            if (knetDependent) //For reset Knet buffers and be ready to send command to its id.
            {
                // #STOP is sent without waiting for a reply.
                currentConnection.Send("#STOP\r");
            }
        }

        /// <summary>
        /// Resets the timeouts, retry count and restart flag on every call. Without a package, the
        /// handshake mode comes from WaitAndHandshakeAfterUploadingByModel. With a package, the
        /// mode starts false and only the package's block for the connection type can set it, along
        /// with the timeouts and retries. Any exception, such as no connection or no params, is
        /// swallowed after these defaults are in place.
        /// </summary>
        private void ApplyAdvancedParams(kPacketReader reader = null, bool isUploading = false)
        {
            try
            {
                _loadOkTimeOutInSec = 10;
                _forceUpgradeOkTimeOutInSec = 0;
                _forceAcknowledgmentTimeOutInSec = 0;
                _forceRetryNum = 0;
                _isUploadFWAndRestart = false;

                _isWaitAndHandshakeAfterUploading = WaitAndHandshakeAfterUploadingByModel;

                if (reader != null)
                {
                    // Will be overridited by below codes if has config by '_advancedparams.txt'
                    _isWaitAndHandshakeAfterUploading = false;

                    AdvancedParamSet advancedParamSet = reader.AdvancedParamSet;
                    if (advancedParamSet != null)
                    {
                        switch (currentConnection.getConnectionParams().connection_type)
                        {
                            case CONNECTION_TYPE.UDP:
                                if (advancedParamSet.UdpParam != null)
                                {
                                    _isWaitAndHandshakeAfterUploading = advancedParamSet.UdpParam.IsWaitAndHandshakeAfterUploading;
                                    _loadOkTimeOutInSec = advancedParamSet.UdpParam.LoadOkTimeOutInSec;
                                    _forceUpgradeOkTimeOutInSec = advancedParamSet.UdpParam.UpgradeOkTimeOutInSec;
                                    _forceAcknowledgmentTimeOutInSec = advancedParamSet.UdpParam.AcknowledgmentTimeOutInSec;
                                    _forceRetryNum = advancedParamSet.UdpParam.RetryNum;
                                }
                                break;
                            case CONNECTION_TYPE.TCP:
                                if (advancedParamSet.TcpParam != null)
                                {
                                    _isWaitAndHandshakeAfterUploading = advancedParamSet.TcpParam.IsWaitAndHandshakeAfterUploading;
                                    _loadOkTimeOutInSec = advancedParamSet.TcpParam.LoadOkTimeOutInSec;
                                    _forceUpgradeOkTimeOutInSec = advancedParamSet.TcpParam.UpgradeOkTimeOutInSec;
                                    _forceAcknowledgmentTimeOutInSec = advancedParamSet.TcpParam.AcknowledgmentTimeOutInSec;
                                    _forceRetryNum = advancedParamSet.TcpParam.RetryNum;
                                }
                                break;
                            case CONNECTION_TYPE.SERIAL:
                                if (advancedParamSet.SerialParam != null)
                                {
                                    _isWaitAndHandshakeAfterUploading = advancedParamSet.SerialParam.IsWaitAndHandshakeAfterUploading;
                                    _loadOkTimeOutInSec = advancedParamSet.SerialParam.LoadOkTimeOutInSec;
                                    _forceUpgradeOkTimeOutInSec = advancedParamSet.SerialParam.UpgradeOkTimeOutInSec;
                                    _forceAcknowledgmentTimeOutInSec = advancedParamSet.SerialParam.AcknowledgmentTimeOutInSec;
                                    _forceRetryNum = advancedParamSet.SerialParam.RetryNum;
                                }
                                break;
                            case CONNECTION_TYPE.USB:
                                if (advancedParamSet.UsbParam != null)
                                {
                                    _isWaitAndHandshakeAfterUploading = advancedParamSet.UsbParam.IsWaitAndHandshakeAfterUploading;
                                    _loadOkTimeOutInSec = advancedParamSet.UsbParam.LoadOkTimeOutInSec;
                                    _forceUpgradeOkTimeOutInSec = advancedParamSet.UsbParam.UpgradeOkTimeOutInSec;
                                    _forceAcknowledgmentTimeOutInSec = advancedParamSet.UsbParam.AcknowledgmentTimeOutInSec;
                                    _forceRetryNum = advancedParamSet.UsbParam.RetryNum;
                                }
                                break;
                        }

                        // Upload-and-restart is only considered when called from Upload, so
                        // GetCalculatedPacketSize never queries the restarter.
                        if (isUploading && advancedParamSet.UploadFWAndRestart)
                        {
                            _isUploadFWAndRestart = _restarter.IsNeedUploadFWAndRestart(currentConnection);
                        }
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// True only when the package's block for the current connection type exists and sets
        /// AvoidUploading; a missing block, a missing package or an exception gives false.
        /// </summary>
        private bool IsAvoidUploudingByConnection(AdvancedParamSet advancedParamSet)
        {
            try
            {
                if (advancedParamSet != null)
                {
                    switch (GetCurrentConnectionType())
                    {
                        case CONNECTION_TYPE.SERIAL:
                            return advancedParamSet.SerialParam != null && advancedParamSet.SerialParam.AvoidUploading;
                        case CONNECTION_TYPE.USB:
                            return advancedParamSet.UsbParam != null && advancedParamSet.UsbParam.AvoidUploading;
                        case CONNECTION_TYPE.UDP:
                            return advancedParamSet.UdpParam != null && advancedParamSet.UdpParam.AvoidUploading;
                        case CONNECTION_TYPE.TCP:
                            return advancedParamSet.TcpParam != null && advancedParamSet.TcpParam.AvoidUploading;
                    }
                }
            }
            catch
            {

            }
            return false;
        }

        /// <summary>
        /// Waits for the reply to #LOAD-DONE, with the saving events raised around it, and stores
        /// the reply in ans.
        /// </summary>
        private void SendLoadDoneMessage()
        {
            eventHasOcurred(EVENT_STATUS.SAVING_FILE_SYSTEM_START);
            //Unit must write CPU file system. (File is already loaded in memory.)
            string loadDoneCmd = "#LOAD-DONE\r";
            ans = currentConnection.SendWaitResponse(loadDoneCmd, 120);
            eventHasOcurred(EVENT_STATUS.SAVING_FILE_SYSTEM_FINISH);
        }

        /// <summary>
        /// Only paths containing '/' are handled. Each parent directory of the device path is
        /// created in turn, so "A/B/c.txt" sends "#MKDIR A\r" and then "#MKDIR A/B\r", and each
        /// reply must contain " OK". The first failure stops the loop, sets errorOcurred and raises
        /// UPLOAD_ERROR, and the false result makes SendFile skip the load command.
        /// </summary>
        private bool IfNeedMakeDirs(string uploadFileName)
        {
            bool areSubdirsOk = true;

            if (!string.IsNullOrWhiteSpace(uploadFileName) && uploadFileName.Contains("/"))
            {
                //from sdcard/HTTP/program.txt
                string deviceFileName = Utl.GetFileNameWithDeviceSubderictory(uploadFileName); // to HTTP/program.txt

                if (!string.IsNullOrWhiteSpace(deviceFileName))
                {
                    string[] splittedDeviceFilePath = deviceFileName.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries); // HTTP,filename.txt

                    for (int i = 0; i < splittedDeviceFilePath.Length - 1; i++)
                    {
                        // Joins the first i + 1 segments with '/', so parent directories are
                        // created before their children.
                        string subdir = splittedDeviceFilePath.ToList().Take(i + 1).Aggregate((a, b) => a + "/" + b);
                        string mkdirResp = currentConnection.SendWaitResponse("#MKDIR " + subdir + "\r", " OK", 60);
                        if (string.IsNullOrWhiteSpace(mkdirResp) || !mkdirResp.ToUpper().Contains(" OK"))
                        {
                            areSubdirsOk = false;
                            break;
                        }
                    }
                }
            }

            if (!areSubdirsOk)
            {
                errorOcurred = true;
                errorMessage = "Cannot create subdirectory in the device";
                Utils.writeToLogFile(errorMessage);
                System.Diagnostics.Debug.WriteLine("Error " + errorMessage);
                eventHasOcurred(EVENT_STATUS.UPLOAD_ERROR, errorMessage);
            }

            return areSubdirsOk;
        }

        /// <summary>
        /// Builds full paths under the reader's work directory in a kpt_temp subfolder, so work
        /// directory "C:\tmp\" and file "a.bin" give "C:\tmp\kpt_temp\a.bin". Each type string is
        /// converted as well; reader.files and reader.types need at least fileCount entries.
        /// </summary>
        private void PopulateFileList(kPacketReader reader)
        {
            fileList = new string[fileCount];
            fileTypes = new kPacketReader.FileType[fileCount];
            for (int i = 0; i < fileCount; i++)
            {
                fileList[i] = reader.workDirectory.TrimEnd('\\') + "\\kpt_temp\\" + reader.files[i];
                fileTypes[i] = kPacketReader.FileTypeFromString(reader.types[i]);
            }
        }

        /// <summary>
        /// Swaps the first RPKG entry with index 0 in both arrays. It is a swap, not a shift, so
        /// [FPGA, KARF, RPKG] becomes [RPKG, KARF, FPGA]. Nothing changes when the first RPKG is
        /// already at index 0 or there is none (index -1).
        /// </summary>
        private void SetFwFileFirst()
        {
            int index = fileTypes.ToList().FindIndex(x => x == kPacketReader.FileType.RPKG);
            if (index > 0)
            {
                kPacketReader.FileType typeTemp = fileTypes[index];
                fileTypes[index] = fileTypes[0];
                fileTypes[0] = typeTemp;
                string fileTemp = fileList[index];
                fileList[index] = fileList[0];
                fileList[0] = fileTemp;
            }
        }

        #endregion Private Methods
    }
}
