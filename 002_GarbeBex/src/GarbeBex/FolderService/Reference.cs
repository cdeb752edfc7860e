namespace GarbeBex.FolderService {
    
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(SyncSubInfo))]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://services.feeds.example/svc/Folder.asmx")]
    public partial class SubInfo {
        
        /// <summary>
        /// The XmlInclude on this class lets XmlSerializer read and write a SyncSubInfo wherever a
        /// SubInfo is declared, tagged with xsi:type.
        /// </summary>
        public string FeedName;
        
        public string XmlUrl;
        
        public string HtmlUrl;
        
        public bool AllMachines;
        
        public int FeedID;
        
        public bool SubscribedToFeed;
        
        public string FolderName;
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://services.feeds.example/svc/Folder.asmx")]
    public partial class SyncSubInfo : SubInfo {
        
        /// <summary>
        /// These serialize after the inherited SubInfo fields.
        /// </summary>
        public int FolderID;
        
        public bool IsPrivate;
        
        public bool Unseen;
        
        public bool Unread;
        
        public string Username;
        
        public string PasswordEnc;
        
        public string Description;
        
        public int UnreadCount;
    }
}
