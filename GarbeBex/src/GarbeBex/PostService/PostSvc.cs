namespace GarbeBex.PostService {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="PostSvcSoap", Namespace="http://services.feeds.example/ngws/")]
    public partial class PostSvc : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public PostSvc() {
            // Post.asmx sits beside the subscription sync service (NORLAZASyncURL).
            this.Url = new System.Uri(new System.Uri(GarbeBex.ConfigInfo.NORLAZASyncURL), "Post.asmx").ToString();
        }
        
        /// <summary>
        /// Records this machine's read, deleted and unread posts (ng:postId values) and returns the
        /// states other machines of the account set since this machine's previous call.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.feeds.example/ngws/SetItemsState", RequestNamespace="http://services.feeds.example/ngws/", ResponseNamespace="http://services.feeds.example/ngws/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [GarbeBex.Util.TraceExtension()]
        public PostState[] SetItemsState(string machineName, string[] readItems, string[] deletedItems, string[] unreadItems) {
            object[] results = this.Invoke("SetItemsState", new object[] {
                        machineName,
                        readItems,
                        deletedItems,
                        unreadItems});
            return ((PostState[])(results[0]));
        }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://services.feeds.example/ngws/")]
    public partial class PostState {
        
        public string PostID;
        
        public State State;
    }
    
    /// <summary>
    /// Unread is the empty value; Readed and Deleted combine ("Readed Deleted" on the wire).
    /// </summary>
    [System.FlagsAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://services.feeds.example/ngws/")]
    public enum State {
        
        Unread = 0,
        
        Readed = 1,
        
        Deleted = 2,
    }
}
