/*
 * Models one feed subscription, RSS or NNTP. It is read from and written to OPML outline elements,
 * holds per-feed settings and credentials, and turns a downloaded feed into an XML document
 * holding the items to show. CreateFromOPML, CreateSubscription and Discover choose the concrete
 * subclass from the URL scheme. ReadFromOPML then fills the fields from the outline's attributes,
 * and the privacy flag is settled afterwards. RetrieveAndParse asks the subclass's Go for the feed
 * stream and parses it under a caller-supplied lock, calling the PrepareParse, IsItemNew and
 * FinishParse hooks along the way. The synchronization fields (syncXmlUrl_, syncToken_,
 * isPrivate_) decide which URL SyncUrl gives and which credentials GetCredentials returns.
 */
using System;
using System.IO;
using System.Xml;
using GarbeBex.Syndication;
using System.Xml.Schema;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Logger = GarbeBex.Util.Logger;
using GarbeBex.Util;
namespace GarbeBex.Aggregator
{
  /// <summary>
  /// Subscriptions sort by title through CompareTo. Equals and GetHashCode combine the URL and the
  /// credential fields, so two outlines for the same feed with different logins are not equal.
  /// </summary>
  public abstract class Subscription : IComparable
  {
    #region Private Data: status_, url_, title_, link_, description_, errorMessage_, folderName_, autoFolderName_, _lastChecked
    /// <summary>
    /// ReadFromOPML calls this for each attribute it does not recognise, in both the ng namespace
    /// and any other namespace. The reader is positioned on that attribute when it is called.
    /// </summary>
    protected abstract void HandleAttribute(XmlReader reader, bool readLastReadInfo);
    /// <summary>
    /// WriteToOPML calls this last, inside the open outline element, and only when ng tags are
    /// written. Attributes written here land on the same element.
    /// </summary>
    protected abstract void WriteOPMLAttributes(XmlWriter writer);
    /// <summary>
    /// GetOPMLNode calls this after the base attributes have been appended to the new outline node.
    /// </summary>
    protected abstract void AppendOPMLAttributes(XmlNode n);
    /// <summary>
    /// Returns the feed content for RetrieveAndParse, which always passes addToCache true.
    /// RetrieveAndParse parses the stream only when Status is Succeeded afterwards and the stream
    /// is not null.
    /// </summary>
    protected abstract Stream Go(bool addToCache, bool forceDownload);
    private State status_;
    private string url_;
    private string title_;
    private string link_;
    private string description_;
    /// <summary>
    /// Empty from the constructor onward. IsSynchronized is true only when this is non-empty.
    /// </summary>
    private string syncXmlUrl_; //for synchronization, url to get changes from (from Synch Server)
    private string errorMessage_;
    private string folderName_;
    private bool autoFolderName_ = false;
    private DateTime lastChecked_;
    private CredentialMode credentialMode_ = CredentialMode.Custom;
    private string userName_ = "";
    private string password_ = "";
    private string domain_ = "";
    private bool useGuid_ = false;
    private int interval_ = 0;
    private bool includeInNewsPage_ = true;
    private string renderTransformPath_ = "";
    private bool downloadAttachments_ = false;
    private int id_ = 0;
    private int folderId_ = 0;
    private bool isPrivate_ = false;
    /// <summary>
    /// Set only when ReadFromOPML meets an ng private attribute. CreateFromOPML then keeps the
    /// recorded value instead of working out privacy itself.
    /// </summary>
    private bool isPrivateRecorded = false;
    private string syncToken_ = "";
    private string localFolderEID_ = "";
    /// <summary>
    /// Both flags start true. They change only by reading the ng unseen and unread attributes or
    /// through CopyServerProperties.
    /// </summary>
    private bool unseen_ = true;
    private bool unread_ = true;
    /// <summary>
    /// Starts from the global ShowOldItems setting. RetrieveAndParse overwrites it on every call,
    /// and SyncUrl turns its negation into the unread query parameter.
    /// </summary>
    private bool showReadItems_ = ConfigInfo.ShowOldItems;
    public bool shutdown = false;
    #endregion
    /// <summary>
    /// A null title sorts as an empty string. Anything that is not a Subscription, null included,
    /// throws ArgumentException.
    /// </summary>
    public int CompareTo(Object obj)
    {
      Subscription s = obj as Subscription;
      if (s != null)
      {
        return (this.title_ ?? "").CompareTo(s.title_ ?? "");
      }
      else
      {
        throw new ArgumentException("Must be of type Subscription");
      }
    }

    #region Public Properties$ :  Status(RO), URL(RW), Title, Link(RO), ErrorMessage(RO)
    public State Status
    {
      get{return status_;}
    }
    public string url
    {
      get{return url_;}
      set{url_ = value;}
    }
    public string title
    {
      get{return title_;}
      // The value is stored trimmed, so a null value throws from Trim. ReadFromOPML and
      // CopyServerProperties write title_ directly and trim it themselves.
      set
      { 
        title_ = value;
        title_ = title_.Trim();
      }
    }
    public string link
    {
      get{return link_;}
    }

    public State status
    {
      get{return status_;}
      set{status_ = value;}
    }

    public string errorMessage
    {
      get{return errorMessage_;}
    }
    protected void SetErrorMessage(string newValue)
    {
      errorMessage_ = newValue;
    }

    public string FolderName
    {
      get { return folderName_; }
      set { folderName_ = value; }
    }

    public bool AutoFolderName
    {
      get { return autoFolderName_; }
      set { autoFolderName_ = value; }
    }
    #endregion

    #region Handle Subscription specific types here
    public string description
    {
      get { return description_; }
    }
    #endregion

    #region Credentials

    public CredentialMode SubscriptionCredentialMode
    {
      set { credentialMode_ = value; }
      get { return credentialMode_; }
    }
    public string UserName
    {
      set { userName_ = value; }
      get { return userName_; }
    }

