using System;
using System.IO;
using System.Web.Services.Protocols;

namespace GarbeBex.Util
{
	/// <summary>
	/// Writes the SOAP request and response of a web service call to the log at DEBUG level.
	/// </summary>
	public class TraceExtension : SoapExtension
	{
		private Stream oldStream;
		private Stream newStream;

		public override Stream ChainStream(Stream stream)
		{
			oldStream = stream;
			newStream = new MemoryStream();
			return newStream;
		}

		public override object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute)
		{
			return null;
		}

		public override object GetInitializer(Type serviceType)
		{
			return null;
		}

		public override void Initialize(object initializer)
		{
		}

		public override void ProcessMessage(SoapMessage message)
		{
			switch (message.Stage)
			{
				case SoapMessageStage.AfterSerialize:
					// the request goes out through the chained stream
					newStream.Position = 0;
					LogMessage("SOAP request", message, newStream);
					newStream.Position = 0;
					newStream.CopyTo(oldStream);
					break;
				case SoapMessageStage.BeforeDeserialize:
					// the response comes in through the original stream
					oldStream.CopyTo(newStream);
					newStream.Position = 0;
					LogMessage("SOAP response", message, newStream);
					newStream.Position = 0;
					break;
			}
		}

		private void LogMessage(string what, SoapMessage message, Stream stream)
		{
			if (!Logger.IsDebugEnabled)
				return;
			StreamReader reader = new StreamReader(stream);
			Logger.Log(Logger.Level.DEBUG, "{0} {1}: {2}", what, message.Url, reader.ReadToEnd());
		}
	}

	/// <summary>
	/// Puts TraceExtension on a web service method.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class TraceExtensionAttribute : SoapExtensionAttribute
	{
		private int priority;

		public override Type ExtensionType
		{
			get { return typeof(TraceExtension); }
		}

		public override int Priority
		{
			get { return priority; }
			set { priority = value; }
		}
	}
}
