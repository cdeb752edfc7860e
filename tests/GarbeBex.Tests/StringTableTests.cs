using System;
using System.Windows.Forms;
using Xunit;

namespace GarbeBex.Tests
{
	/// <summary>
	/// The string table (GarbeBex.resources.dll beside GarbeBex.dll) as the add-in's globalized
	/// objects and forms read it.
	/// </summary>
	public class StringTableTests
	{
		// Keys are looked up under the runtime type's simple name, so these forms read the entries
		// of the add-in's dialogs of the same names.
		class Subscriptions : GlobalizedForm
		{
			public Button btnClose = new Button();
			public Button btnOk = new Button();

			public Subscriptions()
			{
				Text = "[Title]";
				btnClose.Name = "btnClose";
				btnClose.Text = "[btnClose]";
				btnOk.Name = "btnOk";
				btnOk.Text = "[btnOk]";
				Controls.Add(btnClose);
				Controls.Add(btnOk);
			}

			public void Localize()
			{
				OnLoad(EventArgs.Empty);
			}
		}

		class EditSubscription : GlobalizedForm
		{
			public Button btnChooseFolder = new Button();

			public EditSubscription()
			{
				AlternateResourceClassNames.Add("AddSubscription");
				btnChooseFolder.Name = "btnChooseFolder";
				btnChooseFolder.Text = "[btnChooseFolder]";
				Controls.Add(btnChooseFolder);
			}

			public void Localize()
			{
				OnLoad(EventArgs.Empty);
			}
		}

		[Fact]
		public void MessageComesFromTheStringTable()
		{
			NewsProcessor processor = new NewsProcessor(null, null);
			Assert.Equal("3 new posts", processor._S("NewPostsMany", 3));
			// no NewsProcessor_ entry: the _Generic one is used
			Assert.Equal("Feed 7", processor._S("UnknownFeedTitle", 7));
			Assert.Equal("An error occurred in Retrieve:\n\nboom", processor._S("ExceptionMethodName", "Retrieve", "boom"));
			Assert.Null(processor._S("NoSuchKey"));
			Assert.Equal("", processor._S("NoSuchKey", 1));
			Assert.EndsWith("/", GlobalizedObject._S(typeof(NewsProcessor), "BaseURL"));
		}

		[Fact]
		public void CaptionsComeFromTheStringTable()
		{
			using (Subscriptions form = new Subscriptions())
			{
				form.Localize();
				Assert.Equal("Subscriptions", form.Text);
				Assert.Equal("Close", form.btnClose.Text);
				Assert.Equal("OK", form.btnOk.Text);
			}
			using (EditSubscription form = new EditSubscription())
			{
				form.Localize();
				Assert.Equal("Edit Subscription", form.Text);
				// no EditSubscription entry: the alternate class AddSubscription has it
				Assert.Equal("Choose Folder...", form.btnChooseFolder.Text);
			}
		}
	}
}