    public string Password
    {
      set { password_ = value; }
      get { return password_; }
    }

    public string Domain
    {
      get { return domain_; }
      set { domain_ = value; }
    }
    #endregion
    #region Other Stuff
    public bool UseGuid
    {
      get { return useGuid_; }
      set { useGuid_ = value; }
    }

    public int Interval
    {
      get { return interval_; }
      set { interval_ = value; }
    }

    public DateTime LastChecked
    {
      get { return lastChecked_; }
      set { lastChecked_ = value; }
    }

    public bool IncludeInNewsPage
    {
      get { return includeInNewsPage_; }
      set { includeInNewsPage_ = value; }
    }

    public string RenderTransformPath
    {
      get { return renderTransformPath_; }
      set { renderTransformPath_ = value; }
    }

    /// <summary>
    /// With AutoFolderName the title is appended to FolderName as a new path level, and the result
    /// is HTML-decoded. For example, FolderName "News" and title "A &amp;amp; B" give "News", a
    /// newline, then "A &amp; B". Without AutoFolderName, FolderName is returned unchanged.
    /// </summary>
    public string GetFolderName()
    {
      string folderName = "";
      if (this.AutoFolderName)
      {
        folderName = this.FolderName;
        if (folderName != "") folderName += FOLDER_SEPARATOR;
        folderName += this.title;
        folderName = System.Web.HttpUtility.HtmlDecode(folderName);
      }
      else
      {
        folderName = this.FolderName;
      }
      return folderName;
    }

    /// <summary>
    /// Folder paths are stored as one string, with levels separated by newlines rather than
    /// slashes, so titles may contain slashes.
    /// </summary>
    internal const char FOLDER_SEPARATOR = '\n';
    private static readonly char[] FOLDER_SEPARATOR_SPLITTER = new char[] {FOLDER_SEPARATOR};

    /// <summary>
    /// Splits a path built by GetFolderName back into its levels. "News\nTech" gives two elements,
    /// and an empty string gives one empty element.
    /// </summary>
    public static string[] GetFolderComponents(string folderName)
    {
      return (folderName.Split(FOLDER_SEPARATOR_SPLITTER));
    }
      
    public bool DownloadAttachments
    {
      get { return this.downloadAttachments_; }
      set { this.downloadAttachments_ = value; }
    }
    #endregion

    #region Synchronization
    //two flavors of sync URL:  
    //(1) Old skool feeds and feeds w/o credentials
    //    the public URL of the feed
    //(2) Newfangled NORLAZA feeds w/ credentials
    //    the internal url

    public bool IsSynchronized
    {
      // Synchronization needs three things: the feed must not be private, the global
      // NORLAZASyncSubscriptions setting must be on, and a sync URL must have been set.
      get
      {
        return (!isPrivate_ && ConfigInfo.NORLAZASyncSubscriptions && syncXmlUrl_.Length > 0);
      }
    }

    public string SyncUrl 
    { 
      // For a synchronized feed the URL carries the token and whether read items are wanted. With
      // syncXmlUrl_ "S", token "T" and ShowReadItems false the result is "S?tok=T&unread=True",
      // because bool.ToString capitalises. Otherwise the plain feed URL is returned.
      get 
      {
        if (IsSynchronized)
          return syncXmlUrl_ + "?tok=" + syncToken_ + "&unread=" + (!showReadItems_).ToString();
        else
          return url_;
      }
      // The setter stores the bare sync URL, while the getter may return a different, decorated
      // URL, so a value read back does not always equal the value set.
      set { syncXmlUrl_ = value; }
    }

    public bool ShowReadItems
    {
      get { return showReadItems_; }
      set { showReadItems_ = value;}
    }

    public string SyncToken
    {
      get { return syncToken_; }
      set { syncToken_ = value; }
    }

    public string LocalFolderEID
    {
      get { return localFolderEID_; }
      set { localFolderEID_ = value; }
    }
    #endregion

    #region NNTP Readstate Synchronization
    
    public bool Unseen
    {
      get{return unseen_;}
    }
    public bool Unread
    {
      get{return unread_;}
    }
    #endregion
    public int Id
    {
      get
      {
        return id_;
      }

      // Each new ID is logged at DEBUG level together with the current title.
      set
      {
        GarbeBex.Util.Logger.Log(Logger.Level.DEBUG, "Writing new ID: {0} for {1}", value, this.title_);
        id_ = value;
      }
    }

    public bool IsPrivate
    {
      get { return isPrivate_; }
      set { isPrivate_ = value; }
    }

    public int FolderId
    {
      get { return folderId_; }
      set { folderId_ = value; }
    }
    
    #region Passwords, Credentials, and other network crap
    #region ctor
    public Subscription() : this("")
    {
    }

    /// <summary>
    /// The folder name and the auto-folder mode come from global configuration. syncXmlUrl_ is set
    /// to an empty string so that IsSynchronized can read its length.
    /// </summary>
    public Subscription(string uri)
    {
      url_ = uri;
      status_ = Subscription.State.Idle;
      errorMessage_ = "";
      folderName_ = ConfigInfo.DefaultFolderName;
      autoFolderName_ = ConfigInfo.DefaultFolderTypeAuto;
      syncXmlUrl_ = "";
    }

    /// <summary>
    /// Used by CreateSubscription through the subclasses. It runs the URL constructor first, so the
    /// configured defaults are in place before the credentials are set.
    /// </summary>
    protected Subscription(
      string url,
      CredentialMode credentialMode,
      string username,
      string password,
      string domain) : this(url)
    {
      this.credentialMode_ = credentialMode;
      this.userName_ = username;
      this.password_ = password;
      this.domain_ = domain;
    }

