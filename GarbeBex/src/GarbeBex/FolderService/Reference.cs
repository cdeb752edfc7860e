/*
 * A SOAP client for a folder web service. FolderSvc derives from SoapHttpClientProtocol. Each
 * public method packs its arguments into an object array, sends them through Invoke under the
 * operation's name, and casts the first result element when the operation returns a value. The
 * constructor fixes Url from configuration, so every call on one instance goes to that single
 * endpoint. SubInfo and SyncSubInfo are the XML-serialized records that AddSubscription and
 * UpdateSubscription carry. Every method is marked with TraceExtension, which hooks into the SOAP
 * message pipeline for each call.
 */
namespace GarbeBex.FolderService {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="FolderSoap", Namespace="http://services.feeds.example/svc/Folder.asmx")]
    public partial class FolderSvc : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public FolderSvc() {
            // Folder.asmx sits beside the subscription sync service (NORLAZASyncURL).
            this.Url = new System.Uri(new System.Uri(GarbeBex.ConfigInfo.NORLAZASyncURL), "Folder.asmx").ToString();
        }
        
        /// <summary>
        /// The account's folder tree: an element named MYF holding nested outline elements
        /// (title, ng:id). Folder ids share one number range with subscription ids.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.feeds.example/svc/Folder.asmx/GetFolders", RequestNamespace="http://services.feeds.example/svc/Folder.asmx", ResponseNamespace="http://services.feeds.example/svc/Folder.asmx", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [GarbeBex.Util.TraceExtension()]
        public System.Xml.XmlElement GetFolders() {
            // GetFolders takes no parameters, so it sends an empty array. The returned element
            // sits at results[0], and the cast throws if the response deserializes to anything
            // other than an XmlElement.
            object[] results = this.Invoke("GetFolders", new object[0]);
            return ((System.Xml.XmlElement)(results[0]));
        }
        
        /// <summary>
        /// The id of the folder of that name under parentId (0 = top level), created when missing.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.feeds.example/svc/Folder.asmx/GetOrCreateFolder", RequestNamespace="http://services.feeds.example/svc/Folder.asmx", ResponseNamespace="http://services.feeds.example/svc/Folder.asmx", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [GarbeBex.Util.TraceExtension()]
        public int GetOrCreateFolder(string name, int parentId) {
            // Invoke matches the array to the method's parameter list by position, so the elements
            // must stay in the order name, parentId.
            object[] results = this.Invoke("GetOrCreateFolder", new object[] {
                        name,
                        parentId});
            // This unboxes the boxed int that Invoke returns.
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// The operation returns nothing, so the Invoke result is discarded. A server fault still
        /// surfaces to the caller as an exception from Invoke.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.feeds.example/svc/Folder.asmx/RenameFolder", RequestNamespace="http://services.feeds.example/svc/Folder.asmx", ResponseNamespace="http://services.feeds.example/svc/Folder.asmx", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [GarbeBex.Util.TraceExtension()]
        public void RenameFolder(int folderId, string name) {
            this.Invoke("RenameFolder", new object[] {
                        folderId,
                        name});
        }
        
        /// <summary>
        /// Both arguments are ints, so swapping folderId and parentId still compiles but sends the
        /// values to the wrong parameters.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.feeds.example/svc/Folder.asmx/MoveFolder", RequestNamespace="http://services.feeds.example/svc/Folder.asmx", ResponseNamespace="http://services.feeds.example/svc/Folder.asmx", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [GarbeBex.Util.TraceExtension()]
        public void MoveFolder(int folderId, int parentId) {
            this.Invoke("MoveFolder", new object[] {
                        folderId,
                        parentId});
        }
        
        /// <summary>
        /// Deletes the folder with its subfolders and the subscriptions in them.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.feeds.example/svc/Folder.asmx/DeleteFolder", RequestNamespace="http://services.feeds.example/svc/Folder.asmx", ResponseNamespace="http://services.feeds.example/svc/Folder.asmx", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [GarbeBex.Util.TraceExtension()]
        public void DeleteFolder(int folderId) {
            // The single id is wrapped in a one-element array, matching the one declared
            // parameter.
            this.Invoke("DeleteFolder", new object[] {
                        folderId});
        }
        
        /// <summary>
        /// Returns the server id of the subscription; a feed address the account already has keeps its id.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.feeds.example/svc/Folder.asmx/AddSubscription", RequestNamespace="http://services.feeds.example/svc/Folder.asmx", ResponseNamespace="http://services.feeds.example/svc/Folder.asmx", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [GarbeBex.Util.TraceExtension()]
        public int AddSubscription(SyncSubInfo subscription) {
            // The record is serialized through the SubInfo/SyncSubInfo XML mapping. The returned
            // id is what UpdateSubscription, MoveSubscription, RenameSubscription and
            // DeleteSubscriptions expect later.
            object[] results = this.Invoke("AddSubscription", new object[] {
                        subscription});
            return ((int)(results[0]));
        }
        
        /// <summary>
        /// Updates the subscription whose id is subscription.FeedID.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.feeds.example/svc/Folder.asmx/UpdateSubscription", RequestNamespace="http://services.feeds.example/svc/Folder.asmx", ResponseNamespace="http://services.feeds.example/svc/Folder.asmx", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [GarbeBex.Util.TraceExtension()]
        public void UpdateSubscription(SyncSubInfo subscription) {
            // FeedID selects the target, so a record built without it carries FeedID 0, the int
            // default.
            this.Invoke("UpdateSubscription", new object[] {
                        subscription});
        }
        
        /// <summary>
        /// Ids no longer on the account are passed over.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.feeds.example/svc/Folder.asmx/DeleteSubscriptions", RequestNamespace="http://services.feeds.example/svc/Folder.asmx", ResponseNamespace="http://services.feeds.example/svc/Folder.asmx", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [GarbeBex.Util.TraceExtension()]
        public void DeleteSubscriptions(int[] feedIds) {
            // The whole int array becomes the one element of the object array and serializes as a
            // single array parameter. An empty array sends an empty list.
            this.Invoke("DeleteSubscriptions", new object[] {
                        feedIds});
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.feeds.example/svc/Folder.asmx/MoveSubscription", RequestNamespace="http://services.feeds.example/svc/Folder.asmx", ResponseNamespace="http://services.feeds.example/svc/Folder.asmx", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [GarbeBex.Util.TraceExtension()]
        public void MoveSubscription(int feedId, int folderId) {
            // The id order is subscription first, then folder, the same pattern MoveFolder uses.
            this.Invoke("MoveSubscription", new object[] {
                        feedId,
                        folderId});
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.feeds.example/svc/Folder.asmx/RenameSubscription", RequestNamespace="http://services.feeds.example/svc/Folder.asmx", ResponseNamespace="http://services.feeds.example/svc/Folder.asmx", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [GarbeBex.Util.TraceExtension()]
        public void RenameSubscription(int feedId, string name) {
            // Like RenameFolder, this returns nothing, and failure is reported only by an
            // exception from Invoke.
            this.Invoke("RenameSubscription", new object[] {
                        feedId,
                        name});
        }
    }
    
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(SyncSubInfo))]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://services.feeds.example/svc/Folder.asmx")]
    public partial class SubInfo {
        
        /// <summary>
        /// The XmlInclude on this class lets XmlSerializer read and write a SyncSubInfo wherever a
        /// SubInfo is declared, tagged with xsi:type.
        /// </summary>
        public string FeedName;
        
        /// <summary>
        /// With no XML attributes on them, public fields serialize as elements named after the
        /// field, in declaration order. Renaming a field here changes what goes on the wire.
        /// </summary>
        public string XmlUrl;
        
        public string HtmlUrl;
        
        /// <summary>
        /// XmlSerializer writes bools as "true" or "false".
        /// </summary>
        public bool AllMachines;
        
        /// <summary>
        /// An int field is always written, so an unset FeedID goes out as 0 rather than being
        /// omitted.
        /// </summary>
        public int FeedID;
        
        public bool SubscribedToFeed;
        
        /// <summary>
        /// The base record holds the folder by name, while SyncSubInfo adds FolderID.
        /// </summary>
        public string FolderName;
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://services.feeds.example/svc/Folder.asmx")]
    public partial class SyncSubInfo : SubInfo {
        
        /// <summary>
        /// These serialize after the inherited SubInfo fields.
        /// </summary>
        public int FolderID;
        
        /// <summary>
        /// The flags default to false when left unset and are sent as false.
        /// </summary>
        public bool IsPrivate;
        
        public bool Unseen;
        
        public bool Unread;
        
        public string Username;
        
        /// <summary>
        /// This field is serialized as the plain string it holds. XmlSerializer does nothing
        /// further to it.
        /// </summary>
        public string PasswordEnc;
        
        public string Description;
        
        /// <summary>
        /// An unset UnreadCount is sent as 0.
        /// </summary>
        public int UnreadCount;
    }
}
