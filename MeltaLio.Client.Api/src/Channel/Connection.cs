/*
 * Maintains one client TCP channel to the server: it finds a server address, connects, runs a
 * login handshake, then frames outgoing messages and decodes incoming ones. Sends serialize,
 * compress and, for the Aes types, encrypt with the machine key and gSessionCode, then prefix one
 * type byte; TcpClient_DataArrived reverses this by that first byte. A session-code message stores
 * the code and starts the login, and login results come back through Login_LogonStateChanged. A
 * reconnect timer, started on disconnects and failed logins, replays Logon until authentication
 * succeeds.
 */
using System;
using System.IO;
using System.Timers;
using MeltaLio.Common;
using MeltaLio.Common.Security;
using MeltaLio.Common.Constants;
using MeltaLio.Common.Logging;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Functions;
using MeltaLio.Client.Api.Authentication;
using MeltaLio.Common.Machine.Messaging;

namespace MeltaLio.Client.Api.Channel
{
  public class Connection
  {
    /// <summary>
    /// Ping interval in minutes, handed to Ping only when the constructor is asked to use ping.
    /// </summary>
    private const int pingTimeMinutes = 10;
    private const int pingKeepAliveSeconds = 2 * 60; // 2 Minutes - Send Keep Alive if nothing is sent in 2 minutes
    private const int keepAliveSeconds = 20; // 20 Seconds - Send Keep Alive if Authenticated and nothing is sent in 20 Seconds
    //
    private Servers gServers;
    private int gPort;
    private TCPClient gTcpClient;
    private Timer gReconnectTimer;
    private ThreadMessaging gThreads;
    private Login gLogin;
    private Ping gPing;
    private KeepAlive gKeepAlive;
    private long gMachineId;
    private byte[] gAesKey;
    private byte[] gSessionCode;
    private bool gIsService;
    private string gAddress;
    private bool gAuthenticated;
    private bool gAutoRetryConnect = true;
    private string gDomain = "";
    //// IStream Data
    private long gSyncId = -1 ;
    private long gBytesDataTx;
    private long gBytesDataRx;
    private DateTime gLogonStartTime;
    /// <summary>
    /// Counts Logon calls since the last successful login; it is reset to 0 only in
    /// Login_LogonStateChanged.
    /// </summary>
    private int gLogonAttempts;
    /// <summary>
    /// Deadline after which ReconnectTimer_Elapsed tears the connection down and logs on again.
    /// </summary>
    private DateTime gNextLogonAttempt;
    /// <summary>
    /// 180 seconds, used for the first deadline after a success; later deadlines are capped by
    /// gMaxLogonTimeout.
    /// </summary>
    private int gLogonTimeout = 3 * 60;
    private const int gMaxLogonTimeout = 15; // Seconds
    private readonly string gConnName;

    private const int gMaxReconnectTimerCnt = 40;
    /// <summary>
    /// Static, so timer ticks from every Connection instance add to one count, and a successful
    /// login on any instance resets it.
    /// </summary>
    private static int gCurrReconnectTimerCnt;

    // Delegates
    public delegate void IMessageArrivedHandler(IMsgTransport msg);
    public delegate void SMessageArrivedHandler(SMsgTransport msg);
    public delegate void LoginStateHandler(bool? authenticated, string msg);
    public delegate void AbortSyncHandler();
    public delegate void SetReconnectTimerHandler(long timerInterval);

    // Events
    public event IMessageArrivedHandler IMessageArrived;
    public event SMessageArrivedHandler SMessageArrived;
    public event LoginStateHandler ConnectionLogonStateChanged;
    public event AbortSyncHandler AbortSync;