    /// <summary>
    /// The hashes of credential mode, user name, password and domain are merged with bitwise OR,
    /// skipping null fields, and the result is XORed with the URL's hash.
    /// </summary>
    public override int GetHashCode()
    {
      int credentialHash = this.SubscriptionCredentialMode.GetHashCode();
      if (this.UserName != null)
      {
        credentialHash |= this.UserName.GetHashCode();
      }
      if (this.Password != null)
      {
        credentialHash |= this.Password.GetHashCode();
      }
      if (this.Domain != null)
      {
        credentialHash |= this.Domain.GetHashCode();
      }

      return (url.GetHashCode() ^ credentialHash);
    }

    /// <summary>
    /// Requires the exact same runtime type, so an RSS and an NNTP subscription never compare
    /// equal. The URLs are compared as Uri values including the query, and the credential fields
    /// must match exactly. Any exception, such as a URL Uri cannot parse, is logged and gives
    /// false.
    /// </summary>
    public override bool Equals(object another)
    {
      if (another == null) return false;
      if (this.GetType() != another.GetType()) return false;
      Subscription sub = (Subscription)another;
      try
      {
        Uri now = new Uri(url);
        Uri then = new Uri(sub.url);
        return now.Equals(then) && now.Query.Equals(then.Query) &&
          sub.SubscriptionCredentialMode == this.credentialMode_ &&
          sub.UserName.Equals(this.userName_) &&
          sub.Password.Equals(this.password_) &&
          sub.Domain.Equals(this.domain_);
      }
      catch (Exception e)
      {
        GarbeBex.Util.Logger.Log(Logger.Level.ERROR, "Subscriptions.Equals: {0}", e);
        return false;
      }
    }
    #endregion

    #region credential stuff
    /// <summary>
    /// Maps a mode to the string stored in the ng useDefaultCredentials attribute. The readers map
    /// "true" back to Default and "norlaza" to NORLAZA, and treat anything else as Custom.
    /// </summary>
    public static string GetCredentialModeString(CredentialMode mode)
    {
      switch (mode)
      {
        case CredentialMode.Default:
          return "true";
        case CredentialMode.NORLAZA:
          return "norlaza";
        case CredentialMode.Custom:
        default:
          return "false";
      }
    }

    #endregion
    #endregion

    #region Static Utils :ParseOPML, IsNNTPSubscription
    //Yep, we want to know if it's an NNTP subscription
    public static bool IsNNTPSubscription(string url)
    {
      // Only the news and nntp schemes count as NNTP. A string that is not an absolute URI throws
      // UriFormatException.
      Uri asUri = new Uri(url);
      return (asUri.Scheme == Uri.UriSchemeNews || asUri.Scheme == Uri.UriSchemeNntp);
    }
    public bool IsNNTPSubscription()
    {
      return IsNNTPSubscription(url_);
    }

    /// <summary>
    /// Same as the two-argument overload, with lastread and unseen information read.
    /// </summary>
    public static Subscription CreateFromOPML(ref XmlNodeReader reader)
    {
      return CreateFromOPML(ref reader, true);
    }

    /// <summary>
    /// Returns null when the outline has none of the three URL attributes. Otherwise the
    /// subscription is built with the subclass that matches that URL's scheme.
    /// </summary>
    public static Subscription CreateFromOPML(
      ref XmlNodeReader reader, 
      bool readLastReadInfo) // controls whether we read from lastread/unseen or just go
    {
      Subscription sub = null;
      string subUrl, userName, password, domain;
      CredentialMode credentialMode;

      // The ng-namespaced syncXmlUrl is tried first, then xmlUrl, then the lowercase xmlurl. When
      // syncXmlUrl wins, the object is first built from it, and ReadFromOPML later overwrites url_
      // from xmlUrl or xmlurl if either is present.
      if (reader.MoveToAttribute("syncXmlUrl", Subscription.NG_OPML_URL))
      {
        subUrl = reader.Value;
        ReadCredentialsFromOPML(ref reader, out userName, out password, out domain, out credentialMode);
        sub = CreateSubscription(subUrl, credentialMode, userName, password, domain);
      }
      else if (reader.MoveToAttribute("xmlUrl"))
      {
        subUrl = reader.Value;
        ReadCredentialsFromOPML(ref reader, out userName, out password, out domain, out credentialMode);
        sub = CreateSubscription(subUrl, credentialMode, userName, password, domain);
      }
      else if (reader.MoveToAttribute("xmlurl"))
      {
        subUrl = reader.Value;
        ReadCredentialsFromOPML(ref reader, out userName, out password, out domain, out credentialMode);
        sub = CreateSubscription(subUrl,credentialMode, userName, password, domain);
      }
      else
      {
        return null;
      }

      // MoveToAttribute left the reader on an attribute. Moving back to the element lets
      // ReadFromOPML walk every attribute from the first.
      reader.MoveToElement();
      sub.ReadFromOPML(reader, readLastReadInfo);

      // The privacy decision is made here only when the outline had no ng:private attribute. A
      // recorded value from ReadFromOPML always wins. NNTP feeds and feeds using default network
      // credentials are never synchronized, and NORLAZA feeds always are. For custom credentials the
      // answer depends on whether the host is on a private network, which may mean a DNS lookup
      // while loading.
      if (!sub.isPrivateRecorded)
      {
        if (ConfigInfo.NORLAZASyncSubscriptions)
        {
          if (sub.IsNNTPSubscription())
            sub.isPrivate_ = true; //Native NNTP Not synchronized
          else if (sub.credentialMode_ == CredentialMode.Default)
            sub.isPrivate_ = true; //default network credentials, not synchronized
          else if (sub.credentialMode_ == CredentialMode.NORLAZA)
            sub.isPrivate_ = false; //NORLAZA, synchronized
          else
          {
            // private only if the host is on a private network
            sub.isPrivate_ = Subscription.SubscriptionIsPrivate(sub.url_);
          }
        }
        else
        {
          // When sync is turned off globally, every feed loaded this way is private.
          sub.isPrivate_ = true;
        }
      }
            
      return sub;
    }
    #region OPML_NS
		public static readonly string NG_OPML_URL = "http://garbebex.com/schema/opml";
		public static readonly string NG_OPML_NS_PREFIX = "ng";
    #endregion
    /// <summary>
    /// Matches attributes by the literal qualified names with the "ng" prefix. Missing attributes
    /// leave the user name, password and domain empty and the mode Custom. A non-empty
    /// ng:passwordenc is passed through NGUtils.DecryptString.
    /// </summary>
    public static void ReadCredentialsFromOPML
      (
      ref XmlNodeReader reader,
      out string userName,
      out string password,
      out string domain,
      out CredentialMode credentialMode)
    {
      userName = "";
      password = "";
      domain = "";
      string credential = "false";

      if (reader.MoveToAttribute("ng:useDefaultCredentials")) credential = reader.Value;
      if (reader.MoveToAttribute("ng:username")) userName = reader.Value;
      if (reader.MoveToAttribute("ng:passwordenc") && reader.Value != "") password = NGUtils.DecryptString(reader.Value);
      if (reader.MoveToAttribute("ng:domain")) domain = reader.Value;

      // "norlaza" yields NORLAZA only when no user name was given; with a user name it falls back
      // to Custom. ReadFromOPML later sets credentialMode_ again from the same namespaced
      // attribute, without checking the user name.
      if (credential.Equals("true"))
      {
        credentialMode = CredentialMode.Default;
      }
      else if (credential.Equals("norlaza") && userName == "")
      {
        credentialMode = CredentialMode.NORLAZA;
      }
      else
      {
        credentialMode = CredentialMode.Custom;
      }
    }

