/*
 * Keeps two sets of feed-to-Outlook column mappings: a shared set read from ColMapping.xml beside
 * the assembly, and a private set read from the same file name in the user's app-data folder. Only
 * the private set is written back. LoadMappings and ImportMappings parse the XML into
 * ParsingNamespace and PostItemCustomFieldInternal objects, skipping entries already present by
 * value equality. The Add and Delete methods edit only the private lists, and SaveMappings or
 * ExportMappings write those lists in the same element layout the loaders query. Column types pass
 * through the XML as the localized strings that StringFromType and TypeFromString convert. The Get
 * methods return new arrays with shared entries first.
 */
using System;
using System.Collections;
using System.Xml;

using Microsoft.Office.Interop.Outlook;
using GarbeBex.Util;

// Stores the information about column->field mappings.
// Used by Outlook to determine what values to pull from the feed.
namespace GarbeBex
{
	#region ColMappingInfo
	/// <summary>
	/// Holds the four mapping lists for one session; nothing is loaded until LoadMappings or
	/// ImportMappings is called, so a fresh instance returns empty arrays from every getter.
	/// </summary>
	public class ColMappingInfo : GlobalizedObject
	{
		#region Fields

		/// <summary>
		/// Namespaces from the assembly-folder file; filled only by LoadMappings and never saved
		/// back.
		/// </summary>
		private ArrayList sharedNamespaces = new ArrayList();
		/// <summary>
		/// Namespaces from the user file, from imports and from AddNamespace; these are the only
		/// namespaces SaveMappings writes.
		/// </summary>
		private ArrayList privateNamespaces = new ArrayList();

		/// <summary>
		/// Column mappings split the same way as the namespaces: shared entries are only read here,
		/// while private ones are edited and saved.
		/// </summary>
		private ArrayList sharedColumns = new ArrayList();
		private ArrayList privateColumns = new ArrayList();

		#endregion

		#region Construction
		public ColMappingInfo()
		{
		}
		#endregion