    // Class instantiation
    public Connection(string appName, bool usePing)
    {
      gConnName = appName;
      gBytesDataTx = 0;
      gBytesDataRx = 0;
      gIsService = false;
      gLogonAttempts = 0;
      //
      gServers = new Servers();
      // Servers and Login report through the same handler, so their state changes take one path to
      // the reconnect timer and the public event.
      gServers.gLoginEvents = Login_LogonStateChanged;
      //
      gLogin = new Login(this);
      gLogin.LogonStateChanged = Login_LogonStateChanged;
      gLogin.LogonSetReconnectTimer = Login_SetReconnectTimer;
      //
      gTcpClient = new TCPClient(appName);
      gTcpClient.TCPConnectionStatusChange += TcpClient_ConnectionStatusChange;
      gTcpClient.DataArrived += TcpClient_DataArrived;
      //
      gReconnectTimer = new Timer(30000);
      gReconnectTimer.Elapsed += ReconnectTimer_Elapsed;
      gReconnectTimer.AutoReset = true;
      //
      gThreads = new ThreadMessaging();
      // With ping, a full or short stats report every 10 minutes and a keep-alive after 120 idle
      // seconds; without it, gPing stays null and keep-alive fires after 20 idle seconds.
      if (usePing) //sends a ping to MeltaLio server
      {
        gPing = new Ping(this, pingTimeMinutes);
        gKeepAlive = new KeepAlive(this, pingKeepAliveSeconds, appName);
      }

      if (!usePing) //Does not Send a ping to MeltaLio server.
      {
        gKeepAlive = new KeepAlive(this, keepAliveSeconds, appName);
      }
    }

    #region Properties

    public TCPClient GetTCPClient => gTcpClient;

    public string Domain
    {
      get { return gDomain; }
      set { gDomain = value; }
    }

    public int Port
    {
      get { return gPort; }
      set { gPort = value; }
    }

    public bool AutoRetryConnect
    {
      get { return gAutoRetryConnect; }
      set { gAutoRetryConnect = value; }
    }

    public long MachineId => gMachineId;

    public long PhysicalId
    {
      get { return gLogin.PhysicalId; }
      set { gLogin.PhysicalId = value; }
    }

    public byte[] AesKey => gAesKey;

    public bool IsService => gIsService;

    public long SyncId => gSyncId;

    public string Address => gAddress;

    public byte[] SessionCode => gSessionCode;

    public bool Authenticated => gAuthenticated;

    public ThreadMessaging ThreadsMessageQ => gThreads;

    public long TotalBytesTransfered => gTcpClient.BytesRx + gTcpClient.BytesTx;

    public long TotalDataTransfered => gBytesDataRx + gBytesDataTx;

    #endregion

    #region Public Methods

    /// <summary>
    /// Does nothing beyond storing the arguments unless macId &gt; 1, a port is set and a domain is
    /// set. Only the first attempt since a success sets the deadline (now + 180 s); each call
    /// counts an attempt even when no address is found and no connect happens.
    /// </summary>
    public void Logon(long macId, byte[] key, bool isService, bool newKey)
    {
      gMachineId = macId;
      gAesKey = key;
      gIsService = isService;
      gSyncId = -1;
      gLogin.NewKey = newKey;
      //
      if (macId > 1 && gPort > 0 &&
        !string.IsNullOrEmpty(gDomain))
      {
        if (gLogonAttempts <= 0)
        {
          gNextLogonAttempt = DateTime.Now.AddSeconds(gLogonTimeout);

        }
        gLogonAttempts++;
        gLogonStartTime = DateTime.Now;
        //
        gAddress = gServers.GetIPAddress(macId, gDomain);
        if (gAddress != null)
          gTcpClient.Connect(gAddress, gPort);
        //
        Log.Info("TCPConnection", "Logon", "Starting Login Connection Start:{0} Attempt:{1} Next:{2} Host:{3} Port:{4}", gLogonStartTime, gLogonAttempts, gNextLogonAttempt, gAddress, gPort);
        System.Console.WriteLine(" >> Started reconnect timer");
      }
    }

