#pragma warning disable 1591

namespace ZenleRa.Windows.Service.ZenleRaUpdateService {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class UpdateClient : System.ServiceModel.ClientBase<ZenleRa.Windows.Service.ZenleRaUpdateService.IUpdate>, ZenleRa.Windows.Service.ZenleRaUpdateService.IUpdate {
        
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

#pragma warning restore 1591
