/*
 * Orders SummaryPageFolderInfo objects by their FolderName through the non-generic IComparer
 * interface.
 */
using System;
using Microsoft.Office.Interop.Outlook;
using GarbeBex.Syndication;
using System.Collections;

namespace GarbeBex
{
	internal class SummaryPageFolderInfoComparer : System.Collections.IComparer
	{
		public int Compare(object x, object y)
		{
			SummaryPageFolderInfo a = (SummaryPageFolderInfo)x;
			SummaryPageFolderInfo b = (SummaryPageFolderInfo)y;

			// The order comes from FolderName's own CompareTo, so equal names give 0.
			return a.FolderName.CompareTo(b.FolderName);
		}
	}
}
