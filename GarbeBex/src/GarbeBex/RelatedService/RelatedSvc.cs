/*
 * Calls a SOAP web service about related feeds and links through the .NET SoapHttpClientProtocol
 * proxy. Each method passes its arguments, in parameter order, to Invoke under the operation name.
 * Invoke sends a wrapped document-literal request with the SOAPAction from the method's attribute.
 * It returns the response parts as an object array whose first element is the return value.
 * RelatedFeedInfo and RelatedLinkInfo are filled by the XML serializer from elements in the
 * service namespace.
 */
namespace GarbeBex.RelatedService {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="RelatedSvcSoap", Namespace="http://services.feeds.example/ngws/")]
    public partial class RelatedSvc : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <summary>
        /// The base URL is joined by plain string concatenation, so it has to end with a slash for
        /// the path to follow it.
        /// </summary>
        public RelatedSvc() {
            // Default endpoint under the configured service base; callers assign Url again.
            this.Url = GarbeBex.ConfigInfo.NORLAZABaseURL + "ngws/svc/RelatedSvc.asmx";
        }
        
        /// <summary>
        /// With the wrapped style, the request is one element named after the operation, holding
        /// one child per argument.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.feeds.example/ngws/GetRelatedFeedList", RequestNamespace="http://services.feeds.example/ngws/", ResponseNamespace="http://services.feeds.example/ngws/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [GarbeBex.Util.TraceExtension()]
        public RelatedFeedInfo[] GetRelatedFeedList() {
            // The operation takes no parameters, so an empty array is sent.
            object[] results = this.Invoke("GetRelatedFeedList", new object[0]);
            return ((RelatedFeedInfo[])(results[0]));
        }
        
        /// <summary>
        /// Same SOAPAction as KeywordSvc.AddFeed; only the endpoint Url separates the two. Returns
        /// the new feed id, or 0 when the account's limit of related feeds is reached.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.feeds.example/ngws/AddFeed", RequestNamespace="http://services.feeds.example/ngws/", ResponseNamespace="http://services.feeds.example/ngws/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [GarbeBex.Util.TraceExtension()]
        public int AddFeed(string url) {
            object[] results = this.Invoke("AddFeed", new object[] {
                        url});
            return ((int)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.feeds.example/ngws/DeleteFeed", RequestNamespace="http://services.feeds.example/ngws/", ResponseNamespace="http://services.feeds.example/ngws/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [GarbeBex.Util.TraceExtension()]
        public void DeleteFeed(int feedId) {
            // Nothing is returned, so the result of Invoke is ignored.
            this.Invoke("DeleteFeed", new object[] {
                        feedId});
        }
        
        /// <summary>
        /// Links related to a page or feed address (the news page's related links).
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.feeds.example/ngws/GetRelatedLinks", RequestNamespace="http://services.feeds.example/ngws/", ResponseNamespace="http://services.feeds.example/ngws/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [GarbeBex.Util.TraceExtension()]
        public RelatedLinkInfo[] GetRelatedLinks(string url) {
            object[] results = this.Invoke("GetRelatedLinks", new object[] {
                        url});
            return ((RelatedLinkInfo[])(results[0]));
        }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://services.feeds.example/ngws/")]
    public partial class RelatedFeedInfo {
        
        /// <summary>
        /// Public fields map to child elements of the same name. An element left out of the
        /// response leaves the field at its default.
        /// </summary>
        public int FeedID;
        
        public string Url;
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://services.feeds.example/ngws/")]
    public partial class RelatedLinkInfo {
        
        /// <summary>
        /// Title, Link, Description and FeedTitle map the same way as RelatedFeedInfo's fields; a
        /// missing element leaves null.
        /// </summary>
        public string Title;
        
        public string Link;
        
        public string Description;
        
        public string FeedTitle;
    }
}