    #endregion
    #region Subscription Factory
    /// <summary>
    /// Creates a subscription with custom credentials and an empty user name, password and domain.
    /// </summary>
    public static Subscription CreateSubscription(string url)
    {
      return CreateSubscription(url, CredentialMode.Custom, "", "", "");
    }

    public static Subscription CreateSubscription(
      string url, 
      CredentialMode credentialMode, 
      string username, 
      string password, 
      string domain)
    {
      // The subclass is chosen only from the URL scheme. An unparsable URL throws from
      // IsNNTPSubscription before any object is made.
      if (IsNNTPSubscription(url))
        return new NNTPSubscription(url, credentialMode, username, password, domain);
      else
        return new RSSSubscription(url, credentialMode, username, password, domain);
    }
    #endregion

    #region Discover Stuff :: Discover(The Factory)
    //calling Discover actually gets back the subclass
    public static Subscription Discover(string url)
    {
      // Discover with custom credentials and no user name, password or domain.
      return Discover(url, CredentialMode.Custom, "", "", "");
    }

    public static Subscription Discover(
      string url, 
      CredentialMode credentialMode, 
      string username,
      string password, 
      string domain)
    {
      Subscription sub = CreateSubscription(url, credentialMode, username, password, domain);
      // ResolveSubscription does nothing in this class. A subclass may override it to complete the
      // object before it is returned.
      sub.ResolveSubscription();
      return sub;
    }
    #endregion

