using System;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Collections;
using System.Runtime.InteropServices;


namespace GarbeBex {
	/// <summary>
	/// This is the base class for containing one xml variable that needs to be serialized.
	/// </summary>
	public class SerialXmlVar {
		 protected string path_;
		
		public SerialXmlVar( string path ) {
			path_ = path;
		}

		public virtual void Write( XmlNode root ){ }
		public virtual void Read( XmlNode root ) { }
	}

	/// <summary>
	/// This class is a string xml variable that needs to be serialized.
	/// For example:
	/// <path_to_node_just_above>
	///		<name>value</name>
	/// </path_to_node_just_above>
	/// </summary>
	class StringSerialXmlVar : SerialXmlVar {

		private string value_;
		private string default_;

		public StringSerialXmlVar( string path, string defaultValue ) : 
				base( path ) {
			value_    = defaultValue;
			default_  = defaultValue;
		}

		public override void Write( XmlNode root ) {

			// start at the root node
			XmlNode nextParent = root;
			XmlDocument doc = (root.OwnerDocument == null ?
				(XmlDocument)root : root.OwnerDocument);

			string[] nodeNames = path_.Split('/');
			foreach ( string nodeName in nodeNames ) {
				if ( "" != nodeName ) {
					// see if the node already exists
					XmlNode node = nextParent.SelectSingleNode(nodeName);
					if ( null == node ) {
						node = doc.CreateElement(nodeName);
						nextParent.AppendChild(node);				
					}
					nextParent = node;
				}
			}

			// now write out the new value
			nextParent.InnerText = value_;
		}

		public override void Read( XmlNode root ) {
			// go directly to the node in question
			try {
				XmlNode node = root.SelectSingleNode(path_);
				value_ = null == node ? default_ : node.InnerText;
				
			} catch ( Exception ) {
				value_ = default_;
			}
		}

		public override string ToString() {
			return value_;
		}

		public string Value {
			get { return value_; }
			set { value_ = value; }
		}

	}


	/// <summary>
	/// This class is an integer xml variable that needs to be serialized.
	/// For example:
	/// <path_to_node_just_above>
	///		<name>value</name>
	/// </path_to_node_just_above>
	/// Note that this class will test to make sure it is actually an integer.
	/// </summary>
	class IntSerialXmlVar : SerialXmlVar {

		private StringSerialXmlVar stringImpl_;
		private int value_;
		private int default_;

		public IntSerialXmlVar( string path, int defaultValue ) :
				base( path ) {
			stringImpl_ = new StringSerialXmlVar( path, defaultValue.ToString() );
			value_      = defaultValue;
			default_    = defaultValue;
		}

		public override void Write( XmlNode root ) {
			
			stringImpl_.Value = value_.ToString();
			stringImpl_.Write( root );
		}

		public override void Read( XmlNode root ) {
			stringImpl_.Read( root );
			if ( !int.TryParse( stringImpl_.Value, out value_ ) )
				value_ = default_;
		}

		public int Value {
			get { return value_; }
			set { value_ = value; }
		}

 	}

	class BoolSerialXmlVar : SerialXmlVar {
		private StringSerialXmlVar stringImpl_;
		private bool value_;

		public BoolSerialXmlVar( string path, bool defaultValue ) : 
				base( path ) {
			stringImpl_ = new StringSerialXmlVar( path, defaultValue.ToString() );
			value_      = defaultValue;
		}
		
		public override void Write( XmlNode root ) {
			stringImpl_.Value = value_.ToString().ToLower();
			stringImpl_.Write( root );
		}

		public override void Read( XmlNode root ) {
			stringImpl_.Read( root );
			value_ = "true" == stringImpl_.Value || "True" == stringImpl_.Value;
		}

		public bool Value {
			get { return value_; }
			set { value_ = value; }
		}
	}

	/// <summary>
	/// This class is a container for serializable Xml Variables
	/// (xml variables that are marked Serializable in c#).
	/// 
	/// Serializable variables require that each variable have a path and
	/// a default value of the variable.  The assumption is the Read operation
	/// happens once when the program first starts up, and the Write operation
	/// can be executed anytime the variable's value changes.
	/// 
	/// Note that for the purposes of the program the variables don't actually
	/// need to be written out every time they change.  However if you don't
	/// write out when the variable is changed, make sure you write out every
	/// variable in a container the same time.  Yoiu don't want to get into
	/// situations where one variable's value IS changed and hundreds of variables'
	/// values are NOT changed.  In this case you can't be 100% sure of your 
	/// application state.
	/// </summary>
	class SerializeContainer {