		#region Public Methods
        //load mappings from both Xml files
		public void LoadMappings()
		{
            // Any exception escaping the steps below ends loading without notice, leaving each
            // list with whatever had already been added to it.
            try
            {
                XmlDocument sharedMappings = new XmlDocument();
                string path = NGUtils.GetAssemblyDir() + "ColMapping.xml";
                // A missing file is not treated as an error; the document stays empty and the
                // loaders below find no nodes in it.
                if (System.IO.File.Exists(path))
                {
                    try
                    {
                        sharedMappings.Load(path);
                    }
                    catch (Exception ex)
                    {
                        // A parse failure is logged and processing goes on, so a broken shared
                        // file does not stop the private file from loading.
                        Logger.Warn("ColMappingInfo.LoadMappings: Exception loading column mappings from '{0}'", ex, path);
                    }
                }

                // The lists are not cleared first, so calling LoadMappings again only adds entries
                // that are not already present by value.
                LoadNamespacesForColMapping(sharedMappings, sharedNamespaces);

                string privPath = NGUtils.GetUserAppDataPath() + "ColMapping.xml";
                XmlDocument privMappings = new XmlDocument();
                if (System.IO.File.Exists(privPath))
                {
                    try
                    {
                        privMappings.Load(privPath);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("ColMappingInfo.LoadMappings: Exception loading private column mappings from '{0}'", ex, privPath);
                    }
                }

                LoadNamespacesForColMapping(privMappings, privateNamespaces);

                LoadColumnsForColMapping(sharedMappings, sharedColumns);
                LoadColumnsForColMapping(privMappings, privateColumns);
            }
            catch (Exception)
            {
            }
		}
        //import set of mappings from a given file
        public void ImportMappings(string path)
        {
            XmlDocument mappings = new XmlDocument();
            if (System.IO.File.Exists(path))
            {
                try
                {
                    mappings.Load(path);
                }
                catch (Exception ex)
                {
                    Logger.Warn("ColMappingInfo.ImportMappings: Exception loading private column mappings from '{0}'", ex, path);
                }
            }

            // Imported entries are merged into the private lists, so they are written by the next
            // SaveMappings; duplicates are checked only against private entries, not shared ones.
            LoadNamespacesForColMapping(mappings, privateNamespaces);
            LoadColumnsForColMapping(mappings, privateColumns);
        }
        //save mappings to the Xml file
		public void SaveMappings()
		{
			// This is the same user file that LoadMappings reads as the private set, so saving and
			// then loading brings back the private entries.
			string path = NGUtils.GetUserAppDataPath() + "ColMapping.xml";

			SaveMappings(path);
		}
        //export set of mappings to a given file
        public void ExportMappings(string path)
        {
            // Writes the same private lists as SaveMappings, only to a path the caller chooses;
            // shared entries are never exported.
            SaveMappings(path);
        }
        //serializes the NS and custom field mapping list to given path
        protected void SaveMappings(string path)
        {
            // The simplest thing to do seemed to be to write the Xml manually.
            XmlTextWriter writer = new XmlTextWriter(path, System.Text.Encoding.UTF8);
            // ColumnMappings is opened first and closed last so the file has the single root that
            // the loaders query with paths starting /ColumnMappings.
            writer.WriteStartElement("ColumnMappings");

            // Write out names spaces.
            writer.WriteStartElement("Namespaces");

            foreach (ParsingNamespace pNS in privateNamespaces)
            {
                writer.WriteStartElement("Namespace");

                writer.WriteAttributeString("prefix", pNS.Prefix);
                // The URI is stored as element text and the prefix as an attribute, matching how
                // LoadNamespacesForColMapping reads the prefix attribute and the InnerText.
                writer.WriteString(pNS.NamespaceURI);

                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            // Write out custom columns.
            writer.WriteStartElement("Columns");

            foreach (PostItemCustomFieldInternal pItem in privateColumns)
            {
                writer.WriteStartElement("Column");

                writer.WriteElementString("Name", pItem.FieldName);
                // The type is stored as its localized display string; for example, olNumber is
                // written as the text of PropTypeNumber, which TypeFromString turns back into
                // olNumber on load.
                writer.WriteElementString("Type", StringFromType(pItem.PropType));
                writer.WriteElementString("XPath", pItem.Xpath);

                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            writer.WriteEndElement();
            // Buffered output is pushed to the file here, and the file is complete only after
            // Close.
            writer.Flush();
            writer.Close();
        }
        //converts Xml info in document and deserializes to ArrayList of ParsingNamespace
        protected void LoadNamespacesForColMapping(XmlDocument colMappingDoc, ArrayList namespaces)
        {
            // Each Namespace element needs a non-empty prefix attribute and non-empty text; if
            // either is missing the element is skipped without a warning.
            XmlNodeList namespaceNodes = colMappingDoc.SelectNodes("/ColumnMappings/Namespaces/Namespace");
            if (namespaceNodes != null)
            {
                foreach (System.Xml.XmlNode namespaceNode in namespaceNodes)
                {
                    // Map out the from the node.
                    System.Xml.XmlAttributeCollection attributes = namespaceNode.Attributes;
                    if (attributes != null)
                    {
                        System.Xml.XmlAttribute prefixAttr = attributes["prefix"];
                        string prefix = prefixAttr != null ? prefixAttr.Value : null;
                        if (prefix != null && prefix.Length > 0)
                        {
                            string nsURI = namespaceNode.InnerText;
                            if (nsURI.Length > 0)
                            {
                                ParsingNamespace pNS = new ParsingNamespace(prefix, nsURI);

                                bool bAdd = true;
                                // Perform a little consolidation here.
                                foreach(ParsingNamespace pExist in namespaces)
                                {
                                    // Two elements with prefix "dc" and the same URI give one
                                    // entry, but prefix "dc" bound to two different URIs gives
                                    // two, because Equals compares both strings.
                                    if(pNS.Equals(pExist))
                                    {
                                        bAdd = false;
                                        break;
                                    }
                                }
                                if(bAdd)
                                {
                                    namespaces.Add(pNS);
                                }
                            }
                        }
                    }
                }
            }
        }

        //serializes an Xml document in memory to an ArrayList of PostItemCustomFields
        protected void LoadColumnsForColMapping(XmlDocument colMappingDoc, ArrayList custFields)
        {
            XmlNodeList mappingNodes = colMappingDoc.SelectNodes("/ColumnMappings/Columns/Column");
            if (mappingNodes != null)
            {
                foreach (System.Xml.XmlNode mappingNode in mappingNodes)
                {
                    // Map out the from the node.
                    string name = "";
                    System.Xml.XmlNode nameNode = mappingNode.SelectSingleNode("Name");
                    if (nameNode != null)
                        name = nameNode.InnerText;

                    string typeStr = "";
                    System.Xml.XmlNode typeNode = mappingNode.SelectSingleNode("Type");
                    if (typeNode != null)
                        typeStr = typeNode.InnerText;

                    string xpath = "";
                    System.Xml.XmlNode xpathNode = mappingNode.SelectSingleNode("XPath");
                    if (xpathNode != null)
                        xpath = xpathNode.InnerText;

                    OlUserPropertyType propType;
                    try
                    {
                        propType = TypeFromString(typeStr);
                    }
                    catch (ArgumentException)
                    {
                        // A Type text that TypeFromString does not recognize, including an empty
                        // or missing one, skips only this column.
                        continue;
                    }

                    // Null is passed for data, so the mapping holds only the name, type and XPath,
                    // not a value.
                    PostItemCustomFieldInternal pItem = new PostItemCustomFieldInternal(name, propType, null, xpath);
                    bool bAdd = true;
                    // Perform a little consolidation here.
                    foreach(PostItemCustomFieldInternal pExist in custFields)
                    {
                        // A duplicate needs the same name, type and XPath; two columns with the
                        // same name but different XPaths are both kept.
                        if(pItem.Equals(pExist))
                        {
                            bAdd = false;
                            break;
                        }
                    }
                    if (bAdd)
                    {
                        custFields.Add(pItem);
                    }
                }
            }
        }
        //returns localized strings to display of the mapping types
        public string[] GetColumnTypeStrings()
        {
            // The order is text, number, date-time, the same three strings TypeFromString accepts,
            // so any value picked from this list can be passed to AddColumn.
            return new string[] {_S("PropTypeText"),
									   _S("PropTypeNumber"),
								       _S("PropTypeDateTime")};
        }

        /// <summary>
        /// Any type other than text, number or date-time maps to the PropTypeUnknown string.
        /// </summary>
        public string StringFromType(OlUserPropertyType propType)
        {
            switch (propType)
            {
                case OlUserPropertyType.olText:
                    return _S("PropTypeText");
                case OlUserPropertyType.olNumber:
                    return _S("PropTypeNumber");
                case OlUserPropertyType.olDateTime:
                    return _S("PropTypeDateTime");
            }

            return _S("PropTypeUnknown");
        }

        /// <summary>
        /// The comparison is exact and case-sensitive against the current localized strings; the
        /// plain string "DateTime" is also accepted for date-time. Anything else throws
        /// ArgumentException, which LoadColumnsForColMapping and AddColumn catch.
        /// </summary>
        public OlUserPropertyType TypeFromString(string typeStr)
        {
            if (typeStr.Equals(_S("PropTypeText")))
                return OlUserPropertyType.olText;
            else if (typeStr.Equals(_S("PropTypeNumber")))
                return OlUserPropertyType.olNumber;
            else if (typeStr.Equals(_S("PropTypeDateTime")) || typeStr.Equals("DateTime"))
                return OlUserPropertyType.olDateTime;

            throw new ArgumentException(_S("BadTypeFromString"));
        }

        //delete a namespace from the user Xml file
        public void DeleteNamespace(ParsingNamespace ns)
        {
            // ArrayList.Remove removes the first entry equal by value rather than by reference,
            // and does nothing if none matches; shared entries cannot be removed this way. The
            // change reaches disk only on the next SaveMappings.
            privateNamespaces.Remove(ns);
        }

        //delete a column mapping from the user Xml file
        public void DeleteColumn(PostItemCustomFieldInternal field)
        {
            privateColumns.Remove(field);
        }

        //add a namespace to the user Xml file
        public ParsingNamespace AddNamespace(string prefix, string uri)
        {
            // There is no duplicate check here, unlike the loaders, so adding the same prefix and
            // URI twice stores both.
            ParsingNamespace ns = new ParsingNamespace(prefix, uri);
            privateNamespaces.Add(ns);
            return ns;
        }

        //add a column mapping to the user Xml file
        public PostItemCustomFieldInternal AddColumn(string name, string type, string xpath)
        {
            OlUserPropertyType propType;
            try
            {
                propType = TypeFromString(type);
            }
            catch (ArgumentException)
            {
                // An unrecognized type string returns null and adds nothing, so callers must check
                // the result for null.
                return null;
            }

            PostItemCustomFieldInternal field = new PostItemCustomFieldInternal(name, propType, null, xpath);
            privateColumns.Add(field);
            return field;
        }

        //retrieve all namespaces loaded earlier
        public ParsingNamespace[] GetAllNamespaces()
        {
            ArrayList tempList = new ArrayList();
            // Shared entries come first: with two shared namespaces and one private, the array
            // holds the shared ones at indexes 0 and 1 and the private one at 2. A namespace
            // present in both sets appears twice, since each set is deduplicated only within
            // itself.
            tempList.AddRange(sharedNamespaces);
            tempList.AddRange(privateNamespaces);

            return (ParsingNamespace[])tempList.ToArray(typeof(ParsingNamespace));
        }

        //retrieve shared or user namespaces loaded earlier
        public ParsingNamespace[] GetNamespaces(bool shared)
        {
            ArrayList tempList = new ArrayList();
            if (shared)
                tempList.AddRange(sharedNamespaces);
            else
                tempList.AddRange(privateNamespaces);

            // A new array is built on each call, so changing the array leaves the stored lists
            // alone, though the objects in it are the same instances.
            return (ParsingNamespace[])tempList.ToArray(typeof(ParsingNamespace));
        }

        //retrieve all column mappings loaded earlier
        public PostItemCustomFieldInternal[] GetAllCustomFields()
        {
            ArrayList tempList = new ArrayList();
            tempList.AddRange(sharedColumns);
            tempList.AddRange(privateColumns);

            return (PostItemCustomFieldInternal[])tempList.ToArray(typeof(PostItemCustomFieldInternal));
        }

        /// <summary>
        /// Works like GetNamespaces but for column mappings; passing false returns the entries that
        /// DeleteColumn can remove and that SaveMappings will write.
        /// </summary>
        public PostItemCustomFieldInternal[] GetCustomFields(bool shared)
        {
            ArrayList tempList = new ArrayList();
            if (shared)
                tempList.AddRange(sharedColumns);
            else
                tempList.AddRange(privateColumns);

            return (PostItemCustomFieldInternal[])tempList.ToArray(typeof(PostItemCustomFieldInternal));
        }
		#endregion
	}
	#endregion

	#region ParsingNamespace
	// Specifies a Namespace and a XML Node/Attribute used to store it.
	public class ParsingNamespace 
	{
		#region Fields
		public string Prefix;
		public string NamespaceURI;
		#endregion

		#region Construction
		public ParsingNamespace(string prefix, string uri)
		{
			Prefix = prefix;
			NamespaceURI = uri;
		}
		#endregion

		public override bool Equals(object obj)
		{
			ParsingNamespace pNS = obj as ParsingNamespace;
			if (pNS == null)
				return false;

			// Equality is by value on both strings, which the consolidation loops and
			// ArrayList.Remove rely on; GetHashCode combines the same two fields, so equal objects
			// hash alike.
			return Prefix.Equals(pNS.Prefix) && NamespaceURI.Equals(pNS.NamespaceURI);
		}

		public override int GetHashCode()
		{
            return Prefix.GetHashCode() ^ NamespaceURI.GetHashCode();
		}
	}
	#endregion

	#region PostItemCustomField
	// Describes a field for the UserProperties object of a post item.
	// (Which is used to store custom fields.)
	public class PostItemCustomField
	{
		#region Fields
		public string FieldName;
		public OlUserPropertyType PropType;
		public object Data;
		#endregion

		#region Construction
		public PostItemCustomField(string fieldName, OlUserPropertyType propType, object data)
		{
			FieldName = fieldName;
			PropType = propType;
			Data = data;
		}
		#endregion

		public override bool Equals(object obj)
		{
			PostItemCustomField pCust = obj as PostItemCustomField;
			if (pCust == null)
				return false;

			// Data is left out of equality, so two fields with the same name and type are equal
			// whatever values they carry.
			return FieldName.Equals(pCust.FieldName) && (PropType == pCust.PropType);
		}

		public override int GetHashCode()
		{
			return FieldName.GetHashCode() ^ PropType.GetHashCode();
		}
	}
	#endregion

	#region PostItemCustomFieldInternal
	// Extends PostItemCustomField to store the XPath to custom
	// data on a post item.
	public class PostItemCustomFieldInternal : PostItemCustomField
	{
		public string Xpath;

		public PostItemCustomFieldInternal(string fieldName, OlUserPropertyType propType, object data, string xpath)
			: base(fieldName, propType, null)
		{
			Xpath = xpath;
		}

        //returns a PostItemCustomField with the given data
        public PostItemCustomField GetNewCustomField(object data)
        {
            // Builds a plain field that carries a value for one post item; the XPath is not
            // copied, and the mapping itself is unchanged, so it can be reused for every item.
            return new PostItemCustomField(FieldName, PropType, data);
        }

		public override bool Equals(object obj)
		{
			PostItemCustomFieldInternal pCust = obj as PostItemCustomFieldInternal;
			if (pCust == null)
				return false;

			if (!base.Equals(pCust))
				return false;

			// Adds the XPath to the base check on name and type, and GetHashCode mixes the XPath
			// in the same way.
			return Xpath.Equals(pCust.Xpath);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode() ^ Xpath.GetHashCode();
		}
	}
	#endregion
}
