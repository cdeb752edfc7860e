/*
 * A SOAP client proxy: SearchForFeeds sends one search term to the FindFeeds service and returns
 * the FeedInfo array that the response carries, with its public fields filled from the XML by the
 * serializer.
 */
namespace GarbeBex.FindFeedsService {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="FindFeedsSoap", Namespace="http://services.feeds.example/ngws/")]
    public partial class FindFeeds : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public FindFeeds() {
            // The caller (FWRssModePage) sets no Url, so the endpoint comes from the configured
            // service base here.
            this.Url = GarbeBex.ConfigInfo.NORLAZABaseURL + "ngws/svc/FindFeeds.asmx";
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.feeds.example/ngws/SearchForFeeds", RequestNamespace="http://services.feeds.example/ngws/", ResponseNamespace="http://services.feeds.example/ngws/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [GarbeBex.Util.TraceExtension()]
        public FeedInfo[] SearchForFeeds(string searchTerm) {
            // Invoke serializes the arguments in array order under the wrapped request element and
            // returns the response parts; results[0] is the method's return value.
            object[] results = this.Invoke("SearchForFeeds", new object[] {
                        searchTerm});
            return ((FeedInfo[])(results[0]));
        }
    }
    
    /// <summary>
    /// Also used by the feed wizard for entries read from OPML directories.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://services.feeds.example/ngws/")]
    public partial class FeedInfo {
        
        /// <summary>
        /// Fields without attributes map to child elements of the same name in the service
        /// namespace.
        /// </summary>
        public string Title;
        
        public string Description;
        
        public string XmlUrl;
        
        public string HtmlUrl;
    }
}