    #region OPML Stuff :: ReadFrom/WriteTo/GetOPMLNode
    /// <summary>
    /// Visits every attribute of the current element in document order. When both title and text
    /// are present, the later one sets the title.
    /// </summary>
    public void ReadFromOPML(XmlReader reader, bool readLastReadInfo)
    {
      bool hasAttribute = reader.MoveToFirstAttribute();

      while (hasAttribute == true)
      {
        if (reader.Name == "xmlurl" || reader.Name == "xmlUrl")
        {
          this.url = reader.Value;
        }
        else if (reader.Name == "title")
        {
          title_ = reader.Value.Trim();
        }
        else if (reader.Name == "text")
        {
          title_ = reader.Value.Trim();
        }
        else if (reader.Name == "htmlurl" || reader.Name == "htmlUrl")
        {
          link_ = reader.Value;
        }
        else if (reader.Name == "description")
        {
          description_ = reader.Value;
        }
        else if (reader.NamespaceURI == NG_OPML_URL)
        { //then read in our custom data
          // Attributes in the ng namespace are matched by local name, so any prefix bound to
          // NG_OPML_URL is accepted.
          if (reader.LocalName == "syncXmlUrl")
            syncXmlUrl_ = reader.Value;
          else if (reader.LocalName == "id")
            id_ = int.Parse(reader.Value);
          else if (reader.LocalName == "unseen")
          {
            // Boolean.Parse accepts only "true" or "false", ignoring case, and throws on anything
            // else. The same applies to unread.
            unseen_ = Boolean.Parse(reader.Value);
          }
          else if (reader.LocalName == "unread")
          {
            unread_ = Boolean.Parse(reader.Value);
          }
          else if (reader.LocalName == "folderName")
            folderName_ = reader.Value;
          // WriteToOPML writes folderID
          else if (reader.LocalName == "folderId" || reader.LocalName == "folderID")
          {
            // An empty folder ID leaves folderId_ unchanged. A non-numeric value throws from
            // Int32.Parse.
            if (reader.Value != "")
              folderId_ = Int32.Parse(reader.Value);
          }
          else if (reader.LocalName == "folderEID")
            this.LocalFolderEID = reader.Value;
          else if (reader.LocalName == "folderType")
            autoFolderName_ = reader.Value == "auto";
          else if (reader.LocalName == "useDefaultCredentials")
          {
            // Uses the same three-way mapping as GetCredentialModeString, so a value written by
            // WriteToOPML reads back as the same mode.
            string credential = reader.Value;
            if (credential.Equals("true"))
            {
              this.credentialMode_ = CredentialMode.Default;
            }
            else if (credential.Equals("norlaza"))
            {
              credentialMode_ = CredentialMode.NORLAZA;
            }
            else
            {
              credentialMode_ = CredentialMode.Custom;
            }
          }
          else if (reader.LocalName == "username")
            this.userName_ = reader.Value;
          else if (reader.LocalName == "passwordenc")
          {
            // An empty encrypted value clears the password. The plain password attribute that
            // follows is also accepted and overwrites whatever was read before it.
            string encrypted = reader.Value;
            if (encrypted.Length > 0)
              this.password_ = NGUtils.DecryptString(encrypted);
            else
              this.password_ = "";
          }
          else if (reader.LocalName == "password")
            this.password_ = reader.Value;
          else if (reader.LocalName == "domain")
            this.domain_ = reader.Value;
          else if (reader.LocalName == "useGuid")
            this.useGuid_ = System.Convert.ToBoolean(reader.Value);
          else if (reader.LocalName == "interval")
          {
            string s = reader.Value;

            // A bad interval value is not an error: it falls back to 0. The id attribute, by
            // contrast, throws from int.Parse.
            try
            {
              this.interval_ = int.Parse(s);
            }
            catch (Exception)
            {
              this.interval_ = 0;
            }
          }
          else if (reader.LocalName == "newsPage")
            this.includeInNewsPage_ = System.Convert.ToBoolean(reader.Value);
          else if (reader.LocalName == "renderTransform")
            this.RenderTransformPath = reader.Value;
          else if (reader.LocalName == "downloadAttachments")
            this.downloadAttachments_ = Convert.ToBoolean(reader.Value);
          else if (reader.LocalName == "token")
            this.syncToken_ = reader.Value;
          else if (reader.LocalName == "private")
          {
            // A recorded "false" still yields private when sync is off globally. Recording the
            // flag stops CreateFromOPML from recomputing it.
            this.isPrivate_ = Convert.ToBoolean(reader.Value) || !ConfigInfo.NORLAZASyncSubscriptions;
            this.isPrivateRecorded = true;
          }
          else
            HandleAttribute(reader, readLastReadInfo);
        }
        else //then we're probably subclassed and they want to read attributes
          HandleAttribute(reader, readLastReadInfo);

        // MoveToNextAttribute returns false after the last attribute, which ends the loop.
        hasAttribute = reader.MoveToNextAttribute();
      }

      // Leaves the reader back on the outline element for the caller.
      reader.MoveToElement();
    }

    /// <summary>
    /// Writes one outline element. The standard OPML attributes come first without a namespace.
    /// With writeNGTags false the result is plain OPML with no credentials or local settings.
    /// </summary>
    public void WriteToOPML(XmlWriter writer, bool writeNGTags)
    {
      writer.WriteStartElement("outline");
      writer.WriteAttributeString("title", this.title_);
      writer.WriteAttributeString("description", this.description_);
      writer.WriteAttributeString("xmlurl", this.url_);
      writer.WriteAttributeString("htmlurl", this.link_);

      if (writeNGTags)
      {
        // syncXmlUrl is written only when set, because CreateFromOPML prefers it over xmlurl
        // whenever it is present.
        if(syncXmlUrl_ != null && syncXmlUrl_ != "")
          writer.WriteAttributeString("syncXmlUrl", NG_OPML_URL, this.syncXmlUrl_);
        writer.WriteAttributeString("id", NG_OPML_URL, this.id_.ToString());
        writer.WriteAttributeString("folderName", NG_OPML_URL, this.folderName_);
        writer.WriteAttributeString("folderType", NG_OPML_URL, autoFolderName_ ? "auto" : "manual");
        writer.WriteAttributeString("useDefaultCredentials", NG_OPML_URL, GetCredentialModeString(this.credentialMode_));
        writer.WriteAttributeString("username", NG_OPML_URL, this.userName_);
        // The password goes out only through NGUtils.EncryptString. An empty password is written
        // as an empty attribute, which ReadFromOPML reads back as an empty password.
        writer.WriteAttributeString("passwordenc", NG_OPML_URL, this.password_.Length > 0 ? NGUtils.EncryptString(this.password_) : "");
        writer.WriteAttributeString("domain", NG_OPML_URL, this.domain_);
        writer.WriteAttributeString("useGuid", NG_OPML_URL, this.useGuid_.ToString());
        writer.WriteAttributeString("interval", NG_OPML_URL, this.interval_.ToString());
        writer.WriteAttributeString("newsPage", NG_OPML_URL, this.includeInNewsPage_.ToString());
        writer.WriteAttributeString("renderTransform", NG_OPML_URL, RenderTransformPath);
        writer.WriteAttributeString("downloadAttachments", NG_OPML_URL, this.downloadAttachments_.ToString());
        writer.WriteAttributeString("token", NG_OPML_URL, this.syncToken_);
        // Writing the privacy flag means a reload takes it as recorded, so CreateFromOPML does not
        // work it out again.
        writer.WriteAttributeString("private", NG_OPML_URL, this.isPrivate_.ToString());
        writer.WriteAttributeString("folderEID", NG_OPML_URL, this.LocalFolderEID);
        // Written as folderID with a capital D. ReadFromOPML accepts both spellings.
        writer.WriteAttributeString("folderID", NG_OPML_URL, Convert.ToString(this.FolderId));
          
        WriteOPMLAttributes(writer);
      }
      writer.WriteEndElement();
    }

