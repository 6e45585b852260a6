/*
 * Keeps a worker thread connected over TCP to the server's down-data listener port and answers the
 * messages the server pushes down it. Start launches that thread once; it connects through
 * GetConnectionToServerOnListenDownPort, which sends the unit's id, secret key and version, then
 * loops reading messages. A one-byte message is a ping answered with the version, and anything
 * longer goes to ReadFromServer, which handles the error-log and debug commands itself and passes
 * other message ids to the subclass's HandleServerMessage. Read or parse failures set
 * reconnectToServer so the loop rebuilds the connection, and Stop sets shutDownRequest to end
 * every loop. Errors are appended to error.txt beside the entry assembly.
 */
namespace ZenleRa.Windows.Service.Common.Controllers {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Net.Sockets;
  using System.Reflection;
  using System.Text;
  using System.Threading;

  using ZenleRa.Data.Model.Public;

  /// <summary>
  /// Base controller class for server listening
  /// </summary>
  public abstract class ServerListenerControllerBase {
    private const int TWO_AND_HALF_HOURS = 9000000;
    /// <summary>
    /// 1,200,000 ms is the read timeout for the first read of each message, so an idle connection
    /// waits this long before the failed read forces a reconnect.
    /// </summary>
    private const int TWENTY_MINUTES = 1200000;
    private string currentVersion = string.Empty;
    /// <summary>
    /// Set once by Start and never cleared, so each instance starts its listener thread at most
    /// once.
    /// </summary>
    private bool isMainThreadRunning;
    private Thread listenForServerThread;
    private object mainThreadLock = new object();
    /// <summary>
    /// Set only by Stop and checked by the read loop, the outer reconnect loop and the connect
    /// retry loop.
    /// </summary>
    private bool shutDownRequest;
    /// <summary>
    /// Set by a failed read or a failed ReadFromServer; the read loop then reconnects and clears
    /// it.
    /// </summary>
    private bool reconnectToServer;
    /// <summary>
    /// Shared with Stop, which closes it from another thread to break a blocking read.
    /// </summary>
    private TcpClient listenClient;

    /// <summary>
    /// Initializes a new instance of the <see cref="ServerListenerControllerBase" /> class.
    /// </summary>
    public ServerListenerControllerBase() {
      // The subclass's GetVersion runs here, before the subclass's own constructor body, so it
      // must not depend on state that body sets.
      this.currentVersion = this.GetVersion();
    }

    /// <summary>
    /// Starts this instance.
    /// </summary>
    public void Start() {
      // Checked again inside the lock so two concurrent calls cannot both start a thread.
      if (!this.isMainThreadRunning) {
        lock (this.mainThreadLock) {
          if (!this.isMainThreadRunning) {
            this.isMainThreadRunning = true;

            this.listenForServerThread = new Thread(this.ListenForServerThreadStart);
            this.listenForServerThread.Start();
          }
        }
      }
    }

    /// <summary>
    /// Stops this instance.
    /// </summary>
    public void Stop() {
      // Stop does not wait for the thread; closing the client makes a pending read throw, and the
      // loops then see this flag and exit.
      this.shutDownRequest = true;

      try {
        if (this.listenClient != null) {
          this.listenClient.Close();
        }
      }
      catch { }
    }

