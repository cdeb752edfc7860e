/*
 * Activation wraps a generated activation web-service proxy and records the service's answer in
 * ConfigInfo. Each constructor points the proxy at the configured base URL, keeps the proxy's own
 * path and query, and sets the credentials. The static CheckActivation methods create an instance
 * and call TestActivation synchronously with the machine name and product name. They dispose the
 * instance before ParseActivationString reads the XML reply. CheckActivationAsync uses the
 * Begin/End pair instead, logs its failures rather than throwing, and raises Activated when it
 * succeeds.
 */
using System;
using System.Windows.Forms;
using System.Web.Services.Protocols;
using System.Net;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Globalization;
using GarbeBex.Util;

namespace GarbeBex.Activation
{
	public class Activation : System.IDisposable
	{
        GarbeBex.ActivationService.Activation actSvc;

        public Activation()
        {
            actSvc = new GarbeBex.ActivationService.Activation();
            Uri tmpUri = new Uri( actSvc.Url );
            // Trimming trailing slashes from the base stops a doubled slash, because PathAndQuery
            // always starts with "/". For example, a base ending in "/" plus
            // "/svc/Activation.asmx" yields a single slash between them.
            actSvc.Url = ConfigInfo.NORLAZABaseURL.TrimEnd( '/' ) + tmpUri.PathAndQuery;
            actSvc.Credentials = new NetworkCredential(ConfigInfo.NORLAZAUsername, ConfigInfo.NORLAZAPassword);
        }

        public Activation( string userName, string passWord )
        {
            actSvc = new GarbeBex.ActivationService.Activation();
            Uri tmpUri = new Uri( actSvc.Url );
            actSvc.Url = ConfigInfo.NORLAZABaseURL.TrimEnd( '/' ) + tmpUri.PathAndQuery;
            actSvc.Credentials = new NetworkCredential( userName, passWord );
        }

        public void Dispose()
        {
            if ( actSvc != null )
                actSvc.Dispose();
        }

        public static void CheckActivation()
        {
            string activationString = String.Empty;

            try
            {
                using( Activation act = new Activation() )
                {
                    activationString = act.CheckActivationSync();
                }
            }
            catch ( Exception ex )
            {
                // Only an exception whose message is exactly "Account Expired" counts as expiry.
                // In that case the expiration date is set to the current time in invariant format,
                // and the method returns without rethrowing or parsing. Any other error is logged
                // and rethrown.
                if ( ex.Message == "Account Expired") 
                {
                    ConfigInfo.ExpirationDate = DateTime.Now.ToString(DateTimeFormatInfo.InvariantInfo);
                    return;
                }
                Logger.Log( Logger.Level.WARN, "Unable to connect to activation service", ex );

                throw;
            }

            try
            {
                ParseActivationString( activationString );               
            }
            catch ( Exception exy )
            {
                Logger.Log( Logger.Level.WARN, "Error parsing or verifying activation service response", exy );
                throw;
            }
     
        }

        /// <summary>
        /// Unlike the parameterless overload, this one has no "Account Expired" case, so every
        /// connection error is logged and rethrown.
        /// </summary>
        public static void CheckActivation( string uName, string pWord )
        {
            string activationString = String.Empty;

            try
            {
                using( Activation act = new Activation(uName, pWord) )
                {
                    activationString = act.CheckActivationSync();
                }
            }
            catch ( Exception ex )
            {
                Logger.Log( Logger.Level.WARN, "Unable to connect to activation service", ex );

                throw;
            }

            try
            {
                ParseActivationString( activationString );               
            }
            catch ( Exception exy )
            {
                Logger.Log( Logger.Level.WARN, "Error parsing or verifying activation service response", exy );
                throw;
            }
     
        }

        public static void ParseActivationString( string activationString ) 
        {
            StringReader sr = new StringReader( activationString );
            XmlTextReader reader = new XmlTextReader( sr );
            // With the resolver cleared, the reader does not fetch external resources named in the
            // document.
            reader.XmlResolver = null;

            string expDate = "";
            string svrDate = "";
            string sig = "";

            // An element that never appears leaves its value as "" and still overwrites the stored
            // ConfigInfo value below. If an element is repeated, the last occurrence wins.
            while ( reader.Read() ) 
            {
                if ( reader.NodeType == XmlNodeType.Element ) 
                {
                    if ( reader.Name == "svrdate" ) 
                    {
                        svrDate = reader.ReadString();
                    } 
                    else if ( reader.Name == "expdate" ) 
                    {
                        expDate = reader.ReadString();
                    }
                    else if ( reader.Name == "dsig" ) 
                    {
                        sig = reader.ReadString();
                    }
                }
            }

            ConfigInfo.LicenseKey = sig;
            ConfigInfo.ExpirationDate = expDate;
            ConfigInfo.LastCheckDate = svrDate;
        }

	    public string CheckActivationSync() 
		{
		    return actSvc.TestActivation( System.Environment.MachineName, GetProductName() );
		}

        public void CheckActivationAsync() 
        {
            // The instance itself is passed as the async state, and its result arrives in
            // OnTestActivationComplete.
            IAsyncResult result = actSvc.BeginTestActivation( System.Environment.MachineName,
                                                              GetProductName(),
                                                              new AsyncCallback(OnTestActivationComplete),
                                                              this );
            if ( result.CompletedSynchronously ) 
            {
                OnTestActivationComplete( result );
            }
        }

        public static string GetProductName()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), true);
            string title = ((AssemblyProductAttribute)attributes[0]).Product + " " + assembly.GetName().Version.ToString();

            return title;
        }
        
		private void OnTestActivationComplete( IAsyncResult ar ) 
		{
		    // Exceptions are logged and swallowed here, so Activated fires only when both
		    // EndTestActivation and the parse succeed.
		    try 
			{
				string response = actSvc.EndTestActivation( ar );
				
				ParseActivationString( response );

				if ( Activated != null )
				    Activated( this, EventArgs.Empty );
			}
			catch ( Exception ex ) 
			{
				Logger.Log( Logger.Level.WARN, "Error parsing or verifying activation service response", ex );
			}

		}

		/// <summary>
		/// Only the asynchronous path raises this event, and the synchronous CheckActivation
		/// methods never do.
		/// </summary>
		public event EventHandler Activated;
	}
}