    /// <summary>
    /// Builds an outline node in parentDoc with the same standard and ng attributes as WriteToOPML,
    /// except that id, downloadAttachments, folderEID and folderID are not written. The node is
    /// returned without being attached to the document.
    /// </summary>
    public XmlNode GetOPMLNode(XmlDocument parentDoc)
    {
      XmlNode subscriptionNode = parentDoc.CreateElement("outline");
      subscriptionNode.Attributes.Append(NewAttribute(parentDoc, "title", this.title_));
      subscriptionNode.Attributes.Append(NewAttribute(parentDoc, "description", this.description_));
      subscriptionNode.Attributes.Append(NewAttribute(parentDoc, "xmlurl", this.url_));
      subscriptionNode.Attributes.Append(NewAttribute(parentDoc, "htmlurl", this.link_));

      // As in WriteToOPML, syncXmlUrl only when it is set: CreateFromOPML takes it first.
      if(syncXmlUrl_ != null && syncXmlUrl_ != "")
        subscriptionNode.Attributes.Append(NewAttribute(parentDoc, "syncXmlUrl", NG_OPML_URL, this.syncXmlUrl_));
      subscriptionNode.Attributes.Append(NewAttribute(parentDoc, "folderName", NG_OPML_URL, this.folderName_));
      subscriptionNode.Attributes.Append(NewAttribute(parentDoc, "folderType", NG_OPML_URL, autoFolderName_ ? "auto" : "manual"));
      subscriptionNode.Attributes.Append(NewAttribute(parentDoc, "useDefaultCredentials", NG_OPML_URL, GetCredentialModeString(this.credentialMode_)));
      subscriptionNode.Attributes.Append(NewAttribute(parentDoc, "username", NG_OPML_URL, this.userName_));
      subscriptionNode.Attributes.Append(
        NewAttribute(parentDoc, "passwordenc", NG_OPML_URL, 
        this.password_.Length > 0 ? NGUtils.EncryptString(this.password_) : ""));
      subscriptionNode.Attributes.Append(NewAttribute(parentDoc, "domain", NG_OPML_URL, this.domain_));
      subscriptionNode.Attributes.Append(NewAttribute(parentDoc, "useGuid", NG_OPML_URL, this.useGuid_.ToString()));
      subscriptionNode.Attributes.Append(NewAttribute(parentDoc, "interval", NG_OPML_URL, this.interval_.ToString()));
      subscriptionNode.Attributes.Append(NewAttribute(parentDoc, "newsPage", NG_OPML_URL, this.includeInNewsPage_.ToString()));
      subscriptionNode.Attributes.Append(NewAttribute(parentDoc, "renderTransform", NG_OPML_URL, RenderTransformPath));
      subscriptionNode.Attributes.Append(NewAttribute(parentDoc, "token", NG_OPML_URL, this.syncToken_));
      subscriptionNode.Attributes.Append(NewAttribute(parentDoc, "private", NG_OPML_URL, this.isPrivate_.ToString()));      

      AppendOPMLAttributes(subscriptionNode);

      return subscriptionNode;
    }

    /// <summary>
    /// Creates an attribute in parentDoc's namespace-free scope and sets its value. The attribute
    /// is not attached to any element.
    /// </summary>
    protected XmlAttribute NewAttribute(XmlDocument parentDoc, string name, string val)
    {
      XmlAttribute a = parentDoc.CreateAttribute(name);
      a.Value = val;
      return a;
    }

    /// <summary>
    /// Creates a namespaced attribute. The prefix is chosen by the document when it is written out.
    /// </summary>
    protected XmlAttribute NewAttribute(XmlDocument parentDoc, string name, string nsUri, string val)
    {
      XmlAttribute a = parentDoc.CreateAttribute(name, nsUri);
      a.Value = val;
      return a;
    }

    #endregion
    #region Retrieve and Parse - When the subscription gets updated, this is the controlling function

    /// <summary>
    /// Returns the subscription to Idle and clears the error text. The other fields are left
    /// unchanged.
    /// </summary>
    public void Reset()
    {
      status_ = Subscription.State.Idle;
      errorMessage_ = "";
    }

    //empty by default, anything that needs to resolve things can overload
    protected virtual void ResolveSubscription()
    {
    }

    #region CredentialMode - represents what kind of credentials are to be used for this subscription
    /// <summary>
    /// Default uses the process's network credentials, NORLAZA uses the globally configured
    /// account, and Custom uses this subscription's own user name, password and domain.
    /// </summary>
    public enum CredentialMode { Default, NORLAZA, Custom };
    #endregion

    /// <summary>
    /// ParseIntoAggregateForm sets InvalidXml when loading or processing fails. RetrieveAndParse
    /// parses only in the Succeeded state.
    /// </summary>
    public enum State { Idle, Working, Succeeded, InvalidXml, Failed, Gone };

    /// <summary>
    /// A synchronized feed always uses the configured NORLAZA account, whatever its own mode. In
    /// Custom mode an empty user name gives null, and the domain is used only when it is non-empty.
    /// </summary>
    public ICredentials GetCredentials()
    {
      if (IsSynchronized)
      {
        return new NetworkCredential(ConfigInfo.NORLAZAUsername, ConfigInfo.NORLAZAPassword);
      }
      else
      {
        switch (credentialMode_)
        {
          case CredentialMode.Default:
            return CredentialCache.DefaultCredentials;
          case CredentialMode.NORLAZA:
            return new NetworkCredential(ConfigInfo.NORLAZAUsername, ConfigInfo.NORLAZAPassword);
          case CredentialMode.Custom:
          default:

            //no default network creds specified, we might need a custom username pw
            if (this.userName_.Length > 0)
            {
              if (this.domain_.Length > 0)
                return new NetworkCredential(this.userName_, this.password_, this.domain_);
              else
                return new NetworkCredential(this.userName_, this.password_);
            }
            // Custom mode with no user name falls through to the null return below, meaning no
            // credentials are supplied.
            break;
        }
      }
      return null;
    }

