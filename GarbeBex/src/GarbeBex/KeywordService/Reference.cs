/*
 * Provides a SOAP client for listing, adding and deleting keyword feeds, along with the data type
 * that the list call returns. Each operation has a blocking method and a Begin/End pair. The
 * blocking method calls Invoke and unpacks the first result slot, while the pair wraps BeginInvoke
 * and EndInvoke. Each End call must receive the IAsyncResult returned by its own Begin call. Every
 * call goes to the Url set at construction unless a caller replaces it first.
 */
namespace GarbeBex.KeywordService {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="KeywordSvcSoap", Namespace="http://services.feeds.example/ngws/")]
    public partial class KeywordSvc : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <summary>
        /// The default endpoint is fixed here, and assigning Url afterwards redirects all later
        /// calls, whether blocking or asynchronous.
        /// </summary>
        public KeywordSvc() {
            this.Url = "http://devserver.feeds.example/ngservices/ngws/svc/KeywordSvc.asmx";
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.feeds.example/ngws/GetKeywordFeedList", RequestNamespace="http://services.feeds.example/ngws/", ResponseNamespace="http://services.feeds.example/ngws/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [GarbeBex.Util.TraceExtension()]
        public KeywordFeedInfo[] GetKeywordFeedList() {
            // The operation takes no parameters, so an empty argument array is sent. The
            // deserialized response comes back as an array whose slot 0 holds the feed list.
            object[] results = this.Invoke("GetKeywordFeedList", new object[0]);
            return ((KeywordFeedInfo[])(results[0]));
        }
        
        public System.IAsyncResult BeginGetKeywordFeedList(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetKeywordFeedList", new object[0], callback, asyncState);
        }
        
        /// <summary>
        /// Finishes a call started by BeginGetKeywordFeedList and unpacks slot 0 in the same way.
        /// Any failure from the call is thrown here rather than from Begin.
        /// </summary>
        public KeywordFeedInfo[] EndGetKeywordFeedList(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((KeywordFeedInfo[])(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.feeds.example/ngws/DeleteFeed", RequestNamespace="http://services.feeds.example/ngws/", ResponseNamespace="http://services.feeds.example/ngws/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [GarbeBex.Util.TraceExtension()]
        public void DeleteFeed(int feedId) {
            // No result is read because the operation returns nothing, but a SOAP fault from the
            // server is still thrown by Invoke.
            this.Invoke("DeleteFeed", new object[] {
                        feedId});
        }
        
        public System.IAsyncResult BeginDeleteFeed(int feedId, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("DeleteFeed", new object[] {
                        feedId}, callback, asyncState);
        }
        
        public void EndDeleteFeed(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.feeds.example/ngws/AddFeed", RequestNamespace="http://services.feeds.example/ngws/", ResponseNamespace="http://services.feeds.example/ngws/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [GarbeBex.Util.TraceExtension()]
        public int AddFeed(string keyword) {
            object[] results = this.Invoke("AddFeed", new object[] {
                        keyword});
            // Slot 0 holds the deserialized integer response, and the unboxing cast throws if a
            // value of another type arrives.
            return ((int)(results[0]));
        }
        
        public System.IAsyncResult BeginAddFeed(string keyword, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("AddFeed", new object[] {
                        keyword}, callback, asyncState);
        }
        
        public int EndAddFeed(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((int)(results[0]));
        }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://services.feeds.example/ngws/")]
    public partial class KeywordFeedInfo {
        
        /// <summary>
        /// Public fields are serialized as XML elements of the same name, in the namespace set on
        /// the type.
        /// </summary>
        public int FeedID;
        
        public string Keyword;
    }
}
