/*
 * Drives a fiscal device over a TCP text protocol, turning typed requests into serialized packets
 * and parsing the device's reply packets back into typed responses. Connect must succeed first,
 * because every operation runs through WaitAndExecuteOperation, which waits briefly on
 * deviceReady, and ExecuteOperation, which checks the connection, reconnects if a connection error
 * was flagged, drains stale input, writes the request and reads until no more data is available.
 * All socket work runs under one lock, so calls from several threads run one at a time. Network
 * failures do not throw; they return null and leave the outcome in DriverResultCode,
 * OperationResultCode and ResultMessage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Galvoto.Resources;

namespace Brarovo.Front.Api.Galvoto.Device
{

    /// <summary>
    /// Holds one TCP connection and the last operation's outcome; callers check the result
    /// properties after a null return instead of catching network exceptions.
    /// </summary>
    public sealed class GalvotoDriver : IDisposable
    {
        /// <summary>
        /// Read timeout for an X report; it replaces OperationTimeoutInMs for that call only.
        /// </summary>
        private static readonly TimeSpan XReportOperationTimeout = TimeSpan.FromSeconds(20.0);
        /// <summary>
        /// Read timeout for a Z report, longer than the X report's 20 seconds.
        /// </summary>
        private static readonly TimeSpan ZReportOperationTimeout = TimeSpan.FromSeconds(40.0);
        /// <summary>
        /// Read timeout used by QueryGuests.
        /// </summary>
        public static readonly TimeSpan GalvotoOperationTimeout = TimeSpan.FromSeconds(50.0);
        /// <summary>
        /// How long WaitAndExecuteOperation waits on deviceReady, and the delay before a failed
        /// file operation signals it again.
        /// </summary>
        private static readonly TimeSpan SendFileTimeout = TimeSpan.FromMilliseconds(2500.0);
        public const int DefaultNonCashRegisterId = 2;
        public const int BillToRoomPaymentId = 100;
        /// <summary>
        /// Fallback read timeout in ms, used when an operation passes no timeout of its own.
        /// </summary>
        public const int DefaultOperationTimeoutInMs = 30000;
        /// <summary>
        /// Command numbers accepted by DirectIo; any other number throws ArgumentException.
        /// </summary>
        public const int CmdQueryGuests = 1;
        public const int CmdSetPaymentParams = 2;
        public const int CmdClearPaymentParams = 3;
        public const int CmdGetZReportInfo = 4;
        /// <summary>
        /// Dictionary keys that DirectIo reads from its serialized args, and ArgMessage, the key it
        /// writes for the Z report notice.
        /// </summary>
        public const string ArgRoomPaymentId = "roomPaymentId";
        public const string ArgUserEntry = "userEntry";
        public const string ArgGuestId = "guestId";
        public const string ArgGuestName = "guestName";
        public const string ArgMessage = "message";
        private static readonly ILog Log = PluginContext.Log;
        /// <summary>
        /// Size of the byte buffer for each read; longer replies are gathered over several reads.
        /// </summary>
        private const int MaxPacketSize = 1024;
        /// <summary>
        /// Milliseconds InternalConnect waits for the asynchronous connect before treating it as
        /// failed.
        /// </summary>
        private const int ConnectTimeout = 5000;
        /// <summary>
        /// Lock taken by every operation, by Dispose and by the delayed deviceReady callback;
        /// Monitor locks are reentrant, so nested operation helpers can take it again.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Used to encode requests and decode replies; SetEncoding replaces it.
        /// </summary>
        private Encoding encoding = Encoding.Default;
        private TcpClient client;
        private NetworkStream networkStream;
        /// <summary>
        /// Starts signaled; a failed file operation resets it so the next operation pauses up to
        /// SendFileTimeout.
        /// </summary>
        private readonly ManualResetEvent deviceReady = new ManualResetEvent(true);
        /// <summary>
        /// Set by HandleDriverResult on a connection error while connected; the next
        /// ExecuteOperation reconnects before writing.
        /// </summary>
        private bool needReconnect;
        private string address;
        private int port;
        private bool disposed;
        /// <summary>
        /// True after a Z report returns result code 0x99; DirectIo command 4 reports it to the
        /// caller.
        /// </summary>
        private bool needToConfirmZReport;
        /// <summary>
        /// Copy of the value pushed into the static GalvotoSerializer setting by
        /// IgnoreFieldsExcess.
        /// </summary>
        private bool ignoreFieldsExcess;

        // Параметры, заданные перед печатью гостевого чека
        public string UserEntry;
        /// <summary>
        /// Filled only by DirectIo command 2: GuestNumber from the parsed guestId, GuestName and
        /// UserEntry from their keys.
        /// </summary>
        public int GuestNumber;
        public string GuestName;

        /// <summary>
        /// Written by DirectIo command 1 from the parsed roomPaymentId argument.
        /// </summary>
        public int RoomPaymentId;

        
        /// <summary>
        /// GalvotoDriverError value of the last driver-side failure, cast to int; 0 after any
        /// successful step.
        /// </summary>
        public int DriverResultCode { get; private set; }

        
        /// <summary>
        /// Result code reported by the device in its last response; 0 when the response had no code
        /// or the step did not reach the device.
        /// </summary>
        public int OperationResultCode { get; private set; }

        /// <summary>
        /// Empty after success, otherwise a localized description of the driver or device error.
        /// </summary>
        public string ResultMessage { get; private set; }

       
        public bool Connected { get; private set; }

        /// <summary>
        /// True when any address resolved for the host is a loopback address; refreshed on each
        /// connect.
        /// </summary>
        public bool IsLocalConnection { get; private set; }

        
        public int OperationTimeoutInMs { get; set; }

        
        /// <summary>
        /// Sets only the default read timeout; no connection is opened until Connect is called.
        /// </summary>
        public GalvotoDriver()
        {
            this.OperationTimeoutInMs = DefaultOperationTimeoutInMs;
        }

        /// <summary>
        /// Completes the BeginConnect started in InternalConnect. Network errors are only logged,
        /// because InternalConnect checks client.Connected itself; other exceptions are rethrown on
        /// the callback thread.
        /// </summary>
        private static void ConnectCallback(IAsyncResult ar)
        {
            TcpClient client = (TcpClient) ar.AsyncState;
            try
            {
                client.EndConnect(ar);
            }
            catch (Exception ex)
            {
                if (!ExceptionHelper.IsNetworkException(ex))
                    throw;
                Log.ErrorFormat("Failed to connect: {0}", ex.Message);
            }
        }

        
        /// <summary>
        /// Returns true with a usable stream, or false with DriverResultCode set to
        /// ConnectionError. The host is resolved first, so a name that cannot be resolved fails
        /// without a socket and IsLocalConnection is computed before connecting.
        /// </summary>
        private bool InternalConnect()
        {
            
            try
            {
                IPAddress[] hostAddresses = Dns.GetHostAddresses(this.address);
                this.IsLocalConnection = hostAddresses.Any(IPAddress.IsLoopback);
            }
            catch (Exception ex)
            {
                if (!(ex is SocketException) && !(ex is ArgumentException))
                    throw;
                Log.ErrorFormat("Failed to resolve \"{0}\" with messsage: {1}", this.address, ex.Message);
                HandleDriverResult(GalvotoDriverError.ConnectionError, string.Format(GalvotoLocalResources.ResolvingAddressError, this.address, ex.Message));
                return false;
            }

            // Any earlier client is closed, so a reconnect always starts from a fresh TcpClient.
            this.client?.Close();
            this.client = new TcpClient();
            IAsyncResult asyncResult = this.client.BeginConnect(this.address, this.port, ConnectCallback, this.client);
            // Waits at most ConnectTimeout; a connect still pending after 5 s counts as a failure
            // below.
            asyncResult.AsyncWaitHandle.WaitOne(ConnectTimeout, false);
            if (!asyncResult.IsCompleted || !this.client.Connected)
            {
                Log.Error("Failed to connect to host");
                this.client.Close();
                HandleDriverResult(GalvotoDriverError.ConnectionError, GalvotoLocalResources.GalvotoConnectionError);
                return false;
            }
            try
            {
                this.networkStream = this.client.GetStream();
            }
            catch (Exception ex)
            {
                DeviceException e = ex as DeviceException;
                if (e != null)
                    this.HandleDriverResult(e);
                if (ExceptionHelper.IsNetworkException(ex))
                {
                    this.HandleDriverResult(GalvotoDriverError.ConnectionError, GalvotoLocalResources.GalvotoConnectionError);
                    return false;
                }
                throw;
            }
            // Success clears the reconnect flag and resets all result properties to the no-error
            // state.
            this.needReconnect = false;
            this.HandleOperationResult(null);
            return true;
        }

        /// <summary>
        /// Closes the stream and then the client, swallowing network exceptions so a broken
        /// connection can still be torn down; client is set to null only when Close succeeds.
        /// </summary>
        private void InternalTryDisconnect()
        {
            this.needReconnect = false;
            if (this.client == null)
                return;
            try
            {
                this.client.GetStream().Close();
            }
            catch (Exception ex)
            {
                DeviceException e = ex as DeviceException;
                if (e != null)
                    this.HandleDriverResult(e);
                if (!ExceptionHelper.IsNetworkException(ex))
                    throw;
            }
            try
            {
                this.client.Close();
                this.client = null;
            }
            catch (Exception ex)
            {
                DeviceException e = ex as DeviceException;
                if (e != null)
                {
                    this.HandleDriverResult(e);
                    throw new DeviceException(ex.Message);
                }
                if (!ExceptionHelper.IsNetworkException(ex))
                    throw;
            }
        }

        
        /// <summary>
        /// Does nothing while already connected, even if another host or port is passed; call
        /// Disconnect first to switch hosts.
        /// </summary>
        public void Connect(string hostAddress, int hostPort)
        {
            Log.InfoFormat("Connect() host: {0}, port: {1}", hostAddress, hostPort);
            if (this.Connected)
                return;
            this.address = hostAddress;
            this.port = hostPort;
            this.Connected = this.InternalConnect();
        }

        
        /// <summary>
        /// Connected becomes false even when closing the socket fails with a network exception.
        /// </summary>
        public void Disconnect()
        {
            this.InternalTryDisconnect();
            Log.Info("Disconnected from host");
            this.Connected = false;
        }

        
        /// <summary>
        /// A numeric string is used as a code page number, so "1251" calls GetEncoding(1251); any
        /// other string is used as an encoding name, such as "utf-8". On failure the previous
        /// encoding stays and DriverResultCode becomes CodePageNotSupported.
        /// </summary>
        public void SetEncoding(string codePage)
        {
            Log.InfoFormat("SetEncoding() codepage={0}", codePage);
            try
            {
                int codePageNumber;
                this.encoding = int.TryParse(codePage, out codePageNumber) ? Encoding.GetEncoding(codePageNumber) : Encoding.GetEncoding(codePage);
                this.HandleOperationResult(null);
            }
            catch (Exception ex)
            {
                if (ex is ArgumentException || ex is NotSupportedException)
                {
                    this.HandleDriverResult(GalvotoDriverError.CodePageNotSupported, string.Format(GalvotoLocalResources.CodePageNotSupported, codePage));
                    return;
                }
                throw;
            }
        }

        
        /// <summary>
        /// Overwrites request.Args, which also sets the packet's command from the XReportArgs type.
        /// </summary>
        public DefaultGalvotoResponse XReport(FiscalGalvotoPacket request)
        {
            Log.Info("XReport()");
            request.Args = new XReportArgs();
            return this.WaitAndExecuteOperation<FiscalGalvotoPacket, DefaultGalvotoResponse>(request, XReportOperationTimeout);
        }

       
        /// <summary>
        /// Sets needToConfirmZReport only when the reply carries result code 0x99; a null reply or
        /// any other code clears it.
        /// </summary>
        public DefaultGalvotoResponse ZReport(FiscalGalvotoPacket request)
        {
            Log.Info("ZReport()");
            request.Args = new ZReportArgs();
            try
            {
                DefaultGalvotoResponse response = this.WaitAndExecuteOperation<FiscalGalvotoPacket, DefaultGalvotoResponse>(request, ZReportOperationTimeout);
                Log.InfoFormat("ZReport() - resultcode: {0}", response?.ResultCode);
                this.needToConfirmZReport = response != null && response.ResultCode == 0x99;
                return response;
            }
            catch (DeviceException)
            {
                // A DeviceException clears the confirmation flag before it reaches the caller.
                this.needToConfirmZReport = false;
                throw;
            }
        }

        
        /// <summary>
        /// Sum is carried in CashInArgs; the returned response shows whether the device accepted
        /// it.
        /// </summary>
        public DefaultGalvotoResponse CashIn(FiscalGalvotoPacket request, decimal sum)
        {
            Log.InfoFormat("CashIn() sum: {0}", sum);
            request.Args = new CashInArgs()
            {
                Sum = sum
            };
            return this.WaitAndExecuteOperation<FiscalGalvotoPacket, DefaultGalvotoResponse>(request);
        }

        
        public DefaultGalvotoResponse CashOut(FiscalGalvotoPacket request, decimal sum)
        {
            Log.InfoFormat("CashOut() sum: {0}", sum);
            request.Args = new CashOutArgs()
            {
                Sum = sum
            };
            return this.WaitAndExecuteOperation<FiscalGalvotoPacket, DefaultGalvotoResponse>(request);
        }

        
        public DefaultGalvotoResponse OpenCashDrawer(FiscalGalvotoPacket request)
        {
            Log.Info("OpenCashDrawer()");
            request.Args = new OpenCashDrawerArgs();
            return this.WaitAndExecuteOperation<FiscalGalvotoPacket, DefaultGalvotoResponse>(request);
        }

        
        public DefaultGalvotoResponse DisplayText(FiscalGalvotoPacket request, int linesFlag, string text)
        {
            Log.InfoFormat("DisplayText() linesFlag={0}, text={1}", linesFlag, text);
            request.Args = new DisplayTextArgs()
            {
                LinesFlag = linesFlag,
                Text = text
            };
            return this.WaitAndExecuteOperation<FiscalGalvotoPacket, DefaultGalvotoResponse>(request);
        }

        
        /// <summary>
        /// GetModelInfo, GetLibraryInfo, GetFirmwareInfo, GetTaxes, GetPaymentsInfo,
        /// GetSessionInfo, GetStatusInfo and GetSumInfo differ only in ConfigArgs.RegisterNumber (0
        /// to 7) and in the response type the reply is parsed into.
        /// </summary>
        public ModelInfoResponse GetModelInfo(FiscalGalvotoPacket request)
        {
            Log.Info("GetModelInfo()");
            request.Args = new ConfigArgs()
            {
                RegisterNumber = 0
            };
            return this.WaitAndExecuteOperation<FiscalGalvotoPacket, ModelInfoResponse>(request);
        }

        
        public LibraryInfoResponse GetLibraryInfo(FiscalGalvotoPacket request)
        {
            Log.Info("GetModel()");
            request.Args = new ConfigArgs()
            {
                RegisterNumber = 1
            };
            return this.WaitAndExecuteOperation<FiscalGalvotoPacket, LibraryInfoResponse>(request);
        }

        
        public FirmwareInfoResponse GetFirmwareInfo(FiscalGalvotoPacket request)
        {
            Log.Info("GetFirmwareInfo()");
            request.Args = new ConfigArgs()
            {
                RegisterNumber = 2
            };
            return this.WaitAndExecuteOperation<FiscalGalvotoPacket, FirmwareInfoResponse>(request);
        }

        
        public TaxesInfoResponse GetTaxes(FiscalGalvotoPacket request)
        {
            Log.Info("GetTaxes()");
            request.Args = new ConfigArgs()
            {
                RegisterNumber = 3
            };
            return this.WaitAndExecuteOperation<FiscalGalvotoPacket, TaxesInfoResponse>(request);
        }

        
        public PaymentsInfoResponse GetPaymentsInfo(FiscalGalvotoPacket request)
        {
            Log.Info("GetPaymentsInfo()");
            request.Args = new ConfigArgs()
            {
                RegisterNumber = 4
            };
            return this.WaitAndExecuteOperation<FiscalGalvotoPacket, PaymentsInfoResponse>(request);
        }

        
        public SessionInfoResponse GetSessionInfo(FiscalGalvotoPacket request)
        {
            Log.Info("GetSessionInfo()");
            request.Args = new ConfigArgs()
            {
                RegisterNumber = 5
            };
            return this.WaitAndExecuteOperation<FiscalGalvotoPacket, SessionInfoResponse>(request);
        }

        
        public StatusInfoResponse GetStatusInfo(FiscalGalvotoPacket request)
        {
            Log.Info("GetStatusInfo()");
            request.Args = new ConfigArgs()
            {
                RegisterNumber = 6
            };
            return this.WaitAndExecuteOperation<FiscalGalvotoPacket, StatusInfoResponse>(request);
        }

        
        public SumInfoResponse GetSumInfo(FiscalGalvotoPacket request)
        {
            Log.Info("GetSumInfo()");
            request.Args = new ConfigArgs()
            {
                RegisterNumber = 7
            };
            return this.WaitAndExecuteOperation<FiscalGalvotoPacket, SumInfoResponse>(request);
        }

        
        /// <summary>
        /// Sends the request with whatever Args the caller already set; unlike the other typed
        /// calls it does not assign Args.
        /// </summary>
        public TestPaymentResponse TestPayment(FiscalGalvotoPacket request)
        {
            Log.Info("TestPayment()");
            return this.WaitAndExecuteOperation<FiscalGalvotoPacket, TestPaymentResponse>(request);
        }

        
        /// <summary>
        /// Goes through the two-step file transfer: a FileGalvotoPacket announcing the size, then
        /// the serialized body.
        /// </summary>
        public DefaultGalvotoResponse Check(FiscalGalvotoPacket request)
        {
            Log.Info("Check()");
            return this.ExecuteFileOperation<FiscalGalvotoPacket, DefaultGalvotoResponse>(request);
        }

        
        /// <summary>
        /// Same transfer as the packet overload, but the body is text the caller has already
        /// serialized.
        /// </summary>
        public DefaultGalvotoResponse Check(string request)
        {
            Log.Info("Check()");
            return this.ExecuteFileOperation<DefaultGalvotoResponse>(request);
        }

        
        public DefaultGalvotoResponse Print(FiscalGalvotoPacket request)
        {
            Log.Info("Print()");
            return this.ExecuteFileOperation<FiscalGalvotoPacket, DefaultGalvotoResponse>(request);
        }

        
        public DefaultGalvotoResponse CheckImage(FiscalGalvotoPacket request)
        {
            Log.Info("CheckImage()");
            return this.WaitAndExecuteOperation<FiscalGalvotoPacket, DefaultGalvotoResponse>(request);
        }

        
        /// <summary>
        /// Dispatches a numbered command whose arguments arrive as serialized key/value pairs and
        /// returns a serialized key/value list, an empty string, or null. A missing or unparsable
        /// argument throws ArgumentException.
        /// </summary>
        public string DirectIo(FiscalGalvotoPacket request, int command, string args, string data)
        {
            Dictionary<string, string> dictionary = GalvotoSerializer.ToDictionary<string, string>(GalvotoSerializer.Deserialize<string, string>(args));
            Log.InfoFormat("dict.size={0}", dictionary.Count);
            dictionary.ForEach(item => Log.InfoFormat("key={0}, value={1}", item.Key, item.Value));
            switch (command)
            {
                case CmdQueryGuests:
                    string userEntry;
                    if (!dictionary.TryGetValue(ArgUserEntry, out userEntry))
                        throw new ArgumentException("args");
                    string roomPaymentId;
                    // int.TryParse writes RoomPaymentId even when parsing fails, where it becomes
                    // 0.
                    if (!dictionary.TryGetValue(ArgRoomPaymentId, out roomPaymentId) || !int.TryParse(roomPaymentId, out this.RoomPaymentId))
                        throw new ArgumentException("args");
                    KeyValueList<string, string> guests = this.QueryGuests(request, this.RoomPaymentId, userEntry);
                    return guests == null ? null : GalvotoSerializer.Serialize<string, string>(guests);
                case CmdSetPaymentParams:
                    string guestId;
                    // Each TryGetValue and TryParse writes its field as it runs, so the fields set
                    // before a failing lookup keep their new values when the exception is thrown.
                    if (!dictionary.TryGetValue(ArgUserEntry, out this.UserEntry) || !dictionary.TryGetValue(ArgGuestId, out guestId) || (!dictionary.TryGetValue(ArgGuestName, out this.GuestName) || !int.TryParse(guestId, out this.GuestNumber)))
                        throw new ArgumentException("args");
                    return string.Empty;
                case CmdClearPaymentParams:
                    // Only UserEntry is cleared; GuestNumber and GuestName keep their last values.
                    this.UserEntry = string.Empty;
                    return string.Empty;
                case CmdGetZReportInfo:
                    // The list is empty unless the last Z report asked for confirmation, in which
                    // case it holds one message entry.
                    KeyValueList<string, string> zReportInfo = new KeyValueList<string, string>();
                    if (this.needToConfirmZReport)
                        zReportInfo.Add(ArgMessage, "Confirm operation");
                    return GalvotoSerializer.Serialize<string, string>(zReportInfo);
                default:
                    throw new ArgumentException("command");
            }
        }

        
        /// <summary>
        /// Asks the device for the guests matching userEntry for the given room payment and numbers
        /// them from 1: two guests A and B come back as {"1": A, "2": B}. Returns null on a driver
        /// failure or a non-zero device result, with the details in the result properties.
        /// </summary>
        public KeyValueList<string, string> QueryGuests(FiscalGalvotoPacket request, int roomPaymentId, string userEntry)
        {
            request.Args = new SelectGuestArgs()
            {
                PosPaymentId = roomPaymentId
            };
            request.UserEntry = new SelectGuestUserEntry()
            {
                UserEntry = userEntry
            };
            SelectGuestResponse response = this.WaitAndExecuteOperation<FiscalGalvotoPacket, SelectGuestResponse>(request, GalvotoOperationTimeout);
            if (response == null)
                return null;
            if (response.ResultCode != 0)
            {
                this.HandleOperationResult(response);
                return null;
            }
            KeyValueList<string, string> result = new KeyValueList<string, string>();
            List<GuestInfo> guests = response.Guests;
            if (guests != null)
                guests.ForEach((guest, index) => result.Add((index + 1).ToString(CultureInfo.InvariantCulture), guest.Name));
            return result;
        }

        
        /// <summary>
        /// The event is disposed and the flag set under the lock, so a pending delayed callback
        /// sees disposed and skips Set. A second call returns at once.
        /// </summary>
        public void Dispose()
        {
            lock (this.gate)
            {
                if (this.disposed)
                    return;
                this.deviceReady.Dispose();
                this.disposed = true;
            }
            this.Disconnect();
        }

        
        /// <summary>
        /// Returns null and sets NeedToOpenPortError when Connect has not succeeded. After a
        /// flagged connection error it reconnects before writing. Any failure in writing, reading
        /// or parsing also returns null, with the cause left in the result properties.
        /// </summary>
        private TResult ExecuteOperation<TResult>(string request, TimeSpan? operationTimeout = null) where TResult : class, IGalvotoPacket, new()
        {
            lock (this.gate)
            {
                if (!this.Connected)
                {
                    this.HandleDriverResult(GalvotoDriverError.NeedToOpenPortError, GalvotoLocalResources.NeedToOpenPortError);
                    return default(TResult);
                }
                if (this.Connected && this.needReconnect && !this.InternalConnect())
                    return default(TResult);
                string response;
                if (!this.WriteRequest(request) || !this.ReadResponse(operationTimeout, out response))
                    return default(TResult);
                TResult result;
                return !DeserializeResponse<TResult>(response, out result) ? default(TResult) : result;
            }
        }

        private void HandleDriverResult(DeviceException e)
        {
            this.HandleDriverResult(e.DriverError(), e.Message);
        }

        /// <summary>
        /// Records a driver-side error. A connection error while Connected is true also sets
        /// needReconnect, but a failure during Connect itself does not, because Connected is still
        /// false then.
        /// </summary>
        private void HandleDriverResult(GalvotoDriverError code, string message)
        {
            this.DriverResultCode = (int) code;
            this.ResultMessage = message;
            if (code != GalvotoDriverError.NoError)
                Log.ErrorFormat("Driver error: {0}({1})", code, message);
            if (code != GalvotoDriverError.ConnectionError || !this.Connected)
                return;
            Log.ErrorFormat("Need to reconnect...");
            this.needReconnect = true;
        }

        /// <summary>
        /// A null packet, or one that is not a GalvotoOperationResponse, counts as full success; a
        /// response packet passes its own result code and description on.
        /// </summary>
        private void HandleOperationResult(IGalvotoPacket packet)
        {
            this.DriverResultCode = 0;
            GalvotoOperationResponse operationResponse = packet as GalvotoOperationResponse;
            if (operationResponse == null)
            {
                this.OperationResultCode = 0;
                this.ResultMessage = string.Empty;
            }
            else
                this.HandleOperationResponse(operationResponse.ResultCode, operationResponse.ResultDescription);
        }

        /// <summary>
        /// Device errors keep DriverResultCode at 0, so callers tell driver failures from device
        /// failures by checking which of the two codes is non-zero.
        /// </summary>
        private void HandleOperationResponse(int operationResultCode, string operationResultDescription)
        {
            this.DriverResultCode = 0;
            this.OperationResultCode = operationResultCode;
            if (operationResultCode == 0)
            {
                this.ResultMessage = string.Empty;
            }
            else
            {
                this.ResultMessage = string.Format(GalvotoLocalResources.DeviceOperationError, operationResultCode, operationResultDescription);
                Log.ErrorFormat("Operation failed: {0}({1})", operationResultCode, operationResultDescription);
            }
        }

        /// <summary>
        /// A serialization DeviceException is turned into a driver result and a null return, so
        /// nothing is sent.
        /// </summary>
        private TResult ExecuteFileOperation<TRequest, TResult>(TRequest request)
            where TRequest : IGalvotoPacket
            where TResult : class, IGalvotoPacket, new()
        {
            string requestAsString;
            try
            {
                requestAsString = GalvotoSerializer.Serialize(request);
            }
            catch (DeviceException e)
            {
                HandleDriverResult(e);
                return default(TResult);
            }
            return ExecuteFileOperation<TResult>(requestAsString);
        }

        /// <summary>
        /// Announces the body with a FileGalvotoPacket carrying a random file name and the body's
        /// length, and sends the body only if that announcement returns result code 0. Unless the
        /// body's own reply parses, deviceReady is reset and set again after SendFileTimeout, which
        /// makes the next operation wait.
        /// </summary>
        private TResult ExecuteFileOperation<TResult>(string requestAsString) where TResult : class, IGalvotoPacket, new()
        {
            Log.Info("ExecuteFileOperation");
            lock (gate)
            {
                Log.Info("ExecuteFileOperation.lock.done");
                try
                {
                    var fileOperation = new FileGalvotoPacket
                    {
                        FileName = GenerateFileName(),
                        FileSize = requestAsString.Length
                    };
                    var result = default(TResult);
                    try
                    {
                        var response = WaitAndExecuteOperation<FileGalvotoPacket, DefaultGalvotoResponse>(fileOperation);

                        if (response != null && response.ResultCode == 0)
                            result = ExecuteOperation<TResult>(requestAsString);
                        
                    }
                    finally
                    {
                        // The finally block also runs when an exception is thrown, so a throwing
                        // transfer pauses the device too.
                        if (result == null)
                        {
                            deviceReady.Reset();
                            
                            // The Set happens on a pool thread after the delay and takes the lock,
                            // so it never touches a disposed event.
                            Task.Delay(SendFileTimeout).ContinueWith(_ =>
                            {
                                lock (gate)
                                {
                                    if (!disposed)
                                        deviceReady.Set();
                                }
                            });
                        }
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    Log.Error(ex.ToString());
                    throw;
                }
            }
        }

        /// <summary>
        /// Every typed request passes through here. The result of the wait is ignored, so after
        /// SendFileTimeout the request is sent anyway, even if deviceReady is still reset.
        /// </summary>
        private TResult WaitAndExecuteOperation<TRequest, TResult>(TRequest request, TimeSpan? operationTimeout = null)
            where TRequest : IGalvotoPacket
            where TResult : class, IGalvotoPacket, new()
        {
            lock (gate)
            {
                // This wait runs while the lock is held, and the delayed Set also needs the lock,
                // so a pending pause usually ends only when this wait times out.
                deviceReady.WaitOne(SendFileTimeout);
                string requestAsString;
                try
                {
                    requestAsString = GalvotoSerializer.Serialize(request);
                }
                catch (DeviceException e)
                {
                    HandleDriverResult(e);
                    return default(TResult);
                }
                return ExecuteOperation<TResult>(requestAsString, operationTimeout);
            }
        }

        /// <summary>
        /// Discards any bytes already in the receive buffer before writing, so an old reply cannot
        /// be read as the answer to this request. Network errors return false with a
        /// ConnectionError result; a DeviceException is recorded and thrown again.
        /// </summary>
        private bool WriteRequest(string request)
        {
            try
            {
                Log.InfoFormat("Sending data: {0}", StringToUserFriendly(request));
                var bytes = encoding.GetBytes(request);
                if (networkStream.CanRead)
                {
                    // A short 10 ms timeout keeps draining the stale bytes from blocking when the
                    // data runs out.
                    networkStream.ReadTimeout = 10;
                    var buf = new byte[MaxPacketSize];
                    var count = 0;
                    while (networkStream.DataAvailable)
                        count += networkStream.Read(buf, 0, buf.Length);
                    if (count > 0)
                        Log.WarnFormat("Warning: {0} bytes in receive buffer discarded", count);
                }
                networkStream.Write(bytes, 0, bytes.Length);
                Log.InfoFormat("Bytes sent: {0}", bytes.Length);
            }
            catch (Exception ex)
            {
                DeviceException e = ex as DeviceException;
                if (e != null)
                {
                    HandleDriverResult(e);
                    throw new DeviceException(ex.Message);
                }
                if (ExceptionHelper.IsNetworkException(ex))
                {
                    Log.ErrorFormat("Failed to write request: {0}", ex.Message);
                    HandleDriverResult(GalvotoDriverError.ConnectionError, string.Format(GalvotoLocalResources.PortWriteError, ex.Message));
                    return false;
                }
                throw;
            }
            return true;
        }

        /// <summary>
        /// Reads at least once, blocking up to the operation timeout, then keeps reading while more
        /// bytes are already waiting. With XReport's 20 s the ReadTimeout is 20000 ms; with no
        /// timeout it is OperationTimeoutInMs.
        /// </summary>
        private bool ReadResponse(TimeSpan? operationTimeout, out string response)
        {
            var buf = new byte[MaxPacketSize];
            string str;
            try
            {
                var stringBuilder = new StringBuilder(MaxPacketSize);
                networkStream.ReadTimeout = operationTimeout.HasValue ? (int)operationTimeout.Value.TotalMilliseconds : OperationTimeoutInMs;
                do
                {
                    var chLength = networkStream.Read(buf, 0, buf.Length);
                    if (chLength > 0)
                        stringBuilder.Append(encoding.GetChars(buf, 0, chLength));
                    Log.InfoFormat("read {0} bytes", chLength);
                }
                while (networkStream.DataAvailable);
                str = stringBuilder.ToString();
                Log.InfoFormat("Received {0} bytes: {1}", str.Length, StringToUserFriendly(str));
                // Zero characters means the peer closed the connection or sent nothing, so it is
                // treated as a connection error and the reconnect flag is set.
                if (str.Length == 0)
                {
                    HandleDriverResult(GalvotoDriverError.ConnectionError, GalvotoLocalResources.PortConnectError);
                    response = str;
                    return false;
                }
            }
            catch (Exception ex)
            {
                DeviceException e = ex as DeviceException;
                if (e != null)
                {
                    HandleDriverResult(e);
                    throw new DeviceException(ex.Message);
                }
                if (ExceptionHelper.IsNetworkException(ex))
                {
                    Log.ErrorFormat("Port read error: {0}", ex.Message);
                    HandleDriverResult(GalvotoDriverError.ConnectionError, string.Format(GalvotoLocalResources.PortReadError, ex.Message));
                    response = string.Empty;
                    return false;
                }
                throw;
            }
            response = str;
            return true;
        }

        /// <summary>
        /// Parsing success also updates the result properties from the response's own code; a parse
        /// DeviceException becomes a driver result and a null result.
        /// </summary>
        private bool DeserializeResponse<TResult>(string response, out TResult result) where TResult : class, IGalvotoPacket, new()
        {
            try
            {
                result = GalvotoSerializer.Deserialize<TResult>(response);
                HandleOperationResult(result);
                return true;
            }
            catch (DeviceException e)
            {
                HandleDriverResult(e);
                result = default(TResult);
                return false;
            }
        }

        /// <summary>
        /// Makes the protocol's control characters readable in the logs: 0x1C becomes [FS], form
        /// feed [NP], line feed [LF] and 0x04 [EOT].
        /// </summary>
        private static string StringToUserFriendly(string input)
        {
            return input.Replace("\x1C", "[FS]").Replace("\f", "[NP]").Replace("\n", "[LF]").Replace("\x04", "[EOT]");
        }

        /// <summary>
        /// A random file name with the extension "ck2", such as "abc12def.ck2"; each call produces
        /// a new name.
        /// </summary>
        private static string GenerateFileName()
        {
            return Path.ChangeExtension(Path.GetRandomFileName(), "ck2");
        }

        
        /// <summary>
        /// The setter also changes the static GalvotoSerializer setting, which every user of the
        /// serializer shares, not only this driver.
        /// </summary>
        public bool IgnoreFieldsExcess
        {
            get { return ignoreFieldsExcess; }
            set
            {
                ignoreFieldsExcess = value;
                GalvotoSerializer.IgnoreFieldsExcess = ignoreFieldsExcess;
            }
        }

        
    }

    
    /// <summary>
    /// Helpers that classify exceptions and convert between driver error codes and DeviceException.
    /// </summary>
    public static class ExceptionHelper
    {
        
        public static void ThrowDeviceError(GalvotoDriverError errorCode, string message)
        {
            throw new DeviceException((int)errorCode, message);
        }

        
        /// <summary>
        /// IOException, SocketException, ObjectDisposedException and InvalidOperationException
        /// count as network failures; the driver handles these as result codes, and anything else
        /// is rethrown.
        /// </summary>
        public static bool IsNetworkException(Exception e)
        {
            if (!(e is IOException))
                return e is SocketException || e is ObjectDisposedException || e is InvalidOperationException;
            return true;
        }

        
        /// <summary>
        /// Codes outside the GalvotoDriverError enum map to UnknownErrorCode, so DriverResultCode
        /// only ever holds defined values.
        /// </summary>
        public static GalvotoDriverError DriverError(this DeviceException ex)
        {
            return Enum.IsDefined(typeof (GalvotoDriverError), ex.InternalErrorCode) ? (GalvotoDriverError) ex.InternalErrorCode : GalvotoDriverError.UnknownErrorCode;
        }
    }
}