    /// <summary>
    /// Copies identity, key, port and address from another channel for a sync session; passing
    /// null, as ReconnectTimer_Elapsed does, reuses the values already stored. The domain is
    /// cleared, so the other Logon overload stops passing its guard until a domain is set again.
    /// </summary>
    public void Logon(Connection commsChannel, long syncId)
    {
      if (commsChannel != null)
      {
        gMachineId = commsChannel.MachineId;
        gAesKey = commsChannel.AesKey;
        gPort = commsChannel.Port;
        gDomain = null;
        gIsService = commsChannel.IsService;
        gSyncId = syncId;
        gLogin.PhysicalId = commsChannel.PhysicalId;
        gLogin.NewKey = false;
        gAddress = commsChannel.Address;
      }
      //
      if (gMachineId > 1 && gPort > 0 && gAddress != null)
      {
        if (gLogonAttempts <= 0)
        {
          gNextLogonAttempt = DateTime.Now.AddSeconds(gLogonTimeout);
        }
        gLogonAttempts++;
        gLogonStartTime = DateTime.Now;
        gTcpClient.Connect(gAddress, gPort);
        Log.Info("TCPConnection", "Logon", "Starting Login Connection Sync Start:{0} Attempt:{1} Next:{2}", gLogonStartTime, gLogonAttempts, gNextLogonAttempt);

        if (AutoRetryConnect == true)
        {
          gReconnectTimer.Start();
          Log.Info("TCPConnection", "Logon", "Start Reconnect Timer");
        }
      }
    }

    /// <summary>
    /// With bReconnect true the reconnect timer keeps running, so a later tick can log on again
    /// after this disconnect.
    /// </summary>
    public void Stop(string reason, bool bReconnect)
    {
      if (bReconnect == false)
      {
        gReconnectTimer.Stop();
        Log.Info("TCPConnection", "Logon", "Stop Reconnect Timer reason: {0}", reason);
      }
      Disconnect(reason);
    }

    /// <summary>
    /// The timer and data handlers are unhooked and threads and helpers shut down before the TCP
    /// client is disposed.
    /// </summary>
    public void Close()
    {
      gReconnectTimer.Stop();
      Log.Info("TCPConnection", "Logon", "Stop Reconnect Timer");
      gReconnectTimer.Elapsed -= ReconnectTimer_Elapsed;
      gTcpClient.DataArrived -= TcpClient_DataArrived;
      gThreads.ShutdownAll();
      if (gPing != null)
        gPing.Cleanup();
      if (gKeepAlive != null)
        gKeepAlive.Cleanup();
      gTcpClient.Dispose();
    }

    public void ShutdownAllThreads() => gThreads.ShutdownAll();

    /// <summary>
    /// Frame layout is one type byte followed by the body, e.g. a 10-byte encrypted body becomes an
    /// 11-byte frame with the type in byte 0. Plain IMsg is allowed before login for the handshake;
    /// other types need gAuthenticated. A type other than IMsg or IMsgAes throws only when
    /// connected and authenticated, otherwise the call just returns false.
    /// </summary>
    public bool Send(DataHeader.DataType dataType, IMessage msg)
    {
      MeltalioLogger.log(msg, MeltalioLogger.MessageDirection.Out);
      // Keep-alive is reset even when nothing is sent because the channel is down or not yet
      // authenticated.
      if (gKeepAlive != null)
      {
        gKeepAlive.Reset();
      }
      var dataTypeValid = dataType == DataHeader.DataType.IMsg || gAuthenticated;

      if (gTcpClient.Connected && dataTypeValid)
      {
        var data = msg.Serialize();
        // Data counters track uncompressed serialized sizes, while TotalBytesTransfered uses the
        // TCP client's own counts.
        gBytesDataTx += data.Length;
        var compressed = Compression.Compress(data);

        byte[] enc = null;
        switch (dataType)
        {
          case DataHeader.DataType.IMsg:
            enc = Data.StreamToBytes(compressed);
            System.Console.WriteLine(" >> sending IMsg...");
            break;

          case DataHeader.DataType.IMsgAes:
            enc = AES.Encrypt(gAesKey, gSessionCode, Data.StreamToBytes(compressed));
            break;

          default:
            throw new ArgumentOutOfRangeException(nameof(dataType));
        }

        byte[] p = new byte[enc.Length + 1];
        Buffer.BlockCopy(enc, 0, p, 1, enc.Length);
        p[0] = (byte)dataType;
        return gTcpClient.Write(p);
      }
      return false;
    }