    /// <summary>
    /// With checkMD5 false the item loop is skipped. The call refreshes title, link, description
    /// and sync token from the channel and returns null.
    /// </summary>
    protected XmlDocument ParseAndPullInfo(Stream stream)
    {
      return ParseIntoAggregateForm(stream, true, false);
    }

    /// <summary>
    /// Marks the subscription InvalidXml with the given message. It always returns true.
    /// </summary>
    private bool ParseIntoAggregateFormError(string message)
    {
      this.status_ = Subscription.State.InvalidXml;
      this.errorMessage_ = message;
      return true;
    }

    public void WriteSubscriptionError(ref XmlTextWriter writer)
    {
      writer.WriteStartElement("Subscription");
      writer.WriteStartElement("channel");
      writer.WriteStartElement("title");
      writer.WriteString(GarbeBex.Syndication.StringUtils.SanitizeMarkup(title_));
      writer.WriteEndElement();
      writer.WriteStartElement("link");
      writer.WriteString(GarbeBex.Syndication.StringUtils.SanitizeMarkup(link_));
      writer.WriteEndElement();

      writer.WriteStartElement("description");
      writer.WriteString(GarbeBex.Syndication.StringUtils.SanitizeMarkup(description_));
      writer.WriteEndElement();

      writer.WriteStartElement("errors");
      writer.WriteString(errorMessage_);
      writer.WriteEndElement();

      writer.WriteEndElement(); //channel
      writer.WriteEndElement(); //Subscription
    }

    /// <summary>
    /// Takes only the fields the server owns: title, URLs, folder ID, read state and ID.
    /// Credentials, folder name, interval and the other local settings stay as they were. A blank
    /// title from the server keeps the old one, and a warning is logged.
    /// </summary>
    public void CopyServerProperties(Subscription newSub)
    {
      if (!newSub.title_.Equals(""))
      {
        this.title_ = newSub.title_.Trim();
      }
      else
      {
        Logger.Log(Logger.Level.WARN, "Subscription.CopyServerProperties - Subscription info from the server has a blank title.  Leaving old title ('{0}')", this.title_);
      }
      this.url_ = newSub.url_;
      this.link_ = newSub.link_;
      
      this.syncXmlUrl_ = newSub.syncXmlUrl_;
      this.folderId_ = newSub.folderId_;
      this.unseen_ = newSub.unseen_;
      this.unread_ = newSub.unread_;
      this.id_ = newSub.id_;
    }

    /// <summary>
    /// Lets subclasses set the state during Go. The public status setter does the same.
    /// </summary>
    protected void SetStatus(State newValue)
    {
      this.status_ = newValue;
    }
    
    /// <summary>
    /// Loads the feed into an RssDocument, copies its channel fields into this object, and builds a
    /// document holding only the items that pass the newness test. The result is null when checkMD5
    /// is false or when no item passes.
    /// </summary>
    private XmlDocument ParseIntoAggregateForm(Stream stream, bool showOldItems, bool checkMD5)
    {
      // PrepareParse runs before loading. FinishParse runs in the finally block of the item stage,
      // so a failed Load gets PrepareParse without FinishParse.
      this.PrepareParse(checkMD5);

      int numItemsInFeed = 0;
      RssDocument doc = new RssDocument();
      try
      {
        // A load failure sets InvalidXml and the exception's message, then rethrows to the caller.
        doc.Load(stream);
      }
      catch (Exception e)
      {
        this.status_ = State.InvalidXml;
        this.errorMessage_ = e.Message;
        throw;
      }

      RssChannelInfo channel = doc.Channel;

      // The title is replaced even when the channel has none: a null channel title leaves title_
      // null. A non-null title is trimmed and then HTML-decoded.
      this.title_ = channel.Title;
      if (this.title_ != null)
      { 
        this.title_ = this.title_.Trim();
        this.title_ = System.Web.HttpUtility.HtmlDecode(this.title_);
      }

      this.link_ = channel.Link;
      this.description_ = channel.Description;
      // The channel's errors entry is set to the current error message before any channel node is
      // built from it.
      channel["errors"] = errorMessage_;
      // Taking the token from every parsed feed keeps SyncUrl current for the next request.
      this.syncToken_ = channel.Token;
      
      string channelMd5 = channel.Comments;

      RssItemInfo[] items = channel.Items;
      // The aggregate document is created only on the first item that passes. haveChanges records
      // that the channel node has already been added.
      bool haveChanges = false;
      XmlDocument aggregateSubscription = null;
      try
      {
        int newItems = 0;
        if (checkMD5)
        {
          if (Logger.IsDebugEnabled)
            Logger.Debug("NG: processing {0} items", items.Length);

          foreach (RssItemInfo item in items)
          {
            numItemsInFeed++;
            // When old items are wanted and the feed is not private, every item is kept without
            // asking IsItemNew. Otherwise IsItemNew decides, and the base version accepts all
            // items.
            bool isNew = (showOldItems && !this.IsPrivate) || this.IsItemNew(item);// check to see if the item is new...

            //if the item is new (or if we are downloading a private feed)
            if (isNew)
            {
              // Counts the items that passed; numItemsInFeed counts every item visited, and that
              // count is what FinishParse receives.
              newItems++;

              //create the parent document/node if it doesn't exist yet
              if (!haveChanges)
              {
                // The channel node becomes the document element, and each item that passes is
                // appended under it.
                aggregateSubscription = new XmlDocument();
                XmlNode channelNode = channel.GetChannelNode(aggregateSubscription);
                aggregateSubscription.AppendChild(channelNode);
                haveChanges = true; //mark that there is something available to update
              }
              
              //create the new node for the item and append it to the tree
              XmlNode newItem = item.GetItemNode(aggregateSubscription);
              aggregateSubscription.DocumentElement.AppendChild(newItem);
            }
          }
        }
      }
      catch (Exception e)
      {
        // Records InvalidXml with the message before rethrowing. FinishParse still runs.
        this.ParseIntoAggregateFormError(e.Message);
        throw;
      }
      finally
      {
        this.FinishParse(checkMD5, numItemsInFeed);
      }
      return aggregateSubscription;
    }

