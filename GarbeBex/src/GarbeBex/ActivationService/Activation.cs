namespace GarbeBex.ActivationService {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ActivationSoap", Namespace="http://services.feeds.example/ngws/")]
    public partial class Activation : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public Activation() {
            // Default endpoint under the configured service base. GarbeBex.Activation.Activation
            // keeps only the path of this Url and puts it under NORLAZABaseURL again.
            this.Url = GarbeBex.ConfigInfo.NORLAZABaseURL + "ngws/svc/Activation.asmx";
        }
        
        /// <summary>
        /// Returns the activation answer as XML text (svrdate, expdate, dsig). A refusal arrives as
        /// a SOAP fault whose text is the service's reason, e.g. "Account Expired".
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.feeds.example/ngws/TestActivation", RequestNamespace="http://services.feeds.example/ngws/", ResponseNamespace="http://services.feeds.example/ngws/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [GarbeBex.Util.TraceExtension()]
        public string TestActivation(string machineName, string productName) {
            object[] results = this.Invoke("TestActivation", new object[] {
                        machineName,
                        productName});
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult BeginTestActivation(string machineName, string productName, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("TestActivation", new object[] {
                        machineName,
                        productName}, callback, asyncState);
        }
        
        public string EndTestActivation(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
    }
}