    /// <summary>
    /// The payload is already serialized, so it is only compressed, encrypted and framed as
    /// IMsgAes; nothing is sent before authentication.
    /// </summary>
    public bool Send(IMsgTransport msg)
    {
      MeltalioLogger.log(msg, MeltalioLogger.MessageDirection.Out);
      if (gKeepAlive != null)
      {
        gKeepAlive.Reset();
      }
      if (gTcpClient.Connected && gAuthenticated)
      {
        gBytesDataTx += msg.Payload.Length;
        var compressed = Compression.Compress(msg.Payload);
        var enc = AES.Encrypt(gAesKey, gSessionCode, Data.StreamToBytes(compressed));

        byte[] p = new byte[enc.Length + 1];
        Buffer.BlockCopy(enc, 0, p, 1, enc.Length);
        p[0] = (byte)DataHeader.DataType.IMsgAes;
        return gTcpClient.Write(p);
      }
      return false;
    }

    /// <summary>
    /// Same framing as the other sends but tagged SMsgAes, which TcpClient_DataArrived routes to
    /// SMessageArrived and the thread queue.
    /// </summary>
    public bool Send(SMessage msg)
    {
      MeltalioLogger.log(msg, MeltalioLogger.MessageDirection.Out);
      if (gKeepAlive != null)
      {
        gKeepAlive.Reset();
      }
      if (gTcpClient.Connected && gAuthenticated)
      {
        var smsg = msg.Serialize();
        gBytesDataTx += smsg.Length;
        var compressed = Compression.Compress(smsg);
        var enc = AES.Encrypt(gAesKey, gSessionCode, compressed);

        byte[] p = new byte[enc.Length + 1];
        Buffer.BlockCopy(enc, 0, p, 1, enc.Length);
        p[0] = (byte)DataHeader.DataType.SMsgAes;
        return gTcpClient.Write(p);
      }
      return false;
    }
    #endregion

    #region Internal Functions

    // ######
    // TCP Connection Events
    private void TcpClient_ConnectionStatusChange(bool connected, string msg)
    {
      if (!connected)
      {
        ConnectionLogonStateChanged?.Invoke(connected, "Disconnected");
        // Covers the domain-based channel (-1) and a sync id of 0; channels with a sync id of 1 or
        // more keep their threads.
        if (gSyncId < 1)
          gThreads.ShutdownAll();
        gAuthenticated = false;
        //
        gReconnectTimer.Start();
        Log.Info("TCPConnection", "ConnectionStatusChange", "Start Reconnect Timer msg:{0}", msg);
      }
    }