    /// <summary>
    /// Listens for server thread start.
    /// </summary>
    protected void ListenForServerThreadStart() {
      // ClientInfoController.LoadClientInfo must have run first, since this takes whatever client
      // info was last loaded.
      ServiceClientInfo clientInfo = ClientInfoController.Current.GetClientInfo();
      do {
        // get a tcp client for listen down
        this.listenClient = this.GetConnectionToServerOnListenDownPort(clientInfo);
        // The connect call blocks until it succeeds or shutdown is requested; on shutdown the
        // client comes back unconnected and this block is skipped.
        try {
          // did we connect successfully?
          if (this.listenClient.Connected) {
            NetworkStream clientStream = this.listenClient.GetStream();

            int numberOfBytesRead = 0;

            while (!this.shutDownRequest) {
              byte[] serverListenReadBuffer = new byte[4096];
              List<byte> bytes = new List<byte>();

              // read from the client
              if (clientStream.CanRead) {
                try {
                  // 20 minutes
                  clientStream.ReadTimeout = TWENTY_MINUTES;
                  numberOfBytesRead = clientStream.Read(serverListenReadBuffer, 0, 4096);
                  // GetRange keeps only the bytes actually read, not the whole 4096-byte buffer.
                  bytes.AddRange(serverListenReadBuffer.ToList().GetRange(0, numberOfBytesRead));

                  // Once a message has begun, each further read waits at most 2 seconds.
                  clientStream.ReadTimeout = 2000;
                  // read on until the message's length, which counts the bytes after it, has come in
                  while (clientStream.DataAvailable || (numberOfBytesRead > 0 && bytes.Count > 1 && (bytes.Count < 4 || bytes.Count < BitConverter.ToInt32(bytes.ToArray(), 0) + 4))) {
                    // Example: a first read of 10 bytes whose leading Int32 is 20 keeps reading
                    // until 24 bytes arrive; a single byte is a ping and stops at once, and a read
                    // of 0 bytes ends the loop.
                    Thread.Sleep(1000);

                    numberOfBytesRead = clientStream.Read(serverListenReadBuffer, 0, 4096);
                    bytes.AddRange(serverListenReadBuffer.ToList().GetRange(0, numberOfBytesRead));
                  }
                }
                catch {
                  // rebuild the connection to the server
                  this.reconnectToServer = true;
                }
              }

              // After a failed read nothing is answered; the connection is rebuilt below.
              if (!this.reconnectToServer) {
                // just a ping
                if (bytes.Count == 1) {
                  List<byte> responseBytes = new List<byte>();
                  responseBytes.AddRange(System.Text.Encoding.UTF8.GetBytes(this.currentVersion));
                  responseBytes.InsertRange(0, BitConverter.GetBytes((short)responseBytes.Count));

                  clientStream.Write(responseBytes.ToArray(), 0, responseBytes.Count);
                }
                else {
                  // A read that returned no bytes also lands here; ReadFromServer then fails to
                  // parse, returns an empty array and sets reconnectToServer.
                  byte[] responseBytes = this.ReadFromServer(bytes.ToArray());

                  clientStream.Write(responseBytes, 0, responseBytes.Length);
                }
              }

              if (this.reconnectToServer && !this.shutDownRequest) {
                this.listenClient.Close();

                // get a tcp client for listen down
                this.listenClient = this.GetConnectionToServerOnListenDownPort(clientInfo);

                // not anymore we're reconnected
                this.reconnectToServer = false;

                // get the client stream again
                clientStream = this.listenClient.GetStream();
              }
            }
          }
        }
        catch (Exception doh) {
          // Logged, then the client is closed and the outer loop reconnects unless shutdown was
          // requested.
          this.WriteError(doh);
        }
        finally {
          this.listenClient.Close();
        }
      } while (!this.shutDownRequest);
    }

    /// <summary>
    /// Gets a connection to the server on the listen down port.
    /// </summary>
    /// <param name="clientInfo">The client info.</param>
    protected TcpClient GetConnectionToServerOnListenDownPort(ServiceClientInfo clientInfo) {
      TcpClient tcp = new TcpClient();
      bool isConnected = false;
      // Header layout: 4-byte client id, 2-byte secret key character count, UTF-8 key, then a
      // 2-byte version length and the UTF-8 version.
      List<byte> headerBytes = this.GetServerMessageHeader(Convert.ToInt32(clientInfo.Id), clientInfo.SecretKey);
      NetworkStream clientStream;
      byte[] currentAssemblyVersionbytes = Encoding.UTF8.GetBytes(this.currentVersion);
      headerBytes.AddRange(BitConverter.GetBytes((Int16)currentAssemblyVersionbytes.Length));
      headerBytes.AddRange(currentAssemblyVersionbytes);

      // Retries every 15 seconds until a connection and header write succeed or Stop is called.
      while (!isConnected && !this.shutDownRequest) {
        try {
          tcp.Connect(ClientInfoController.Current.ServerUrl, Constants.PASSIVE_UNIT_DOWN_DATA_LISTENER_PORT);

          clientStream = tcp.GetStream();
          clientStream.Write(headerBytes.ToArray(), 0, headerBytes.Count);
          clientStream.Flush();

          isConnected = true;
        }
        catch (Exception doh) {
          this.WriteError(doh);
          isConnected = false;
          // a client that connected before the failure can't connect again
          tcp.Close();
          tcp = new TcpClient();
          // A fresh TcpClient is made because the closed one cannot be reused for the next
          // attempt.
          Thread.Sleep(15000);
        }
      }
      return tcp;
    }

    /// <summary>
    /// Gets the server message header.
    /// </summary>
    /// <param name="clientId">The client id.</param>
    /// <param name="secretKey">The secret key.</param>
    public List<byte> GetServerMessageHeader(int clientId, string secretKey) {
      List<byte> messageBody = new List<byte>();
      messageBody.AddRange(BitConverter.GetBytes(clientId));

      // The length is the key's character count as an Int16, written in machine byte order like
      // the id.
      messageBody.AddRange(BitConverter.GetBytes((Int16)secretKey.Length));
      messageBody.AddRange(System.Text.Encoding.UTF8.GetBytes(secretKey));

      return messageBody;
    }

