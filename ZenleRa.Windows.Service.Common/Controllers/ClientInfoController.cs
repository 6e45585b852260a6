namespace ZenleRa.Windows.Service.Common.Controllers {
  using System;
  using System.Configuration;
  using System.IO;
  using System.Reflection;

  using ZenleRa.Data.Model.Public;
  using ZenleRa.Windows.Service.Common.ZenleRaUpdateService;

  /// <summary>
  /// Retrieves and caches the unit's id and apikey
  /// </summary>
  public class ClientInfoController {
    public const string SETTINGS_FILE = "settings.bin";
    private static ClientInfoController current = new ClientInfoController();
    private ServiceClientInfo clientInfo;
    private bool isDebugMode;
    private string serverUrl = string.Empty;

    /// <summary>
    /// Prevents a default instance of the <see cref="ClientInfoController" /> class from being created.
    /// </summary>
    private ClientInfoController() {    }

    /// <summary>
    /// Gets the current Singleton instance of the <c>ClientInfoController</c> class.
    /// </summary>
    /// <value>
    /// The current.
    /// </value>
    public static ClientInfoController Current {
      get {
        return current;
      }
    }

    /// <summary>
    /// Gets a value indicating whether this instance is communicating in debug mode.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is in debug mode; otherwise, <c>false</c>.
    /// </value>
    public bool IsDebugMode {
      get {
        return this.isDebugMode;
      }

      set {
        this.isDebugMode = value;
      }
    }

    /// <summary>
    /// Gets the server URL.
    /// </summary>
    /// <value>
    /// The server URL.
    /// </value>
    public string ServerUrl {
      get {
        if (string.IsNullOrWhiteSpace(this.serverUrl)) {
          this.serverUrl = ConfigurationManager.AppSettings["serverUrl"];
        }
        return this.serverUrl;
      }
    }

    /// <summary>
    /// Loads the client info.
    /// </summary>
    public void LoadClientInfo() {
      string settingsText;
      
      using (TextReader reader = new StreamReader(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), SETTINGS_FILE))) {
        settingsText = reader.ReadToEnd();
      }
      string[] settingsInfo = settingsText.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
      
      // check to see if the client info is in the settings file
      if (settingsInfo.Length <= 2) {
        // we don't have access to an ID, API key and maybe an archive location
        // so go off to the update server and get one.
        string[] returnValues = this.EnterLicenseKey(settingsInfo[0]);

        this.clientInfo = new ServiceClientInfo();
        this.clientInfo.Id = returnValues[0];
        this.clientInfo.SecretKey = returnValues[1];
        this.clientInfo.LicenseKey = settingsInfo[0];

        if (settingsInfo.Length > 1) {
          this.clientInfo.ArchiveFileLocation = settingsInfo[1];
        }

        // save the client info
        this.SaveClientInfo(this.clientInfo);
      }
      else {
        // create serviceclient info
        this.clientInfo = new ServiceClientInfo();
        this.clientInfo.Id = settingsInfo[0];
        this.clientInfo.LicenseKey = settingsInfo[1];
        this.clientInfo.SecretKey = settingsInfo[2];
        if (settingsInfo.Length > 3) {
          this.clientInfo.ArchiveFileLocation = settingsInfo[3];
        }
      }
    }

    /// <summary>
    /// Gets the client info for the windows service.
    /// </summary>
    public ServiceClientInfo GetClientInfo() {
      return this.clientInfo;
    }

    // contacts the update server to save the license key information to the database and receive and id and apikey
    private string[] EnterLicenseKey(string licenseKey) {
      UpdateClient client = new UpdateClient("BasicHttpBinding_IUpdate");
      return client.InstallConfirm(licenseKey);
    }

    // saves the client info
    private void SaveClientInfo(ServiceClientInfo clientInfo) {
      using (TextWriter writer = new StreamWriter(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), SETTINGS_FILE))) {
        writer.WriteLine(clientInfo.Id);
        writer.WriteLine(clientInfo.LicenseKey);
        writer.WriteLine(clientInfo.SecretKey);

        if (!string.IsNullOrWhiteSpace(clientInfo.ArchiveFileLocation)) {
          writer.WriteLine(clientInfo.ArchiveFileLocation);
        }

        writer.Close();
      }
    }
  }
}
