/*
 * Provides a SOAP client for one operation that submits a URL and reports a boolean outcome,
 * either as a blocking call or split across BeginAddFeed and EndAddFeed. It uses the same SOAP
 * action as the keyword client's AddFeed but targets its own endpoint and returns bool rather than
 * int.
 */
namespace GarbeBex.PremiumService {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="PremiumSvcSoap", Namespace="http://services.feeds.example/ngws/")]
    public partial class PremiumSvc : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public PremiumSvc() {
            this.Url = "http://localhost/ngservices/ngws/svc/PremiumSvc.asmx";
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.feeds.example/ngws/AddFeed", RequestNamespace="http://services.feeds.example/ngws/", ResponseNamespace="http://services.feeds.example/ngws/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [GarbeBex.Util.TraceExtension()]
        public bool AddFeed(string url) {
            object[] results = this.Invoke("AddFeed", new object[] {
                        url});
            // The boolean is unboxed from slot 0 of the response array, so a value of any other
            // type there makes the cast throw.
            return ((bool)(results[0]));
        }
        
        public System.IAsyncResult BeginAddFeed(string url, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("AddFeed", new object[] {
                        url}, callback, asyncState);
        }
        
        public bool EndAddFeed(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
    }
}