    /// <summary>
    /// Called once at the start of every parse with the same checkMD5 flag. It does nothing in this
    /// class.
    /// </summary>
    protected virtual void PrepareParse(bool checkMD5)
    {
    }

    /// <summary>
    /// Gets the number of items visited, which stays 0 when checkMD5 is false.
    /// </summary>
    protected virtual void FinishParse(bool checkMD5, int numItemsInFeed)
    {
    }

    /// <summary>
    /// The base version treats every item as new.
    /// </summary>
    protected virtual bool IsItemNew(RssItemInfo item)
    {
      return true;
    }

    /// <summary>
    /// Returns the aggregate document of items to show, or null when the fetch did not succeed,
    /// there was no stream, or nothing passed the filter. Parse exceptions reach the caller.
    /// </summary>
    public XmlDocument RetrieveAndParse(DateTime retrieveTime, bool showOldItems, bool forceDownload, bool checkMD5, object lockObj,bool updateRetrieveTime)
    {
      // With updateRetrieveTime false, LastChecked keeps its earlier value even though the feed is
      // fetched.
      if (updateRetrieveTime==true){
			LastChecked = retrieveTime;
		}
      // ShowReadItems is set before Go runs.
      ShowReadItems = showOldItems;

      // The using block disposes the stream on every path, including when parsing throws.
      using (Stream feedStream = Go(true, forceDownload))
      {
        //is it a feed?
        if (this.status == State.Succeeded && feedStream != null)
        {
          XmlDocument doc = null;

          // Parsing under the caller's lock object makes concurrent parses that share that object
          // run one at a time. A null lock object throws ArgumentNullException.
          lock (lockObj)
          {
            doc = ParseIntoAggregateForm(feedStream, showOldItems, checkMD5); //null when there is nothing new to show
          }
          return doc;
        }
		  
      }
      // Reached when Go left a state other than Succeeded or returned no stream.
      return null;
    }
    #endregion
    #region Privacy Checking
    /// <summary>
    /// Decides privacy from the host. A dotted-quad address is tested directly; a host without a
    /// dot is private; any other host is resolved through DNS. Failures to parse or resolve are
    /// logged and count as not private.
    /// </summary>
    public static bool SubscriptionIsPrivate(string url)
    {
      bool isPrivate = false;
      try
      {
        Uri uri = new Uri(url);
        // Each segment accepts only 0 to 255, so the captured octets always fit Byte.Parse.
        string segment = "([01]?\\d\\d?|2[0-4]\\d|25[0-5])";

        Regex ipVerifier = new Regex(segment + "\\." + segment + "\\." + segment + "\\." + segment);
        // Only the first two captured octets are used for the range test.
        Match match = ipVerifier.Match(uri.Host);
        if (match.Success)
        {
          //it's already an IP, don't need to do a DNS lookup to check
          byte octet1 = Byte.Parse(match.Groups[1].Value);
          byte octet2 = Byte.Parse(match.Groups[2].Value);

          isPrivate = IsPrivateNetwork(octet1, octet2);

          if (
            (uri.Host == IPAddress.Loopback.ToString()) ||
            (uri.Host == IPAddress.Broadcast.ToString()) ||
            (uri.Host == IPAddress.Any.ToString()))
          {
            isPrivate = true;
          }
        }
        else if (uri.Host.IndexOf(".") == -1)
        {
          // A dotless name such as "intranet" is taken to be a local host and is private without a
          // DNS lookup.
          isPrivate = true;
        }
        else
        {
          // This lookup blocks, and it can run while OPML is being loaded, through CreateFromOPML.
          IPHostEntry entry = Dns.GetHostByName(uri.Host);

          foreach (IPAddress address in entry.AddressList)
          {
            // IPAddress.Address holds an IPv4 address with its first octet in the low byte, so
            // masking and shifting by 8 give octets one and two.
            byte octet1 = (byte)(address.Address & 0xFF);
            byte octet2 = (byte)((address.Address >> 8) & 0xFF);

            // Each address in the list overwrites the result, so the value returned reflects the
            // last address examined.
            isPrivate = IsPrivateNetwork(octet1, octet2);

            if (
              (address == IPAddress.Loopback) ||
              (address == IPAddress.Broadcast) ||
              (address == IPAddress.Any))
            {
              isPrivate = true;
            }
          }
        }
      }
      catch (SocketException e)
      {
        Logger.Log(Logger.Level.WARN, "Error resolving host {0} : {1} ({2})", url, e.Message, e.ErrorCode);
        // this happens a lot - we don't know if someone is trying to
        // hook us up to a rogue site or if it's a broken subscription
        // in either case, it's not private....
      }
      catch (Exception)
      {
        // Any other failure, for example a URL that Uri cannot parse, is logged at DEBUG level and
        // leaves the result false.
        Logger.Log(Logger.Level.DEBUG, "Error parsing URL {0}", url);
      }

      return isPrivate;
    }

    /// <summary>
    /// The 172 test masks out the low four bits: for 172.20, 20 &amp; 0xF0 is 16, a match; for
    /// 172.32, 32 &amp; 0xF0 is 32, no match.
    /// </summary>
    static bool IsPrivateNetwork(byte b1, byte b2)
    {
      // Only the first two octets are examined. 10.x.x.x, 172.16.x.x to 172.31.x.x and
      // 192.168.x.x match.
      return (b1 == 10 || (b1 == 172 && ((b2 & 0xF0) == 16)) || (b1 == 192 && b2 == 168));
    }
    #endregion
  }
}
