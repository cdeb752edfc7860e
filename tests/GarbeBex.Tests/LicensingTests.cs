using System;
using System.Globalization;
using System.Net;
using Microsoft.Win32;
using Xunit;

namespace GarbeBex.Tests
{
	public class LicensingTests : IClassFixture<NorlazaServer>, IDisposable
	{
		public void Dispose()
		{
			ConfigInfo.LicenseKey = "";
			ConfigInfo.ExpirationDate = "";
			ConfigInfo.LastCheckDate = "";
			Licensing.LicenseUpdated();
		}

		[Fact]
		public void ActivationAnswerIsStoredAndAForgedSignatureIsRefused()
		{
			string sig = Convert.ToBase64String(new byte[40]);
			GarbeBex.Activation.Activation.ParseActivationString(
				"<?xml version='1.0'?><activation><svrdate>2024-05-01</svrdate><expdate>2099-12-31</expdate><dsig>" + sig + "</dsig></activation>");
			Assert.Equal(sig, ConfigInfo.LicenseKey);
			Assert.Equal("2099-12-31", ConfigInfo.ExpirationDate);
			Assert.Equal("2024-05-01", ConfigInfo.LastCheckDate);
			Licensing.LicenseUpdated();
			Assert.False(Licensing.IsLicensed);

			// an answer without the fields clears them
			GarbeBex.Activation.Activation.ParseActivationString("<activation/>");
			Assert.Equal("", ConfigInfo.LicenseKey);
			Assert.False(Licensing.IsLicenseKeyValid("not base64 !"));
		}

		[Theory]
		[InlineData("tester", "test-pass", "No licence for machine")]
		[InlineData("lapsed", "lapsed-pass", "Account Expired")]
		[InlineData("tester", "wrong", "401")]
		public void LicenceServerRefuses(string user, string password, string reason)
		{
			ConfigInfo.NORLAZAUsername = user;
			Exception ex = Assert.ThrowsAny<Exception>(() => GarbeBex.Activation.Activation.CheckActivation(user, password));
			WebException web = ex as WebException;
			if (web != null)
				Assert.Equal(reason, ((int) ((HttpWebResponse) web.Response).StatusCode).ToString());
			else
			{
				Assert.Equal("SoapException", ex.GetType().Name);
				Assert.Contains(reason, ex.Message);
			}
			Assert.Equal("", ConfigInfo.LicenseKey);
			Licensing.LicenseUpdated();
			Assert.False(Licensing.IsLicensed);
		}

		[Theory]
		[InlineData(10, 10)]
		[InlineData(20, 0)]
		[InlineData(-1, 0)]
		public void TrialDaysComeFromTheStoredExpiry(int daysAhead, int remaining)
		{
			string date = DateTime.Now.Date.AddDays(daysAhead).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
			SetExpInfo(NGUtils.EncryptString(date));
			Assert.Equal(remaining, Licensing.GetTrialDaysRemaining());
			Assert.Equal(remaining <= 0, Licensing.IsTrialExpired());
			// unreadable or missing expiry information ends the trial
			SetExpInfo(date);
			Assert.True(Licensing.IsTrialExpired());
			SetExpInfo("");
			Assert.True(Licensing.IsTrialExpired());
		}

		private static void SetExpInfo(string value)
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ConfigInfo.KEY_NAME))
				key.SetValue("ExpInfo20", value);
		}
	}
}