    // ######
    private void TcpClient_DataArrived(byte[] data)
    {
      try
      {
        var isIMsg = true;
        var dataType = DataHeader.DataType.Unknown;
        // An empty frame keeps the Unknown type. It is passed through undecoded.
        if (data.Length != 0)
        {
          dataType = DataHeader.DType(data[0]);
        }

        var uds = data.Length != 0 ? new MemoryStream(data, 1, data.Length - 1) : new MemoryStream();

        switch (dataType)
        {
          case DataHeader.DataType.IMsg:
            uds = Compression.Decompress(uds);
            break;

          case DataHeader.DataType.IMsgAes:
            var mem_AES = AES.Decrypt(gAesKey, gSessionCode, Data.StreamToBytes(uds));
            if (mem_AES != null)
              uds = Compression.Decompress(new MemoryStream(mem_AES));
            break;

          case DataHeader.DataType.SMsgAes:
            var msgData = AES.Decrypt(gAesKey, gSessionCode, Data.StreamToBytes(uds));
            if (msgData != null)
              uds = Compression.Decompress(new MemoryStream(msgData));
            isIMsg = false;
            break;

          default:
            break;
        }

        // Counts decoded bytes, mirroring the uncompressed counts on the send side.
        gBytesDataRx += uds.Length;

        if (isIMsg)
        {
          var msg = new IMsgTransport(uds);
          //
          if (msg.MsgType == IMsgType.GeneralSessionCode)
            ProcessPasscode(msg);
          if (msg.MsgType == IMsgType.MachineAthenticateAck)
            if (gLogin.ProcessAuthenticateAck(msg) == false)
              StopRetryingSyncAuthenticate(msg);
          if (msg.MsgType == IMsgType.MachineLoginToAnotherNode)
            ProcessReconnectToAnotherNode(msg);
          // Server leave requests end here and are not raised to subscribers.
          if (msg.MsgType == (int)ServerMsgType.MTServerLeaveReq)
            return;
          //
          IMessageArrived?.Invoke(msg);
        }
        else
        {
          var msg = new SMsgTransport(uds);
          SMessageArrived?.Invoke(msg);
          // Every SMessage is raised first; one with a positive TargetId is also queued to that
          // thread.
          if (msg.TargetId > 0)
          {
            //Message is targetted to a specfic thread. Post it.
            gThreads.PostMessage(msg.TargetId, msg);
          }
        }
      }
      catch (ObjectDisposedException)
      {
        // do nothing
      }
    }

    /// <summary>
    /// Stopping before setting the interval makes the new interval count from now.
    /// </summary>
    private void Login_SetReconnectTimer(long interval)
    {
      if (gReconnectTimer != null)
      {
        gReconnectTimer.Stop();
        gReconnectTimer.Interval = interval;
        gReconnectTimer.Start();
        Log.Info("TCPConnection", "login_SetReconnectTimer", "Start Reconnect Timer with the new timer interval: {0}", interval);
      }
    }

    /// <summary>
    /// Success resets attempts and the shared tick count, stops the timer and sends Ping's full
    /// report; failure or a null result restarts the timer. Every case is forwarded to
    /// ConnectionLogonStateChanged, which Ping uses to enable or disable its timer.
    /// </summary>
    private void Login_LogonStateChanged(bool? success, string loginMsg) //Runs by TCP Client Thread
    {
      if (success != null)
      {
        Log.Info("TCPConnection", "Logon", "Starting State Change Success:{0} Message:{1}", success, loginMsg);
        gAuthenticated = (bool)success;
        if (gAuthenticated)
        {
          gCurrReconnectTimerCnt = 0;
          gLogonAttempts = 0;
          gReconnectTimer.Stop();
          Log.Info("TCPConnection", "LogonStateChanged", "Stop Reconnect Timer msg:{0}", loginMsg);
          if (gPing != null && success!=null)
            gPing.SendInitial();
        }
        else
        {
          gReconnectTimer.Start();
          Log.Info("TCPConnection", "Logon", "Start Reconnect Timer msg:{0}", loginMsg);
        }
      }
      else
      {
        Log.Info("TCPConnection", "Logon", "Starting State Change Success:NULL Message:{0}", loginMsg);
        gReconnectTimer.Start();
        Log.Info("TCPConnection", "Logon", "Start Reconnect Timer msg:{0}", loginMsg);
      }
      //
      ConnectionLogonStateChanged?.Invoke(success, loginMsg);
    }

    /// <summary>
    /// The code is stored before AttemptLogin, so Aes frames built from then on use the new session
    /// code.
    /// </summary>
    private void ProcessPasscode(IMsgTransport msg)
    {
      var sc = new MeltaLio.Common.Messaging.Info.General.SessionCode();
      sc.Deserialize(msg.Payload);
      //
      gSessionCode = sc.Code;
      if (gLogin != null)
        gLogin.AttemptLogin(gIsService, gSyncId);
    }

