namespace ZenleRa.Windows.Service.Common.ZenleRaUpdateService {
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="ZenleRaUpdateService.IUpdate")]
    public interface IUpdate {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdate/GetCurrentVersion", ReplyAction="http://tempuri.org/IUpdate/GetCurrentVersionResponse")]
        string GetCurrentVersion();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdate/DownloadCurrentVersion", ReplyAction="http://tempuri.org/IUpdate/DownloadCurrentVersionResponse")]
        byte[] DownloadCurrentVersion();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdate/InstallConfirm", ReplyAction="http://tempuri.org/IUpdate/InstallConfirmResponse")]
        string[] InstallConfirm(string licenseKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdate/GetCurrentVersionArchiver", ReplyAction="http://tempuri.org/IUpdate/GetCurrentVersionArchiverResponse")]
        string GetCurrentVersionArchiver();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdate/DownloadCurrentVersionArchiver", ReplyAction="http://tempuri.org/IUpdate/DownloadCurrentVersionArchiverResponse")]
        byte[] DownloadCurrentVersionArchiver();
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class UpdateClient : System.ServiceModel.ClientBase<IUpdate>, IUpdate {
        
        public UpdateClient() {
        }

        public UpdateClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public UpdateClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public UpdateClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public UpdateClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public string GetCurrentVersion() {
            return base.Channel.GetCurrentVersion();
        }

        public byte[] DownloadCurrentVersion() {
            return base.Channel.DownloadCurrentVersion();
        }
        
        public string[] InstallConfirm(string licenseKey) {
            return base.Channel.InstallConfirm(licenseKey);
        }
        
        public string GetCurrentVersionArchiver() {
            return base.Channel.GetCurrentVersionArchiver();
        }
        
        public byte[] DownloadCurrentVersionArchiver() {
            return base.Channel.DownloadCurrentVersionArchiver();
        }
    }
}