		private ArrayList vars_;

		/// <summary>
		/// Standard C# constructor
		/// </summary>
		public SerializeContainer() {
			vars_ = new ArrayList();
		}

		/// <summary>
		/// Adds a serializable variable to the list of serializable
		/// variables.
		/// </summary>
		/// <param name="var">A serializable variable</param>
		public void Add( SerialXmlVar var ) {
			vars_.Add( var );
		}

		/// <summary>
		/// For each of the serializable variables it
		/// writes them out into the serialize xml file.
		/// </summary>
		/// <param name="filename">The XML file that stores the serializable variables.</param>
		public void Write( string filename ) {
			XmlDocument doc = new XmlDocument();
			doc.Load(filename);
			foreach( SerialXmlVar var in vars_ ) {
				var.Write( doc );
			}
			doc.Save(filename);
		}

		/// <summary>
		/// For each of the serializable variables it
		/// reads them from the serialize xml file.
		/// </summary>
		/// <param name="filename">The XML file that stores the serializable variables.</param>
		public void Read( string filename ) {
			XmlDocument doc = new XmlDocument();
			doc.Load(filename);
			foreach( SerialXmlVar var in vars_ ){
				var.Read( doc );
			}
		}
	}

	/// <summary>
	/// This is a serialize strings imlementation of an attribute.  Basically we added a new
	/// feature to the language called an attribute (they all start with a [,  don't get peeved,
	/// you will find this out soon enough).
	/// So when you mark a variable to be serialized you also need to mark what part of the xml
	/// document will store this variable's value.
	/// For example:
	/// [ XmlStringSerialize("configuration/count", "5") ]
	/// private string count = "";
	/// 
	/// The "configuration/count" is the path in the xml document the count variable will be
	/// stored.  Where the conversion is such that configuration maps to the root document node,
	/// / maps to a directory/node separator, and count maps to its own node.
	/// 
	/// The "5" is the default value of the count variable.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class XmlStringSerialize : System.Attribute {
    
