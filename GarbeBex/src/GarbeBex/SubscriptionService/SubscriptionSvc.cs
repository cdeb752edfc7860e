namespace GarbeBex.SubscriptionService {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="SubscriptionSoap", Namespace="http://services.feeds.example/ngws/")]
    public partial class SubscriptionSvc : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public SubscriptionSvc() {
            this.Url = GarbeBex.ConfigInfo.NORLAZASyncURL;
            // The timeout is in milliseconds: whole subscription lists travel through this client.
            this.Timeout = 300000;
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.feeds.example/ngws/GetSyncMachines", RequestNamespace="http://services.feeds.example/ngws/", ResponseNamespace="http://services.feeds.example/ngws/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [GarbeBex.Util.TraceExtension()]
        public string[] GetSyncMachines() {
            object[] results = this.Invoke("GetSyncMachines", new object[0]);
            return ((string[])(results[0]));
        }
        
        /// <summary>
        /// Adds the machine to the account; a name already there (in any letter case) is kept.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.feeds.example/ngws/CreateMachine", RequestNamespace="http://services.feeds.example/ngws/", ResponseNamespace="http://services.feeds.example/ngws/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [GarbeBex.Util.TraceExtension()]
        public void CreateMachine(string machineName) {
            this.Invoke("CreateMachine", new object[] {
                        machineName});
        }
        
        /// <summary>
        /// The account's subscription outline: an opml element with ng:token on it. When nothing
        /// changed for this machine since syncToken, the opml element has no body; pass "" for the
        /// whole outline.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.feeds.example/ngws/GetSubscriptions", RequestNamespace="http://services.feeds.example/ngws/", ResponseNamespace="http://services.feeds.example/ngws/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [GarbeBex.Util.TraceExtension()]
        public System.Xml.XmlElement GetSubscriptions(string machineName, string syncToken) {
            object[] results = this.Invoke("GetSubscriptions", new object[] {
                        machineName,
                        syncToken});
            return ((System.Xml.XmlElement)(results[0]));
        }
        
        /// <summary>
        /// Adds the outlines of an opml element to the account (matched by feed address, folders
        /// by title) and returns the merged outline with its new token.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.feeds.example/ngws/MergeSubscriptions", RequestNamespace="http://services.feeds.example/ngws/", ResponseNamespace="http://services.feeds.example/ngws/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [GarbeBex.Util.TraceExtension()]
        public System.Xml.XmlElement MergeSubscriptions(string machineName, System.Xml.XmlElement subscriptions) {
            object[] results = this.Invoke("MergeSubscriptions", new object[] {
                        machineName,
                        subscriptions});
            return ((System.Xml.XmlElement)(results[0]));
        }
        
        /// <summary>
        /// Replaces the account's subscriptions and folders with the outlines of an opml element
        /// and returns the new outline with its token.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.feeds.example/ngws/ReplaceSubscriptions", RequestNamespace="http://services.feeds.example/ngws/", ResponseNamespace="http://services.feeds.example/ngws/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [GarbeBex.Util.TraceExtension()]
        public System.Xml.XmlElement ReplaceSubscriptions(string machineName, System.Xml.XmlElement subscriptions) {
            object[] results = this.Invoke("ReplaceSubscriptions", new object[] {
                        machineName,
                        subscriptions});
            return ((System.Xml.XmlElement)(results[0]));
        }
    }
}
