// Stand-in for Outlook: the bridge from an Outlook item to its MAPI message (MAPIOBJECT).
// Placeholder until the MAPI stand-in fills it in.
namespace Microsoft.Office.Interop.Outlook
{
	internal static class MapiBridge
	{
		internal static object GetMapiObject(object item)
		{
			return null;
		}
	}
}
