/*
 * Holds a calendar date and time of day as plain integers, with a flag for a date that was never
 * set, and renders the date part as a yyyy-MM-dd string; values are fixed at construction and
 * never checked against calendar ranges.
 */
using System.Text;
using Elnovik.Mime;

namespace Elnovik.Mime.Mail
{
	public class Date 
	{
		public Date() 
		{
			// A null date still carries 1970-01-01 00:00:00 with zone 0, and DisplayString ignores
			// mIsNull, so it shows as 1970-01-01.
			mIsNull	= true;
			mYear	= 1970;
			mMonth	= 1;
			mDay	= 1;
			mHour	= 0;
			mMinute	= 0;
			mSecond	= 0;
			mZone	= 0;
		}

		public Date(int year, int month, int day, int hour, int minute, int second) 
		{
			mIsNull	= false;
			mYear	= year;
			mMonth	= month;
			mDay	= day;
			mHour	= hour;
			mMinute	= minute;
			mSecond	= second;
			mZone	= 0;
		}

		public Date(int year, int month, int day, int hour, int minute, int second, int zone) 
		{
			mIsNull	= false;
			mYear	= year;
			mMonth	= month;
			mDay	= day;
			mHour	= hour;
			mMinute	= minute;
			mSecond	= second;
			mZone	= zone;
		}

		public bool IsNull {
			get {
				return mIsNull;
			}
		}
			
		public int Year {
			get {
				return mYear;
			}
		}
			
		public int Month {
			get {
				return mMonth;
			}
		}
			
		public int Day {
			get {
				return mDay;
			}
		}
			
		public int Hour {
			get {
				return mHour;
			}
		}
			
		public int Minute {
			get {
				return mMinute;
			}
		}
			
		public int Second {
			get {
				return mSecond;
			}
		}
			
		public int Zone {
			get {
				return mZone;
			}
		}
			
		public string DisplayString {
			get {
				StringBuilder sb = new StringBuilder(16);
				// Each digit is (value / 10^k) % 10 plus '0', which zero-pads to a fixed width:
				// year 987, month 3, day 5 gives 0987-03-05. Only the last four year digits
				// appear, so 12345 prints as 2345.
				sb.Append((char) ((mYear / 1000) % 10 + '0'));
				sb.Append((char) ((mYear / 100) % 10 + '0'));
				sb.Append((char) ((mYear / 10) % 10 + '0'));
				sb.Append((char) ((mYear / 1) % 10 + '0'));
				sb.Append('-');  
				sb.Append((char) ((mMonth / 10) % 10 + '0'));
				sb.Append((char) ((mMonth / 1) % 10 + '0'));
				sb.Append('-');  
				sb.Append((char) ((mDay / 10) % 10 + '0'));
				sb.Append((char) ((mDay / 1) % 10 + '0'));
				return sb.ToString();
			}
		}

		private bool mIsNull;
		private int mYear;
		private int mMonth;
		private int mDay;
		private int mHour;
		private int mMinute;
		private int mSecond;
		private int mZone;
	}
}