    /// <summary>
    /// Runs when Login rejects the authenticate ack. Setting gAuthenticated makes
    /// ReconnectTimer_Elapsed skip its retry branch, and AbortSync is raised only when the ack
    /// carries the client-abort flag.
    /// </summary>
    private void StopRetryingSyncAuthenticate(IMsgTransport msg)
    {
      AutoRetryConnect = false;
      gAuthenticated = true;
      gReconnectTimer.Stop();
      Log.Info("TCPConnection", "stopRetryingSyncAuthenticate", "Stop retrying sync Authenticate");
      var authMsg = new Common.Messaging.Info.Machine.AuthenticateAck();
      authMsg.Deserialize(msg.Payload);
      if (authMsg.AbortSyncByClient)
      {
        AbortSync?.Invoke();
      }
    }

    private void ProcessReconnectToAnotherNode(IMsgTransport msg)
    {
      var authMsg = new Common.Messaging.Info.Machine.MachineLoginToAnotherNode();
      authMsg.Deserialize(msg.Payload);

      // The redirect target is kept on static Servers fields, so every Connection shares it.
      Servers.AnotherNodeAddress = authMsg.ServerAddress;
      Servers.ConnectToAnotherNode = true;

      Log.Info("TCPConnection", "processReconnectToAnotherNode", "Server instructed client to connect to another Server. Server Address: {0}", authMsg.ServerAddress);

      Disconnect("Connect to another Node");
      // Only the domain-based channel logs on again at once; sync channels are not logged on again
      // here.
      if (gSyncId < 0)
      {
        Logon(gMachineId, gAesKey, gIsService, gLogin.NewKey);
      }
    }

    private void Disconnect(string reason)
    {
      if (gTcpClient.Connected)
      {
        gTcpClient.Disconnect(reason);
      }
    }

    /// <summary>
    /// Every tick counts, but between deadlines an unauthenticated tick does nothing else. Once the
    /// deadline passes, the next one is Min(attempts × 180, 15) seconds away, e.g. 2 attempts give
    /// Min(360, 15) = 15 s. The connection is dropped and the matching Logon is replayed.
    /// </summary>
    private void ReconnectTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      Log.Info("TCPConnection", "Reconnect", "ReconnectTimer Authenticated:{0}, Attempts:{1}, NextAttempt:{2}", gAuthenticated, gLogonAttempts, gNextLogonAttempt);
      gCurrReconnectTimerCnt += 1;
      if (gAuthenticated == false)
      {
        // Applies only to the connection named as the sync service; the count is not reset here,
        // so after 40 ticks (20 minutes at 30 s) a restart is requested on every unauthenticated
        // tick until a login succeeds.
        if (gCurrReconnectTimerCnt >= gMaxReconnectTimerCnt && gConnName.Equals(StringConstants.SYNC_SERVICE_CONNECTION_NAME, StringComparison.OrdinalIgnoreCase))
        {
          Log.Info("TCPConnection", "Reconnect", "Restarting service. Service not connected for long time. gCurrReconnectTimerCnt:{0}", gCurrReconnectTimerCnt);
          gTcpClient.InvokeSyncServiceRestart();
        }
        if (gNextLogonAttempt < DateTime.Now)
        {
          var lastTimeout = gNextLogonAttempt;
          var nSec = Math.Min(gLogonAttempts * gLogonTimeout, gMaxLogonTimeout);
          gNextLogonAttempt = DateTime.Now.AddSeconds(nSec);
          Log.Info("TCPConnection", "Reconnect", "Starting Reconnect Attempts:{0}, LastTimeout:{1}, NextTimeout:{2}", gLogonAttempts, lastTimeout, gNextLogonAttempt);
          Disconnect("Reconnect timeout");
          //
          if (gSyncId < 0)
          {
            Logon(gMachineId, gAesKey, gIsService, gLogin.NewKey);
          }
          else
          {
            Logon(null, gSyncId);
          }
        }
      }
    }
    #endregion
  }
}