		private string path_;
		private string defaultValue_;
		public XmlStringSerialize( string path, string defaultValue ) {
			path_ = path; defaultValue_ = defaultValue;
		}
		public string DefaultValue { get { return defaultValue_; } }
		public string Path  { get { return path_; } }
	}

	/// <summary>
	/// This is a serialize integer imlementation of an attribute.  Basically we added a new
	/// feature to the language called an attribute (they all start with a [,  don't get peeved,
	/// you will find this out soon enough).
	/// So when you mark a variable to be serialized you also need to mark what part of the xml
	/// document will store this variable's value.
	/// For example:
	/// [ XmlIntSerialize("configuration/count", 5) ]
	/// private int count = 0;
	/// 
	/// The "configuration/count" is the path in the xml document the count variable will be
	/// stored.  Where the conversion is such that configuration maps to the root document node,
	/// / maps to a directory/node separator, and count maps to its own node.
	/// 
	/// The "5" is the default value of the count variable.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class XmlIntSerialize : System.Attribute {
    
		private string path_;
		private int defaultValue_;
		public XmlIntSerialize( string path, int defaultValue ) {
			path_ = path; defaultValue_ = defaultValue;
		}
		public int DefaultValue { get { return defaultValue_; } }
		public string Path  { get { return path_; } }
	}

	/// <summary>
	/// This is a serialize boolean imlementation of an attribute.  Basically we added a new
	/// feature to the language called an attribute (they all start with a [,  don't get peeved,
	/// you will find this out soon enough).
	/// So when you mark a variable to be serialized you also need to mark what part of the xml
	/// document will store this variable's value.
	/// For example:
	/// [ XmlBoolSerialize("configuration/is_loaded", false) ]
	/// private bool is_loaded = false;
	/// 
	/// The "configuration/is_loaded" is the path in the xml document the is_loaded variable 
	/// will be stored.  Where the conversion is such that configuration maps to the root 
	/// document node, / maps to a directory/node separator, and is_loaded maps to its own node.
	/// 
	/// The "false" is the default value of the is_loaded variable.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class XmlBoolSerialize : System.Attribute {
    
		private string path_;
		private bool defaultValue_;
		public XmlBoolSerialize( string path, bool defaultValue ) {
			path_ = path; defaultValue_ = defaultValue;
		}
		public bool DefaultValue { get { return defaultValue_; } }
		public string Path  { get { return path_; } }
	}


	/// <summary>
	/// Better late then never.  The actual class that performs serialization based on the above
	/// attributes.  Write() and Read() are the two operations you need to use when you are at a
	/// point you want to serialize.
	/// </summary>
	public class SerializeByAttributes {
		private static SerialXmlVar WriteIfSerialized( object objectToSerialize, FieldInfo info ) {
			SerialXmlVar ret = null;
			// all possible serializable attributes
			foreach( object o in info.GetCustomAttributes(true) ){
				if ( o is XmlStringSerialize ) {
					// get the data
					XmlStringSerialize sa = (XmlStringSerialize)o;
					// setup serializable storage
					StringSerialXmlVar var =
						new StringSerialXmlVar( sa.Path, sa.DefaultValue );
					var.Value = info.GetValue(objectToSerialize) as string;
					ret = var;
				}
				if ( o is XmlIntSerialize ) {
					// get the data
					XmlIntSerialize ia = (XmlIntSerialize)o;
					// setup serializable storage
					IntSerialXmlVar var =
						new IntSerialXmlVar( ia.Path, ia.DefaultValue );
					var.Value = (int) info.GetValue(objectToSerialize);
					ret = var;
				}
				if ( o is XmlBoolSerialize ) {
					// get the data
					XmlBoolSerialize ba = (XmlBoolSerialize)o;
					// setup serializable storage
					BoolSerialXmlVar var =
						new BoolSerialXmlVar( ba.Path, ba.DefaultValue );
					var.Value = (bool) info.GetValue(objectToSerialize);
					ret = var;
				}
			}
			return ret;
		}

		public static void Write( object objectToSerialize, string filename ) {
			// create the container
			SerializeContainer container = new SerializeContainer();

			// serialize everything that needs to be
			foreach ( FieldInfo info in
				objectToSerialize.GetType().GetFields( BindingFlags.NonPublic | 
													   BindingFlags.Instance |
													   BindingFlags.Public   |
													   BindingFlags.Static
													   ) ) {
				SerialXmlVar xmlVar = WriteIfSerialized( objectToSerialize, info );
				if ( null != xmlVar ) {
					container.Add( xmlVar );
				}
			}

			// write out container
			container.Write( filename );
		}
		
		// fieldInfo, xml serial var
		public static void Read( object objectToSerialize, string filename ) {
			// create the container
			SerializeContainer container = new SerializeContainer();

			// a map between field info and serialize storage
			Hashtable fieldInfoToStorage = new Hashtable();

			// serialize everything that needs to be
			foreach ( FieldInfo info in
				objectToSerialize.GetType().GetFields( BindingFlags.NonPublic | 
													   BindingFlags.Instance |
													   BindingFlags.Public   |
													   BindingFlags.Static
													   ) ) {
				SerialXmlVar xmlVar = WriteIfSerialized( objectToSerialize, info );
				if ( null != xmlVar ) {
					container.Add( xmlVar );
					fieldInfoToStorage.Add( info, xmlVar ); // add to field tracking
				}
			}

			// read it in from xml file
			container.Read( filename );

			// loop through and store in the class
			foreach ( FieldInfo info in fieldInfoToStorage.Keys ) {
				if ( fieldInfoToStorage[info] is StringSerialXmlVar ) {
					StringSerialXmlVar var = (StringSerialXmlVar)fieldInfoToStorage[info];
					info.SetValue(objectToSerialize, var.Value);
				} else if ( fieldInfoToStorage[info] is IntSerialXmlVar ) {
					IntSerialXmlVar var = (IntSerialXmlVar)fieldInfoToStorage[info];
					info.SetValue(objectToSerialize, var.Value);
				} else if ( fieldInfoToStorage[info] is BoolSerialXmlVar ) {
					BoolSerialXmlVar var = (BoolSerialXmlVar)fieldInfoToStorage[info];
					info.SetValue(objectToSerialize, var.Value);
				}
			}
		}
	}
}
