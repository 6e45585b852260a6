namespace ZenleRa.Windows.Service.ZenleRaUpdateService {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="ZenleRaUpdateService.IUpdate")]
    public interface IUpdate {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdate/GetCurrentVersion", ReplyAction="http://tempuri.org/IUpdate/GetCurrentVersionResponse")]
        string GetCurrentVersion();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdate/DownloadCurrentVersion", ReplyAction="http://tempuri.org/IUpdate/DownloadCurrentVersionResponse")]
        byte[] DownloadCurrentVersion();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdate/InstallConfirm", ReplyAction="http://tempuri.org/IUpdate/InstallConfirmResponse")]
        string[] InstallConfirm(string licenseKey);
        
        // CODEGEN: Generating message contract since the wrapper name (GetCurrentVersionArchiver)
        // of message GetCurrentVersionArchiver does not match the default value (GetCurrentVersion)
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdate/GetCurrentVersionArchiver", ReplyAction="http://tempuri.org/IUpdate/GetCurrentVersionArchiverResponse")]
        string GetCurrentVersionArchiver();
        
        // CODEGEN: Generating message contract since the wrapper name (DownloadCurrentVersionArchiver)
        // of message DownloadCurrentVersionArchiver does not match the default value (DownloadCurrentVersion)
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdate/DownloadCurrentVersionArchiver", ReplyAction="http://tempuri.org/IUpdate/DownloadCurrentVersionArchiverResponse")]
        byte[] DownloadCurrentVersionArchiver();
    }
}