    /// <summary>
    /// Reads from server.
    /// </summary>
    /// <param name="serverListenReadBuffer">The read bytes.</param>
    protected byte[] ReadFromServer(byte[] serverListenReadBuffer) {
      List<byte> responseBytes = new List<byte>();

      try {
        // Layout: 4-byte length, 2-byte key length at offset 4, key from offset 6, then 4-byte
        // message id, 4-byte unit serial number and the payload. Example: an 8-byte key puts the
        // id at 14, the serial at 18 and the payload from 22.
        int position = 0;
        int messageLength = BitConverter.ToInt32(serverListenReadBuffer, position);

        position = 4;
        Int16 secretKeyLength = BitConverter.ToInt16(serverListenReadBuffer, position);

        position = 6;
        string secretKey = Encoding.UTF8.GetString(serverListenReadBuffer, position, secretKeyLength);
        position += secretKeyLength;

        int messageId = BitConverter.ToInt32(serverListenReadBuffer, position);
        position += 4;

        int unitSerialNumber = BitConverter.ToInt32(serverListenReadBuffer, position);
        position += 4;

        byte[] payload = null;
        // Payload stays null when nothing follows the header, so HandleServerMessage must accept
        // null.
        if (serverListenReadBuffer.Length > position) {
          payload = new byte[serverListenReadBuffer.Length - position];
          Array.Copy(serverListenReadBuffer, position, payload, 0, payload.Length);
        }

        switch (messageId) {
          // Replies with the error log text, or "No Errors" when there is no log file.
          case Constants.SEND_CLIENT_SERVICE_GET_ERROR_LOGS:
            responseBytes.AddRange(System.Text.Encoding.UTF8.GetBytes(this.ReadErrors()));
            break;

          case Constants.SEND_CLIENT_SERVICE_DELETE_ERROR_LOGS:
            responseBytes.AddRange(BitConverter.GetBytes(this.DeleteErrors()));
            break;

          // Flips the shared debug flag and always replies true.
          case Constants.SEND_CLIENT_SERVICE_TOGGLE_DEBUG:
            ClientInfoController.Current.IsDebugMode = !ClientInfoController.Current.IsDebugMode;
            responseBytes.AddRange(BitConverter.GetBytes(true));
            break;

          default:
            this.HandleServerMessage(responseBytes, messageId, payload, unitSerialNumber);
            break;
        }

        // Final layout is length, OK code, body; the length counts the OK code and body but not
        // itself.
        responseBytes.InsertRange(0, BitConverter.GetBytes(Constants.CLIENT_RESPONSE_OK));
        responseBytes.InsertRange(0, BitConverter.GetBytes(responseBytes.Count));
      }
      catch (Exception doh) {
        this.WriteError(doh);
        // An empty reply is written, and the read loop reconnects because of the flag set below.
        responseBytes.Clear();
        this.reconnectToServer = true; // error
      }

      return responseBytes.ToArray();
    }

    /// <summary>
    /// Reads the errors.
    /// </summary>
    protected string ReadErrors() {
      string errorText = string.Empty;
      // Same file WriteError appends to and DeleteErrors removes.
      string errorFile = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "error.txt");
      if (File.Exists(errorFile)) {
        using (TextReader reader = new StreamReader(errorFile)) {
          errorText = reader.ReadToEnd();
          reader.Close();
        }
      }
      else {
        errorText = "No Errors";
      }

      return errorText;
    }

    /// <summary>
    /// Deletes the errors.
    /// </summary>
    protected bool DeleteErrors() {
      // Returns true when there is no file to delete; false only when deleting an existing file
      // fails.
      bool deleted = true;
      string errorFile = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "error.txt");
      if (File.Exists(errorFile)) {
        try {
          File.Delete(errorFile);
        }
        catch {
          deleted = false;
        }
      }

      return deleted;
    }

    /// <summary>
    /// Writes the error.
    /// </summary>
    /// <param name="doh">The doh.</param>
    protected void WriteError(Exception doh) {
      try {
        // Opened in append mode so each error adds a timestamp, message and stack trace after
        // earlier entries.
        using (TextWriter errorWriter = new StreamWriter(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "error.txt"), true)) {
          errorWriter.WriteLine(DateTime.Now.ToString());
          errorWriter.WriteLine(doh.Message);
          errorWriter.WriteLine(doh.StackTrace);

          errorWriter.Close();
        }
      }
      catch { } // another thread is writing error.txt
    }

    // what is the current version currently installed
    protected abstract string GetVersion();

    // handles a message from the cloud solution
    protected abstract void HandleServerMessage(List<byte> responseBytes, int messageId, byte[] payload, int unitSerialNumber);
  }
}
